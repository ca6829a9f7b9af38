/*
 * Watches one HTTP request with a timer and asks subscribers whether to cancel it. The timer first
 * fires after the given timeout and then every repeat interval. Each tick does nothing once
 * Dispose has run, and otherwise consults ShouldPromptForCancel. When that returns true,
 * RequestTimeout is raised, and a Cancel answer cancels the supplied token source and disposes the
 * monitor.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace TalmeVio.Data
{
	public class HttpRequestTimeoutMonitor : IDisposable
	{
		protected readonly ITalmeVioLogger _logger;
		private readonly Timer _timeoutTimer;
		private readonly CancellationTokenSource _cancellationTokenSource;

		private bool _disposed = false;
		private bool _requestCompleted;

		public event EventHandler<CancelEventArgs> RequestTimeout;

		public HttpRequestTimeoutMonitor(ITalmeVioLogger logger, TimeSpan timeout, TimeSpan repeat, CancellationTokenSource cancellationTokenSource)
		{
			_logger = logger;
			_cancellationTokenSource = cancellationTokenSource ?? throw new ArgumentNullException(nameof(cancellationTokenSource));
			_timeoutTimer = new Timer(OnTimeout, null, timeout, repeat);
			_logger.Verbose("HttpRequestTimeoutMonitor.Timer created");
		}

		private void OnTimeout(object state)
		{
			_logger.Verbose("HttpRequestTimeoutMonitor.OnTimeout");
			if (_requestCompleted || _disposed)
			{
				_logger.Verbose("HttpRequestTimeoutMonitor.OnTimeout exiting early _requestCompleted={_requestCompleted}, _disposed={_disposed}", _requestCompleted, _disposed);
				return;
			}

			bool shouldPrompt = ShouldPromptForCancel();
			_logger.Verbose("HttpRequestTimeoutMonitor.OnTimeout shouldPrompt={shouldPrompt}", shouldPrompt);
            if (shouldPrompt)
			{
                // Checked again because the request may have finished on another thread while
                // ShouldPromptForCancel ran.
                if (_requestCompleted || _disposed)
                {
	                _logger.Verbose("HttpRequestTimeoutMonitor.OnTimeout exiting late _requestCompleted={_requestCompleted}, _disposed={_disposed}", _requestCompleted, _disposed);
                    return;
                }

                CancelEventArgs eventArgs = new CancelEventArgs();
				RequestTimeout?.Invoke(this, eventArgs);

				_logger.Verbose("HttpRequestTimeoutMonitor.OnTimeout eventArgs.Cancel={Cancel}", eventArgs.Cancel);
				if (eventArgs.Cancel)
				{
					_cancellationTokenSource.Cancel();
					Dispose();
				}
			}
		}

		/// <summary>
		/// The base never prompts, so RequestTimeout is raised only by a derived monitor that
		/// overrides this.
		/// </summary>
		protected virtual bool ShouldPromptForCancel()
		{
			return false;
		}

		public void Dispose()
		{
			_logger.Verbose("HttpRequestTimeoutMonitor.Dispose");
			// Set before the timer is disposed, so a tick already running exits at its next check;
			// repeated calls dispose the timer only once.
			_requestCompleted = true;
			if (!_disposed)
			{
				_timeoutTimer.Dispose();
				_disposed = true;
			}
		}
	}
}
