using System;
using System.Collections;
using System.Threading;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// One background thread that runs callbacks when their time comes, one after another.
	/// A TimerCallback runs once, after its delay. A TimerThreadCallback runs at once and then
	/// every Period ms for as long as it returns true.
	/// </summary>
	public class TimerThread
	{
		/// <summary>
		/// tc is Environment.TickCount at the call. Return true to be called again after Period ms.
		/// </summary>
		public delegate bool TimerThreadCallback(int tc, object state);

		public static readonly TimerThread BasicTimerThread = new TimerThread("BasicTimerThread", 500);

		private class Entry
		{
			public int tcDue;
			public TimerCallback cb;
			public TimerThreadCallback ttcb;
			public object state;
			public object token;
		}

		private readonly int Period;
		private readonly ArrayList entries = new ArrayList();

		private TimerThread(string name, int period)
		{
			this.Period = period;
			Thread thread = new Thread(new ThreadStart(Loop));
			thread.Name = name;
			thread.IsBackground = true;
			thread.Start();
		}

		public void Add(TimerCallback cb, int ms)
		{
			Add(cb, null, ms);
		}

		public void Add(TimerCallback cb, object state, int ms)
		{
			Entry e = new Entry();
			e.cb = cb;
			e.state = state;
			Insert(e, ms);
		}

		public void Add(TimerThreadCallback cb, object state)
		{
			Entry e = new Entry();
			e.ttcb = cb;
			e.state = state;
			Insert(e, 0);
		}

		/// <summary>
		/// Adds the callback unless the same callback with the same token is still waiting; the
		/// waiting one keeps its time.
		/// </summary>
		public void AddSingleEntry(TimerCallback cb, object state, int ms, object token)
		{
			lock (entries)
			{
				foreach (Entry w in entries)
				{
					if (Equals(w.token, token) && w.cb != null && w.cb.Equals(cb)) return;
				}
				Entry e = new Entry();
				e.cb = cb;
				e.state = state;
				e.token = token;
				Insert(e, ms);
			}
		}

		private void Insert(Entry e, int ms)
		{
			lock (entries)
			{
				e.tcDue = Environment.TickCount + Math.Max(0, ms);
				entries.Add(e);
				Monitor.Pulse(entries);
			}
		}

		private void Loop()
		{
			ArrayList due = new ArrayList();
			for (;;)
			{
				int tc;
				lock (entries)
				{
					for (;;)
					{
						tc = Environment.TickCount;
						int wait = Timeout.Infinite;
						for (int i = 0; i < entries.Count; )
						{
							Entry e = (Entry)entries[i];
							// Differences, not comparisons, so the tick count may wrap.
							int left = e.tcDue - tc;
							if (left <= 0)
							{
								due.Add(e);
								entries.RemoveAt(i);
								continue;
							}
							wait = (wait == Timeout.Infinite) ? left : Math.Min(wait, left);
							i++;
						}
						if (due.Count > 0) break;
						Monitor.Wait(entries, wait);
					}
				}
				foreach (Entry e in due)
				{
					try
					{
						if (e.cb != null)
						{
							e.cb(e.state);
						}
						else if (e.ttcb(tc, e.state))
						{
							Insert(e, Period);
						}
					}
					catch (Exception ex)
					{
						Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
					}
				}
				due.Clear();
			}
		}
	}
}
