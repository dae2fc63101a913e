using System;
using System.Threading;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// The arguments of one Begin call: the caller's buffer window, its callback and its state.
	/// </summary>
	public class AsyncData
	{
		public readonly byte[] buffer;
		public readonly int offset;
		public readonly int count;
		public readonly AsyncCallback callback;
		public readonly object state;

		public AsyncData(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			this.buffer = buffer;
			this.offset = offset;
			this.count = count;
			this.callback = callback;
			this.state = state;
		}
	}

	/// <summary>
	/// An IAsyncResult that the owner completes by hand. Complete marks it done, releases anyone
	/// waiting on AsyncWaitHandle and then calls ad.callback. The owner keeps the inner operation
	/// in iarInner, a failure in ex and the byte count in dataProcessed.
	/// </summary>
	public class ZAsyncResult : IAsyncResult, IDisposable
	{
		public readonly AsyncData ad;
		public IAsyncResult iarInner;
		public Exception ex;
		public int dataProcessed;
		/// <summary>
		/// Starts true; owners AND in the flag of every inner step, so one asynchronous step makes
		/// the whole operation asynchronous.
		/// </summary>
		public bool CompletedSynchronously_p = true;

		private readonly object state;
		private readonly object lk = new object();
		private bool completed;
		private ManualResetEvent wh;

		public ZAsyncResult(AsyncData ad, object state)
		{
			this.ad = ad;
			this.state = state;
		}

		public object AsyncState
		{
			get { return state; }
		}

		public bool IsCompleted
		{
			get { return completed; }
		}

		public bool CompletedSynchronously
		{
			get { return CompletedSynchronously_p; }
		}

		/// <summary>
		/// Made on first use; made already set when the result is complete.
		/// </summary>
		public WaitHandle AsyncWaitHandle
		{
			get
			{
				lock (lk)
				{
					if (wh == null)
					{
						wh = new ManualResetEvent(completed);
					}
					return wh;
				}
			}
		}

		public void Complete()
		{
			Complete(CompletedSynchronously_p);
		}

		public void Complete(Exception ex)
		{
			this.ex = ex;
			Complete(CompletedSynchronously_p);
		}

		public void Complete(bool completedSynchronously)
		{
			CompletedSynchronously_p = completedSynchronously;
			lock (lk)
			{
				completed = true;
				if (wh != null)
				{
					wh.Set();
				}
			}
			// The callback runs last and outside the lock, so it may call End and Dispose.
			if (ad != null && ad.callback != null)
			{
				ad.callback(this);
			}
		}

		/// <summary>
		/// Frees the wait handle. The result stays readable.
		/// </summary>
		public void Dispose()
		{
			lock (lk)
			{
				if (wh != null)
				{
					wh.Close();
					wh = null;
				}
			}
		}
	}

	/// <summary>
	/// A result that is complete and failed from the start, for callers that must hand a callback
	/// an IAsyncResult when the operation could not even begin.
	/// </summary>
	public class AsyncResultFail : ZAsyncResult
	{
		public AsyncResultFail(Exception ex)
			: base(null, null)
		{
			Complete(ex);
		}
	}
}
