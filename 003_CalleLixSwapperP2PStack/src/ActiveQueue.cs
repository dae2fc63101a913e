using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// HTTP active queueing of uploads. A downloader that sends "X-Queue: 0.1" and finds no free
	/// slot gets a 503 carrying "X-Queue: position=P,length=L,limit=N,pollMin=S,pollMax=T" (seconds)
	/// and keeps the connection open; it must ask again no sooner than pollMin and no later than
	/// pollMax. The queue keeps the waiting uploads in arrival order; positions count from 1.
	/// </summary>
	public class ActiveQueue
	{
		public sealed class Vs
		{
			private Vs()
			{
			}

			/// <summary>
			/// Seconds a queued downloader must wait at least between two requests.
			/// </summary>
			public static int PollMin = 45;
			/// <summary>
			/// Seconds within which a queued downloader must ask again, or lose its place.
			/// </summary>
			public static int PollMax = 120;
			/// <summary>
			/// Positions beyond this are refused instead of queued.
			/// </summary>
			public static int QueueLength = 32;
			/// <summary>
			/// As a downloader, the longest wait between polls accepted from a remote queue.
			/// </summary>
			public static TimeSpan MaxSleep = TimeSpan.FromMinutes(5);
		}

		/// <summary>
		/// A place in a queue. On the uploading side (enforce true) it is held by the queue and
		/// watches the polling of the remote downloader; on the downloading side (enforce false, no
		/// queue) it holds what the remote server's X-Queue header said.
		/// </summary>
		public class Item : IDisposable
		{
			private readonly ActiveQueue queue;
			private readonly bool enforce;
			// Set by HeadersParse; -1 where the header said nothing.
			internal int position = -1;
			internal int length = -1;
			internal int limit = -1;
			internal int pollMin;
			internal int pollMax;
			private int tcLastPoll = Environment.TickCount;
			private bool pollViolation = false;

			/// <summary>
			/// pollMin and pollMax are in seconds.
			/// </summary>
			public Item(ActiveQueue queue, Connection connection, bool enforce, int pollMin, int pollMax)
			{
				this.queue = queue;
				this.enforce = enforce;
				this.pollMin = pollMin;
				this.pollMax = pollMax;
			}

			public int PollMinTicks { get { return pollMin * 1000; } }
			public int PollMaxTicks { get { return pollMax * 1000; } }

			/// <summary>
			/// How long a downloader sleeps before polling: a quarter of the way from pollMin to
			/// pollMax.
			/// </summary>
			public int PollNextTicks
			{
				get { return PollMinTicks + Math.Max(0, PollMaxTicks - PollMinTicks) / 4; }
			}

			/// <summary>
			/// The place counting from 1; 0 once the item has left its queue.
			/// </summary>
			public int Position
			{
				get { return queue != null ? queue.FindPosition(this) : position; }
			}

			public int Length
			{
				get { return queue != null ? queue.Count : length; }
			}

			/// <summary>
			/// The remote downloader asked again sooner than pollMin.
			/// </summary>
			public bool PollViolation { get { return pollViolation; } }

			/// <summary>
			/// The remote downloader has not asked again within pollMax.
			/// </summary>
			public bool PollInViolation
			{
				get { return enforce && unchecked(Environment.TickCount - tcLastPoll) > PollMaxTicks; }
			}

			/// <summary>
			/// Records a new request of the holder.
			/// </summary>
			public void Poll()
			{
				int tc = Environment.TickCount;
				if (enforce && unchecked(tc - tcLastPoll) < PollMinTicks)
				{
					pollViolation = true;
				}
				tcLastPoll = tc;
			}

			/// <summary>
			/// Takes over what a freshly parsed header said.
			/// </summary>
			public void Merge(Item item)
			{
				if (item.position >= 0) position = item.position;
				if (item.length >= 0) length = item.length;
				if (item.limit >= 0) limit = item.limit;
				if (item.pollMin > 0) pollMin = item.pollMin;
				if (item.pollMax > 0) pollMax = item.pollMax;
			}

			public string Message
			{
				get { return Length < 0 ? string.Format("Queued {0} ", Position) : string.Format("Queued {0} of {1} ", Position, Length); }
			}

			/// <summary>
			/// Leaves the queue.
			/// </summary>
			public void Dispose()
			{
				if (queue != null)
				{
					queue.Remove(this);
				}
			}

			public override string ToString()
			{
				return HeaderValue(Position, Length, limit, pollMin, pollMax);
			}
		}

		private static readonly Regex rPair = new Regex(@"(\w+)\s*=\s*(\d+)", RegexOptions.Compiled);
		private readonly ArrayList items = new ArrayList();

		public ActiveQueue()
		{
		}

		public int Count
		{
			get { lock (items) { return items.Count; } }
		}

		public void Enqueue(Item item)
		{
			lock (items)
			{
				if (!items.Contains(item))
				{
					items.Add(item);
				}
			}
		}

		/// <summary>
		/// The place counting from 1, or 0 when the item is not queued.
		/// </summary>
		public int FindPosition(Item item)
		{
			lock (items)
			{
				return items.IndexOf(item) + 1;
			}
		}

		public void Remove(Item item)
		{
			lock (items)
			{
				items.Remove(item);
			}
		}

		/// <summary>
		/// Adds the X-Queue header for a downloader waiting at position; limit is the number of
		/// upload slots that serve the queue.
		/// </summary>
		public void HeadersWrite(NameValueCollection headers, int position)
		{
			headers.Add("X-Queue", HeaderValue(position, Count, ServentWebserver.Limits.QueueSlots, Vs.PollMin, Vs.PollMax));
		}

		/// <summary>
		/// Reads the X-Queue (or X-Queued) header of a server's answer; null when there is none or
		/// it holds no values.
		/// </summary>
		public static Item HeadersParse(NameValueCollection headers)
		{
			string s = headers["X-Queue"];
			if (s == null) s = headers["X-Queued"];
			if (s == null) return null;
			Item item = null;
			foreach (Match m in rPair.Matches(s))
			{
				if (item == null) item = new Item(null, null, false, 0, 0);
				int v;
				if (!int.TryParse(m.Groups[2].Value, out v)) continue;
				switch (m.Groups[1].Value.ToLowerInvariant())
				{
					case "position": item.position = v; break;
					case "length": item.length = v; break;
					case "limit": item.limit = v; break;
					case "pollmin": item.pollMin = v; break;
					case "pollmax": item.pollMax = v; break;
				}
			}
			return item;
		}

		private static string HeaderValue(int position, int length, int limit, int pollMin, int pollMax)
		{
			return string.Format("position={0},length={1},limit={2},pollMin={3},pollMax={4}", position, length, limit, pollMin, pollMax);
		}
	}
}
