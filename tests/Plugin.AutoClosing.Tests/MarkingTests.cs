/*
 * Checks which orders the running plugin marks for auto-closing, read back through
 * CheckAutoClosing. Each test builds settings with the PluginTest helpers. It then either starts
 * the plugin with Start, so that later order changes reach its handlers, or calls SetUp and a
 * later Run, so that changes made before Run go unseen. Then it drives one trigger: an order
 * change, a new kitchen order, a cafe session opening, or a direct time tick. Run stops the
 * workers, so time and closing ticks happen only where a test calls them.
 */
using System;
using System.IO;
using System.Linq;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Handlers;
using Resto.Front.Api;
using Xunit;

namespace Plugin.AutoClosing.Tests
{
    public class MarkingTests : PluginTest
    {
        /// <summary>
        /// Both the courier and the pickup status rules are on in every case. statusFlags switches
        /// the OnWay/Delivered and Cooking/Cooked conditions together, so a case with it false
        /// marks nothing even when the order is paid. An unpaid order and a courier order still
        /// Waiting also stay unmarked.
        /// </summary>
        [Theory]
        [InlineData("courier", "OnWay", true, true, true)]
        [InlineData("courier", "Delivered", true, true, true)]
        [InlineData("courier", "Waiting", true, true, false)]
        [InlineData("pickup", "CookingStarted", true, true, true)]
        [InlineData("pickup", "CookingCompleted", true, true, true)]
        [InlineData("courier", "OnWay", false, true, false)]
        [InlineData("courier", "OnWay", true, false, false)]
        [InlineData("pickup", "CookingCompleted", true, false, false)]
        public void V1OrderChangeMarksPaidDeliveryOrdersByStatus(string kind, string state, bool paid, bool statusFlags, bool marked)
        {
            var settings = V1();
            settings.V1DeliveryStatusCloseRuleIsActive = settings.V1SelfDeliveryStatusCloseRuleIsActive = true;
            // Chained assignments give each pair of conditions the same value.
            settings.V1DeliveryStatusCloseRuleOnWayStatus = settings.V1DeliveryStatusCloseRuleDeliveredStatus = statusFlags;
            settings.V1SelfDeliveryStatusCloseRuleCookingStatus = settings.V1SelfDeliveryStatusCloseRuleCookedStatus = statusFlags;
            Start(settings);
            // The order is added after the plugin is running, so the state change below is the
            // event that marks it.
            var order = AddOrder(kind, paid);

            SetState(order, state);

            Assert.Equal(marked, order.CheckAutoClosing());
        }

        /// <summary>
        /// Each source is a pipe-separated record: a source name (empty for orders with no origin),
        /// then groups for common, pickup and courier orders. The Other case shows that an origin
        /// without a record of its own is not marked under the empty-name record. Site's inactive
        /// common group marks nothing, and a Site courier order at Delivered is marked under its
        /// OnWay rule.
        /// </summary>
        [Theory]
        [InlineData(null, "common", "Bill", true)]
        [InlineData(null, "common", "New", false)]
        [InlineData("Site", "common", "Bill", false)]
        [InlineData("Other", "common", "Bill", false)]
        [InlineData("Site", "courier", "Delivered", true)]
        [InlineData(null, "courier", "OnWay", false)]
        [InlineData("Site", "pickup", "New", true)]
        [InlineData("App", "pickup", "CookingStarted", true)]
        [InlineData(null, "pickup", "CookingCompleted", true)]
        [InlineData(null, "pickup", "CookingStarted", false)]
        public void V2OrderChangeMarksByTheRuleOfTheOrderSource(string origin, string kind, string state, bool marked)
        {
            Start(V2(
                "|true|false|Bill|true|false|CookingCompleted|true|false|Delivered",
                "Site|false|false|Bill|true|false|New|true|false|OnWay",
                "App|false|false|Bill|true|false|CookingStarted|false|false|OnWay"));
            // origin fills OriginName, which picks the source record used for the order.
            var order = AddOrder(kind, origin: origin);

            SetState(order, state);

            Assert.Equal(marked, order.CheckAutoClosing());
        }

        /// <summary>
        /// The common group has its second flag set, so its state field 2 is a number matched
        /// against the state in each kitchen order's balancer JSON. Kitchen orders at state 2 with
        /// deleted false mark the order. A state 1 next to a state 3, a missing deleted field,
        /// deleted true, or no kitchen order at all leave it unmarked. A state 0 record with clear
        /// true marks only when V2CloseOnClear is on.
        /// </summary>
        [Theory]
        [InlineData(false, true, "{\"state\":2,\"deleted\":false}")]
        [InlineData(false, false, "{\"state\":1,\"deleted\":false}")]
        [InlineData(false, false, "{\"state\":3,\"deleted\":false}", "{\"state\":1,\"deleted\":false}")]
        [InlineData(false, false, "{\"state\":3,\"deleted\":true}")]
        [InlineData(false, false, "{\"state\":3}")]
        [InlineData(false, false, "{\"state\":0,\"deleted\":false,\"clear\":true}")]
        [InlineData(true, true, "{\"state\":0,\"deleted\":false,\"clear\":true}")]
        [InlineData(false, false)]
        public void BalancerStatusesMarkOnceEveryKitchenOrderReachesTheState(bool closeOnClear, bool marked, params string[] kitchenData)
        {
            var settings = V2("|true|true|2|false|false||false|false|");
            settings.V2CloseOnClear = closeOnClear;
            // SetUp without Run, so the kitchen orders below are added before the plugin starts.
            SetUp(settings);
            var order = AddOrder("common");
            foreach (var data in kitchenData)
            {
                var kitchenOrder = new KitchenOrder { BaseOrderId = order.Id };
                // The balancer data sits in ExternalData under this key, one JSON object per
                // kitchen order.
                kitchenOrder.ExternalData["Resto.Front.Api.KDSBalancePlugin.Data"] = data;
                Front.Add(kitchenOrder);
            }
            Run();

            // The status change raises an order change for the running plugin to evaluate against
            // the kitchen orders.
            SetState(order, "Bill");

            Assert.Equal(marked, order.CheckAutoClosing());
        }

        /// <summary>
        /// The order reaches OnWay before Run, so the plugin has not seen that change. Adding a
        /// kitchen order for it afterwards is the only event, and that alone marks the base order.
        /// </summary>
        [Fact]
        public void KitchenOrderChangeMarksItsBaseOrder()
        {
            var settings = V1();
            settings.V1DeliveryStatusCloseRuleIsActive = settings.V1DeliveryStatusCloseRuleOnWayStatus = true;
            SetUp(settings);
            var order = AddOrder("courier");
            SetState(order, "OnWay");
            Run();

            Front.Add(new KitchenOrder { BaseOrderId = order.Id });

            Assert.True(order.CheckAutoClosing());
        }

        /// <summary>
        /// Only the session rules are on: courier at OnWay and pickup at CookingCompleted. Every
        /// order is set up before Run, so only the session opening can mark it. The Delivered,
        /// unpaid and still-cooking orders stay unmarked.
        /// </summary>
        [Fact]
        public void V1SessionOpeningMarksPaidDeliveryOrdersBySessionRules()
        {
            var settings = V1();
            settings.V1DeliverySessionCloseRuleIsActive = settings.V1DeliverySessionCloseRuleOnWayStatus = true;
            settings.V1SelfDeliverySessionCloseRuleIsActive = settings.V1SelfDeliverySessionCloseRuleCookedStatus = true;
            SetUp(settings);
            var onWay = AddOrder("courier");
            var delivered = AddOrder("courier");
            var unpaid = AddOrder("courier", paid: false);
            var cooked = AddOrder("pickup");
            var cooking = AddOrder("pickup");
            SetState(onWay, "OnWay");
            SetState(delivered, "Delivered");
            SetState(unpaid, "OnWay");
            SetState(cooked, "CookingCompleted");
            SetState(cooking, "CookingStarted");
            Run();

            Front.OpenCafeSession();

            Assert.True(onWay.CheckAutoClosing() && cooked.CheckAutoClosing());
            Assert.False(delivered.CheckAutoClosing() || unpaid.CheckAutoClosing() || cooking.CheckAutoClosing());
        }

        /// <summary>
        /// Ignore takes one order out of the active set, and the closing worker tick leaves the
        /// other order's id in data.json. Opening a session with V2CloseOrdersOnOpenSession makes
        /// the ignored order active again and drops that record from the file.
        /// </summary>
        [Fact]
        public void V2SessionOpeningMakesIgnoredOrdersActiveAndDropsClosedRecords()
        {
            var settings = V2("|true|false|Bill|false|false||false|false|");
            settings.V2CloseOrdersOnOpenSession = true;
            Start(settings);
            var ignored = AddOrder("common");
            var closed = AddOrder("common");
            SetState(ignored, "Bill");
            SetState(closed, "Bill");
            ignored.Ignore();
            TickClosingWorker();
            var dataFile = Path.Combine(DataDirectory, "data.json");
            Assert.Contains(closed.Id.ToString(), File.ReadAllText(dataFile));

            Front.OpenCafeSession();

            Assert.True(ignored.IsActive());
            Assert.DoesNotContain(closed.Id.ToString(), File.ReadAllText(dataFile));
        }

        /// <summary>
        /// The time handler is called directly with a DateTime. 12:31 is one minute past the
        /// configured 12:30 and marks nothing. 12:30 marks the four paid orders, each in a selected
        /// status, but not the unpaid one or the one still Waiting.
        /// </summary>
        [Fact]
        public void TimeRuleMarksPaidDeliveryOrdersAtTheConfiguredMinuteOnly()
        {
            var settings = V1();
            settings.V1DeliveryTimeCloseRuleIsActive = settings.V1SelfDeliveryTimeCloseRuleIsActive = true;
            settings.V1DeliveryTimeCloseRuleOnWayStatus = settings.V1DeliveryTimeCloseRuleDeliveredStatus = true;
            settings.V1SelfDeliveryTimeCloseRuleCookingStatus = settings.V1SelfDeliveryTimeCloseRuleCookedStatus = true;
            settings.V1DeliveryTimeCloseRuleTime = settings.V1SelfDeliveryTimeCloseRuleTime = new TimeSpan(12, 30, 0);
            Start(settings);
            var orders = new[] { AddOrder("courier"), AddOrder("courier"), AddOrder("pickup"), AddOrder("pickup") };
            SetState(orders[0], "OnWay");
            SetState(orders[1], "Delivered");
            SetState(orders[2], "CookingStarted");
            SetState(orders[3], "CookingCompleted");
            var unpaid = AddOrder("courier", paid: false);
            var waiting = AddOrder("courier");
            SetState(unpaid, "OnWay");
            SetState(waiting, "Waiting");
            // Run stopped the workers, so the handler is taken from the subscriptions and ticked
            // by hand.
            var handler = Subscriptions.OfType<TimeChangeHandler>().Single();

            handler.TimeChange(PluginContext.PluginConfig, new DateTime(2026, 12, 14, 12, 31, 0));
            Assert.DoesNotContain(orders, order => order.CheckAutoClosing());

            handler.TimeChange(PluginContext.PluginConfig, new DateTime(2026, 12, 14, 12, 30, 0));
            Assert.All(orders, order => Assert.True(order.CheckAutoClosing()));
            Assert.False(unpaid.CheckAutoClosing() || waiting.CheckAutoClosing());
        }
    }
}
