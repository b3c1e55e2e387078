/*
 * Checks how the plugin starts and unloads. Disabled settings shut it down. A missing or faulty
 * Settings.json gives the config warning and leaves no subscriptions. A valid v2 config adds a
 * retry button that goes away on unload. Each refused source writes its own reason to the log.
 * Some tests construct and dispose AutoClosingPlugin, others start through Start, and the
 * assertions read the front office's warnings, buttons, log lines and shutdown reason.
 */
using System.Linq;
using Plugin.AutoClosing.App.Extensions.Order;
using Resto.Front.Api;
using Xunit;

namespace Plugin.AutoClosing.Tests
{
    public class StartTests : PluginTest
    {
        /// <summary>
        /// Warning text raised whenever the config cannot be used; tests look for it in
        /// Front.Warnings.
        /// </summary>
        private const string ConfigWarning = "При чтении конфига обнаружены ошибки";
        private const string RetryButton = "OrderClose:Повторно закрыть заказы";
        /// <summary>
        /// Only the courier group is active, marking at OnWay, so a paid courier order set to OnWay
        /// would be marked under a working config.
        /// </summary>
        private const string CourierOnWaySource = "|false|false||false|false||true|false|OnWay";

        [Fact]
        public void DisabledSettingsShutThePluginDown()
        {
            var settings = V1();
            settings.IsEnabled = false;
            SetUp(settings);

            // Constructing and disposing at once is enough for the shutdown reason to be set.
            new AutoClosingPlugin().Dispose();

            Assert.Equal("Not Enabled", Front.ShutdownReason);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MissingOrFaultyConfigWarnsAndSubscribesNothing(bool faulty)
        {
            // The faulty one would mark the order below, but for its duplicate source.
            Start(faulty ? V2(CourierOnWaySource, CourierOnWaySource) : null);

            var order = (DeliveryOrder)AddOrder("courier");
            SetState(order, "OnWay");

            Assert.Contains(ConfigWarning, Front.Warnings);
            Assert.Empty(Subscriptions);
            Assert.False(order.CheckAutoClosing());
        }

        [Theory]
        [InlineData("v2", true)]
        [InlineData("v1", false)]
        public void ValidConfigAddsTheRetryButtonForV2Only(string version, bool button)
        {
            SetUp(version == "v2" ? V2(CourierOnWaySource) : V1());

            // The button exists only while the plugin is loaded; after disposal both buttons and
            // warnings are empty.
            using (new AutoClosingPlugin())
            {
                Assert.Equal(button, Front.Buttons.Contains(RetryButton));
            }

            Assert.Empty(Front.Warnings);
            Assert.Empty(Front.Buttons);
        }

        /// <summary>
        /// Each case gives a part of the expected log line, followed by the sources. " A " clashes
        /// with A, so names are compared without surrounding spaces. A blank state, a non-numeric
        /// state under a set second flag, unknown or uncloseable statuses, and a record with too
        /// few fields are each refused.
        /// </summary>
        [Theory]
        [InlineData("одинаковые записи OrderSourceName: A", "A|true|false|Bill|false|false||false|false|", " A |true|false|Bill|false|false||false|false|")]
        [InlineData("не установлен ClosureOrderState", "|true|false| |false|false||false|false|")]
        [InlineData("должен быть числом", "|true|true|Bill|false|false||false|false|")]
        [InlineData("невозможно закрыть заказ со статусом Closed", "|true|false|Closed|false|false||false|false|")]
        [InlineData("невозможно закрыть заказ со статусом Deleted", "|true|false|Deleted|false|false||false|false|")]
        [InlineData("ClosureOrderState=Cancelled невозможно закрыть заказ", "|false|false||false|false||true|false|Cancelled")]
        [InlineData("ClosureOrderState=Unconfirmed невозможно закрыть заказ", "|false|false||false|false||true|false|Unconfirmed")]
        [InlineData("ClosureOrderState=Closed невозможно закрыть заказ", "|false|false||false|false||true|false|Closed")]
        [InlineData("Bogus не существует в OrderStatus", "|true|false|Bogus|false|false||false|false|")]
        [InlineData("ClosureOrderState=Bogus не существует в DeliveryStatus", "|false|false||false|false||true|false|Bogus")]
        [InlineData("ClosureOrderState=Bogus не существует в DeliveryPickUpEnum", "|false|false||true|false|Bogus|false|false|")]
        [InlineData("Error reading config", "A|true|false")]
        public void ConfigChecksRefuseFaultySources(string reason, params string[] sources)
        {
            Start(V2(sources));

            Assert.Contains(Front.LogLines, line => line.Contains(reason));
            Assert.Contains(ConfigWarning, Front.Warnings);
            Assert.Empty(Subscriptions);
        }

        [Fact]
        public void AfterUnloadAnOrderChangeMarksNothing()
        {
            // The plugin is loaded and disposed before the order exists, so the later state change
            // finds nothing subscribed to mark it.
            SetUp(V2(CourierOnWaySource));
            new AutoClosingPlugin().Dispose();

            var order = (DeliveryOrder)AddOrder("courier");
            SetState(order, "OnWay");

            Assert.False(order.CheckAutoClosing());
        }
    }
}
