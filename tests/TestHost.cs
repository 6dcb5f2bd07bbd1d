/*
 * Joins the plug-in as the front host does: its settings file with server pointed at the TeWo
 * replacement, which runs on a free port of 127.0.0.1 for the whole test run, and PluginContext
 * set to a new in-memory front from front.json with its own data folder; all files go in one
 * temporary folder. Also a view that records popups and answers calendars from a queue, a log that
 * keeps its lines, and the data files.
 */
using Newtonsoft.Json;
using Resto.Front.Api.FrontHost;
using Resto.Front.Api.UI;
using Resto.Front.Api.ZennoRa.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Resto.Front.Api.ZennoRa.Tests
{
    using Front = Resto.Front.Api.FrontHost.Front;

    public class TestView : IViewManager
    {
        public List<string> Popups { get; } = new List<string>();

        public Queue<DateTime?> Dates { get; } = new Queue<DateTime?>();

        public void ShowOkPopup(string title, string message)
        {
            Popups.Add(message);
        }

        public void ShowErrorPopup(string title, string message)
        {
            Popups.Add(message);
        }

        public DateTime? ShowCalendarPopup(DateTime initialDate, string title, DateTime minDate, DateTime maxDate)
        {
            return Dates.Dequeue();
        }
    }

    public class TestLog : ILog
    {
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        public bool Has(string text)
        {
            return lines.Any(l => l.Contains(text));
        }

        public void Info(string message)
        {
            lines.Enqueue(message);
        }

        public void Warn(string message)
        {
            lines.Enqueue(message);
        }

        public void Error(string message)
        {
            lines.Enqueue(message);
        }

        public void Error(string message, Exception exception)
        {
            lines.Enqueue(message + ": " + exception.Message);
        }
    }

    public static class TestHost
    {
        private static readonly string folder = Directory.CreateTempSubdirectory("zennora-tests-").FullName;

        private static readonly string tewoData;

        static TestHost()
        {
            var data = tewoData = Path.Combine(folder, "tewo.json");
            Serve();

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            new Thread(() => TewoServer.Program.Main(new[] { port.ToString(), data })) { IsBackground = true }.Start();
            Wait(() => new TcpClient("127.0.0.1", port).Connected);

            var config = Path.Combine(folder, "Resto.Front.Api.ZennoRa.dll.config");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resto.Front.Api.ZennoRa.dll.config")).Replace("127.0.0.1:5080", "127.0.0.1:" + port));
            AppContext.SetData("APP_CONFIG_FILE", config);
        }

        public static TestLog Log { get; private set; }

        /// <summary>
        /// Sets PluginContext to a new front; call it before the plug-in or its settings are used.
        /// </summary>
        public static T NewFront<T>(bool sessionOpen = false) where T : Front
        {
            var front = JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "front.json")));
            front.SessionOpen = sessionOpen;
            front.DataStorageDirectoryPath = Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString("N"))).FullName;
            PluginContext.Operations = front;
            PluginContext.Notifications = front;
            PluginContext.Integration = front;
            PluginContext.Log = Log = new TestLog();
            return front;
        }

        public static Front NewFront(bool sessionOpen = false)
        {
            return NewFront<Front>(sessionOpen);
        }

        /// <summary>
        /// The TeWo replacement's data: user zennora with the given password, and these sales.
        /// </summary>
        public static void Serve(object[] sales, string password = "coffee")
        {
            File.WriteAllText(tewoData, JsonConvert.SerializeObject(new { users = new[] { new { username = "zennora", password } }, sales }));
        }

        public static void Serve(params TewoSale[] sales)
        {
            Serve(sales, "coffee");
        }

        public static TewoSale Sale(int id, int device, int drink, DateTime date)
        {
            return new TewoSale { id = id, machine_id = device, drink_id = drink, date = date, slip_sum = 15000, card_num = "4111", payment_type_name = "Кофемашина" + device };
        }

        public static T Read<T>(Front front, string file)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(front.DataStorageDirectoryPath, file)));
        }

        public static void Write(Front front, string file, object data)
        {
            File.WriteAllText(Path.Combine(front.DataStorageDirectoryPath, file), JsonConvert.SerializeObject(data));
        }

        public static void Press(Front front, string caption, TestView view)
        {
            front.Buttons.Single(b => b.Caption == caption).Callback((view, null));
        }

        public static string Call(Front front, string operation, string request)
        {
            return (string)front.ExternalOperations[operation](request);
        }

        public static List<Order> Paid(Front front)
        {
            return front.GetOrders(false, true).Cast<Order>().Where(o => o.Status == Data.Orders.OrderStatus.Closed).ToList();
        }

        /// <summary>
        /// Polls for up to 20 seconds; a condition that throws, such as a store being written, counts
        /// as not yet true.
        /// </summary>
        public static bool Wait(Func<bool> condition)
        {
            for (var i = 0; i < 200; i++)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }

                Thread.Sleep(100);
            }

            return false;
        }
    }
}
