/*
 * Runs one action repeatedly on a background task, pausing CheckInterval milliseconds after each
 * run finishes, so runs of one loop never overlap. The _running flag is set and cleared with
 * Interlocked, which makes a repeated start a no-op. Stopping takes and cancels the loop's token
 * source and resets the flag, so the worker can be started again at once while the old loop ends
 * on its own. A loop that ends without a stop has its continuation dispose the source, clear it
 * and reset the flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.ZennoRa.Logger;

namespace Resto.Front.Api.ZennoRa.Helpers
{
    public class PeriodicWorker : IDisposable
    {
        /// <summary>
        /// 0 when idle, 1 while a loop task is active.
        /// </summary>
        private int _running;

        private static readonly PluginLogger _logger = new PluginLogger(nameof(PeriodicWorker));

        private string _actionName;

        private Action _action;

        private CancellationTokenSource _tokenSource;

        /// <summary>
        /// When false, the action also runs once immediately on start, before the first delay; the
        /// constructor always overwrites this initial value.
        /// </summary>
        private bool _waitIntervalBeforeInvoke = true;

        /// <summary>
        /// Признак запущенности сервиса
        /// </summary>
        public bool IsRunning => _running > 0;

        /// <summary>
        /// Интервал обработки
        /// </summary>
        public int CheckInterval { get; private set; }

        public PeriodicWorker(Action action, int checkInterval, bool waitIntervalBeforeInvoke = false, bool runNow = true)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            _actionName = action.Method.Name;

            _logger.Info($"Action {_actionName}, interval {checkInterval} ms., waitIntervalBeforeInvoke {waitIntervalBeforeInvoke}, runNow {runNow}");

            _tokenSource = new CancellationTokenSource();

            _action = action;
            CheckInterval = checkInterval;
            _waitIntervalBeforeInvoke = waitIntervalBeforeInvoke;
            
            if (runNow)
            {
                StartPeriodicWork();
            }
        }

        /// <summary>
        /// Запуск периодической обработки
        /// </summary>
        public void StartPeriodicWork()
        {
            // CompareExchange sets 1 only if the flag was 0 and returns the old value, so a second
            // call while running returns here.
            if (Interlocked.CompareExchange(ref _running, 1, 0) > 0)
            {
                _logger.Info($"Action: {_actionName} already started!");
                return;
            }

            _logger.Info($"Action: {_actionName}, interval {CheckInterval} ms.");

            // The previous run's continuation sets the source to null, so a restart needs a new
            // one.
            if (_tokenSource == null)
            {
                _tokenSource = new CancellationTokenSource();
            }

            var tokenSource = _tokenSource;
            var token = tokenSource.Token;

            Task.Run(async () =>
            {
                try
                {
                    if (!_waitIntervalBeforeInvoke)
                        _action();
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Action: {_actionName} exception", ex);
                }

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The interval is read on each pass, so ChangeInterval takes effect from
                        // the next delay. Cancellation during the delay throws and ends the loop,
                        // and any other exception from the delay, such as one for an interval
                        // below -1, ends it the same way.
                        await Task.Delay(CheckInterval, token);
                    }
                    catch (Exception)
                    {
                        _logger.Info($"Action: {_actionName} cancel requested");
                        break;
                    }
                    try
                    {
                        // Action exceptions are logged and the loop continues.
                        _action();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"Action: {_actionName} exception", ex);
                    }
                }
            }, token).ContinueWith(x =>
            {
                // Runs however the task ended, even if the token was cancelled before the body
                // started. Only while its source is still current does it dispose and clear it and
                // reset the flag; a stop that took the source has reset the flag itself.
                _logger.Info($"Action: {_actionName} completed");
                if (Interlocked.CompareExchange(ref _tokenSource, null, tokenSource) == tokenSource)
                {
                    tokenSource.Dispose();
                    Interlocked.CompareExchange(ref _running, 0, 1);
                }
            });
        }

        public void ChangeInterval(int interval)
        {
            _logger.Info($"Action: {_actionName}. Interval {interval} ms.");
            CheckInterval = interval;
        }

        /// <summary>
        /// Остановка периодической обработки
        /// </summary>
        public void StopPeriodicWork()
        {
            _logger.Info($"Action: {_actionName}");
            // Only requests cancellation and does not wait: a running action finishes first, and
            // the loop ends at its next delay.
            Interlocked.Exchange(ref _tokenSource, null)?.Cancel();
            Interlocked.Exchange(ref _running, 0);
        }

        public void Dispose()
        {
            _logger.Info($"Action: {_actionName}");
            StopPeriodicWork();
        }
    }
}
