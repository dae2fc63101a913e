using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Storage;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// Client of the GWebCache protocol (version 1), the web scripts that hand out Gnutella hosts
	/// and other caches as plain text:
	/// "URL?hostfile=1" answers "address:port" lines, "URL?urlfile=1" answers cache URLs, and
	/// "URL?ip=address:port" adds us to the cache, answered "OK". Every request carries
	/// "client=VEND&amp;version=V". An answer starting with "ERROR" counts as a failure.
	/// The list of caches is kept in the storage given; it starts with the caches of the
	/// Vs.SeedCaches setting and grows with the urlfile answers. A cache is asked at most once per
	/// Vs.AccessInterval, and one that fails Vs.MaxFailures times in a row is dropped.
	/// </summary>
	public class GWebCache
	{
		public sealed class Vs
		{
			private Vs()
			{
			}

			public static readonly Stats stats = new Stats();
			/// <summary>
			/// Requests under way at once.
			/// </summary>
			public static int MaxSimultaneous = 4;
			/// <summary>
			/// Cache URLs separated by white space, added to the list whenever missing from it.
			/// </summary>
			public static string SeedCaches = "";
			public static TimeSpan AccessInterval = TimeSpan.FromMinutes(15);
			public static TimeSpan UpdateInterval = TimeSpan.FromMinutes(60);
			/// <summary>
			/// Below this many caches, a host request is followed by a urlfile request.
			/// </summary>
			public static int UrlsWanted = 10;
			public static int MaxCaches = 100;
			public static int MaxFailures = 3;
			public static int TimeoutTicks = 20000;
		}

		private sealed class Cache
		{
			public readonly string Url;
			public DateTime LastAccess;
			public int Failures;
			public bool Busy;

			public Cache(string url, DateTime lastAccess, int failures)
			{
				this.Url = url;
				this.LastAccess = lastAccess;
				this.Failures = failures;
			}
		}

		private sealed class Request
		{
			public Cache Cache;
			public string Query;
			/// <summary>
			/// "&amp;client=VEND&amp;version=V", appended to every query.
			/// </summary>
			public string Client;
			public bool Update;
		}

		private const string StorageName = "GWebCache.txt";
		private const int MaxAnswerLength = 65536;
		private static readonly Regex rHost = new Regex(@"^(\d{1,3}\.){3}\d{1,3}:\d{1,5}$", RegexOptions.Compiled);

		private readonly BaseCompoundFile storage;
		private readonly ArrayList caches = new ArrayList();
		private readonly Random random = new Random();
		private int busy = 0;
		private DateTime lastUpdate = DateTime.MinValue;

		public event Stuff.CollectionEventHandler NewHosts;

		/// <summary>
		/// Reads the list saved in storage: one cache a line, "URL TAB last access (UTC ticks) TAB
		/// failures".
		/// </summary>
		public GWebCache(BaseCompoundFile storage)
		{
			if (storage == null) throw new ArgumentNullException("storage");
			this.storage = storage;
			try
			{
				if (storage.Contains(StorageName))
				{
					using (StreamReader sr = new StreamReader(storage.OpenStream(StorageName), Encoding.UTF8))
					{
						string line;
						while ((line = sr.ReadLine()) != null)
						{
							string[] parts = line.Split('\t');
							long ticks;
							int failures;
							if (parts.Length < 3 || !IsCacheUrl(parts[0]) || !long.TryParse(parts[1], out ticks) || !int.TryParse(parts[2], out failures)) continue;
							caches.Add(new Cache(parts[0], new DateTime(ticks, DateTimeKind.Utc), failures));
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex);
			}
		}

		public void Save()
		{
			StringBuilder sb = new StringBuilder();
			lock (caches)
			{
				foreach (Cache c in caches)
				{
					sb.AppendFormat("{0}\t{1}\t{2}\n", c.Url, c.LastAccess.Ticks, c.Failures);
				}
			}
			using (StreamWriter sw = new StreamWriter(storage.CreateStream(StorageName), new UTF8Encoding(false)))
			{
				sw.Write(sb.ToString());
			}
		}

		/// <summary>
		/// True when a cache is known and no update was sent within Vs.UpdateInterval.
		/// </summary>
		public bool UpdateNeeded
		{
			get
			{
				MergeSeeds();
				lock (caches)
				{
					return caches.Count > 0 && DateTime.UtcNow - lastUpdate > Vs.UpdateInterval;
				}
			}
		}

		/// <summary>
		/// Asks one cache due for a visit for hosts; they arrive through NewHosts.
		/// </summary>
		public void BeginGetHosts(IPAddress address, int port, string vendorCode, Version version)
		{
			Begin("hostfile=1", false, vendorCode, version);
		}

		/// <summary>
		/// Tells one cache due for a visit that we accept connections at address:port.
		/// </summary>
		public void BeginUpdate(IPAddress address, int port, string vendorCode, Version version)
		{
			if (!Stuff.IsIpAddressInitialized(address) || port <= 0)
			{
				Vs.stats.Increment("Update skipped: no address");
				lastUpdate = DateTime.UtcNow;
				return;
			}
			if (Begin(string.Format("ip={0}:{1}", address, port), true, vendorCode, version))
			{
				lastUpdate = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// False when no cache is due.
		/// </summary>
		private bool Begin(string query, bool update, string vendorCode, Version version)
		{
			Cache c = Pick();
			if (c == null)
			{
				Vs.stats.Increment("No cache due");
				return false;
			}
			Request r = new Request();
			r.Cache = c;
			r.Update = update;
			r.Query = query;
			r.Client = string.Format("&client={0}&version={1}", Uri.EscapeDataString(vendorCode == null ? "" : vendorCode), Uri.EscapeDataString(version == null ? "" : version.ToString()));
			ThreadPool.QueueUserWorkItem(new WaitCallback(Run), r);
			return true;
		}

		private void MergeSeeds()
		{
			string seeds = Vs.SeedCaches;
			if (seeds == null) return;
			foreach (string s in seeds.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
			{
				Add(s);
			}
		}

		private bool Add(string url)
		{
			if (!IsCacheUrl(url)) return false;
			lock (caches)
			{
				if (caches.Count >= Vs.MaxCaches) return false;
				foreach (Cache c in caches)
				{
					if (string.Equals(c.Url, url, StringComparison.OrdinalIgnoreCase)) return false;
				}
				caches.Add(new Cache(url, DateTime.MinValue, 0));
			}
			return true;
		}

		private static bool IsCacheUrl(string url)
		{
			Uri u;
			return Uri.TryCreate(url, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
		}

		/// <summary>
		/// A random cache not visited within Vs.AccessInterval, marked busy; null when none is due
		/// or Vs.MaxSimultaneous requests are under way.
		/// </summary>
		private Cache Pick()
		{
			MergeSeeds();
			lock (caches)
			{
				if (busy >= Vs.MaxSimultaneous) return null;
				DateTime now = DateTime.UtcNow;
				ArrayList due = new ArrayList();
				foreach (Cache c in caches)
				{
					if (!c.Busy && now - c.LastAccess >= Vs.AccessInterval) due.Add(c);
				}
				if (due.Count == 0) return null;
				Cache picked = (Cache)due[random.Next(due.Count)];
				picked.Busy = true;
				picked.LastAccess = now;
				busy++;
				return picked;
			}
		}

		private void Run(object state)
		{
			Request r = (Request)state;
			try
			{
				bool ok;
				if (r.Update)
				{
					ok = Ask(r.Cache, r.Query + r.Client, "Update", new LineProc(UpdateLine));
				}
				else
				{
					ok = Ask(r.Cache, r.Query + r.Client, "Hostfile", new LineProc(HostLine));
					int count;
					lock (caches)
					{
						count = caches.Count;
					}
					if (ok && count < Vs.UrlsWanted)
					{
						ok = Ask(r.Cache, "urlfile=1" + r.Client, "Urlfile", new LineProc(UrlLine));
					}
				}
				lock (caches)
				{
					if (ok)
					{
						r.Cache.Failures = 0;
					}
					else if (++r.Cache.Failures >= Vs.MaxFailures)
					{
						caches.Remove(r.Cache);
						Vs.stats.Increment("Caches dropped");
					}
				}
			}
			finally
			{
				lock (caches)
				{
					r.Cache.Busy = false;
					busy--;
				}
			}
		}

		private delegate void LineProc(string line, ArrayList found);

		/// <summary>
		/// Sends one request and hands each answer line to proc, then raises NewHosts with what the
		/// host lines found. False when the request failed or the cache answered an error.
		/// </summary>
		private bool Ask(Cache c, string query, string what, LineProc proc)
		{
			Vs.stats.Increment(what + " requests");
			string answer;
			try
			{
				string url = c.Url + (c.Url.IndexOf('?') >= 0 ? "&" : "?") + query;
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
				Interfaces.IAppSettings settings = Core.Instance.AppSettings;
				if (settings != null) req.UserAgent = settings.UserAgent;
				req.Timeout = req.ReadWriteTimeout = Vs.TimeoutTicks;
				req.KeepAlive = false;
				using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
				using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
				{
					char[] buf = new char[MaxAnswerLength];
					int n = 0, read;
					while (n < buf.Length && (read = sr.Read(buf, n, buf.Length - n)) > 0) n += read;
					answer = new string(buf, 0, n);
				}
			}
			catch (Exception ex)
			{
				Vs.stats.Increment(what + " failed: " + ex.GetType().Name);
				return false;
			}
			ArrayList found = new ArrayList();
			bool ok = true;
			foreach (string l in answer.Split('\n'))
			{
				string line = l.Trim();
				if (line.Length == 0) continue;
				if (line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
				{
					Vs.stats.Increment(what + " answered ERROR");
					ok = false;
					break;
				}
				proc(line, found);
			}
			if (found.Count > 0)
			{
				Vs.stats.Increment("Hosts received", found.Count);
				Stuff.CollectionEventHandler h = NewHosts;
				if (h != null) h(this, new Stuff.CollectionEventArgs(found));
			}
			return ok;
		}

		private void HostLine(string line, ArrayList found)
		{
			if (rHost.IsMatch(line)) found.Add(line);
		}

		private void UrlLine(string line, ArrayList found)
		{
			if (Add(line)) Vs.stats.Increment("Caches added");
		}

		private void UpdateLine(string line, ArrayList found)
		{
			if (line.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
			{
				Vs.stats.Increment("Update OK");
			}
			else if (line.StartsWith("WARNING", StringComparison.OrdinalIgnoreCase))
			{
				Vs.stats.Increment("Update answered WARNING");
			}
		}
	}
}
