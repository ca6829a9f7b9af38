/*
 * Coalesces bursts of activity into a single query run once calls go quiet for the debounce
 * interval. Each NotifyActivity stamps the time, and the first call of a burst starts a background
 * loop that keeps waiting until a full interval passes with no newer stamp. The loop then calls
 * RunRequestsAsync under a one-slot semaphore. Dispose stops loops at their next check.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TalmeVio;

namespace TalmeVio.SpreadsheetFunctions.Client
{
    public sealed class AsyncBatchScheduler : IDisposable
    {
        public const int DefaultDebounceMs = 100;

        private readonly QueryEngine _queryEngine;
        private readonly int _debounceMs;
        private readonly TalmeVioLogger _logger;
        /// <summary>
        /// Stopwatch timestamp of the latest activity, compared by the loop to detect newer calls.
        /// </summary>
        private long _lastActivityTicks;
        /// <summary>
        /// True while a debounce loop is alive, so a burst starts only one loop.
        /// </summary>
        private bool _debouncePending;
        private bool _disposed;
        private readonly object _scheduleLock = new object();
        private readonly SemaphoreSlim _runLock = new SemaphoreSlim(1, 1);

        public AsyncBatchScheduler(QueryEngine queryEngine, TalmeVioLogger logger, int debounceMs = DefaultDebounceMs)
        {
            if (queryEngine == null)
            {
                throw new ArgumentNullException("queryEngine");
            }

            // Zero is accepted; Task.Delay(0) completes at once.
            if (debounceMs < 0)
            {
                throw new ArgumentOutOfRangeException("debounceMs", "Debounce must be non-negative.");
            }

            _queryEngine = queryEngine;
            _logger = logger;
            _debounceMs = debounceMs;
        }

        public int DebounceMs
        {
            get
            {
                return _debounceMs;
            }
        }

        public void NotifyActivity()
        {
            lock (_scheduleLock)
            {
                if (_disposed)
                {
                    return;
                }

                // Stamping even when a loop is pending is what extends that loop's quiet window.
                _lastActivityTicks = Stopwatch.GetTimestamp();
                if (_debouncePending)
                {
                    return;
                }

                _debouncePending = true;
            }

            // Fire-and-forget: the caller never waits for the debounce or the run.
            _ = RunAfterDebounceAsync();
        }

        private async Task RunAfterDebounceAsync()
        {
            try
            {
                while (true)
                {
                    long observedActivity;
                    lock (_scheduleLock)
                    {
                        if (_disposed)
                        {
                            return;
                        }

                        observedActivity = _lastActivityTicks;
                    }

                    // With a 100 ms debounce and calls at 0 and 50 ms, the first wait sees a
                    // changed stamp and waits again, so the run starts near 150 ms.
                    await Task.Delay(_debounceMs).ConfigureAwait(false);

                    lock (_scheduleLock)
                    {
                        if (_disposed)
                        {
                            return;
                        }

                        if (_lastActivityTicks == observedActivity)
                        {
                            // Clearing the flag under the same lock as the check means a later
                            // call starts a fresh loop instead of being dropped.
                            _debouncePending = false;
                            break;
                        }
                    }
                }
            }
            catch
            {
                lock (_scheduleLock)
                {
                    // Reset so later activity can still start a loop.
                    _debouncePending = false;
                }

                throw;
            }

            await _runLock.WaitAsync().ConfigureAwait(false);

            try
            {
                // Dispose may have run while this waited for the semaphore.
                if (_disposed)
                {
                    return;
                }

                try
                {
                    _queryEngine.RunRequestsAsync();
                }
                catch (Exception ex)
                {
                    // Failures are logged, not rethrown; the logger may be null.
                    _logger?.Error(ex, "[XT-272] AsyncBatchScheduler: RunRequestsAsync threw an exception");
                }
            }
            finally
            {
                _runLock.Release();
            }
        }

        public void Dispose()
        {
            lock (_scheduleLock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
            }

            _runLock.Dispose();
        }
    }
}
