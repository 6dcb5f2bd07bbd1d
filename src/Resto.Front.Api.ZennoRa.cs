/*
 * Turns sales fetched per device through the tewo client into paid front orders, and keeps two
 * JSON stores: handled sales, used to skip duplicates, and failed sales, each kept with the order
 * id and the stage it reached so a later retry can resume. Sales arrive by three paths that all
 * end in HandleSalesInRange: a periodic worker that runs from the saved last_update up to now
 * while cafe sessions are open, two menu buttons, and the LoadSales external operation. A second
 * worker replays the failed store every five minutes through HandleErrorSale. Each sale is claimed
 * in the in-progress id set and checked against both stores. It is then mapped to a payment type
 * by device and to a product by drink id, and an order is created, given a payment item and paid.
 * The constructor parses the drink and device maps before it starts the workers, because every
 * handled sale looks them up.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.ZennoRa.Enums;
using Resto.Front.Api.ZennoRa.Helpers;
using Resto.Front.Api.ZennoRa.Models;
using Resto.Front.Api.ZennoRa.Properties;
using Resto.Front.Api.Plugins.Common.Helpers;
using Resto.Front.Api.ZennoRa.Logger;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Settings = Resto.Front.Api.ZennoRa.Properties.Settings;

namespace Resto.Front.Api.ZennoRa
{
    /// <summary>
    /// Front plugin that holds the workers, subscriptions and stores for its whole lifetime;
    /// Dispose releases them.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class ZennoRa : IFrontPlugin
    {
        #region Plugin fields
        /// <summary>
        /// Subscriptions and menu or operation registrations, popped and disposed in reverse order
        /// by Dispose.
        /// </summary>
        private Stack<IDisposable> subscriptions;
        /// <summary>
        /// Written by the session opening and closing callbacks; volatile so a write made on a
        /// notification thread is visible to other threads.
        /// </summary>
        private volatile bool cafeSessionOpened;
        /// <summary>
        /// Periodic fetch of new sales, null while stopped; it is swapped only through
        /// ReplaceWorker and StopWorker.
        /// </summary>
        private PeriodicWorker salesWorker;
        /// <summary>
        /// Periodic retry of stored failed sales every five minutes, null while stopped.
        /// </summary>
        private PeriodicWorker errorSalesWorker;

        /* Plugin constants and readonly */
        private static readonly PluginLogger _logger = new PluginLogger("ZennoRa");

        /* Plugin helpers */
        private readonly TeWo tewo = new TeWo(Settings.Default.server, Settings.Default.login, Settings.Default.password);

        /* Settings fields */
        private readonly Dictionary<string, string> drinks = new Dictionary<string, string>();
        /// <summary>
        /// Together with drinks, filled once from "id|value" settings entries. The keys here are
        /// the devices that HandleSalesInRange polls; the values are payment type names that
        /// HandleSale matches ignoring case.
        /// </summary>
        private readonly Dictionary<string, string> devicesPaymentTypes = new Dictionary<string, string>();

        /* Storage fields */
        private readonly object _salesSync = new object();
        /// <summary>
        /// Sales that were paid successfully, checked by id before handling so that a sale fetched
        /// again in an overlapping window is not ordered twice; guarded by _salesSync.
        /// </summary>
        private Storage<List<TewoSale>> _salesStorage = new Storage<List<TewoSale>>("sales.json");
        private readonly object _errorSalesSync = new object();
        /// <summary>
        /// Failed sales with the order id and SaleHandleStage they reached, which HandleErrorSale
        /// resumes from; guarded by _errorSalesSync.
        /// </summary>
        private Storage<List<ErrorSalesStorageItem>> _errorSalesStorage = new Storage<List<ErrorSalesStorageItem>>("error.json");

        private readonly object _handlingSalesLock = new object();
        /// <summary>
        /// Ids of sales being processed right now by any path (worker, button, external operation,
        /// error retry); while an id is in this set, other callers skip that sale.
        /// </summary>
        private HashSet<int> handlingSales = new HashSet<int>();

        #endregion

        #region Plugin logic

        /// <summary>
        /// Stores are trimmed and both maps parsed before RestartWorkers, because a worker run can
        /// handle sales and needs the maps and stores ready.
        /// </summary>
        public ZennoRa()
        {
            LogSettings();

            #region Migrations

            var today = DateTime.Now.Date;

            // If the saved last_update is before today's midnight, it moves to midnight. The
            // background worker then reaches back no further than one minute before the current
            // day. Example: saved yesterday 18:00, started today 09:00 → last_update becomes today
            // 00:00, and the first run fetches from 23:59 yesterday.
            if (today > Settings.Default.last_update)
            {
                _logger.Info($"Update settings by {nameof(Settings.Default.last_update)} change. {Settings.Default.last_update} -> {today}");

                Settings.Default.last_update = today;
                Settings.Default.Save();
            }

            #endregion

            subscriptions = new Stack<IDisposable>();

            var salesStorageDays = Settings.Default.sales_storage_days;
            // A value of zero or less keeps handled sales forever; otherwise anything dated before
            // now minus that many days is dropped, e.g. 30 at 10:00 today removes sales before
            // 10:00 thirty days ago.
            if (salesStorageDays > 0)
            {
                ClearSales(DateTime.Now.AddDays(-salesStorageDays));
            }

            var errorSalesStorageDays = Settings.Default.error_sales_storage_days;
            // Same cutoff rule for failed sales; ClearErrorSales also deletes the front orders
            // those entries still reference.
            if (errorSalesStorageDays > 0)
            {
                ClearErrorSales(DateTime.Now.AddDays(-errorSalesStorageDays));
            }

            InitDrinks();
            InitDevices();
            // InitUser only logs a missing or unauthorized PIN and the constructor continues; each
            // later handler fetches credentials itself and stops when they are null.
            InitUser();

            // Workers start here only when all cafe sessions are already open; otherwise the
            // CafeSessionOpening callback starts them.
            cafeSessionOpened = PluginContext.Operations.IsAllCafeSessionsOpen();

            if (cafeSessionOpened)
            {
                RestartWorkers();
            }

            // Closing a session stops both workers. Opening one disposes any running workers and
            // starts fresh ones. The buttons and external operations below stay available either
            // way.
            subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(ctx =>
            {
                cafeSessionOpened = false;
                StopWorkers();
            }));
            subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(ctx =>
            {
                cafeSessionOpened = true;
                RestartWorkers();
            }));

            // The first button covers today's midnight up to the click; the second asks for a
            // start and an end day.
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Tewo: выгрузить все продажи с начала дня", ctx => HandleCurrentDaySalesByButton(ctx)));
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Tewo: выгрузить все продажи за период", ctx => HandleDaySalesByButton(ctx)));
            // Both external operations take JSON text with optional From and To and answer with
            // JSON; the handlers define how missing or reversed bounds are treated.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "Resto.Front.Api.ZennoRa",
                "LoadSales",
                (args) => HandleSalesByExternalOperation(args)
                ));
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(
                "Resto.Front.Api.ZennoRa",
                "GetErrorSales",
                (args) => GetErrorSalesByExternalOperation(args)
                ));
            // Deletes every order in status New, not only orders created by this plugin.
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Закрыть все заказы", ctx => DeleteAllOrdersByButton(ctx)));
        }

        /// <summary>
        /// Logs the settings with the password and PIN reduced to set or empty; any failure is
        /// logged and ignored so it cannot stop the constructor.
        /// </summary>
        private void LogSettings()
        {
            try
            {
                var settings = Settings.Default;

                _logger.Info("Current settings: " +
                    $"server: {settings.server}, " +
                    $"login: {settings.login}, " +
                    $"password: {MaskSecret(settings.password)}, " +
                    $"{nameof(settings.devices)}: {settings.devices?.Count ?? 0}, " +
                    $"{nameof(settings.drinks)}: {settings.drinks?.Count ?? 0}, " +
                    $"{nameof(settings.timeout)}: {settings.timeout}, " +
                    $"table: {settings.table}, " +
                    $"order_type: {settings.order_type}, " +
                    $"order_source: {settings.order_source}, " +
                    $"{nameof(settings.disable_auto_sync)}: {settings.disable_auto_sync}, " +
                    $"{nameof(settings.sales_storage_days)}: {settings.sales_storage_days}, " +
                    $"{nameof(settings.error_sales_storage_days)}: {settings.error_sales_storage_days}, " +
                    $"{nameof(settings.last_update)}: {settings.last_update}, " +
                    $"pin: {MaskSecret(settings.pin)}");
            }
            catch (Exception ex)
            {
                _logger.Error("Error on log settings", ex);
            }
        }

        private static string MaskSecret(string value)
        {
            // Returns only "<set>" or "<empty>", so neither the value nor the length of a secret
            // reaches the log.
            return string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
        }

        /// <summary>
        /// Validation only: both failures are thrown and caught in this same method, so the outcome
        /// is a log entry and nothing is stored.
        /// </summary>
        private void InitUser()
        {
            try
            {
                if (string.IsNullOrEmpty(Settings.Default.pin))
                {
                    _logger.Error("PIN code is not set in settings");
                    throw new ArgumentException("pin is not set");
                }

                var user = CredentialsHelper.GetCredentials(Settings.Default.pin);
                if (user == null)
                {
                    _logger.Error("User is not authorized with pin");
                    throw new ApplicationException("User is not authorized with pin");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on get current user", ex);
            }
        }

        private void InitDrinks()
        {
            foreach (var drink in Settings.Default.drinks)
            {
                // Each entry is "drinkId|article", split at '|' into key and value. An entry with
                // no '|' makes split[1] throw IndexOutOfRangeException, and the exception leaves
                // the constructor because there is no try here. Duplicate keys keep the first
                // entry, e.g. "12|100" then "12|200" maps 12 to 100.
                var split = drink.Split('|');
                var id = split[0];
                var value = split[1];

                if (!drinks.ContainsKey(id))
                {
                    drinks.Add(id, value);
                }
            }

            _logger.Info($"Drinks: {string.Join(", ", drinks.Select(d => d.Key + ":" + d.Value))}");
        }

        private void InitDevices()
        {
            foreach (var device in Settings.Default.devices)
            {
                // Each entry is "deviceId|paymentTypeName", with the same split rules, the same
                // exception on an entry without '|', and the same first-wins handling of duplicate
                // device ids.
                var split = device.Split('|');
                var id = split[0];
                var value = split[1];

                if (!devicesPaymentTypes.ContainsKey(id))
                {
                    devicesPaymentTypes.Add(id, value);
                }
            }

            _logger.Info($"Devices: {string.Join(", ", devicesPaymentTypes.Select(d => d.Key + ":" + d.Value))}");
        }

        public void Dispose()
        {
            // A subscription whose Dispose throws is logged and the loop goes on, so one failure
            // does not leave the remaining registrations in place; the workers are stopped last.
            while (subscriptions.Count > 0)
            {
                var sub = subscriptions.Pop();

                if (sub != null)
                {
                    try
                    {
                        sub.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error on dispose subscription", ex);
                    }
                }
            }

            StopWorkers();
        }

        /* Tools */
        private void DeleteAllOrdersByButton((IViewManager viewManager, IReceiptPrinter printer) ctx)
        {
            // Deletion needs the PIN user; without it nothing is deleted and an error popup is
            // shown.
            var user = CredentialsHelper.GetCredentials(Settings.Default.pin);
            if (user == null)
            {
                _logger.Warn("Cannot close orders because user is not valid");
                ctx.viewManager.ShowErrorPopup("Ошибка", "Пользователь не найден");
                return;
            }

            // Only orders in status New are picked. Each delete below is tried on its own, so one
            // failure does not stop the rest.
            var unpaidOrders = from o in PluginContext.Operations.GetOrders(false, false)
                               where o.Status == OrderStatus.New
                               select o;

            foreach (var unpaidOrder in unpaidOrders)
            {
                try
                {
                    PluginContext.Operations.DeleteOrder(unpaidOrder, user);
                }
                catch (Exception ex)
                {
                    _logger.Error("Error on delete order by button", ex, "CloseOrdersButton");
                }
            }
        }

        /// <summary>
        /// Asks for a start day within the last year, then an end day; cancelling either calendar
        /// returns without loading anything.
        /// </summary>
        private void HandleDaySalesByButton((IViewManager viewManager, IReceiptPrinter printer) ctx)
        {
            _logger.Info($"Handle day sales by button");

            try
            {
                var user = CredentialsHelper.GetCredentials(Settings.Default.pin);
                if (user == null)
                {
                    _logger.Warn("Cannot load orders by button because user is not valid");
                    ctx.viewManager.ShowErrorPopup("Ошибка", "Пользователь не найден");
                    return;
                }

                var dateFrom = ctx.viewManager.ShowCalendarPopup(DateTime.Now, "Выберите начальный день для выгрузки продаж", DateTime.Today.AddYears(-1), DateTime.Today);
                _logger.Info("Choosen date from for load sales: " + dateFrom?.ToString("yyyy-MM-dd"));

                if (!dateFrom.HasValue)
                {
                    return;
                }

                // The second calendar's minimum is the chosen start day, so dateTo is never before
                // dateFrom.
                var dateTo = ctx.viewManager.ShowCalendarPopup(DateTime.Now, "Выберите конечный день для выгрузки продаж", dateFrom.Value, DateTime.Today);
                _logger.Info("Choosen date to for load sales: " + dateTo?.ToString("yyyy-MM-dd"));
                if (!dateTo.HasValue)
                {
                    return;
                }

                // The range runs from the start day's midnight to the midnight after the end day,
                // so the whole end day is covered. Example: from the 3rd to the 5th → 3rd 00:00 to
                // 6th 00:00.
                var (success, error, _) = HandleSalesInRange(dateFrom.Value.Date, dateTo.Value.Date.AddDays(1), user);

                // The counts include only sales that reached an outcome; sales skipped as handled,
                // in progress or already failed appear in neither number.
                ctx.viewManager.ShowOkPopup("Jaldaria", $"Заказов обработано: {success}, Ошибок: {error}");
            }
            catch (Exception ex)
            {
                _logger.Error("Error on load orders by button", ex);
                ctx.viewManager.ShowOkPopup("Jaldaria", "Ошибка обработки заказов: " + ex.Message);
            }
        }

        private void HandleCurrentDaySalesByButton((IViewManager viewManager, IReceiptPrinter printer) ctx)
        {
            _logger.Info($"Handle current day sales by button");

            // The user check sits before the try, so a missing user shows the error popup instead
            // of reaching the catch.
            var user = CredentialsHelper.GetCredentials(Settings.Default.pin);
            if (user == null)
            {
                _logger.Warn("Cannot load orders by button because user is not valid");
                ctx.viewManager.ShowErrorPopup("Ошибка", "Пользователь не найден");
                return;
            }

            try
            {
                // From today's midnight up to the moment of the click.
                var (success, error, _) = HandleSalesInRange(DateTime.Now.Date, DateTime.Now, user);

                ctx.viewManager.ShowOkPopup("Jaldaria", $"Заказов обработано: {success}, Ошибок: {error}");
            }
            catch (Exception ex)
            {
                _logger.Error("Error on load orders by button", ex);
                ctx.viewManager.ShowOkPopup("Jaldaria", "Ошибка обработки заказов: " + ex.Message);
            }
        }

        /// <summary>
        /// Always answers with a serialized HandleSalesExtOperationResponse; any exception,
        /// including unparsable JSON, becomes Success=false with the exception message instead of
        /// reaching the caller.
        /// </summary>
        private string HandleSalesByExternalOperation((string Data, string Result, int State, Guid ObjKey) args)
        {
            string result = null;
            var requestString = args.Data;

            _logger.Info($"Handle sales by external operation: " + requestString);

            try
            {
                var request = JsonConvert.DeserializeObject<DateRangeRequest>(requestString);
                // A null request or missing bounds widen to DateTime.MinValue and
                // DateTime.MaxValue, so "{}" asks for every sale the source returns.
                var requestFrom = request?.From ?? DateTime.MinValue;
                var requestTo = request?.To ?? DateTime.MaxValue;

                // The bounds are put in order, so a reversed request is swapped: From the 10th and
                // To the 5th give from the 5th to the 10th. Equal bounds stay equal.
                var from = requestFrom < requestTo ? requestFrom : requestTo;
                var to = requestTo > requestFrom ? requestTo : requestFrom;
                var user = CredentialsHelper.GetCredentials(Settings.Default.pin);

                // A missing user is reported as Success=false in the JSON rather than as an
                // exception.
                if (user == null)
                {
                    _logger.Warn("Cannot load orders by external operation because user is not valid");
                    result = JsonConvert.SerializeObject(new HandleSalesExtOperationResponse
                    {
                        Success = false,
                        Description = "Пользователь не найден"
                    }, new JsonSerializerSettings()
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    });
                }
                else
                {
                    // Success=true only means the range was processed; sales that failed are
                    // counted in Errors.
                    var (success, error, _) = HandleSalesInRange(from, to, user);

                    result = JsonConvert.SerializeObject(new HandleSalesExtOperationResponse
                    {
                        Success = true,
                        Description = $"Загрузка продаж за период с {from} по {to} завершена. Обработано: {success}, Ошибок: {error}",
                        Data = new HandleSalesExtOperationResponseData
                        {
                            Success = success,
                            Errors = error
                        },
                    }, new JsonSerializerSettings()
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on handle sales by external operation: " + requestString, ex);
                result = JsonConvert.SerializeObject(new HandleSalesExtOperationResponse
                {
                    Success = false,
                    Description = ex.Message
                }, new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
            }

            return result;
        }

        /// <summary>
        /// Reads only the failed-sales store and does not contact the source. It uses the same null
        /// defaults and bound ordering as LoadSales, and both bounds are inclusive on the sale
        /// date.
        /// </summary>
        private string GetErrorSalesByExternalOperation((string Data, string Result, int State, Guid ObjKey) args)
        {
            string result = null;

            try
            {
                var request = JsonConvert.DeserializeObject<DateRangeRequest>(args.Data);
                var requestFrom = request?.From ?? DateTime.MinValue;
                var requestTo = request?.To ?? DateTime.MaxValue;

                var dateFrom = requestFrom < requestTo ? requestFrom : requestTo;
                var dateTo = requestTo > requestFrom ? requestTo : requestFrom;

                TewoSale[] errors;
                lock(_errorSalesSync)
                {
                    // Copied into an array under the lock, so the store's list can change
                    // afterwards without affecting the serialization below.
                    errors = _errorSalesStorage.GetData().Where(i => i.Sale.date >= dateFrom && i.Sale.date <= dateTo).Select(i => i.Sale).ToArray() ?? Array.Empty<TewoSale>();
                }

                result = JsonConvert.SerializeObject(new ErrorSalesExtOperationResponse
                {
                    Success = true,
                    Description = $"Найдено {errors.Length} необработанных продаж",
                    Data = new ErrorSalesExtOperationResponseData
                    {
                        Sales = errors
                    },
                }, new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
            }
            catch (Exception ex)
            {
                _logger.Error("Error on get error sales by external operation: " + args.Data, ex);
                result = JsonConvert.SerializeObject(new ErrorSalesExtOperationResponse
                {
                    Success = false,
                    Description = ex.Message
                }, new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
            }

            return result;
        }

        /* Sales */
        private void ClearSales(DateTime to)
        {
            _logger.Info($"Clear sales from storage older than {to}");
            var removed = 0;

            try
            {
                lock(_salesSync)
                {
                    // Removes handled sales dated strictly before the cutoff and saves only when
                    // something was removed.
                    removed = _salesStorage.GetData().RemoveAll(s => s.date < to);
                    if (removed > 0)
                    {
                        _salesStorage.Save();
                    }
                }

                _logger.Info($"Remove {removed} sales from storage");
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on delete sales older than {to}", ex);
            }
        }

        /// <summary>
        /// Works in three steps: collect old entries, delete the orders they still reference, then
        /// remove the entries by sale id. The front API calls run outside the store lock.
        /// </summary>
        private void ClearErrorSales(DateTime to)
        {
            _logger.Info($"Clear error sales from storage older than {to}");
            var removed = 0;

            try
            {
                List<ErrorSalesStorageItem> removingErrorSales;

                lock(_errorSalesStorage)
                {
                    // An entry with a null Sale fails the lifted date comparison and is not
                    // collected here, but the removal below drops it whenever anything else was
                    // collected.
                    removingErrorSales = _errorSalesStorage.GetData().Where(s => s.Sale?.date < to).ToList() ?? new List<ErrorSalesStorageItem>();
                }

                if (removingErrorSales?.Count > 0)
                {
                    foreach (var removingError in removingErrorSales)
                    {
                        if (removingError.OrderId.HasValue)
                        {
                            try
                            {
                                // Any exception while fetching credentials, finding or deleting
                                // the order is logged for that entry only, and the entry is still
                                // removed below.
                                PluginContext.Operations.DeleteOrder(PluginContext.Operations.GetOrderById(removingError.OrderId.Value), CredentialsHelper.GetCredentials(Settings.Default.pin));
                            }
                            catch (Exception ex)
                            {
                                _logger.ErrorOrder($"Error on delete order for error sale '{removingError.Sale?.id}' during clear old error sales", removingError.OrderId, ex);
                            }
                        }
                    }

                    // Removal goes by sale id, so an entry with the same id added in the meantime
                    // is removed as well.
                    var saleIdsToRemove = removingErrorSales.Select(s => s.Sale?.id).ToHashSet();

                    lock (_errorSalesStorage)
                    {
                        removed = _errorSalesStorage.GetData().RemoveAll(e => e.Sale == null || saleIdsToRemove.Contains(e.Sale.id));
                        if (removed > 0)
                        {
                            _errorSalesStorage.Save();
                        }
                    }

                    _logger.Info($"Remove {removed} error sales from storage");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on delete error sales older than {to}", ex);
            }
        }

        /* Backround functions */
        private void RestartWorkers()
        {
            // With auto sync disabled, no worker is created here, so sales load only through the
            // buttons and LoadSales, and failed sales are not retried automatically.
            if (Settings.Default.disable_auto_sync)
            {
                _logger.Info("Auto sync is disabled by settings");
                return;
            }

            _logger.InfoCallerOnly();

            // The interval is the timeout setting in milliseconds, e.g. a two-minute timeout gives
            // 120000.
            ReplaceWorker(ref salesWorker, new PeriodicWorker(
                HandleSalesBackgroundProcess,
                (int)Settings.Default.timeout.TotalMilliseconds,
                false,
                true
            ));

            ReplaceWorker(ref errorSalesWorker, new PeriodicWorker(
                HandleErrorSalesBackgroundProcess,
                (int)TimeSpan.FromMinutes(5).TotalMilliseconds,
                false,
                true
            ));
        }

        private static void ReplaceWorker(ref PeriodicWorker worker, PeriodicWorker newWorker)
        {
            // Interlocked.Exchange swaps the field and returns the previous worker in one step, so
            // when open and close notifications overlap, each worker is disposed by exactly one
            // caller.
            var oldWorker = Interlocked.Exchange(ref worker, newWorker);
            oldWorker?.Dispose();
        }

        private static void StopWorker(ref PeriodicWorker worker)
        {
            // Same atomic swap, leaving null so a later RestartWorkers or StopWorkers finds
            // nothing to dispose.
            var oldWorker = Interlocked.Exchange(ref worker, null);
            oldWorker?.Dispose();
        }

        private void StopWorkers()
        {
            _logger.InfoCallerOnly();

            StopWorker(ref salesWorker);
            StopWorker(ref errorSalesWorker);
        }

        private void HandleSalesBackgroundProcess()
        {
            try
            {
                // With no valid PIN user, the run does nothing and last_update stays, so the next
                // run covers the missed time.
                var user = CredentialsHelper.GetCredentials(Settings.Default.pin);
                if (user == null)
                {
                    return;
                }

                var from = Settings.Default.last_update;
                var to = DateTime.Now;

                // The window is widened by one minute on each side: last_update 12:00 and now
                // 12:05 give 11:59 to 12:06. Sales in the overlap with the previous window are
                // already in the handled or failed store, so HandleSale skips them.
                var handled = HandleSalesInRange(from.AddMinutes(-1), to.AddMinutes(1), user);

                _logger.Info($"Success: {handled.Success}, Error: {handled.Errors}");

                // last_update advances only after HandleSalesInRange returns with every device
                // fetched; an exception or a device's fetch error keeps the old value, so the next
                // run asks again from it. It takes the time captured before the fetch, so sales
                // arriving during the fetch fall into the next window.
                Settings.Default.last_update = handled.Failed ? from : to;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on handling sales", ex);
            }
        }

        private void HandleErrorSalesBackgroundProcess()
        {
            try
            {
                var user = CredentialsHelper.GetCredentials(Settings.Default.pin);
                if (user == null)
                {
                    return;
                }

                List<ErrorSalesStorageItem> errorSales;
                lock(_errorSalesSync)
                {
                    // Works on a copy of the list because HandleErrorSale removes entries from the
                    // store while this loop runs.
                    errorSales = _errorSalesStorage.GetData().ToList();
                }

                if (errorSales?.Count > 0)
                {
                    foreach (var errorSale in errorSales)
                    {
                        // A success removes the entry from the store; a failure leaves it, with
                        // whatever progress was saved, for the next run.
                        HandleErrorSale(errorSale, user);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on handling error sales", ex);
            }
        }

        /* Common functions */
        private (int Success, int Errors, bool Failed) HandleSalesInRange(DateTime from, DateTime to, ICredentials user)
        {
            // Sums the per-device counts over the devices from settings: device A with 3 and 1 and
            // device B with 2 and 0 give 5 and 1.
            int success = 0,
                error = 0;
            var failed = false;
            _logger.Info($"Handle sales from: {from}, to: {to}");

            foreach (var item in devicesPaymentTypes)
            {
                var (s, e, f) = HandleDeviceSales(item.Key, from, to, user);
                success += s;
                error += e;
                failed |= f;
            }

            return (success, error, failed);
        }

        /// <summary>
        /// A fetch error and an empty result both return 0 and 0, so in the totals a failing device
        /// looks the same as one without sales; only Failed tells them apart.
        /// </summary>
        private (int Success, int Errors, bool Failed) HandleDeviceSales(string device, DateTime from, DateTime to, ICredentials user)
        {
            _logger.Info("Device: " + device);

            var success = 0;
            var error = 0;

            var sales = tewo.GetSales(from, to, device, out string getSalesError);
            if (!string.IsNullOrEmpty(getSalesError))
            {
                _logger.Info("Skip for device '" + device + "' because of error: " + getSalesError);
                return (success, error, true);
            }

            if (sales == null || sales.Count == 0)
            {
                _logger.Info("Skip for device '" + device + "' because sales from tewo is empty");
                return (success, error, false);
            }

            foreach (var sale in sales)
            {
                var res = HandleSale(device, sale, user);
                // A null result means the sale was skipped and is counted neither as success nor
                // as error.
                if (res.HasValue)
                {
                    if (res.Value)
                    {
                        success++;
                    }
                    else
                    {
                        error++;
                    }
                }
            }

            return (success, error, false);
        }

        /// <summary>
        /// Returns null when the sale was skipped (in progress, already handled, or already in the
        /// failed store), false when it failed after those checks, and true when the order was
        /// paid. The finally block turns true into a handled-store entry and false into a
        /// failed-store entry with the order id and stage reached.
        /// </summary>
        private bool? HandleSale(string device, TewoSale sale, ICredentials user)
        {
            var res = default(bool?);
            var claimed = false;
            IOrder order = null;

            var stage = SaleHandleStage.Default;

            try
            {
                // The device is always a key of devicesPaymentTypes here, because
                // HandleSalesInRange passes only those keys. The name is written onto the sale so
                // that it is stored with it and HandleErrorSale can use it without the device.
                var paymentTypeName = devicesPaymentTypes[device];

                _logger.Info($"Sale: {sale.id}, paymentType: {paymentTypeName}");

                sale.payment_type_name = paymentTypeName;

                // The sale is claimed first, so two paths fetching overlapping ranges at the same
                // moment do not both create an order for it.
                lock (_handlingSalesLock)
                {
                    if (handlingSales.Contains(sale.id))
                    {
                        _logger.Info($"Sale '{sale.id}' is handling");
                        return res;
                    }
                    else
                    {
                        handlingSales.Add(sale.id);
                        claimed = true;
                    }
                }

                lock(_salesSync)
                {
                    if (_salesStorage.GetData().FirstOrDefault(a => a.id == sale.id) != null)
                    {
                        _logger.Info($"Sale '{sale.id}' is already handled");
                        return res;
                    }
                }

                lock (_errorSalesSync)
                {
                    // A sale already in the failed store is left to the error worker instead of
                    // being ordered again.
                    if (_errorSalesStorage.GetData().FirstOrDefault(a => a.Sale.id == sale.id) != null)
                    {
                        _logger.Info($"Sale '{sale.id}' is already in error sales");
                        return res;
                    }
                }

                // From here on every early return records a failure. While stage is still Default
                // and no order exists, the failed entry holds a null order id, and the error
                // worker starts over with a new order.
                res = false;

                // The payment type is matched by name, case-insensitively through ToLower on both
                // sides.
                var paymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(a => a.Name.ToLower() == sale.payment_type_name.ToLower());
                if (paymentType == null)
                {
                    _logger.Warn($"Cannot find payment type '{sale.payment_type_name}' for sale '{sale.id}'");
                    return res;
                }

                // The drink id as text is the key; its value is the product article compared with
                // IProduct.Number below.
                if (!drinks.TryGetValue(sale.drink_id.ToString(), out var article))
                {
                    _logger.Warn($"Cannot find drink '{sale.drink_id}' for sale '{sale.id}'");
                    return res;
                }

                var product = PluginContext.Operations.GetAllProducts().FirstOrDefault(a => a.Number == article);
                if (product == null)
                {
                    _logger.Info($"Cannot find iiko product with number: {article} for sale '{sale.id}'");
                    return res;
                }

                // The stage checks run in sequence within one call; stage records how far the sale
                // got, so a failure stores the right resume point.
                if (stage == SaleHandleStage.Default)
                {
                    try
                    {
                        // One unit at slip_sum / 100 as the price, e.g. a slip_sum of 15000 gives
                        // 150. A null order or a thrown exception counts as a failure at stage
                        // Default.
                        order = CreateOrder(product, 1, (decimal)sale.slip_sum / 100, user);

                        if (order == null)
                        {
                            _logger.Info($"Order is null for sale '{sale.id}'");
                            return res;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Error on create order for sale: {sale.id}", ex);
                        return res;
                    }

                    stage = SaleHandleStage.OrderCreated;
                }

                if (stage == SaleHandleStage.OrderCreated)
                {
                    // EntityModifiedException is retried: the first attempt plus three retries,
                    // four in total. The fourth failure gives up at stage OrderCreated, so the
                    // error worker later adds the payment to the same order. Any other exception
                    // gives up at once.
                    var iteration = 0;
                    while (true)
                    {
                        try
                        {
                            _logger.InfoOrder($"Add payment item '{paymentType.Name}'", order);
                            // The order is read again by id on each attempt, so a retry works on
                            // its current state; the payment amount is the order's current
                            // ResultSum.
                            PluginContext.Operations.AddPaymentItem(
                                PluginContext.Operations.GetOrderById(order.Id).ResultSum,
                                new CardPaymentItemAdditionalData
                                {
                                    CardNumber = sale.card_num
                                },
                                paymentType,
                                PluginContext.Operations.GetOrderById(order.Id),
                                user
                            );

                            break;
                        }
                        catch (EntityModifiedException ex)
                        {
                            if (iteration >= 3)
                            {
                                _logger.ErrorOrder($"Error on add payment item for sale: {sale.id}", order.Id, ex);
                                return res;
                            }

                            _logger.WarnOrder($"Error on add payment item '{paymentType.Name}' for sale: {sale.id}. Retry {(++iteration)}/3", order.Id);
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorOrder($"Error on add payment item for sale: {sale.id}", order.Id, ex);
                            return res;
                        }
                    }

                    stage = SaleHandleStage.PaymentAdded;
                }

                if (stage == SaleHandleStage.PaymentAdded)
                {
                    try
                    {
                        PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), true, user);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder("Error on processing payment", order.Id, ex);

                        // Stage and order are cleared before the delete, so the failed entry
                        // stores no order id and stage Default, and the retry builds a new order
                        // instead of pointing at the deleted one.
                        var failedOrderId = order.Id;
                        stage = SaleHandleStage.Default;
                        order = null;

                        try
                        {
                            PluginContext.Operations.DeleteOrder(PluginContext.Operations.GetOrderById(failedOrderId), user);
                        }
                        catch (Exception ex2)
                        {
                            _logger.Error($"Error on delete order for sale: {sale.id}", ex2);
                        }

                        return res;
                    }

                    stage = SaleHandleStage.Paid;
                }

                // Stage can only be Paid here after PayOrder completed, because its failure
                // returned above.
                if (stage == SaleHandleStage.Paid)
                {
                    _logger.InfoOrder($"Sale '{sale.id}' is handled successfully", order);
                    res = true;
                }

                return res;
            }
            catch (Exception ex)
            {
                // An unexpected exception anywhere, such as a device key missing from the map,
                // counts as a failure and records the stage and order reached so far.
                _logger.Error($"Error on handle sale: '{sale.id}'", ex);
                res = false;
                return res;
            }
            finally
            {
                // A null result, meaning the sale was skipped, writes to neither store.
                if (res == true)
                {
                    AddSaleToSales(sale);
                    RemoveSaleFromErrorSales(sale);
                }
                else if (res == false)
                {
                    // order?.Id is null when no order was created or when the payment failure
                    // cleared it.
                    AddSaleToErrorSales(order?.Id, sale, stage);
                }

                lock (_handlingSalesLock)
                {
                    // The claim is released on every exit that took it, so the sale can be handled
                    // again later; a call that found it in progress leaves the other call's claim.
                    if (claimed)
                    {
                        handlingSales.Remove(sale.id);
                    }
                }
            }
        }

        /// <summary>
        /// Resumes one failed-store entry from its saved stage. After each step it sets the entry's
        /// OrderId and Stage and saves the store, so progress is kept if a later step fails.
        /// Returns true when the order is paid or the sale is already in the handled store; false
        /// leaves the entry for the next run.
        /// </summary>
        private bool HandleErrorSale(ErrorSalesStorageItem errorStorageSale, ICredentials user)
        {
            var res = false;
            var claimed = false;
            IOrder order = null;

            var sale = errorStorageSale.Sale;
            try
            {
                _logger.Info($"Error sale: {sale.id}, paymentType: {sale.payment_type_name}");

                lock (_handlingSalesLock)
                {
                    if (handlingSales.Contains(sale.id))
                    {
                        _logger.Info($"Error sale '{sale.id}' is handling");
                        return res;
                    }
                    else
                    {
                        handlingSales.Add(sale.id);
                        claimed = true;
                    }
                }

                // A sale that reached the handled store by another path counts as success, so the
                // finally block drops its failed entry.
                lock (_salesSync)
                {
                    if (_salesStorage.GetData().FirstOrDefault(a => a.id == sale.id) != null)
                    {
                        _logger.Info($"Error sale '{sale.id}' is already handled");
                        res = true;
                        return res;
                    }
                }

                // Uses the payment_type_name stored on the sale, not the device map, so the device
                // settings in effect now do not change which payment type a stored sale gets.
                var paymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(a => a.Name.ToLower() == sale.payment_type_name.ToLower());
                if (paymentType == null)
                {
                    _logger.Warn($"Cannot find payment type '{sale.payment_type_name}' for error sale '{sale.id}'");
                    return res;
                }

                if (!drinks.TryGetValue(sale.drink_id.ToString(), out var article))
                {
                    _logger.Warn($"Cannot find drink '{sale.drink_id}' for error sale '{sale.id}'");
                    return res;
                }

                var product = PluginContext.Operations.GetAllProducts().FirstOrDefault(a => a.Number == article);
                if (product == null)
                {
                    _logger.Info($"Cannot find iiko product with number: {article} for error sale '{sale.id}'");
                    return res;
                }

                if (errorStorageSale.OrderId != null)
                {
                    // TryGetOrderById yields null for an order that no longer exists, which leads
                    // to a new order below.
                    order = PluginContext.Operations.TryGetOrderById(errorStorageSale.OrderId.Value);
                }

                // A new order is made when the stored one is gone or the entry is at Default. If
                // the order vanished at a later stage, the entry drops back to OrderCreated and
                // the payment is added to the new order.
                if (order == null || errorStorageSale.Stage == SaleHandleStage.Default)
                {
                    try
                    {
                        order = CreateOrder(product, 1, (decimal)sale.slip_sum / 100, user);

                        if (order == null)
                        {
                            _logger.Info($"Order is null for sale {sale.id}");
                            return res;
                        }

                        // Saved before the payment step, so if that step fails, the next run
                        // reuses this order instead of creating another.
                        errorStorageSale.OrderId = order.Id;
                        errorStorageSale.Stage = SaleHandleStage.OrderCreated;
                        lock (_errorSalesSync)
                        {
                            _errorSalesStorage.Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Error on create order for sale: {sale.id}", ex);
                        return res;
                    }
                }

                if (errorStorageSale.Stage == SaleHandleStage.OrderCreated)
                {
                    // Same retry rule as in HandleSale: four attempts on EntityModifiedException,
                    // then the entry stays at OrderCreated.
                    var iteration = 0;
                    while (true)
                    {
                        try
                        {
                            _logger.InfoOrder($"Add payment item '{paymentType.Name}'", order);
                            PluginContext.Operations.AddPaymentItem(
                                PluginContext.Operations.GetOrderById(order.Id).ResultSum,
                                new CardPaymentItemAdditionalData
                                {
                                    CardNumber = sale.card_num
                                },
                                paymentType,
                                PluginContext.Operations.GetOrderById(order.Id),
                                user
                            );

                            // Marked and saved right after the payment item, so a later PayOrder
                            // failure resumes at paying instead of adding a second payment.
                            errorStorageSale.Stage = SaleHandleStage.PaymentAdded;
                            lock (_errorSalesSync)
                            {
                                _errorSalesStorage.Save();
                            }

                            break;
                        }
                        catch (EntityModifiedException ex)
                        {
                            if (iteration >= 3)
                            {
                                _logger.ErrorOrder($"Error on add payment item for sale: {sale.id}", order.Id, ex);
                                return res;
                            }

                            _logger.WarnOrder($"Error on add payment item '{paymentType.Name}' for sale: {sale.id}. Retry {(++iteration)}/3", order.Id);
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorOrder($"Error on add payment item for error sale '{sale.id}'", order.Id, ex);
                            return res;
                        }
                    }
                }

                if (errorStorageSale.Stage == SaleHandleStage.PaymentAdded)
                {
                    try
                    {
                        PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), true, user);
                        errorStorageSale.Stage = SaleHandleStage.Paid;
                    }
                    catch (PaymentActionFailedException ex)
                    {
                        _logger.ErrorOrder($"Payment action failed for error sale '{sale.id}'", order.Id, ex);
                        return res;
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder($"Error on processing payment for error sale '{sale.id}'", order.Id, ex);

                        // Any other payment exception resets the entry to Default and saves it
                        // before deleting the order, so the next run creates a new order.
                        errorStorageSale.OrderId = null;
                        errorStorageSale.Stage = SaleHandleStage.Default;
                        lock (_errorSalesSync)
                        {
                            _errorSalesStorage.Save();
                        }

                        try
                        {
                            PluginContext.Operations.DeleteOrder(PluginContext.Operations.GetOrderById(order.Id), user);
                        }
                        catch (Exception ex2)
                        {
                            _logger.ErrorOrder($"Error on delete order for error sale '{sale.id}'", order.Id, ex2);
                        }

                        return res;
                    }
                }

                if (errorStorageSale.Stage == SaleHandleStage.Paid)
                {
                    _logger.InfoOrder($"Error sale '{sale.id}' is handled successfully", order);
                    res = true;
                }

                return res;
            }
            catch (Exception ex)
            {
                // An unexpected exception leaves the entry in the store with whatever stage was
                // last saved.
                _logger.ErrorOrder($"Error on handle error sale: '{errorStorageSale.Sale?.id}'", errorStorageSale.OrderId, ex);
                return res;
            }
            finally
            {
                // On success the sale moves from the failed store to the handled store. On failure
                // nothing is written here, since progress was saved step by step.
                if (res)
                {
                    AddSaleToSales(errorStorageSale.Sale);
                    RemoveSaleFromErrorSales(errorStorageSale.Sale);
                }

                lock (_handlingSalesLock)
                {
                    if (claimed)
                    {
                        handlingSales.Remove(errorStorageSale.Sale.id);
                    }
                }
            }
        }

        /// <summary>
        /// Appends without a duplicate check; HandleSale and HandleErrorSale look the id up in this
        /// store before they reach this point.
        /// </summary>
        private void AddSaleToSales(TewoSale addedSale)
        {
            try
            {
                lock(_salesSync)
                {
                    _salesStorage.GetData().Add(addedSale);
                    _salesStorage.Save();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on add sale '{addedSale.id}' to storage", ex);
            }
        }

        /// <summary>
        /// orderId may be null, meaning the retry has no order to reuse and starts from a new one.
        /// </summary>
        private void AddSaleToErrorSales(Guid? orderId, TewoSale addedSale, SaleHandleStage stage)
        {
            try
            {
                _logger.InfoOrder($"Add sale '{addedSale.id}' (stage: {stage}) to errors", orderId);

                lock (_errorSalesSync)
                {
                    _errorSalesStorage.GetData().Add(new ErrorSalesStorageItem
                    {
                        OrderId = orderId,
                        Sale = addedSale,
                        Stage = stage
                    });
                    _errorSalesStorage.Save();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on add sale '{addedSale.id}' to error sales", ex);
            }
        }

        private void RemoveSaleFromErrorSales(TewoSale sale)
        {
            try
            {
                var removed = 0;

                lock (_errorSalesSync)
                {
                    // Removes every entry with this sale id and saves the store even when none
                    // matched.
                    removed = _errorSalesStorage.GetData().RemoveAll(a => a.Sale?.id == sale.id);
                    _errorSalesStorage.Save();
                }

                if (removed > 0)
                {
                    _logger.Info($"Remove sale '{sale.id}' from error sales");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on remove sale '{sale.id}' from error sales", ex);
            }
        }

        /// <summary>
        /// Builds a one-guest, one-line order in a single edit session and submits it as the given
        /// user. Returns the submitted order, or null on any exception; callers treat null as a
        /// failure.
        /// </summary>
        private IOrder CreateOrder(IProduct product, decimal amount, decimal price, ICredentials user)
        {
            try
            {
                var session = PluginContext.Operations.CreateEditSession();

                // The table is found by comparing its number as text with the table setting, e.g.
                // the setting "5" matches table 5.
                var table = PluginContext.Operations.GetTables().FirstOrDefault(a => (a.Number.ToString() ?? "") == Settings.Default.table);
                var order = session.CreateOrder(table);
                var orderGuest = session.AddOrderGuest("Гость1", order);

                if (!string.IsNullOrEmpty(Settings.Default.order_type))
                {
                    // The order type is matched by exact name and is set only when the setting is
                    // not empty.
                    session.SetOrderType(PluginContext.Operations.GetOrderTypes().FirstOrDefault(a => a.Name == Settings.Default.order_type), order);
                }

                if (!string.IsNullOrEmpty(Settings.Default.order_source))
                {
                    session.ChangeOrderOriginName(Settings.Default.order_source, order);
                }

                session.AddOrderProductItem(amount, product, order, orderGuest, null, OrderItemCourse.NotSetIndex, price);
                // Stores the order_source setting in the order's external data under this plugin's
                // key, even when the setting is empty.
                session.AddOrderExternalData("Resto.Front.Api.ZennoRa.OrderSource", Settings.Default.order_source, true, order);

                // Get(order) returns the submitted state of the order created in this session.
                return PluginContext.Operations.SubmitChanges(session, user).Get(order);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on create order with product: {product?.Name} on amount: {amount}", ex);
                return null;
            }
        }
        #endregion
    }
}
