using System;
using System.Threading;

namespace TalmeVio
{
	/// <summary>
	/// An IAsyncResult for work queued by hand: the worker calls SetAsCompleted with its outcome,
	/// and EndInvoke waits for it and rethrows the worker's exception.
	/// </summary>
	public class AsyncResult : IAsyncResult
	{
		private readonly AsyncCallback _asyncCallback;
		private readonly object _asyncState;
		private readonly ManualResetEvent _waitHandle = new ManualResetEvent(false);
		private volatile bool _completed;
		private bool _completedSynchronously;
		private Exception _exception;

		public AsyncResult(AsyncCallback asyncCallback, object state)
		{
			_asyncCallback = asyncCallback;
			_asyncState = state;
		}

		public virtual void SetAsCompleted(Exception exception, bool completedSynchronously)
		{
			_exception = exception;
			_completedSynchronously = completedSynchronously;
			_completed = true;
			_waitHandle.Set();
			_asyncCallback?.Invoke(this);
		}

		public void EndInvoke()
		{
			if (!_completed)
				_waitHandle.WaitOne();
			if (_exception != null)
				throw _exception;
		}

		public object AsyncState => _asyncState;
		public WaitHandle AsyncWaitHandle => _waitHandle;
		public bool CompletedSynchronously => _completedSynchronously;
		public bool IsCompleted => _completed;
	}
}
