using System;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.ZennoRa.Helpers {
	/// <summary>
	/// Runs an action on a background task, optionally once at start, then after each interval
	/// until cancelled.
	/// </summary>
	public class PeriodicWorker : IDisposable {

		#region Static

		static readonly Logger.PluginLogger _logger = new Logger.PluginLogger("PeriodicWorker");

		#endregion

		/// <summary>
		/// Zero when idle, one while a loop task exists; changed only through Interlocked so two
		/// starts cannot both launch a loop.
		/// </summary>
		int _running = 0;
		public bool IsRunning {
			get {
				return _running > 0;
			}
		}

		private string _actionName;
		private Action _action;
		public int CheckInterval { get; private set; }

		private CancellationTokenSource _tokenSource;

		private CancellationToken _token;

		private bool _waitIntervalBeforeInvoke = true;

		public PeriodicWorker(Action action, int checkInterval, bool waitIntervalBeforeInvoke = false, bool runNow = true) {
			if (action == null) {
				throw new ArgumentNullException(nameof(action));
			}
			_actionName = action.Method.Name;
			_logger.Info($"Action {_actionName}, interval {checkInterval} ms., waitIntervalBeforeInvoke {waitIntervalBeforeInvoke}, runNow {runNow}");
			_tokenSource = new CancellationTokenSource();
			_action = action;
			CheckInterval = checkInterval;
			_waitIntervalBeforeInvoke = waitIntervalBeforeInvoke;
			if (runNow) {
				StartPeriodicWork();
			}
		}

		public void StartPeriodicWork() {

			// Only the caller that moves zero to one proceeds; a second start while running only
			// logs.
			if(Interlocked.CompareExchange(ref _running, 1, 0) > 0) {
				_logger.Info($"Action: {_actionName} already started!");
				return;
			}
			_logger.Info($"Action: {_actionName}, interval {CheckInterval} ms.");
			// The continuation disposes and clears the source, so a restart after a stop needs a
			// fresh one.
			if (_tokenSource == null) {
				_tokenSource = new CancellationTokenSource();
			}
			_token = _tokenSource.Token;
			Task.Run(
				async () => {
					try {
						if (!_waitIntervalBeforeInvoke) {
							_action.Invoke();

						}
					} catch (Exception ex) {
						_logger.Warn($"Action: {_actionName} exception", ex);
					}
					while (!_token.IsCancellationRequested) {
						try {
							// Interval is read on every pass, so ChangeInterval takes effect from
							// the next wait.
							await Task.Delay(CheckInterval, _token);
						} catch (Exception) {
							_logger.Info($"Action: {_actionName} cancel requested");
							break;
						}
						try {
							_action.Invoke();
						} catch (Exception ex) {
							_logger.Warn($"Action: {_actionName} exception", ex);
						}
					}
					return;
				}, _token)
				.ContinueWith(x => {
					// Runs after the loop ends; clearing the running flag last lets a later start
					// create a new loop.
					_tokenSource?.Dispose();
					_logger.Info($"Action: {_actionName} completed");
					_tokenSource = null;
					Interlocked.CompareExchange(ref _running, 0, 1);
				});
		}

		public void ChangeInterval(int interval) {
			_logger.Info($"Action: {_actionName}. Interval {interval} ms.");
			CheckInterval = interval;
		}
		public void StopPeriodicWork() {
			_logger.Info($"Action: {_actionName}");
			// Only signals cancellation; the flag stays set until the loop task finishes.
			_tokenSource?.Cancel();
		}

		#region IDisposable Support

		public void Dispose() {
			_logger.Info($"Action: {_actionName}");
			StopPeriodicWork();
		}

		#endregion
	}
}
