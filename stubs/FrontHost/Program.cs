/*
 * Example front host, standing in for the front program that loads the plug-in: it points the
 * plug-in's settings at Resto.Front.Api.ZennoRa.dll.config, sets up PluginContext with the
 * in-memory front, creates the plug-in, reads typed commands from standard input until exit or
 * end of input, then disposes it. The log goes to standard error, popups to standard output.
 */
using Newtonsoft.Json;
using Resto.Front.Api.UI;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.FrontHost
{
    public class ConsoleLog : ILog
    {
        public void Info(string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} INFO  {message}");
        }

        public void Warn(string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} WARN  {message}");
        }

        public void Error(string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} ERROR {message}");
        }

        public void Error(string message, Exception exception)
        {
            Error($"{message}: {exception}");
        }
    }

    /// <summary>
    /// Popups print their title and text; the calendar takes a yyyy-MM-dd date from the next input
    /// line, and an empty line cancels it.
    /// </summary>
    public class ConsoleView : IViewManager
    {
        public void ShowOkPopup(string title, string message)
        {
            Console.WriteLine($"[{title}] {message}");
        }

        public void ShowErrorPopup(string title, string message)
        {
            Console.WriteLine($"[{title}] (error) {message}");
        }

        public DateTime? ShowCalendarPopup(DateTime initialDate, string title, DateTime minDate, DateTime maxDate)
        {
            Console.WriteLine($"[{title}] {minDate:yyyy-MM-dd}..{maxDate:yyyy-MM-dd}, empty line cancels:");
            var line = Console.ReadLine();
            return string.IsNullOrWhiteSpace(line) ? null : DateTime.ParseExact(line.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    public static class Program
    {
        private const string Commands = "commands: buttons | press <number or caption> | call <operation> <json> | open | close | orders | exit";

        public static void Main(string[] args)
        {
            // Set before the plug-in's settings are first read.
            AppContext.SetData("APP_CONFIG_FILE", Path.Combine(AppContext.BaseDirectory, "Resto.Front.Api.ZennoRa.dll.config"));

            var front = JsonConvert.DeserializeObject<Front>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "front.json")));
            front.DataStorageDirectoryPath = Directory.CreateDirectory("front-data").FullName;
            var view = new ConsoleView();

            PluginContext.Operations = front;
            PluginContext.Notifications = front;
            PluginContext.Integration = front;
            PluginContext.Log = new ConsoleLog();

            using (new ZennoRa.ZennoRa())
            {
                Console.WriteLine($"Plug-in started, session {(front.SessionOpen ? "open" : "closed")}, data in {front.DataStorageDirectoryPath}; {Commands}");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
                {
                    try
                    {
                        Run(front, view, line.Trim());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("failed: " + ex.Message);
                    }
                }
            }
        }

        private static void Run(Front front, ConsoleView view, string line)
        {
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            switch (parts.FirstOrDefault())
            {
                case "buttons":
                    for (var i = 0; i < front.Buttons.Count; i++)
                    {
                        Console.WriteLine($"{i + 1}. {front.Buttons[i].Caption}");
                    }
                    break;
                case "press":
                    var name = line.Substring("press".Length).Trim();
                    var button = int.TryParse(name, out var number) ? front.Buttons[number - 1] : front.Buttons.Single(b => b.Caption == name);
                    // Menu buttons get a null printer here, where the iiko front passes a receipt
                    // printer with the view.
                    button.Callback((view, null));
                    break;
                case "call":
                    Console.WriteLine(front.ExternalOperations[parts[1]](parts.Length > 2 ? parts[2] : "{}"));
                    break;
                case "open":
                    front.OpenSession(view);
                    break;
                case "close":
                    front.CloseSession(view);
                    break;
                case "orders":
                    foreach (Order order in front.GetOrders(true, true))
                    {
                        Console.WriteLine($"#{order.Number} {order.Status} sum {order.ResultSum} type {order.OrderType?.Name} origin {order.OriginName}: " +
                            string.Join(", ", order.Items.Select(i => $"{i.Amount} x {i.Product.Name} ({i.Product.Number}) at {i.Price}")) +
                            "; payments: " + string.Join(", ", order.Payments.Select(p => $"{p.PaymentType.Name} {p.Sum} card {p.CardNumber}")));
                    }
                    break;
                default:
                    Console.WriteLine(Commands);
                    break;
            }
        }
    }
}
