using System;
using System.Threading;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Dispose runs Dispose2 once, however often it is called. Derived classes override Dispose2
	/// to free what they hold and end with base.Dispose2().
	/// </summary>
	public abstract class BaseDisposable : IDisposable
	{
		private int disposed = 0;

		public void Dispose()
		{
			if (Interlocked.Exchange(ref disposed, 1) != 0) return;
			Dispose2();
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose2()
		{
		}
	}
}
