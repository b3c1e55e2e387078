using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Plugin.AutoClosing.App;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Workers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Xunit;

// The plugin's state is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.AutoClosing.Tests
{
    /// <summary>
    /// A stand-in front office for each test, with one data directory for the whole run, and the
    /// plugin started on it as AutoClosingPlugin starts it.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "autoclosing-tests-" + Guid.NewGuid());
        protected static readonly string DataDirectory = Path.Combine(Root, "data");
        /// <summary>A record of an earlier run, in data.json before Storage is first used.</summary>
        protected static readonly Guid SeededOrderId = Guid.NewGuid();

        protected FrontOffice Front;
        protected Stack<IDisposable> Subscriptions = new Stack<IDisposable>();

        static PluginTest()
        {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(Path.Combine(DataDirectory, "data.json"),
                JsonConvert.SerializeObject(new[] { new AutoClosingData { OrderId = SeededOrderId, AutoClosing = true } }));
        }

        /// <summary>A front office whose configs directory holds these settings, or no Settings.json.</summary>
        protected void SetUp(MainSettings settings)
        {
            var configs = Path.Combine(Root, Guid.NewGuid().ToString());
            Directory.CreateDirectory(configs);
            if (settings != null)
            {
                File.WriteAllText(Path.Combine(configs, "Settings.json"), JsonConvert.SerializeObject(new Settings { Default = settings }));
            }

            // The plugin keeps the parsed sources and the maximum of attempts for the process.
            typeof(ConfigExtension).GetField("orderSources", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(DeliveryOrderAutoClosingDataExtensions).GetField("_maxAttemptsCount", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Front = new FrontOffice(configs, DataDirectory);
        }

        protected void Start(MainSettings settings)
        {
            SetUp(settings);
            Run();
        }

        /// <summary>Starts the plugin with its workers stopped, so that a test ticks them itself.</summary>
        protected void Run()
        {
            PluginContext.Initialize();
            Main.Run(Subscriptions);
            foreach (var worker in Subscriptions.OfType<BaseWorker>())
            {
                worker.Stop();
            }
        }

        protected void TickClosingWorker() => Subscriptions.OfType<BaseWorker>().Single(worker => !(worker is TimeChangeHandler)).Elapsed();

        protected static MainSettings V1() => new MainSettings { IsEnabled = true, IsUsedVersion = "v1" };

        protected static MainSettings V2(params string[] sources)
        {
            var settings = new MainSettings { IsEnabled = true, IsUsedVersion = "v2", V2MaxCloseAttemptsCount = 3, V2OrderSources = new System.Collections.Specialized.StringCollection() };
            settings.V2OrderSources.AddRange(sources);
            return settings;
        }

        /// <summary>A new order: "common", "courier" or "pickup"; a pickup has one item not yet cooking.</summary>
        protected Order AddOrder(string kind, bool paid = true, string origin = null)
        {
            var order = kind == "common" ? new Order() : new DeliveryOrder();
            order.OrderServiceType = kind == "common" ? OrderServiceTypes.Common
                : kind == "courier" ? OrderServiceTypes.DeliveryByCourier : OrderServiceTypes.DeliveryPickUp;
            order.ResultSum = 500;
            order.ProcessedPaymentsSum = paid ? 500 : 0;
            order.OriginName = origin;
            if (kind == "pickup") order.Items = new[] { new OrderItem(OrderItemStatus.Added) };
            return Front.Add(order);
        }

        /// <summary>A common order's status; a delivery order's items, for an item status, or else its delivery status.</summary>
        protected void SetState(Order order, string state) => Front.Change(order, changed =>
        {
            if (!(changed is DeliveryOrder delivery)) changed.Status = (OrderStatus)Enum.Parse(typeof(OrderStatus), state);
            else if (Enum.IsDefined(typeof(OrderItemStatus), state)) changed.Items = new[] { new OrderItem((OrderItemStatus)Enum.Parse(typeof(OrderItemStatus), state)) };
            else delivery.DeliveryStatus = (DeliveryStatus)Enum.Parse(typeof(DeliveryStatus), state);
        });

        public void Dispose()
        {
            while (Subscriptions.Count > 0)
            {
                Subscriptions.Pop().Dispose();
            }
        }
    }
}
