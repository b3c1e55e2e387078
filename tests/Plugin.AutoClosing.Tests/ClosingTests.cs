/*
 * Runs the plugin against the in-memory front office: each test builds settings, starts the
 * plugin, adds orders, moves their states, runs the closing worker by hand, and checks the status,
 * the delivery status and the closed mark. The last test times a BaseWorker on its own, without
 * the plugin.
 */
using System;
using System.IO;
using System.Threading;
using Plugin.AutoClosing.App;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Workers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.AutoClosing.Tests
{
    public class ClosingTests : PluginTest
    {
        /// <summary>
        /// Taken field by field against OrderSource, this line gives common orders an active rule
        /// from Bill, gives pickup orders an active rule from CookingCompleted (neither using
        /// balancer states), and leaves the courier rule inactive.
        /// </summary>
        private const string CommonBillSource = "|true|false|Bill|true|false|CookingCompleted|false|false|";

        [Fact]
        public void MarkedCourierOrderOnTheWayEndsPaidAndClosed()
        {
            var settings = V1();
            settings.V1DeliveryStatusCloseRuleIsActive = settings.V1DeliveryStatusCloseRuleOnWayStatus = true;
            Start(settings);
            var order = (DeliveryOrder)AddOrder("courier");
            SetState(order, "OnWay");

            TickClosingWorker();

            Assert.Equal(OrderStatus.Closed, order.Status);
            // In the stub, only the edit session's close-time change sets DeliveryStatus to
            // Closed.
            Assert.Equal(DeliveryStatus.Closed, order.DeliveryStatus);
            Assert.NotNull(order.ActualDeliverTime);
            Assert.True(order.IsClosed());
        }

        [Fact]
        public void MarkedPickupAndCommonOrdersEndPaidAndUnmarkedOnesStayOpen()
        {
            Start(V2(CommonBillSource));
            var common = AddOrder("common");
            var pickup = AddOrder("pickup");
            // The origin Other matches no source, so this order is never marked.
            var unmarked = AddOrder("common", origin: "Other");
            SetState(common, "Bill");
            SetState(pickup, "CookingCompleted");
            SetState(unmarked, "Bill");

            TickClosingWorker();

            Assert.Equal(OrderStatus.Closed, common.Status);
            Assert.Equal(OrderStatus.Closed, pickup.Status);
            Assert.True(common.IsClosed() && pickup.IsClosed());
            Assert.Equal(OrderStatus.Bill, unmarked.Status);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FailingOrderIsIgnoredAtTheMaximumOfAttemptsUntilTheRetryButton(bool notify)
        {
            var settings = V2(CommonBillSource);
            settings.V2SendErrorNotification = notify;
            Start(settings);
            var order = AddOrder("common");
            SetState(order, "Bill");
            // The stub's PayOrder refuses a deleted order, so each attempt to close this marked
            // order throws.
            SetState(order, "Deleted");

            for (var tick = 0; tick < 4; tick++)
            {
                TickClosingWorker();
            }

            // At the third failure the order stops being active, so the fourth tick adds no
            // attempt and no warning.
            Assert.Equal(3, Storage.GetData(order.Id).AttemptsCount);
            Assert.False(order.IsActive());
            Assert.Equal(notify ? 3 : 0, Front.Warnings.Count);

            SetState(order, "Bill");
            TickClosingWorker();
            Assert.Equal(OrderStatus.Bill, order.Status);

            // The retry button makes the order active again, and the next tick pays it at Bill.
            Front.ClickButton("OrderClose:Повторно закрыть заказы");
            TickClosingWorker();
            Assert.Equal(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void RecordsAreWrittenToDataJsonAndReadAtStart()
        {
            Start(V2(CommonBillSource));
            // No state change touches this order, so only a record read at start can mark it.
            var seeded = Front.Add(new Order { Id = SeededOrderId, ResultSum = 500, ProcessedPaymentsSum = 500 });
            var order = AddOrder("common");
            SetState(order, "Bill");

            Assert.Contains(order.Id.ToString(), File.ReadAllText(Path.Combine(DataDirectory, "data.json")));

            TickClosingWorker();
            Assert.Equal(OrderStatus.Closed, seeded.Status);
        }

        private class CountingWorker : BaseWorker
        {
            public int Count;
            public CountingWorker() : base("CountingWorker", TimeSpan.FromSeconds(1)) { }
            public override void Elapsed() => Interlocked.Increment(ref Count);
        }

        [Fact]
        public void WorkerStoppedAndStartedAgainRunsOneLoop()
        {
            var worker = new CountingWorker();
            worker.Start();
            SpinWait.SpinUntil(() => worker.Count == 1, 5000);
            worker.Stop();
            worker.Start();

            // Once at each Start, then once a second.
            Thread.Sleep(1500);
            worker.Dispose();
            // One run at each Start, plus one one-second tick within the 1.5 s sleep, gives 1 + 1
            // + 1 = 3.
            Assert.Equal(3, worker.Count);
        }
    }
}
