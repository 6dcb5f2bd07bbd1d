/*
 * One test for each job of the plug-in, then the rules they rest on. Each test creates the plug-in
 * on a new front, as the host does, and reads the outcome from the front's orders, the popups, the
 * answers of the external operations and the stores in the data folder.
 */
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.FrontHost;
using Resto.Front.Api.ZennoRa.Enums;
using Resto.Front.Api.ZennoRa.Helpers;
using Resto.Front.Api.ZennoRa.Models;
using Resto.Front.Api.ZennoRa.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Resto.Front.Api.ZennoRa.Tests.TestHost;

namespace Resto.Front.Api.ZennoRa.Tests
{
    using Front = Resto.Front.Api.FrontHost.Front;

    /// <summary>
    /// A front whose every payment item fails as if the order had been changed meanwhile.
    /// </summary>
    public class ModifiedFront : Front, IOperationService
    {
        /// <summary>
        /// Counts every call that reaches the throwing override, including retries; the
        /// entity-modified test expects 4, meaning the first attempt plus three more.
        /// </summary>
        public int PaymentAttempts { get; private set; }

        /// <summary>
        /// Listing IOperationService again in the base list re-implements the interface, so calls
        /// made through the interface land on this `new` method rather than on the hidden base
        /// method. The call always throws before anything is added.
        /// </summary>
        public new void AddPaymentItem(decimal sum, CardPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            PaymentAttempts++;
            throw new EntityModifiedException("Order was changed");
        }
    }

    /// <summary>
    /// A front whose first payment item waits until the test releases it.
    /// </summary>
    public class BlockingFront : Front, IOperationService
    {
        /// <summary>
        /// Set by the first payment attempt so that a test thread knows a payment is in progress
        /// before it starts competing calls.
        /// </summary>
        public ManualResetEventSlim Entered { get; } = new ManualResetEventSlim();

        /// <summary>
        /// Held unset by the test until it has made its competing calls; only the first payment
        /// waits on it.
        /// </summary>
        public ManualResetEventSlim Release { get; } = new ManualResetEventSlim();

        public new void AddPaymentItem(decimal sum, CardPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            // The earlier LoadSales calls in the skip test never pay anything, so this flag stays
            // unset until sale 82 is paid. Later calls find it set, skip the wait and pay
            // normally.
            if (!Entered.IsSet)
            {
                Entered.Set();
                Release.Wait();
            }

            // After the release, or on any later call, the item is added by the ordinary front, so
            // the order ends up paid.
            base.AddPaymentItem(sum, additionalData, paymentType, order, credentials);
        }
    }

    public class ZennoRaTests
    {
        /// <summary>
        /// Button captions are matched exactly by Press. They mean "export all sales since the
        /// start of the day" and "export all sales for a period".
        /// </summary>
        private const string CurrentDayButton = "Tewo: выгрузить все продажи с начала дня";
        private const string PeriodButton = "Tewo: выгрузить все продажи за период";

        /// <summary>
        /// Fixed once for the class, so every test and every Sale built from it shares the same
        /// midnight.
        /// </summary>
        private static readonly DateTime today = DateTime.Today;

        [Fact]
        public void StartPrunesOldStoresAndMovesLastUpdateToToday()
        {
            var front = NewFront();
            var oldOrder = front.Orders[0];
            // The sale dated 181 days back is expected to be pruned at start and the current one
            // kept.
            Write(front, "sales.json", new[] { Sale(1, 71, 343, DateTime.Now.AddDays(-181)), Sale(2, 71, 343, DateTime.Now) });
            // The 31-day-old error item points at an existing order, so pruning it is expected to
            // delete that order too. The current item has no order and stays.
            Write(front, "error.json", new[]
            {
                new ErrorSalesStorageItem { OrderId = oldOrder.Id, Sale = Sale(3, 71, 343, DateTime.Now.AddDays(-31)), Stage = SaleHandleStage.OrderCreated },
                new ErrorSalesStorageItem { Sale = Sale(4, 71, 777, DateTime.Now) }
            });
            // Yesterday at 18:00; the start is expected to move it to today's midnight, not to the
            // current time.
            Settings.Default.last_update = today.AddDays(-1).AddHours(18);

            using (new ZennoRa())
            {
                Assert.Equal(new[] { 2 }, Read<List<TewoSale>>(front, "sales.json").Select(s => s.id));
                Assert.Equal(new[] { 4 }, Read<List<ErrorSalesStorageItem>>(front, "error.json").Select(e => e.Sale.id));
                Assert.Equal(OrderStatus.Deleted, oldOrder.Status);
                Assert.Equal(today, Settings.Default.last_update);
            }
        }

        [Fact]
        public void SessionClosingStopsWorkersAndOpeningStartsThem()
        {
            var front = NewFront();
            Serve(Sale(10, 71, 343, today));
            Settings.Default.last_update = today;

            using (new ZennoRa())
            {
                // Without an open session no sales worker has run yet.
                Assert.False(Log.Has("HandleSalesBackgroundProcess"));

                front.OpenSession(null);
                // Opening the session starts the workers. The served sale gets paid and
                // last_update moves past midnight, which shows a completed run.
                Assert.True(Wait(() => Paid(front).Count == 1 && Settings.Default.last_update > today));

                front.CloseSession(null);
                // Closing the session must let both workers finish; the "completed" log lines
                // appear only after each one stops.
                Assert.True(Wait(() => Log.Has("HandleSalesBackgroundProcess completed") && Log.Has("HandleErrorSalesBackgroundProcess completed")));
            }

            // A worker started again right after a stop runs again.
            var runs = 0;
            // The first run comes right away. The 60000 interval is long enough that a second run
            // within Wait can only come from the restart.
            var worker = new PeriodicWorker(() => Interlocked.Increment(ref runs), 60000);
            Assert.True(Wait(() => runs == 1));
            worker.StopPeriodicWork();
            // Restarting straight after the stop must schedule an immediate run again rather than
            // stay stopped.
            worker.StartPeriodicWork();
            Assert.True(Wait(() => runs == 2));
            worker.Dispose();
        }

        [Fact]
        public void SalesWorkerTurnsFetchedSalesIntoPaidOrdersAndAdvancesLastUpdate()
        {
            // A device whose sales request fails keeps last_update, so the next run asks again.
            var front = NewFront(sessionOpen: true);
            // A sale with no product and a date that isn't a date, so the device's sales request
            // fails.
            Serve(new object[] { new { id = 19, machine_id = 71, date = "today" } });
            Settings.Default.last_update = today;
            using (new ZennoRa())
            {
                // The run ends with nothing paid and nothing stored as an error.
                Assert.True(Wait(() => Log.Has("Success: 0, Error: 0")));
            }

            Assert.True(Wait(() => Log.Has("HandleSalesBackgroundProcess completed")));
            // last_update must stay at midnight so the failed period is fetched again.
            Assert.Equal(today, Settings.Default.last_update);

            front = NewFront(sessionOpen: true);
            // Two devices, so both payment-type names and both product numbers are checked.
            Serve(Sale(20, 71, 343, today), Sale(21, 210, 409, today));
            Settings.Default.last_update = today;

            using (new ZennoRa())
            {
                Assert.True(Wait(() => Settings.Default.last_update > today));
                var orders = Paid(front);
                Assert.Equal(new[] { "343", "409" }, orders.Select(o => o.Items.Single().Product.Number));
                // The payment type is chosen by the device number appended to the "coffee machine"
                // name, as in 71 → "Кофемашина71".
                Assert.Equal(new[] { "Кофемашина71", "Кофемашина210" }, orders.Select(o => o.Payments.Single().PaymentType.Name));
                Assert.All(orders, o => Assert.Equal(150m, o.Payments.Single().Sum));
                // Successful sales are recorded in sales.json in order, which is what later runs
                // use to skip them.
                Assert.Equal(new[] { 20, 21 }, Read<List<TewoSale>>(front, "sales.json").Select(s => s.id));
            }
        }

        [Fact]
        public void ErrorWorkerResumesStoredSaleFromItsStageAndRemovesItWhenPaid()
        {
            var front = NewFront(sessionOpen: true);
            Serve();
            var order = front.Orders[0];
            // The stored order already has its item, so resuming at OrderCreated has only the
            // payment left to do.
            order.Items.Add((front.Products[0], 1, 150));
            Write(front, "error.json", new[] { new ErrorSalesStorageItem { OrderId = order.Id, Sale = Sale(30, 71, 343, DateTime.Now), Stage = SaleHandleStage.OrderCreated } });
            Settings.Default.last_update = today;

            using (new ZennoRa())
            {
                // Success shows up as the sale moving into sales.json.
                Assert.True(Wait(() => Read<List<TewoSale>>(front, "sales.json").Count == 1 && Settings.Default.last_update > today));
                Assert.Empty(Read<List<ErrorSalesStorageItem>>(front, "error.json"));
                Assert.Equal(OrderStatus.Closed, order.Status);
                // The stored order is reused and closed; no second order is created.
                Assert.Single(front.Orders);
            }
        }

        [Fact]
        public void CurrentDayButtonLoadsSalesSinceMidnight()
        {
            var front = NewFront();
            // Sale 40 falls one second before midnight and is left out. Sale 41 falls exactly at
            // midnight and is loaded, so the popup counts 1.
            Serve(Sale(40, 71, 343, today.AddSeconds(-1)), Sale(41, 71, 460, today));
            var view = new TestView();

            using (new ZennoRa())
            {
                Press(front, CurrentDayButton, view);

                // The popup text reads "Orders processed: 1, Errors: 0".
                Assert.Equal("Заказов обработано: 1, Ошибок: 0", view.Popups.Single());
                Assert.Equal("460", Paid(front).Single().Items.Single().Product.Number);
            }
        }

        [Fact]
        public void PeriodButtonLoadsTheChosenDaysAndNothingWhenCancelled()
        {
            var front = NewFront();
            Serve(Sale(50, 71, 343, today.AddDays(-2).AddSeconds(-1)), Sale(51, 71, 343, today.AddDays(-2)), Sale(52, 210, 409, today.AddDays(-1).AddHours(23)), Sale(53, 71, 343, today.AddHours(1)));
            var view = new TestView();

            using (new ZennoRa())
            {
                // A null date stands for a cancelled date picker, which must end the action
                // without any popup.
                view.Dates.Enqueue(null);
                Press(front, PeriodButton, view);
                Assert.Empty(view.Popups);

                // The first queued date is the start of the period and the second its end, which
                // covers both whole days.
                view.Dates.Enqueue(today.AddDays(-2));
                view.Dates.Enqueue(today.AddDays(-1));
                // Of the four sales, 50 is one second early and 53 falls today. Sale 51, at the
                // start of the first day, and sale 52, at 23:00 on the last day, are loaded.
                Press(front, PeriodButton, view);

                Assert.Equal("Заказов обработано: 2, Ошибок: 0", view.Popups.Single());
                Assert.Equal(2, Paid(front).Count);
            }
        }

        [Fact]
        public void LoadSalesOrdersAReversedRangeAndAnswersFalseOnBadJson()
        {
            var front = NewFront();
            Serve(Sale(60, 71, 343, today.AddDays(-5)), Sale(61, 71, 343, today.AddDays(-1)));

            using (new ZennoRa())
            {
                // "from" is later than "to". The range is expected to be put in order, giving
                // today-2 to today, which takes sale 61 from yesterday but not sale 60 from five
                // days back.
                var answer = JObject.Parse(Call(front, "LoadSales", $"{{\"from\":\"{today:yyyy-MM-dd}\",\"to\":\"{today.AddDays(-2):yyyy-MM-dd}\"}}"));
                Assert.True((bool)answer["success"]);
                Assert.Equal(1, (int)answer["data"]["success"]);
                Assert.Single(Paid(front));

                // Truncated JSON must give a false success flag rather than an exception out of
                // the operation.
                Assert.False((bool)JObject.Parse(Call(front, "LoadSales", "{\"from\":"))["success"]);
            }
        }

        [Fact]
        public void GetErrorSalesFiltersByDate()
        {
            var front = NewFront();
            Write(front, "error.json", new[]
            {
                new ErrorSalesStorageItem { Sale = Sale(70, 71, 777, today.AddDays(-3)) },
                new ErrorSalesStorageItem { Sale = Sale(71, 71, 777, today.AddDays(-1)) }
            });

            using (new ZennoRa())
            {
                // Only the item dated yesterday falls in the requested range; the one from three
                // days back is dropped.
                var answer = JObject.Parse(Call(front, "GetErrorSales", $"{{\"from\":\"{today.AddDays(-2):yyyy-MM-dd}\",\"to\":\"{today:yyyy-MM-dd}\"}}"));

                Assert.True((bool)answer["success"]);
                Assert.Equal(new[] { 71 }, answer["data"]["sales"].Select(s => (int)s["id"]));
            }
        }

        [Fact]
        public void CloseAllOrdersButtonDeletesOnlyNewOrders()
        {
            var front = NewFront();
            // The front starts with one New order. This Closed one must survive the "close all
            // orders" button.
            front.Orders.Add(new Order { Status = OrderStatus.Closed });

            using (new ZennoRa())
            {
                Press(front, "Закрыть все заказы", new TestView());
            }

            // Checked after dispose to show the button acted on the first order only.
            Assert.Equal(new[] { OrderStatus.Deleted, OrderStatus.Closed }, front.Orders.Select(o => o.Status));
        }

        [Fact]
        public void DisposeRemovesButtonsAndOperationsAndStopsWorkers()
        {
            var front = NewFront(sessionOpen: true);
            Serve();
            Settings.Default.last_update = today;
            var plugin = new ZennoRa();
            // Waiting for one completed run makes sure the workers are running before dispose.
            Assert.True(Wait(() => Settings.Default.last_update > today));

            // Dispose must remove everything the plugin registered on the front and stop both
            // workers.
            plugin.Dispose();

            Assert.Empty(front.Buttons);
            Assert.Empty(front.ExternalOperations);
            Assert.True(Wait(() => Log.Has("HandleSalesBackgroundProcess completed") && Log.Has("HandleErrorSalesBackgroundProcess completed")));
        }

        [Fact]
        public void SalesAlreadyHandledFailedOrInProgressAreSkipped()
        {
            var front = NewFront<BlockingFront>();
            // Sale 80 already appears as handled in sales.json and sale 81 sits in error.json, and
            // the server offers both again.
            Write(front, "sales.json", new[] { Sale(80, 71, 343, today) });
            Write(front, "error.json", new[] { new ErrorSalesStorageItem { Sale = Sale(81, 71, 343, today) } });
            Serve(Sale(80, 71, 343, today), Sale(81, 71, 343, today));

            using (new ZennoRa())
            {
                // An empty argument object loads without a given period.
                var answer = JObject.Parse(Call(front, "LoadSales", "{}"));

                // Neither sale is counted, no order is added and the error store is left as it
                // was.
                Assert.Equal(0, (int)answer["data"]["success"] + (int)answer["data"]["errors"]);
                Assert.Single(front.Orders);
                Assert.Single(Read<List<ErrorSalesStorageItem>>(front, "error.json"));

                // While one call pays sale 82, a second skips it and leaves it claimed for a third.
                Serve(Sale(82, 71, 343, today));
                // The first call blocks inside the payment of sale 82 and holds its claim.
                var first = Task.Run(() => Call(front, "LoadSales", "{}"));
                Assert.True(front.Entered.Wait(20000));
                // Both later calls must skip sale 82 while it is claimed; otherwise Entered being
                // set would let them pay it a second time.
                Call(front, "LoadSales", "{}");
                Call(front, "LoadSales", "{}");
                front.Release.Set();
                first.Wait();
                // Only the released first call pays sale 82.
                Assert.Single(Paid(front));
            }
        }

        [Fact]
        public void UnknownPaymentTypeDrinkOrProductEndsInErrorStoreAtStageDefault()
        {
            var front = NewFront();
            front.PaymentTypes.RemoveAll(p => p.Name == "Кофемашина210");
            front.Products.RemoveAll(p => p.Number == "460");
            // Sale 90's device 210 has lost its payment type and sale 92's product 460 is removed.
            // That leaves sale 91 with 777 as the drink case named by the test.
            Serve(Sale(90, 210, 343, today), Sale(91, 71, 777, today), Sale(92, 71, 460, today));

            using (new ZennoRa())
            {
                var answer = JObject.Parse(Call(front, "LoadSales", "{}"));

                Assert.Equal(3, (int)answer["data"]["errors"]);
                var errors = Read<List<ErrorSalesStorageItem>>(front, "error.json");
                Assert.Equal(new[] { 90, 91, 92 }, errors.Select(e => e.Sale.id).OrderBy(id => id));
                // Every failure happens before an order exists, so each item is stored at the
                // Default stage with no order id.
                Assert.All(errors, e => Assert.Equal((SaleHandleStage.Default, (Guid?)null), (e.Stage, e.OrderId)));
                Assert.Single(front.Orders);
            }
        }

        [Fact]
        public void EntityModifiedPaymentIsRetriedThenLeftAtStageOrderCreated()
        {
            var front = NewFront<ModifiedFront>();
            Serve(Sale(100, 71, 343, today));

            using (new ZennoRa())
            {
                Call(front, "LoadSales", "{}");

                // An entity-modified failure is retried; all four attempts throw.
                Assert.Equal(4, front.PaymentAttempts);
                var error = Read<List<ErrorSalesStorageItem>>(front, "error.json").Single();
                // Orders[1] is the order created for sale 100, and the stored item keeps it so a
                // later run can resume with the payment only.
                Assert.Equal((SaleHandleStage.OrderCreated, (Guid?)front.Orders[1].Id), (error.Stage, error.OrderId));
            }
        }

        [Fact]
        public void MissingPinUserGivesErrorPopupsAndFalseAnswer()
        {
            var front = NewFront();
            front.Users.Clear();
            Serve(Sale(110, 71, 343, today));
            var view = new TestView();

            using (new ZennoRa())
            {
                // Every registered button is pressed with the test view and no further argument.
                // The expected popups show there are three buttons.
                foreach (var button in front.Buttons.ToList())
                {
                    button.Callback((view, null));
                }

                // Each button reports "user not found" instead of acting.
                Assert.Equal(new[] { "Пользователь не найден", "Пользователь не найден", "Пользователь не найден" }, view.Popups);
                Assert.False((bool)JObject.Parse(Call(front, "LoadSales", "{}"))["success"]);
                // The close-all button did nothing either, so the first order stays New.
                Assert.Equal(OrderStatus.New, front.Orders.Single().Status);
            }
        }

        [Fact]
        public void RefusedTewoLoginGivesNoOrdersAndAFailedSalesRequestSkipsOnlyItsDevice()
        {
            var front = NewFront();
            // The extra argument gives the login failure the test name refers to, so no device is
            // asked for sales.
            Serve(new[] { Sale(120, 71, 343, today) }, "other");

            using (new ZennoRa())
            {
                var answer = JObject.Parse(Call(front, "LoadSales", "{}"));

                Assert.Equal(0, (int)answer["data"]["success"] + (int)answer["data"]["errors"]);
                Assert.Single(front.Orders);

                // The TeWo replacement fails device 71's export on a sale it can't read.
                Serve(new object[] { new { id = 121, machine_id = 71, date = "today" }, Sale(122, 210, 409, today) });
                answer = JObject.Parse(Call(front, "LoadSales", "{}"));
                Assert.True((bool)answer["success"]);
                // Device 210's sale is still paid although device 71's request failed.
                Assert.Equal("409", Paid(front).Single().Items.Single().Product.Number);
            }
        }

        [Fact]
        public void StorageSavesAndLoadsItsDataAndStartsEmptyOnBrokenFile()
        {
            // The front sets the data folder that Storage reads and writes.
            var front = NewFront();
            var storage = new Storage<List<TewoSale>>("round.json");
            storage.GetData().Add(Sale(130, 71, 343, today));
            storage.Save();

            // A fresh instance reads the file the first one saved.
            Assert.Equal(130, new Storage<List<TewoSale>>("round.json").GetData().Single().id);

            File.WriteAllText(Path.Combine(front.DataStorageDirectoryPath, "round.json"), "[{");
            // A broken file yields an empty list rather than an exception.
            Assert.Empty(new Storage<List<TewoSale>>("round.json").GetData());
        }
    }
}
