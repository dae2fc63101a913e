/*
 * Lets callers wait on and release either a named or unnamed Mutex or, when built from an object,
 * that object's Monitor lock, through one WaitHandle-shaped API. Each instance takes a
 * process-wide sequence number in ID, and Vs.Created reads that counter.
 */
using System.Threading;
using System;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	///Provides a slightly larger view into mutex' waiting
	/// </summary>
	public class DbgMutex : WaitHandle
	{
		static int s_ID=0;
		public readonly int ID;
		protected readonly object oBase;
		protected readonly Mutex m;

  	public DbgMutex() : this(false) {}
		public DbgMutex(bool initiallyOwned) : this(initiallyOwned,null) {}
		public DbgMutex(bool initiallyOwned,string name)
		{
			ID=Interlocked.Increment(ref s_ID);
			m=new Mutex(initiallyOwned,name);
		}

		public DbgMutex(object o)
		{
			if (o==null) throw new ArgumentNullException("o");
			ID=Interlocked.Increment(ref s_ID);
			// In this mode m stays null, so WaitOne and ReleaseMutex go through Monitor and
			// exitContext is ignored.
			oBase=o;
		}


		public override bool WaitOne(int millisecondsTimeout, bool exitContext)
		{
			if (oBase==null) return m.WaitOne(millisecondsTimeout,exitContext);
			return Monitor.TryEnter(oBase,millisecondsTimeout);
		}
		public override bool WaitOne()
		{
			return WaitOne(Timeout.Infinite,true);
		}
		public void ReleaseMutex()
		{
			if (oBase==null) m.ReleaseMutex();
			else Monitor.Exit(oBase);
		}

		public sealed class Vs
		{
			private Vs() {}

			public static int Created
			{
				get {return s_ID;}
			}
			public static int Slow=500;
			public static long tcWaiting=0;
			public static int SlowWarnings=0;
			public static long Successes=0;
			public static long BusySkip=0;
			public static readonly bool DebugModeOn=false;
		}
	}
}
