// Stand-in for the front office: sets up the in-memory front office, loads the plugin as the front
// office does, and plays the cashier with the actions read from standard input, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace FrontHost
{
    internal static class Program
    {
        private const string KitchenDataKey = "Resto.Front.Api.KDSBalancePlugin.Data";

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: FrontHost <configs dir> <data dir>");
                return 2;
            }

            Directory.CreateDirectory(args[1]);
            var front = new FrontOffice(args[0], args[1]);
            front.Logged += Console.WriteLine;
            var pluginType = Assembly.Load("Plugin.AutoClosing").GetTypes()
                .Single(type => typeof(IFrontPlugin).IsAssignableFrom(type) && !type.IsAbstract);
            var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try
                {
                    Act(front, words, line);
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Skipped '" + line + "': " + exception.Message);
                }
            }

            plugin.Dispose();
            return 0;
        }

        private static void Act(FrontOffice front, string[] words, string line)
        {
            switch (words[0])
            {
                case "open":
                    front.OpenCafeSession();
                    break;
                case "close":
                    front.CloseCafeSession();
                    break;
                case "order":
                    var type = words[2] == "common" ? OrderServiceTypes.Common
                        : words[2] == "courier" ? OrderServiceTypes.DeliveryByCourier
                        : words[2] == "pickup" ? OrderServiceTypes.DeliveryPickUp
                        : throw new FormatException("unknown order type " + words[2]);
                    var order = type == OrderServiceTypes.Common ? new Order() : new DeliveryOrder();
                    order.Number = int.Parse(words[1]);
                    order.OrderServiceType = type;
                    order.ResultSum = decimal.Parse(words[3]);
                    order.ProcessedPaymentsSum = decimal.Parse(words[4]);
                    order.OriginName = words.Length > 5 ? words[5] : null;
                    front.Add(order);
                    break;
                case "status":
                    front.Change(Find(front, words[1]), changed => changed.Status = Parse<OrderStatus>(words[2]));
                    break;
                case "delivery":
                    var deliveryOrder = Find(front, words[1]) as DeliveryOrder ?? throw new FormatException("order " + words[1] + " is no delivery order");
                    front.Change(deliveryOrder, changed => changed.DeliveryStatus = Parse<DeliveryStatus>(words[2]));
                    break;
                case "items":
                    var items = words.Skip(2).Select(name => new OrderItem(Parse<OrderItemStatus>(name))).ToArray();
                    front.Change(Find(front, words[1]), changed => changed.Items = items);
                    break;
                case "kitchen":
                    var baseOrder = Find(front, words[1]);
                    var json = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries)[2].Trim();
                    var kitchenOrder = front.GetKitchenOrders().Cast<KitchenOrder>().FirstOrDefault(kitchen => kitchen.BaseOrderId == baseOrder.Id);
                    if (kitchenOrder == null)
                    {
                        kitchenOrder = new KitchenOrder { BaseOrderId = baseOrder.Id, Number = baseOrder.Number };
                        kitchenOrder.ExternalData[KitchenDataKey] = json;
                        front.Add(kitchenOrder);
                    }
                    else
                    {
                        front.Change(kitchenOrder, changed => changed.ExternalData[KitchenDataKey] = json);
                    }
                    break;
                case "button":
                    foreach (var caption in front.Buttons)
                    {
                        front.ClickButton(caption);
                    }
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
                    break;
                case "orders":
                    foreach (var each in front.GetOrders())
                    {
                        Console.WriteLine("{0} {1} {2} {3} {4} {5}", each.Number, each.OrderType.OrderServiceType, each.Status,
                            (each as IDeliveryOrder)?.DeliveryStatus.ToString() ?? "-", each.ResultSum, each.ProcessedPaymentsSum);
                    }
                    break;
                default:
                    throw new FormatException("unknown command " + words[0]);
            }
        }

        private static Order Find(FrontOffice front, string number) =>
            front.GetOrders().Cast<Order>().FirstOrDefault(order => order.Number == int.Parse(number))
            ?? throw new KeyNotFoundException("unknown order " + number);

        private static T Parse<T>(string name) where T : struct =>
            Enum.GetNames(typeof(T)).Contains(name) ? (T)Enum.Parse(typeof(T), name) : throw new FormatException(name + " is no " + typeof(T).Name);
    }
}
