/*
 * Imports drink sales that the tewo client returns for each configured device, and turns each sale
 * into an order in the Resto.Front.Api front with one product line, a card payment item and a
 * completed payment. The constructor refreshes the last_update setting and prunes both JSON-backed
 * storages. It then loads the drink and device maps and registers session handlers, menu buttons
 * and external operations on a stack that Dispose unwinds. While all cafe sessions are open, two
 * workers import new sales and resume entries from the error storage. Every import path shares
 * three things: the handlingSales claim set, the storage of finished sales, and the error storage,
 * which records how far a failed sale got.
 */
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.ZennoRa.Extensions;
using Resto.Front.Api.ZennoRa.Helpers;
using Resto.Front.Api.ZennoRa.Logger;
using Resto.Front.Api.ZennoRa.Models;
using Resto.Front.Api.ZennoRa.Properties;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.ZennoRa
{
	[PluginLicenseModuleId(21016318)]
	public class ZennoRa : IFrontPlugin, IDisposable
	{
		/// <summary>
		/// Each session subscription, menu button and external operation registration is pushed
		/// here, and Dispose pops them newest first.
		/// </summary>
		private readonly Stack<IDisposable> subscriptions;
		private static readonly PluginLogger _logger = new PluginLogger("ZennoRa");
		private volatile Boolean cafeSessionOpened = false;
		
		/// <summary>
		/// Null while no worker runs. RestartWorkers installs or replaces these fields, and
		/// StopWorkers and Dispose clear them.
		/// </summary>
		private PeriodicWorker _salesWorker = null;
		private PeriodicWorker _errorSalesWorker = null;
		
		/// <summary>
		/// Sales whose orders were paid. Every access to its list in this class takes _salesSync,
		/// and HandleSale and HandleErrorSale check it so a finished sale is never imported twice.
		/// </summary>
		private readonly object _salesSync = new object();
		private Storage<List<TewoSale>> _salesStorage = new Storage<List<TewoSale>>("sales.json");
		
		private readonly object _errorSalesSync = new object();
		/// <summary>
		/// Failed sales, each kept with the order id and SaleHandleStage it reached, so
		/// HandleErrorSale can resume from that step instead of starting over.
		/// </summary>
		private Storage<List<ErrorSalesStorageItem>> _errorSalesStorage = new Storage<List<ErrorSalesStorageItem>>("error.json");
		
		private readonly object _handlingSalesLock = new object();
		/// <summary>
		/// Ids of sales being processed right now. It is guarded by _handlingSalesLock, so the
		/// import worker, the error worker, the buttons and the external operation cannot work on
		/// the same sale at once.
		/// </summary>
		private HashSet<int> handlingSales = new HashSet<int>();

		private readonly TeWo tewo = new TeWo(Settings.Default.server, Settings.Default.login, Settings.Default.password);
		/// <summary>
		/// Filled by InitDrinks: tewo drink id mapped to the product Number looked up in HandleSale
		/// and HandleErrorSale.
		/// </summary>
		private readonly Dictionary<string, string> drinks = new Dictionary<string, string>();
		/// <summary>
		/// Filled by InitDevices: device name mapped to payment type name. Its keys are the devices
		/// queried by HandleSalesInRange.
		/// </summary>
		private readonly Dictionary<string,string> devicesPaymentTypes = new Dictionary<string, string>();
		
		
		public ZennoRa()
		{
			// Moves last_update up to today's midnight when it lies on an earlier day, so after a
			// restart the import worker never reaches back past the start of today. For example, a
			// value from yesterday at 18:40 becomes today 00:00, while a value from within today
			// is kept.
			var currentDate = DateTime.Now.Date;
			if (currentDate > Settings.Default.last_update)
			{
				Settings.Default.last_update = currentDate;
				_logger.Info($"Update settings by {nameof(Settings.Default.last_update)} change. {Settings.Default.last_update} -> {currentDate}");
				Settings.Default.Save();    
			}
			subscriptions = new Stack<IDisposable>();

			// A storage-days setting of zero or less keeps everything. With 7, the cutoff is the
			// current moment minus seven days.
			if (Settings.Default.sales_storage_days > 0)
			{
				ClearSales(DateTime.Now.AddDays(-Settings.Default.sales_storage_days));
			}
			if (Settings.Default.error_sales_storage_days > 0)
			{
				ClearErrorSales(DateTime.Now.AddDays(-Settings.Default.error_sales_storage_days));
			}
			
			// Both maps must be filled before RestartWorkers below, because the workers read them.
			InitDrinks();
			InitDevices();
			InitUser();
			_logger.Info($"Plugin is initializing. Settings: ({Settings.Default.ToPropertiesString()})");
			
			// The workers start here only if every session is already open. Otherwise the
			// CafeSessionOpening handler starts them later.
			cafeSessionOpened = PluginContext.Operations.IsAllCafeSessionsOpen();
			if (cafeSessionOpened)
			{
				RestartWorkers();
			}
			
			// Closing stops both workers and opening restarts them, so automatic imports run only
			// while a session is open. The buttons and external operations are not tied to this
			// flag.
			subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(
				((IReceiptPrinter, IViewManager) ctx) =>
				{
					cafeSessionOpened = false;
					StopWorkers();
				}));
			
			subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(
				((IReceiptPrinter, IViewManager) ctx) =>
				{
					cafeSessionOpened = true;
					RestartWorkers();
				}));

			subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(
				"Tewo: выгрузить все продажи с начала дня",
				(ctx) => { HandleCurrentDaySalesByButton(ctx); }));
			subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(
				"Tewo: выгрузить все продажи за период",
				(ctx) => { HandleDaySalesByButton(ctx); }));
			
			
			// Both external operations take and return JSON strings, and both read a
			// DateRangeRequest with From and To.
			subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(
				"Resto.Front.Api.ZennoRa",
				"LoadSales",
				(a) => HandleSalesByExternalOperation(a)));
			subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(
				"Resto.Front.Api.ZennoRa",
				"GetErrorSales",
				(a) => GetErrorSalesByExternalOperation(a)));
			
			subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(
				"Закрыть все заказы",
				(ctx) => { DeleteAllOrdersByButton(ctx); }));
		}

		private void InitUser()
		{
			try
			{
				// Both exceptions thrown here are caught and only logged, so the plugin still
				// loads without a PIN or with a PIN that does not authenticate.
				if (string.IsNullOrEmpty(Settings.Default.pin))
				{
					_logger.Error("PIN code is not set in settings");
					throw new ArgumentException("pin is not set");
				}

				if (PluginContext.Operations.AuthenticateByPin(Settings.Default.pin) is null)
				{
					_logger.Error($"User is not authorized with pin");
					throw new ApplicationException("User is not authorized with pin");
				}
			}
			catch (Exception e)
			{
				_logger.Error("Error on get current user", e);
			}
		}

		private void InitDrinks()
		{
			foreach (var d in Settings.Default.drinks)
			{
				// Each entry has the form 'drinkId|article', and for a repeated drinkId the first
				// entry wins. An entry without '|' makes split[1] throw out of the constructor.
				var split = d.Split('|');
				var drinkId = split[0];
				if (!drinks.ContainsKey(drinkId))
				{
					drinks.Add(drinkId, split[1]);
				}
			}

			_logger.Info($"Drinks: {string.Join(", ", drinks.Select(d => d.Key + ":" + d.Value))}");
		}
		
		private void InitDevices()
		{
			PluginContext.Operations.GetPaymentTypes();
			
			foreach (var d in Settings.Default.devices)
			{
				// Each entry has the form 'device|paymentTypeName', with the same rules as
				// InitDrinks. HandleSale matches the name case-insensitively.
				var split = d.Split('|');
				var device = split[0];
				var paymentType = split[1];
				if (!devicesPaymentTypes.ContainsKey(device))
				{
					devicesPaymentTypes.Add(device, paymentType);
				}
			}
			
			_logger.Info($"Devices: {string.Join(", ", devicesPaymentTypes.Select(d => d.Key + ":" + d.Value))}");
		}

		#region Button actions handlers

		private void DeleteAllOrdersByButton((IViewManager, IReceiptPrinter) ctx)
		{
			var user = PluginContext.Operations.AuthenticateByUser();
			if (user is null)
			{
				_logger.Warn($"Cannot close orders because user is not valid");
				ctx.Item1.ShowErrorPopup("Ошибка", "Пользователь не найден");
				return;
			}
			
			// Only orders with status New are deleted. A failure on one order is logged, and the
			// loop goes on to the next.
			var orders = PluginContext.Operations.GetOrders(false, false).Where(a => a.Status == OrderStatus.New);
			foreach (var order in orders)
			{
				try
				{
					PluginContext.Operations.DeleteOrder(order, user);
				}
				catch (Exception e)
				{
					_logger.Error($"Error on delete order by button", e, "CloseOrdersButton");
				}
			}
		}
		
		private void HandleDaySalesByButton((IViewManager, IReceiptPrinter) ctx)
		{
			_logger.Info("Handle day sales by button");
			try
			{
				var user = PluginContext.Operations.AuthenticateByUser();
				if (user is null)
				{
					_logger.Warn($"Cannot load orders by button because user is not valid");
					ctx.Item1.ShowErrorPopup("Ошибка", "Пользователь не найден");
					return;
				}

				// The second calendar's lower bound is the first chosen date, so dateTo is never
				// earlier than dateFrom. Cancelling either popup ends without importing.
				var dateFrom = ctx.Item1.ShowCalendarPopup(DateTime.Now,
					"Выберите начальный день для выгрузки продаж", DateTime.Today.AddYears(-1), DateTime.Today);
				_logger.Info($"Choosen date from for load sales: {dateFrom?.ToString("yyyy-MM-dd")}");
				if (dateFrom == null) return;
				
				var dateTo = ctx.Item1.ShowCalendarPopup(DateTime.Now,
					"Выберите конечный день для выгрузки продаж", dateFrom.Value, DateTime.Today);
				_logger.Info($"Choosen date to for load sales: {dateTo?.ToString("yyyy-MM-dd")}");
				if (dateTo == null) return;

				// One day is added to the end so the whole last day is covered. Choosing the same
				// day twice imports from its 00:00 to the next day's 00:00.
				var (success, error, _) = HandleSalesInRange(dateFrom.Value.Date, dateTo.Value.Date.AddDays(1), user);
				ctx.Item1.ShowOkPopup("Jaldaria",
					$"Заказов обработано: {success}, Ошибок: {error}");
			}
			catch (Exception e)
			{
				_logger.Error("Error on load orders by button", e);
				ctx.Item1.ShowOkPopup("Jaldaria", "Ошибка обработки заказов: " + e.Message);
			}
		}

		private void HandleCurrentDaySalesByButton((IViewManager, IReceiptPrinter) ctx)
		{
			_logger.Info("Handle current day sales by button");
			var user = PluginContext.Operations.AuthenticateByUser();
			if (user is null)
			{
				_logger.Warn($"Cannot load orders by button because user is not valid");
				ctx.Item1.ShowErrorPopup("Ошибка", "Пользователь не найден");
				return;
			}
			
			try
			{
				// The range runs from today's midnight to the current moment.
				var (success, error, _) = HandleSalesInRange(DateTime.Now.Date, DateTime.Now, user);
				ctx.Item1.ShowOkPopup("Jaldaria", $"Заказов обработано: {success}, Ошибок: {error}");
			}
			catch (Exception e)
			{
				_logger.Error("Error on load orders by button", e);
				ctx.Item1.ShowOkPopup("Jaldaria", "Ошибка обработки заказов: " + e.Message);
			}
		}

		#endregion
		
		#region External operations

		private string HandleSalesByExternalOperation((string @in, string @out, int bVer, Guid clientId) a)
		{
			string result = null;
			
			_logger.Info($"Handle sales by external operation: {a.@in}");
			try
			{
				var request = Newtonsoft.Json.JsonConvert.DeserializeObject<DateRangeRequest>(a.@in);
				// A null request or a missing bound falls back to MinValue or MaxValue, which
				// leaves that side of the range open.
				var from = request?.From ?? DateTime.MinValue;
				var to = request?.To ?? DateTime.MaxValue;

				// Reversed bounds are swapped: when From is later than To, dateFrom takes To and
				// dateTo takes From.
				var dateFrom = from < to ? from : to;
				var dateTo = to > from ? to : from;

				var user = PluginContext.Operations.AuthenticateByUser();
				if (user is null)
				{
					_logger.Warn($"Cannot load orders by external operation because user is not valid");
					result = Newtonsoft.Json.JsonConvert.SerializeObject(new HandleSalesExtOperationResponse
						{
							Success = false,
							Description = "Пользователь не найден"
						},
						new Newtonsoft.Json.JsonSerializerSettings
						{
							ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
						});

					return result;
				}

				// Success is reported as true even when some sales failed. Failures show only in
				// the counts, and the device-failure flag is dropped.
				var (success, error, _) = HandleSalesInRange(dateFrom, dateTo, user);
				result = Newtonsoft.Json.JsonConvert.SerializeObject(
					new HandleSalesExtOperationResponse
					{
						Success = true,
						Description = $"Загрузка продаж за период с {dateFrom} по {dateTo} завершена. Обработано: {success}, Ошибок: {error}",
						Data = new HandleSalesExtOperationResponseData
						{
							Success = success,
							Errors = error
						}
					},
					new Newtonsoft.Json.JsonSerializerSettings
					{
						ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
					});
			}
			catch (Exception e)
			{
				_logger.Error($"Error on handle sales by external operation: {a.@in}", e);
				result = Newtonsoft.Json.JsonConvert.SerializeObject(new HandleSalesExtOperationResponse
				{
					Success = false,
					Description = e.Message
				}, new Newtonsoft.Json.JsonSerializerSettings
				{
					ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
				});
			}

			return result;
		}
		
		private string GetErrorSalesByExternalOperation((string @in, string @out, int bVer, Guid clientId) a)
		{
			string result = null;
			try
			{
				var request = Newtonsoft.Json.JsonConvert.DeserializeObject<DateRangeRequest>(a.@in);
				var from = request?.From ?? DateTime.MinValue;
				var to = request?.To ?? DateTime.MaxValue;

				var dateFrom = from < to ? from : to;
				var dateTo = to > from ? to : from;

				TewoSale[] sales;
				lock (_errorSalesSync)
				{
					// Filters error entries by the sale's own date, inclusive at both ends. Only
					// the TewoSale part is returned, without order id or stage.
					sales = _errorSalesStorage.GetData().Where(i => i.Sale.date >= dateFrom && i.Sale.date <= dateTo)
						.Select(i => i.Sale).ToArray() ?? Array.Empty<TewoSale>();
				}

				result = Newtonsoft.Json.JsonConvert.SerializeObject(
					new ErrorSalesExtOperationResponse()
					{
						Success = true,
						Description = $"Найдено {sales.Length} необработанных продаж",
						Data = new ErrorSalesExtOperationResponseData() { Sales = sales }
					},
					new Newtonsoft.Json.JsonSerializerSettings
					{
						ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
					});
			}
			catch (Exception e)
			{
				result = Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorSalesExtOperationResponse
				{
					Success = false,
					Description = e.Message
				}, new Newtonsoft.Json.JsonSerializerSettings
				{
					ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
				});
			}

			return result;
		}
		
		#endregion

		private void ClearSales(DateTime to)
		{
			_logger.Info($"Clear sales from storage older than {to}");
			var count = 0;
			try
			{
				lock (_salesSync)
				{
					// The file is saved only when at least one sale was removed.
					count = _salesStorage.GetData().RemoveAll(s => s.date < to);
					if (count > 0)
					{
						_salesStorage.Save();
					}
				}
				
				_logger.Info($"Remove {count} sales from storage");
			}
			catch (Exception e)
			{
				_logger.Error($"Error on delete sales older than {to}", e);
			}
		}
		
		private void ClearErrorSales(DateTime to)
		{
			_logger.Info($"Clear error sales from storage older than {to}");
			var count = 0;
			try
			{
				List<ErrorSalesStorageItem> errorSales;
				lock (_errorSalesStorage)
				{
					// Only entries with a Sale dated before the cutoff are selected. They are
					// copied out so the order deletions below run outside the lock.
					errorSales = _errorSalesStorage.GetData().Where(s => s.Sale is not null && s.Sale.date < to).ToList() ?? new List<ErrorSalesStorageItem>();
				}
				if (errorSales?.Count > 0)
				{
					// delete orders
					foreach (var sale in errorSales)
					{
						// An entry that got as far as creating an order has that order deleted
						// before the entry itself goes. A failed deletion is logged, and the entry
						// is still removed.
						if (sale.OrderId != null)
						{
							try
							{
								PluginContext.Operations.DeleteOrder(
									PluginContext.Operations.GetOrderById(sale.OrderId.Value),
									PluginContext.Operations.AuthenticateByUser());
							}
							catch (Exception e)
							{
								_logger.Error($"Error on delete order for error sale '{sale.Sale?.id}' during clear old error sales", e);
							}
						}
					}
					
					// remove error-sales
					var saleIdsToRemove = errorSales.Select(s => s.Sale?.id).ToHashSet();
					lock (_errorSalesStorage)
					{
						// Removes the selected ids, plus any entry whose Sale is null.
						count = _errorSalesStorage.GetData()
							.RemoveAll(e => e.Sale is null || saleIdsToRemove.Contains(e.Sale.id));
						if (count > 0)
						{
							_errorSalesStorage.Save();
						}
					}
					_logger.Info($"Remove {count} error sales from storage");
				}
			}
			catch (Exception e)
			{
				_logger.Error($"Error on delete error sales older than {to}", e);
			}
		}
		
		#region Workers

		private void RestartWorkers()
		{
			// With disable_auto_sync set, neither worker starts, and sales arrive only through the
			// buttons and the external operation.
			if (Settings.Default.disable_auto_sync)
			{
				_logger.Info($"Auto sync is disabled by settings");
				return;
			}
			
			_logger.InfoCallerOnly();
			// If no worker exists yet, CompareExchange installs the new one. Otherwise the
			// existing worker is disposed and replaced by that same new one, so a second session
			// opening does not leave two workers running.
			var salesWorker = new PeriodicWorker(HandleSalesBackgroundProcess,
				    (int)Settings.Default.timeout.TotalMilliseconds, periodicExecution: false, doExecution: true);
			if (Interlocked.CompareExchange(ref _salesWorker, salesWorker, null) != null)
			{
				_salesWorker?.Dispose();   
				_salesWorker = salesWorker;
			}
			
			// The error worker uses a fixed five-minute interval, while the sales worker uses the
			// timeout setting in milliseconds. Both go through the same install-or-replace step.
			var errorSalesWorker = new PeriodicWorker(HandleErrorSalesBackgroundProcess, 
				    (int)TimeSpan.FromMinutes(5).TotalMilliseconds, periodicExecution: false, doExecution: true);
			if (Interlocked.CompareExchange(ref _errorSalesWorker, errorSalesWorker, null) != null)
			{
				_errorSalesWorker?.Dispose();   
				_errorSalesWorker = errorSalesWorker;
			}
		}

		private void StopWorkers()
		{
			_logger.InfoCallerOnly();
			// CompareExchange with null as both value and comparand writes nothing. Here it only
			// reads the field.
			if (Interlocked.CompareExchange(ref _salesWorker, null, null) != null)
			{
				_salesWorker?.Dispose();   
				_salesWorker = null;
			}
			
			if (Interlocked.CompareExchange(ref _errorSalesWorker, null, null) != null)
			{
				_errorSalesWorker?.Dispose();   
				_errorSalesWorker = null;
			}
		}
		
		
		private void HandleSalesBackgroundProcess()
		{
			try
			{
				// Without an authenticated user the run ends and last_update is left unchanged.
				var user = PluginContext.Operations.AuthenticateByUser();
				if (user is null)
				{
					return;
				}

				var from = Settings.Default.last_update;
				var to = DateTime.Now;

				// The window is widened by one minute on each side. With last_update at 10:00 and
				// now at 10:05, it covers 09:59 to 10:06. Sales fetched twice are skipped by the
				// storage checks in HandleSale.
				var (success, error, failed) = HandleSalesInRange(from.AddMinutes(-1), to.AddMinutes(1), user);
				_logger.Info($"Success: {success}, Error: {error}");

				// The high-water mark advances only when HandleSalesInRange did not throw and every
				// device was fetched. Sales that failed individually are already in the error storage.
				Settings.Default.last_update = failed ? from : to;
				Settings.Default.Save();
			}
			catch (Exception e)
			{
				_logger.Error("Error on handling sales", e);
			}
		}

		private void HandleErrorSalesBackgroundProcess()
		{
			try
			{
				var user = PluginContext.Operations.AuthenticateByUser();
				if (user is null)
				{
					return;
				}

				List<ErrorSalesStorageItem> salesToHandle;
				lock (_errorSalesSync)
				{
					// A snapshot of the references is taken because HandleErrorSale removes
					// finished entries from the stored list while this loop runs.
					salesToHandle = _errorSalesStorage.GetData().ToList();
				}

				if (salesToHandle?.Count > 0)
				{
					foreach (var sale in salesToHandle)
					{
						HandleErrorSale(sale, user);
					}
				}
			}
			catch (Exception e)
			{
				_logger.Error("Error on handling error sales", e);
			}
		}

		#endregion


		/// <summary>
		/// Adds up the success and error counts over every configured device. The third value is
		/// true if the fetch failed for any device.
		/// </summary>
		private (int, int, bool) HandleSalesInRange(DateTime from, DateTime to, ICredentials user)
		{
			var success = 0;
			var error = 0;
			var failed = false;
			
			_logger.Info($"Handle sales from: {from}, to: {to}");
			foreach (var paymentType in devicesPaymentTypes)
			{
				var (s, e, f) = HandleDeviceSales(paymentType.Key, from, to, user);
				success += s;
				error += e;
				failed |= f;
			}
			
			return (success, error, failed);
		}
		
		private (int, int, bool) HandleDeviceSales(string device, DateTime from, DateTime to, ICredentials user)
		{
			_logger.Info($"Device: {device}");
			var success = 0;
			var error = 0;

			// A service error for one device skips only that device. The other devices in
			// HandleSalesInRange are still processed, and the third value reports the skip.
			var sales = tewo.GetSales(from, to, device, out var tewoError);
			if (!string.IsNullOrEmpty(tewoError))
			{
				_logger.Info($"Skip for device '{device}' because of error: {tewoError}");
				return (success, error, true);
			}
			
			 // An empty result counts as a completed fetch, not as a failure.
			 if (sales is null || sales.Count ==0)
			 {
				 _logger.Info($"Skip for device '{device}' because sales from tewo is empty");
				 return (success, error, false);
			 }
			
			foreach (var sale in sales)
			{
				var handled = HandleSale(device, sale, user);
				// A null result means the sale was skipped: it was already being handled, already
				// finished, or already in the error storage. Such a sale is counted in neither
				// total.
				if (handled.HasValue)
				{
					if (handled.GetValueOrDefault())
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
		/// Returns null when the sale is skipped, false when it failed and true when its order was
		/// paid. The finally block records the outcome: true moves the sale into the sales storage,
		/// and false appends an error entry with the order id and the stage reached.
		/// </summary>
		private bool? HandleSale(string device, TewoSale sale, ICredentials user)
		{
			bool? handled = null;
			var claimed = false;
			IOrder order = null;
			var saleHandleStage = SaleHandleStage.Default;
			
			try
			{
				// The device is always a key of devicesPaymentTypes when called from
				// HandleDeviceSales. Writing the payment type name onto the sale keeps it in any
				// error entry for HandleErrorSale.
				var paymentTypeName = devicesPaymentTypes[device];
				_logger.Info($"Sale: {sale.id}, paymentType: {paymentTypeName}");
				sale.payment_type_name = paymentTypeName;
				
				
				// обработка попадания в хэндл
				lock (_handlingSalesLock)
				{
					if (handlingSales.Contains(sale.id))
					{
						_logger.Info($"Sale '{sale.id}' is handling");
						return handled;
					}

					handlingSales.Add(sale.id);
					claimed = true;
				}
				
				// проверка на то, обработана ли продажа ранее
				lock (_salesSync)
				{
					if (_salesStorage.GetData().FirstOrDefault(a => a.id == sale.id) is not null)
					{
						_logger.Info($"Sale '{sale.id}' is already handled");
						return handled;
					}
				}
				
				// проверка на то, что продажа является ошибочной. если является, то она будет обработана после
				lock (_errorSalesSync)
				{
					// A sale already in the error storage is left to the error worker, so this
					// path does not add a second entry for it.
					if (_errorSalesStorage.GetData().FirstOrDefault(a => a.Sale.id == sale.id) is not null)
					{
						_logger.Info($"Sale '{sale.id}' is already in error sales");
						return handled;
					}
				}
				
				// From here on every early return counts as a failure. A missing payment type,
				// drink mapping or product therefore still puts the sale into the error storage
				// for later attempts.
				handled = false;
				var paymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(a => a.Name.ToLower() == sale.payment_type_name.ToLower());
				if (paymentType is null)
				{
					_logger.Warn($"Cannot find payment type '{sale.payment_type_name}' for sale '{sale.id}'");
					return handled;
				}
				
				// The drink id is looked up as a string, and the value found is the product Number
				// searched for next.
				if (!drinks.TryGetValue(sale.drink_id.ToString(), out var article))
				{
					_logger.Warn($"Cannot find drink '{sale.drink_id}' for sale '{sale.id}'");
					return handled;
				}
				
				var product = PluginContext.Operations.GetAllProducts().FirstOrDefault(a => a.Number == article);
				if (product is null)
				{
					_logger.Info($"Cannot find iiko product with number: {article} for sale '{sale.id}'");
					return handled;
				}
				
				if (saleHandleStage == SaleHandleStage.Default)
				{
					try
					{
						// slip_sum is divided by 100 to give the forced price: 15050 becomes
						// 150.50, for a quantity of one.
						order = CreateOrder(product, decimal.One, (decimal)sale.slip_sum / 100, user);
						if (order is null)
						{
							_logger.Info($"Order is null for sale '{sale.id}'");
							return handled;
						}
					}
					catch (Exception ex)
					{
						_logger.Error($"Error on create order for sale: {sale.id}", ex);
						return handled;
					}
					
					saleHandleStage = SaleHandleStage.OrderCreated;
				}
				
				if (saleHandleStage == SaleHandleStage.OrderCreated)
				{
					// попытка сделать ретраи
					var iterationCount = 0;
					while (true)
					{
						try
						{
							_logger.Info($"Add payment item '{paymentType.Name}' to order: " + order.Id);
							// The order is read again by id for both the sum and the order
							// argument, so the payment uses its current state. On
							// EntityModifiedException the first three failures log a retry and
							// loop, and the fourth returns, giving four attempts in all.
							PluginContext.Operations.AddPaymentItem(PluginContext.Operations.GetOrderById(order.Id).ResultSum,
								new CardPaymentItemAdditionalData { CardNumber = sale.card_num },
								paymentType, PluginContext.Operations.GetOrderById(order.Id), user);
							break;
						}
						catch (EntityModifiedException ex)
						{
							if (iterationCount >= 3)
							{
								_logger.Error($"Error on add payment item to order '{order.Id}' for sale: {sale.id}", ex);
								return handled;
							}
							_logger.Warn($"Error on add payment item '{paymentType.Name}' to order '{order.Id}' for sale: {sale.id}. Retry {++iterationCount}/3");
						}
						catch (Exception ex)
						{
							_logger.Error($"Error on add payment item to order '{order.Id}' for sale: {sale.id}", ex);
							return handled;
						}
					}
					
					saleHandleStage = SaleHandleStage.PaymentAdded;
				}

				if (saleHandleStage == SaleHandleStage.PaymentAdded)
				{
					try
					{
						// If payment fails, the order is deleted, the stage is reset to Default
						// and order is set to null. The error entry then has no order id, and a
						// later retry starts with a new order.
						PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), ignorePrintErrors: true, user);
					}
					catch (Exception ex)
					{
						_logger.Error($"Error on processing payment order '{order.Id}'", ex);
						saleHandleStage = SaleHandleStage.Default;
						try
						{
							PluginContext.Operations.DeleteOrder(PluginContext.Operations.GetOrderById(order.Id), user);
						}
						catch (Exception ee)
						{
							_logger.Error($"Error on delete order for sale: {sale.id}", ee);
						}
						order = null;

						return handled;
					}
					
					saleHandleStage = SaleHandleStage.Paid;
				}

				
				if (saleHandleStage == SaleHandleStage.Paid)
				{
					_logger.Info($"Sale '{sale.id}' is handled successfully. Order #{order.Number} - {order.Id}");
					handled = true;
				}
			}
			catch (Exception ex)
			{
				_logger.Error($"Error on handle sale: '{sale.id}'", ex);
				handled = false;
			}
			finally
			{
				if (handled == true)
				{
					AddSaleToSales(sale);
					RemoveSaleFromErrorSales(sale);
				}

				if (handled == false)
				{
					AddSaleToErrorSales(order?.Id, sale, saleHandleStage);
				}
				
				lock (_handlingSalesLock)
				{
					// Only a call that took the claim releases it.
					if (claimed)
					{
						handlingSales.Remove(sale.id);	
					}
				}
			}
			
			return handled;
		}

		
		/// <summary>
		/// Resumes one error entry from its stored stage and returns true only when its order ends
		/// up paid. On failure the existing entry stays in place and no new one is added. The order
		/// id and stage are written back and saved after each step up to PaymentAdded. After Paid,
		/// the finally block moves the sale into the sales storage.
		/// </summary>
		private bool HandleErrorSale(ErrorSalesStorageItem errorStorageSale, ICredentials user)
		{
			var handled = false;
			var claimed = false;
			IOrder order = null;
			var sale = errorStorageSale.Sale;
			
			try
			{
				_logger.Info($"Error sale: {sale.id}, paymentType: {sale.payment_type_name}");
				
				// попадание в хэндл
				lock (_handlingSalesLock)
				{
					if (handlingSales.Contains(sale.id))
					{
						_logger.Info($"Error sale '{sale.id}' is handling");
						return handled;
					}

					handlingSales.Add(sale.id);
					claimed = true;
				}
				
				// проверка на то, обработана ли продажа ранее
				lock (_salesSync)
				{
					if (_salesStorage.GetData().FirstOrDefault(a => a.id == sale.id) is not null)
					{
						_logger.Info($"Error sale '{sale.id}' is already handled");
						// A sale that is already finished counts as handled, so the finally block
						// removes its error entry.
						handled = true;
						return handled;
					}
				}

				var paymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(a => a.Name.ToLower() == sale.payment_type_name.ToLower());
				if (paymentType is null)
				{
					_logger.Warn($"Cannot find payment type '{sale.payment_type_name}' for error sale '{sale.id}'");
					return handled;
				}

				// пытаемся получить iiko продукт. не получилось - выходим
				if (!drinks.TryGetValue(sale.drink_id.ToString(), out var article))
				{
					_logger.Warn($"Cannot find drink '{sale.drink_id}' for error sale '{sale.id}'");
					return handled;
				}

				var product = PluginContext.Operations.GetAllProducts().FirstOrDefault(a => a.Number == article);

				if (product is null)
				{
					_logger.Info($"Cannot find iiko product with number: {article} for error sale '{sale.id}'");
					return handled;
				}

				// пытаемся найти закрытый ордер для ошибки чтобы только его оплатить если надо
				if (errorStorageSale.OrderId is not null)
				{
					// An order id that no longer resolves leaves order null, which leads to a new
					// order below.
					order = PluginContext.Operations.TryGetOrderById(errorStorageSale.OrderId.Value);
				}
				// если такого нет - создаем новый
				if (order is null || errorStorageSale.Stage == SaleHandleStage.Default)
				{
					try
					{
						order = CreateOrder(product, 1, (decimal)sale.slip_sum / 100, user);
						if (order is null)
						{
							_logger.Info($"Order is null for sale {sale.id}");
							return handled;
						}

						errorStorageSale.OrderId = order.Id;
						errorStorageSale.Stage = SaleHandleStage.OrderCreated;
						// This Save runs under _errorSalesSync. errorStorageSale belongs to the
						// storage's own list, because the worker copied only the references.
						lock (_errorSalesSync)
						{
							_errorSalesStorage.Save();
						}
					}
					catch (Exception e)
					{
						_logger.Error($"Error on create order for sale: {sale.id}", e);
						return handled;
					}
				}

				// добавление оплаты
				if (errorStorageSale.Stage == SaleHandleStage.OrderCreated)
				{
					// попытка сделать ретраи
					var iterationCount = 0;
					while (true)
					{
						try
						{
							_logger.Info($"Add payment item '{paymentType.Name}' to order: " + order.Id);
							PluginContext.Operations.AddPaymentItem(PluginContext.Operations.GetOrderById(order.Id).ResultSum,
								new CardPaymentItemAdditionalData { CardNumber = sale.card_num },
								paymentType, PluginContext.Operations.GetOrderById(order.Id), user);
							errorStorageSale.Stage = SaleHandleStage.PaymentAdded;
							lock (_errorSalesSync)
							{
								_errorSalesStorage.Save();
							}
							break;
						}
						catch (EntityModifiedException e)
						{
							if (iterationCount >= 3)
							{
								_logger.Error($"Error on add payment item to order '{order.Id}' for sale: {sale.id}", e);
								return handled;
							}
							_logger.Warn($"Error on add payment item '{paymentType.Name}' to order '{order.Id}' for sale: {sale.id}. Retry {++iterationCount}/3");
						}
						catch (Exception ex)
						{
							_logger.Error($"Error on add payment item to order '{order.Id}' for error sale '{sale.id}'", ex);
							return handled;
						}
					}
				}

				// попытка оплатить
				if (errorStorageSale.Stage == SaleHandleStage.PaymentAdded)
				{
					try
					{
						PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), ignorePrintErrors: true, user);
						errorStorageSale.Stage = SaleHandleStage.Paid;
					}
					catch (PaymentActionFailedException e)
					{
						_logger.Error($"Payment action failed for error sale '{sale.id}'", e);
						// не сохраняем ошибку на случай а вдруг
						return handled;
					}
					catch (Exception ex)
					{
						_logger.Error($"Error on processing payment for error sale '{sale.id}'", ex);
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
							_logger.Error($"Error on delete order for error sale '{sale.id}'", ex2);
						}
						
						return handled;
					}
				}
				
				if (errorStorageSale.Stage == SaleHandleStage.Paid)
				{
					_logger.Info($"Error sale '{sale.id}' is handled successfully. Order #{order.Number} - {order.Id}");
					handled = true;
				}
			}
			catch (Exception ex)
			{
				_logger.Error($"Error on handle error sale: '{errorStorageSale.Sale?.id}'", ex);
			}
			finally
			{
				if (handled)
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
			
			return handled;
		}

		
		/// <summary>
		/// Appends without a duplicate check. The callers look up the sales storage before handling
		/// a sale.
		/// </summary>
		private void AddSaleToSales(TewoSale addedSale)
		{
			try
			{
				lock (_salesSync)
				{
					_salesStorage.GetData().Add(addedSale);
					_salesStorage.Save();
				}
			}
			catch (Exception e)
			{
				_logger.Error($"Error on add sale '{addedSale.id}' to storage", e);
			}
		}

		/// <summary>
		/// Each call appends a new entry and saves at once.
		/// </summary>
		private void AddSaleToErrorSales(Guid? orderId, TewoSale addedSale, SaleHandleStage stage)
		{
			try
			{
				_logger.Info($"Add sale '{addedSale.id}' (stage: {stage.ToString()}) to errors.{(orderId.HasValue ? $" OrderId: {orderId}":"")}");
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
			catch (Exception e)
			{
				_logger.Error($"Error on add sale '{addedSale.id}' to error sales", e);
			}
		}
		
		private void RemoveSaleFromErrorSales(TewoSale sale)
		{
			try
			{
				var count = 0;
				lock (_errorSalesSync)
				{
					// Removes every entry with this sale's id, and saves even when nothing
					// matched.
					count = _errorSalesStorage.GetData().RemoveAll(a => a.Sale?.id == sale.id);
					_errorSalesStorage.Save();
				}
				if (count > 0)
				{
					_logger.Info($"Remove sale '{sale.id}' from error sales");
				}
			}
			catch (Exception e)
			{
				_logger.Error($"Error on remove sale '{sale.id}' from error sales", e);
			}
		}

		
		/// <summary>
		/// Builds the whole order in one edit session: a table, one guest, an optional order type
		/// and origin name, one product line at a forced price with course NotFiring, and an
		/// external-data mark. SubmitChanges commits it, and Get returns the submitted order. Any
		/// exception is logged and turned into null, which both callers treat as a failure.
		/// </summary>
		private IOrder CreateOrder(IProduct product, decimal amount, decimal price, ICredentials user)
		{
			try
			{
				var editSession = PluginContext.Operations.CreateEditSession();
				var order = editSession.CreateOrder(PluginContext.Operations.GetTables()
					.FirstOrDefault(a => (a.Number.ToString() ?? "") == Settings.Default.table));
				var guestItemSub = editSession.AddOrderGuest("Гость1", order);
				
				if (!string.IsNullOrEmpty(Settings.Default.order_type))
				{
					// If no order type has the configured name, null is passed to SetOrderType.
					editSession.SetOrderType(PluginContext.Operations.GetOrderTypes()
						.FirstOrDefault(a => a.Name == Settings.Default.order_type), order);
				}
				if (!string.IsNullOrEmpty(Settings.Default.order_source))
				{
					editSession.ChangeOrderOriginName(Settings.Default.order_source, order);
				}
				
				editSession.AddOrderProductItem(amount, product, order, guestItemSub, null, course: OrderItemCourse.NotFiring,
					forcePrice: price);
				editSession.AddOrderExternalData("Resto.Front.Api.ZennoRa.OrderSource", Settings.Default.order_source, true, order);
				return PluginContext.Operations.SubmitChanges(editSession, user).Get(order);

			}
			catch (Exception e)
			{
				_logger.Error($"Error on create order with product: {product?.Name} on amount: {amount}", e);
				return null;
			}
		}

		public void Dispose()
		{
			// Registrations are disposed newest first, and the workers are stopped after them.
			while (subscriptions.Count > 0)
				subscriptions.Pop()?.Dispose();
			
			StopWorkers();
		}
	}
}
