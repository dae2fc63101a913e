using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Crypto;
using CalleLix.Swapper.P2PStack.Extensions;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack.TransferStuff
{
	/// <summary>
	/// One local file: either a complete file in the library (shared or not) or a download in
	/// progress. A download keeps its data in a partial file preallocated to the full size, its
	/// sources as Hits, the runs fetched from each source as Spans, and the alternate locations
	/// learnt from the download mesh. When every byte is present and the sha1 urn (if known) checks
	/// out, the file moves to its save location and the transfer becomes Complete. TransferDatabase
	/// keeps the state in XML (TransferDatastore); extra metadata lives in the named fields.
	/// </summary>
	public class Transfer : FileSystem.IItem
	{
		#region Vs
		public sealed class Vs
		{
			private Vs()
			{
			}

			public static readonly Stats stats = new Stats();
			/// <summary>
			/// Save(false) writes the state only when this many ms or bytes have passed since the
			/// last write.
			/// </summary>
			public static int SaveIntervalTicks = 30000;
			public static long SaveIntervalBytes = 1048576;
			public static int AttemptsMaxPerSession = 500;
			public static int MaxSimultaneousConnectionsPerHit = 2;
			public static int SLogsMax = 64;
			/// <summary>
			/// ResearchTimes keeps only the latest research time, so Peek gives the last one.
			/// </summary>
			public static int ResearchTimesMax = 1;
		}
		#endregion

		#region Enums and events
		public enum Purpose
		{
			None,
			BrowseHost,
			Download,
			Thumbnail,
		}

		/// <summary>
		/// Where FileSystem.PlaceSharedFileInCorrectFolder puts the finished file.
		/// </summary>
		public enum SaveLocation
		{
			Default,
			Playlists,
			ServerListing,
			Specified,
			Thumbnails,
		}

		public class StateChangedEventArgs : EventArgs
		{
			public readonly FileSourceState OldState;
			public readonly FileSourceState NewState;

			public StateChangedEventArgs(FileSourceState oldState, FileSourceState newState)
			{
				this.OldState = oldState;
				this.NewState = newState;
			}
		}

		public class TransferEventArgs : EventArgs
		{
			public readonly Transfer[] Transfers;

			public TransferEventArgs(Transfer[] transfers)
			{
				this.Transfers = transfers;
			}

			/// <summary>
			/// Copies the transfers out of the collection, so the caller may clear it afterwards.
			/// </summary>
			public TransferEventArgs(ICollection transfers) : this(Collection2Array(transfers))
			{
			}
		}

		public delegate void TransferEventHandler(object sender, TransferEventArgs e);

		/// <summary>
		/// The Transfers in the collection, in order; other items are left out.
		/// </summary>
		public static Transfer[] Collection2Array(ICollection col)
		{
			if (col == null) return new Transfer[0];
			ArrayList l = new ArrayList(col.Count);
			foreach (object o in col)
			{
				Transfer t = o as Transfer;
				if (t != null) l.Add(t);
			}
			return (Transfer[])l.ToArray(typeof(Transfer));
		}
		#endregion

		#region Data
		/// <summary>
		/// Held while a transfer is finalized, and by FileSystem while it matches files to transfers.
		/// </summary>
		public static readonly DbgMutex mFinalize = new DbgMutex();
		/// <summary>
		/// Guards the hits and spans of this transfer.
		/// </summary>
		public readonly DbgMutex m = new DbgMutex();

		private FileSystem fs;
		public LocalFileID lfid = LocalFileID.Vs.lfidEmpty;
		private string Name_p;
		private long Size_p = -1;
		private string[] Urns_p = Stuff.Empty.StringArray;
		private FileSourceState State_p = FileSourceState.NotInitialized;
		private DownloadAttributes DownloadAttributes_p = DownloadAttributes.None;
		private AlwaysNeverAutomatic ShareAffinity_p = AlwaysNeverAutomatic.Automatic;

		public int Priority = 0;
		public Purpose purpose = Purpose.None;
		public SaveLocation saveLocation = SaveLocation.Default;
		public string SaveLocationSpecific;
		/// <summary>
		/// The state file this transfer was last read from or written to.
		/// </summary>
		public string SaveFilename;
		public string SimpleTag;
		public ArrayList HitList;
		public ArrayList DownloadMeshList;
		public long BytesDownloadedApproxSinceLastFlush;
		/// <summary>
		/// The latest connection log entries (Connection.CLog) of the downloads of this transfer.
		/// </summary>
		public readonly Stacky SLogs = new Stacky(Vs.SLogsMax);
		public int AttemptsMaxPerSession = Vs.AttemptsMaxPerSession;
		internal int attemptsThisSession;
		public int MaxSimultaneousConnectionsPerHit = Vs.MaxSimultaneousConnectionsPerHit;
		/// <summary>
		/// Metadata of the file as XML per schema (MetaDataStuff.SchemaInfoXmlTuple), offered in
		/// meta responses.
		/// </summary>
		public readonly ArrayList MetaDataTuples = new ArrayList();

		private readonly IDictionary fields = new HybridDictionary();
		private readonly object streamLock = new object();
		private FileStream stream;
		private int tcLastSave = Environment.TickCount;
		#endregion

		#region Constructors
		/// <summary>
		/// For TransferDatastore, which fills in the rest; PostCreateFixups then ties it to the
		/// file system.
		/// </summary>
		public Transfer()
		{
		}

		/// <summary>
		/// A complete local file found by the file system walker.
		/// </summary>
		public Transfer(FileSystem fs, string path)
		{
			if (fs == null) throw new ArgumentNullException("fs");
			if (path == null) throw new ArgumentNullException("path");
			this.fs = fs;
			this.lfid = new LocalFileID(path);
			this.Name_p = lfid.Name;
			this.Size_p = lfid.Length;
			this.State_p = FileSourceState.Complete;
		}

		/// <summary>
		/// A new download of fileSource: takes its name, size, urns and fields, creates the partial
		/// file and adds the source's locations as hits.
		/// </summary>
		public Transfer(FileSystem fs, IFileSource fileSource, DownloadAttributes downloadAttributes)
		{
			if (fs == null) throw new ArgumentNullException("fs");
			if (fileSource == null) throw new ArgumentNullException("fileSource");
			object v;
			foreach (string n in fileSource.FieldNames)
			{
				if (fileSource.FieldGet(n, out v)) FieldApplicatorFieldAttribute.FieldSet(n, v, this, fields);
			}
			this.Name_p = CanonicalizeFilename(fileSource.Name, false);
			this.Size_p = fileSource.Size;
			if (fileSource.Urns != null) this.Urns_p = (string[])fileSource.Urns.Clone();
			this.DownloadAttributes_p = downloadAttributes;
			this.State_p = FileSourceState.Incomplete;
			string path = Stuff.FindOrigFileName(Stuff.ConcatPaths(fs.PathPartials, Name_p));
			using (FileStream f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite))
			{
				if (Size_p > 0) f.SetLength(Size_p);
			}
			this.lfid = new LocalFileID(path);
			this.fs = fs;
			AddSource(fileSource);
		}

		/// <summary>
		/// Ties a transfer read by TransferDatastore to the file system and its hits and spans back
		/// to the transfer.
		/// </summary>
		public void PostCreateFixups(FileSystem fs)
		{
			if (fs == null) throw new ArgumentNullException("fs");
			this.fs = fs;
			foreach (Hit h in Hits)
			{
				h.transfer = this;
				foreach (Span s in h.Spans) s.PostCreateFixups(h);
			}
		}
		#endregion

		#region Names
		private static readonly Regex rCopyMarker = new Regex(@"\s*[\(\[]\d+[\)\]]$", RegexOptions.Compiled);
		private static readonly Regex rSeparators = new Regex(@"[\s_.\-]+", RegexOptions.Compiled);
		private const string InvalidFileNameChars = "\\/:*?\"<>|";

		/// <summary>
		/// The file name part of name with characters no file name may hold replaced by '_'. With
		/// forComparison, also lower case, without a trailing copy number such as " (1)", and with
		/// runs of spaces, '_', '.' and '-' in the stem made one space, so "My_Song (2).MP3" gives
		/// "my song.mp3".
		/// </summary>
		public static string CanonicalizeFilename(string name, bool forComparison)
		{
			if (name == null) return null;
			string s = name.Replace('\\', '/');
			s = s.Substring(s.LastIndexOf('/') + 1);
			char[] chars = s.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
			{
				if (chars[i] < ' ' || InvalidFileNameChars.IndexOf(chars[i]) >= 0) chars[i] = '_';
			}
			s = new string(chars).Trim();
			if (forComparison)
			{
				string ext = Path.GetExtension(s);
				string stem = s.Substring(0, s.Length - ext.Length);
				stem = rCopyMarker.Replace(stem, "");
				stem = rSeparators.Replace(stem, " ").Trim();
				s = (stem + ext).ToLowerInvariant();
			}
			return s.Length == 0 ? "_" : s;
		}
		#endregion

		#region IFileSource, ILocalFileSource and IWebItem
		[FieldApplicatorField("FileInfo.Name", false)]
		public string Name
		{
			get
			{
				return Name_p;
			}
			set
			{
				Name_p = value;
			}
		}

		[FieldApplicatorField("FileInfo.Size", false)]
		public long Size
		{
			get
			{
				return Size_p;
			}
			set
			{
				Size_p = value;
				// A download learning its size grows the partial file to it, so the file length
				// always tells the size (TransferDatastore reads the size back from it).
				if (fs != null && State_p == FileSourceState.Incomplete && value > 0 && lfid.FullName != null)
				{
					lock (streamLock)
					{
						OpenStream();
						if (stream.Length < value) stream.SetLength(value);
					}
				}
			}
		}

		[FieldApplicatorField("M.Internal.FilePath", false)]
		public string FullName
		{
			get
			{
				return lfid.FullName;
			}
		}

		public long ID
		{
			get
			{
				return lfid.ID;
			}
		}

		public string[] Urns
		{
			get
			{
				return Urns_p;
			}
			set
			{
				Urns_p = value == null ? Stuff.Empty.StringArray : value;
			}
		}

		[FieldApplicatorField("FileInfo.URN", false)]
		public string PrimaryUrn
		{
			get
			{
				string[] u = Urns_p;
				return u.Length > 0 ? u[0] : null;
			}
		}

		private string Sha1Urn
		{
			get
			{
				foreach (string u in Urns_p)
				{
					if ("sha1" == Hash.GetUrnType(u)) return u;
				}
				return null;
			}
		}

		public IFileServer FileServer
		{
			get
			{
				return fs;
			}
		}

		/// <summary>
		/// The local file as a file: uri, which a download can read directly.
		/// </summary>
		public string[] Urls
		{
			get
			{
				if (FullName == null) return Stuff.Empty.StringArray;
				try
				{
					return new string[] { new Uri(Path.GetFullPath(FullName)).AbsoluteUri };
				}
				catch (Exception)
				{
					return Stuff.Empty.StringArray;
				}
			}
		}

		public IFileSource[] ConstituentSources
		{
			get
			{
				return FileSourceHelpers.NoSources;
			}
		}

		public string ContentType
		{
			get
			{
				string ct = Name_p == null ? null : ContentTypeStuff.ContentTypeFromFileName(Name_p);
				return ct == null ? "application/octet-stream" : ct;
			}
		}

		public DateTime LastModified
		{
			get
			{
				return lfid.LastModified;
			}
		}

		public DownloadAttributes DownloadAttributes
		{
			get
			{
				return DownloadAttributes_p;
			}
			set
			{
				DownloadAttributes_p = value;
			}
		}

		/// <summary>
		/// A change is reported to the file system, which drops its cached item lists.
		/// </summary>
		public FileSourceState State
		{
			get
			{
				return State_p;
			}
			set
			{
				FileSourceState old = State_p;
				if (old == value) return;
				State_p = value;
				if (fs != null) fs.TransferStateChanged(this, new StateChangedEventArgs(old, value));
			}
		}

		public AlwaysNeverAutomatic ShareAffinity
		{
			get
			{
				return ShareAffinity_p;
			}
			set
			{
				if (ShareAffinity_p == value) return;
				ShareAffinity_p = value;
				if (fs != null) fs.TransferStateChanged(this, new StateChangedEventArgs(State_p, State_p));
			}
		}

		/// <summary>
		/// Automatic shares, so only Never keeps the file to ourselves; a deleted transfer is not
		/// shared. The library's Shared and Not Shared nodes filter on it by this field name.
		/// </summary>
		[FieldApplicatorField("IsShared", false)]
		public bool IsShared
		{
			get
			{
				return AlwaysNeverAutomatic.Never != ShareAffinity_p && FileSourceState.Deleted != State_p;
			}
		}

		/// <summary>
		/// A complete file whose sha1 urn is known, so it can be found and offered.
		/// </summary>
		public bool IsReady
		{
			get
			{
				return FileSourceState.Complete == State_p && FullName != null && Sha1Urn != null;
			}
		}

		public bool NeedsToCreateLocalMetaData
		{
			get
			{
				return Sha1Urn == null;
			}
		}

		/// <summary>
		/// Reads the local file, also while it is still being written.
		/// </summary>
		public Stream GetStream(long offset)
		{
			FileStream s = new FileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			s.Position = offset;
			return s;
		}

		public void Write(byte[] buffer, int offset, int size, long offsetInFile)
		{
			if (FileSourceState.Incomplete != State_p) throw new P2PStackException(string.Format("Cannot write into a transfer in state {0}", State_p));
			lock (streamLock)
			{
				OpenStream();
				stream.Position = offsetInFile;
				stream.Write(buffer, offset, size);
			}
		}

		private void OpenStream()
		{
			if (stream == null) stream = new FileStream(FullName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
		}

		private void CloseStream()
		{
			lock (streamLock)
			{
				if (stream != null)
				{
					stream.Close();
					stream = null;
				}
			}
		}

		public Region1D[] GetCompletedRegions(bool verified)
		{
			if (FileSourceState.Complete == State_p) return new Region1D[] { new Region1D(0, Size_p) };
			return Merge(RegionsDone(verified, null));
		}

		/// <summary>
		/// Computes what a local file needs to be found: its sha1 urn (put first, so it is the
		/// primary urn) when not yet known, and the extension, content type, hidden flag and last
		/// write time fields.
		/// </summary>
		public void Map()
		{
			if (FullName == null) throw new P2PStackException("The transfer has no local file");
			if (Sha1Urn == null)
			{
				string urn;
				using (FileStream s = new FileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					urn = new Hash(s).urn;
				}
				ArrayList l = new ArrayList(Urns_p);
				l.Insert(0, urn);
				Urns_p = (string[])l.ToArray(typeof(string));
			}
			string ext = Path.GetExtension(FullName);
			string mime = ContentTypeStuff.ContentTypeFromExtension(ext);
			lock (fields)
			{
				fields["FileInfo.Extension"] = ext;
				fields["FileInfo.Mime"] = mime == null ? "" : mime;
				fields["FileInfo.Hidden"] = FileAttributes.Hidden == (File.GetAttributes(FullName) & FileAttributes.Hidden);
				fields["FileInfo.Last Modified"] = File.GetLastWriteTime(FullName);
			}
		}

		/// <summary>
		/// Stops research and the downloads, then marks the transfer Deleted. A partial file, or a
		/// file marked DeleteAfterDownload, is deleted with its own state file; a library file stays
		/// on disk. The shared state store (data.tdb) is left alone; it is rewritten on the next
		/// save of all transfers. The transfer leaves the file system's list, so the library, its
		/// playlists and the downloads no longer show it.
		/// </summary>
		public void Delete()
		{
			FileSourceState old = State_p;
			if (FileSourceState.Deleted == old) return;
			StopResearch();
			CloseSpans();
			CloseStream();
			State = FileSourceState.Deleted;
			if (fs != null)
			{
				mFinalize.WaitOne();
				try
				{
					((FieldApplicatorListGetter)fs.FileSourceGetter).a.Remove(this);
				}
				finally
				{
					mFinalize.ReleaseMutex();
				}
			}
			try
			{
				if ((FileSourceState.Incomplete == old || Stuff.FlagAny(DownloadAttributes_p, DownloadAttributes.DeleteAfterDownload)) && FullName != null)
				{
					Stuff.FileDelete(FullName);
				}
				if (Stuff.StringHasData(SaveFilename) && 0 != string.Compare(Path.GetFileName(SaveFilename), "data.tdb", true))
				{
					Stuff.FileDelete(SaveFilename);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.Publish(e);
			}
			Vs.stats.Increment("Deleted", 1);
		}
		#endregion

		#region IFieldApplicator
		/// <summary>
		/// The marked members, then the stored fields; FileSystem.FieldGetIntercept may change the
		/// answer.
		/// </summary>
		public bool FieldGet(string FieldName, out object Val)
		{
			bool valid;
			lock (fields)
			{
				valid = FieldApplicatorFieldAttribute.FieldGet(FieldName, out Val, this, fields);
			}
			if (fs != null) fs.FireFieldGetIntercept(this, FieldName, ref Val, ref valid);
			return valid;
		}

		public void FieldSet(string FieldName, object Val)
		{
			lock (fields)
			{
				FieldApplicatorFieldAttribute.FieldSet(FieldName, Val, this, fields);
			}
			if (fs != null) fs.FireItemDataChangedEvent(new Transfer[] { this });
		}

		public string[] FieldNames
		{
			get
			{
				lock (fields)
				{
					return FieldApplicatorFieldAttribute.FieldNames(this, fields);
				}
			}
		}

		/// <summary>
		/// Every field that has a value is saved (TransferDatastore cannot write a null). Marked
		/// members such as FileInfo.Name always have one, so the saved field list is never empty;
		/// on reading they are skipped, being read-only.
		/// </summary>
		public bool ShouldSerializeField(string fieldName)
		{
			object v;
			lock (fields)
			{
				return FieldApplicatorFieldAttribute.FieldGet(fieldName, out v, this, fields) && null != v;
			}
		}
		#endregion

		#region Sources
		public Hit[] Hits
		{
			get
			{
				ArrayList l = HitList;
				return l == null ? new Hit[0] : (Hit[])l.ToArray(typeof(Hit));
			}
		}

		/// <summary>
		/// Same size, and a shared urn (or, when neither has urns, the same canonical name).
		/// </summary>
		public bool Match(IFileSource fileSource)
		{
			if (fileSource == null) return false;
			return QueryHit.Result.Equals(Name_p, Size_p, Urns_p, fileSource.Name, fileSource.Size, fileSource.Urns);
		}

		/// <summary>
		/// Makes a hit of each direct location of the source (and of the sources it is made of); a
		/// hit already known by its uri takes the new details. Push urls of the source tell that it
		/// is firewalled, its push proxies and its servent id.
		/// </summary>
		public void AddSource(IFileSource fileSource)
		{
			if (fileSource == null) throw new ArgumentNullException("fileSource");
			foreach (IFileSource src in FileSourceHelpers.Flatten(fileSource))
			{
				AddHits(src);
			}
		}

		private void AddHits(IFileSource src)
		{
			string[] urls = src.Urls;
			if (urls == null) return;
			ArrayList direct = new ArrayList();
			ArrayList proxies = new ArrayList();
			bool push = false;
			byte[] serventId = null;
			int fileIndex = src is QueryHit.Result ? ((QueryHit.Result)src).FileIndex : -1;
			foreach (string url in urls)
			{
				Uri u;
				try
				{
					u = new Uri(url);
				}
				catch (UriFormatException)
				{
					continue;
				}
				if (u.Scheme == "gnet-push" || u.Scheme == ExtensionDataPush.Vs.PushProxyScheme)
				{
					push |= u.Scheme == "gnet-push";
					NameValueCollection q = HttpUtility.ParseQueryString(u.Query);
					if (q["ServerId"] != null) serventId = Base16.Decode(q["ServerId"]);
					if (-1 == fileIndex && q["FileIndex"] != null) fileIndex = Stuff.ParseInt32(q["FileIndex"], -1);
					IPAddress a;
					if (u.Scheme != "gnet-push" && IPAddress.TryParse(u.Host, out a)) proxies.Add(new IPEndPoint(a, u.Port));
				}
				else
				{
					direct.Add(u);
				}
			}
			if (direct.Count == 0) return;
			QueryHit qh = src.FileServer as QueryHit;
			if (serventId == null && qh != null) serventId = qh.ServentId;
			string vendorCode = (qh != null && qh.Trailer != null) ? qh.Trailer.VendorCode : null;

			m.WaitOne();
			try
			{
				// A new list is put in place, so lists being walked elsewhere stay as they are.
				ArrayList hits = HitList == null ? new ArrayList() : new ArrayList(HitList);
				foreach (Uri u in direct)
				{
					string us = u.ToString();
					Hit h = null;
					foreach (Hit x in hits)
					{
						if (x.uri_s == us)
						{
							h = x;
							break;
						}
					}
					if (h == null)
					{
						h = new Hit();
						h.transfer = this;
						h.uri_s = us;
						hits.Add(h);
					}
					// Found again, so a source killed earlier is worth trying once more.
					h.state = Hit.State.Valid;
					h.Name = src.Name;
					h.Size = src.Size;
					if (-1 != fileIndex) h.FileIndex = fileIndex;
					if (vendorCode != null) h.VendorCode = vendorCode;
					if (serventId != null) h.ServentID = serventId;
					h.Push = push;
					if (proxies.Count > 0) h.PushProxies = (IPEndPoint[])proxies.ToArray(typeof(IPEndPoint));
				}
				HitList = hits;
			}
			finally
			{
				m.ReleaseMutex();
			}
		}

		/// <summary>
		/// Takes an alternate location from the download mesh as a new hit, remembering it in
		/// DownloadMeshList. Returns false when the location is already known as a hit or in the
		/// mesh.
		/// </summary>
		public bool AddAltLocation(Uri u)
		{
			if (u == null) throw new ArgumentNullException("u");
			string us = u.ToString();
			m.WaitOne();
			try
			{
				foreach (Hit h in Hits)
				{
					if (h.uri_s == us) return false;
				}
				if (DownloadMeshList != null)
				{
					foreach (Mesh x in DownloadMeshList)
					{
						if (x.uri == us) return false;
					}
				}
				Mesh mesh = new Mesh(us, DateTime.UtcNow);
				ArrayList meshes = DownloadMeshList == null ? new ArrayList() : new ArrayList(DownloadMeshList);
				meshes.Add(mesh);
				DownloadMeshList = meshes;

				Hit hit = new Hit();
				hit.transfer = this;
				hit.uri_s = us;
				hit.Name = Name_p;
				hit.Size = Size_p;
				hit.mesh = mesh;
				ArrayList hits = HitList == null ? new ArrayList() : new ArrayList(HitList);
				hits.Add(hit);
				HitList = hits;
				return true;
			}
			finally
			{
				m.ReleaseMutex();
			}
		}

		public int GoodSourceCount
		{
			get
			{
				int n = 0;
				foreach (Hit h in Hits) n += h.Error ? 0 : 1;
				return n;
			}
		}

		public int AttemptsThisSession
		{
			get
			{
				return attemptsThisSession;
			}
		}
		#endregion

		#region Spans and regions
		private ArrayList AllSpans
		{
			get
			{
				ArrayList l = new ArrayList();
				foreach (Hit h in Hits) l.AddRange(h.Spans);
				return l;
			}
		}

		public int SpansActive
		{
			get
			{
				int n = 0;
				foreach (Hit h in Hits) n += h.ActiveSpans;
				return n;
			}
		}

		public int SpansActiveData
		{
			get
			{
				int n = 0;
				foreach (Span s in AllSpans) n += s.ActiveData ? 1 : 0;
				return n;
			}
		}

		/// <summary>
		/// The spans whose data has not failed a check.
		/// </summary>
		public IList SpansGood
		{
			get
			{
				ArrayList l = new ArrayList();
				foreach (Span s in AllSpans)
				{
					if (!s.Error) l.Add(s);
				}
				return l;
			}
		}

		private void CloseSpans()
		{
			foreach (Span s in AllSpans) s.Active = false;
		}

		/// <summary>
		/// The regions written by the spans, overlapping and unsorted; verified leaves out spans
		/// whose data failed a check, and exclude leaves out that span. A complete file is one
		/// region.
		/// </summary>
		public IList RegionsDone(bool verified, Span exclude)
		{
			ArrayList l = new ArrayList();
			if (FileSourceState.Complete == State_p)
			{
				l.Add(new Region1D(0, Size_p));
				return l;
			}
			foreach (Span s in AllSpans)
			{
				if (s == exclude || (verified && s.Error) || s.bytesProcessed <= 0) continue;
				l.Add(new Region1D(s.offsetRemoteStart, s.bytesProcessed));
			}
			return l;
		}

		public IEnumerable RegionsUndone(bool verified, Span exclude)
		{
			return Region1D.Undone(RegionsDone(verified, exclude), Size_p);
		}

		/// <summary>
		/// Sorted, non-overlapping regions covering the same bytes.
		/// </summary>
		private static Region1D[] Merge(IList regions)
		{
			ArrayList l = new ArrayList(regions);
			l.Sort(RegionStartComparer.Instance);
			ArrayList merged = new ArrayList();
			Region1D last = null;
			foreach (Region1D r in l)
			{
				if (last != null && r.start <= last.start + last.len)
				{
					last.len = Math.Max(last.len, r.start + r.len - last.start);
				}
				else
				{
					last = new Region1D(r.start, r.len);
					merged.Add(last);
				}
			}
			return (Region1D[])merged.ToArray(typeof(Region1D));
		}

		private sealed class RegionStartComparer : IComparer
		{
			private RegionStartComparer()
			{
			}

			public int Compare(object o1, object o2)
			{
				return ((Region1D)o1).start.CompareTo(((Region1D)o2).start);
			}

			public static readonly IComparer Instance = new RegionStartComparer();
		}

		/// <summary>
		/// Bytes present and not failed; the size for a complete file.
		/// </summary>
		public long BytesDownloaded
		{
			get
			{
				if (FileSourceState.Complete == State_p) return Size_p;
				return Region1D.AggregateLengths(Merge(RegionsDone(true, null)));
			}
		}

		public bool IsComplete
		{
			get
			{
				if (FileSourceState.Complete == State_p) return true;
				return FileSourceState.Incomplete == State_p && Size_p >= 0 && BytesDownloaded >= Size_p;
			}
		}

		/// <summary>
		/// Makes an active span for a new request to hit, or returns null when nothing is left to
		/// fetch (or the transfer is suspended or the hit killed). The span takes the first region
		/// that is neither done nor claimed by an active span, at most one swarm block long. When
		/// none is left and allowSplit is set, the active span with the most left to fetch gives up
		/// its tail from the bisector on, if that tail is worth a connection. With the size unknown
		/// there is one span at a time, from the start, open-ended.
		/// </summary>
		public Span CreateSpan(Hit hit, bool allowSplit)
		{
			if (hit == null) throw new ArgumentNullException("hit");
			m.WaitOne();
			try
			{
				if (FileSourceState.Incomplete != State_p || Hit.State.Valid != hit.state || Stuff.FlagAny(DownloadAttributes_p, DownloadAttributes.Suspended)) return null;
				Span span = null;
				if (Size_p < 0)
				{
					if (SpansActive > 0) return null;
					span = new Span(hit);
					span.offsetRemoteStart = 0;
					span.bytesDesired = -1;
				}
				else
				{
					if (IsComplete) return null;
					IList claimed = RegionsDone(true, null);
					ArrayList active = new ArrayList();
					foreach (Span s in AllSpans)
					{
						if (!s.Active) continue;
						active.Add(s);
						long len = s.offsetRemoteNext - s.offsetRemoteCurrent;
						if (len > 0) claimed.Add(new Region1D(s.offsetRemoteCurrent, len));
					}
					Region1D[] free = Region1D.Undone(claimed, Size_p);
					if (free.Length > 0)
					{
						long remaining = Math.Max(0, Size_p - BytesDownloaded);
						long block = ConnectionDownload.Swarm.BlockSize(Size_p, remaining);
						span = new Span(hit);
						span.offsetRemoteStart = free[0].start;
						span.bytesDesired = Math.Min(free[0].len, block);
					}
					else if (allowSplit)
					{
						Span victim = null;
						long most = 0;
						foreach (Span s in active)
						{
							long left = s.offsetRemoteNext - s.offsetRemoteCurrent;
							if (left > most)
							{
								most = left;
								victim = s;
							}
						}
						if (victim != null && most > 2 * ConnectionDownload.Swarm.MinLength)
						{
							long cut = victim.offsetRemoteCurrent + (long)(most * ConnectionDownload.Swarm.Bisector);
							span = new Span(hit);
							span.offsetRemoteStart = cut;
							span.bytesDesired = victim.offsetRemoteNext - cut;
							victim.bytesDesired = cut - victim.offsetRemoteStart;
						}
					}
				}
				if (span == null) return null;
				span.Active = true;
				lock (hit.SpanList.SyncRoot)
				{
					hit.SpanList.Add(span);
				}
				return span;
			}
			finally
			{
				m.ReleaseMutex();
			}
		}
		#endregion

		#region Finalize and save
		/// <summary>
		/// When a download has every byte: checks the sha1 urn (a mismatch marks all spans bad, so
		/// the data is fetched again), moves the file to its save location, marks the transfer
		/// Complete, saves it and reports the completed download. A running download is then handed
		/// to the file system to be indexed, unless it is only wanted until used
		/// (DeleteAfterDownload without IndexAfterDownload).
		/// </summary>
		public void FinalizeIfComplete()
		{
			mFinalize.WaitOne();
			try
			{
				if (FileSourceState.Incomplete != State_p || !IsComplete || fs == null) return;
				CloseSpans();
				CloseStream();
				string sha1 = Sha1Urn;
				if (sha1 != null)
				{
					string urn;
					using (FileStream s = new FileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						urn = new Hash(s, Size_p).urn;
					}
					if (0 != string.Compare(urn, sha1, true))
					{
						foreach (Span s in AllSpans) s.hashValidationState = Span.HashValidationState.HashBad;
						Vs.stats.Increment("Hash mismatch", 1);
						Save(true);
						return;
					}
				}
				string dest = fs.PlaceSharedFileInCorrectFolder(FullName, Name_p, saveLocation, SaveLocationSpecific);
				lfid = new LocalFileID(dest);
				StopResearch();
				State = FileSourceState.Complete;
				Save(true);
				bool index = !Stuff.FlagAny(DownloadAttributes_p, DownloadAttributes.DeleteAfterDownload) || Stuff.FlagAny(DownloadAttributes_p, DownloadAttributes.IndexAfterDownload);
				// Only a transfer in the file system's list is a running download; at load time the
				// file system itself deals with the transfers it reads.
				ArrayList list = ((FieldApplicatorListGetter)fs.FileSourceGetter).a;
				if (index && list.Contains(this))
				{
					list.Remove(this);
					fs.AddTransfer(this, true);
				}
				Vs.stats.Increment("Completed", 1);
				fs.FireDownloadComplete(this);
			}
			catch (Exception e)
			{
				ExceptionManager.Publish(e);
			}
			finally
			{
				mFinalize.ReleaseMutex();
			}
		}

		public void FinalizeIfCompleteAsync()
		{
			if (FileSourceState.Incomplete != State_p || !IsComplete) return;
			ThreadPool.QueueUserWorkItem(FinalizeCallback, this);
		}

		private static readonly WaitCallback FinalizeCallback = new WaitCallback(FinalizeIfComplete2);
		private static void FinalizeIfComplete2(object state)
		{
			((Transfer)state).FinalizeIfComplete();
		}

		public void Save()
		{
			Save(true);
		}

		/// <summary>
		/// Flushes the partial file and writes the state file. Without force, only when
		/// Vs.SaveIntervalTicks or Vs.SaveIntervalBytes have passed since the last write.
		/// </summary>
		public void Save(bool force)
		{
			if (fs == null || fs.tdb == null || FileSourceState.Deleted == State_p) return;
			int tc = Environment.TickCount;
			if (!force && tc - tcLastSave < Vs.SaveIntervalTicks && BytesDownloadedApproxSinceLastFlush < Vs.SaveIntervalBytes) return;
			tcLastSave = tc;
			lock (streamLock)
			{
				if (stream != null) stream.Flush();
			}
			BytesDownloadedApproxSinceLastFlush = 0;
			fs.tdb.Save(this);
		}
		#endregion

		#region Research
		private QueryFilter researchFilter;
		private int ResearchAttempts_p;
		private int ResearchLastAttemptTicks_p;
		private int ResearchHits_p;
		/// <summary>
		/// Tick counts of the latest researches (Vs.ResearchTimesMax of them).
		/// </summary>
		public readonly Queue ResearchTimes = Queue.Synchronized(new Queue());

		public int ResearchAttempts
		{
			get
			{
				return ResearchAttempts_p;
			}
		}

		public int ResearchLastAttemptTicks
		{
			get
			{
				return ResearchLastAttemptTicks_p;
			}
		}

		/// <summary>
		/// Sources researches have added.
		/// </summary>
		public int ResearchHits
		{
			get
			{
				return ResearchHits_p;
			}
		}

		public void ResearchNow()
		{
			ResearchNow(false);
		}

		/// <summary>
		/// Searches the network again for this download: by the words of its name and by its urn.
		/// Results that match the transfer become new sources. Not for a transfer marked
		/// DontFindAdditionalSources.
		/// </summary>
		public void ResearchNow(bool lowImpact)
		{
			if (fs == null || FileSourceState.Incomplete != State_p || Stuff.FlagAny(DownloadAttributes_p, DownloadAttributes.DontFindAdditionalSources)) return;
			ServentManager sm = fs.serventManager;
			string criteria = Query.CleanForResearch(Path.GetFileNameWithoutExtension(Name_p), Query.Vs.MinSearchCriteriaLength);
			string urn = Sha1Urn == null ? PrimaryUrn : Sha1Urn;
			ICollection extensions = urn == null ? null : new object[] { ExtensionGGEP.Create(ExtensionDataURN.Create(urn), "Query") };
			QueryFilter qf;
			m.WaitOne();
			try
			{
				if (researchFilter == null)
				{
					researchFilter = new QueryFilter(sm.queryFilters, new Query(criteria, extensions));
					researchFilter.NewHit += new QueryFilter.NewHitEventHandler(ResearchFilter_NewHit);
					// A filter starts paused, and only active filters are given the hits that arrive.
					researchFilter.Pause = false;
				}
				qf = researchFilter;
			}
			finally
			{
				m.ReleaseMutex();
			}
			Guid id = Guid.NewGuid();
			qf.WatchSearchId(id);
			int tc = Environment.TickCount;
			Interlocked.Increment(ref ResearchAttempts_p);
			ResearchLastAttemptTicks_p = tc;
			ResearchTimes.Enqueue(tc);
			while (ResearchTimes.Count > Vs.ResearchTimesMax) ResearchTimes.Dequeue();
			Vs.stats.Increment("Research", 1);
			sm.Search(new SearchParams(id, criteria, extensions, lowImpact));
		}

		private void ResearchFilter_NewHit(object sender, QueryFilter.NewHitEventArgs e)
		{
			int added = 0;
			foreach (IFileSource src in e.FileSources)
			{
				// Our own files are no source for our downloads.
				if (src is ILocalFileSource || !Match(src)) continue;
				AddSource(src);
				added++;
			}
			if (added > 0)
			{
				Interlocked.Add(ref ResearchHits_p, added);
				Save(true);
			}
		}

		private void StopResearch()
		{
			QueryFilter qf;
			m.WaitOne();
			try
			{
				qf = researchFilter;
				researchFilter = null;
			}
			finally
			{
				m.ReleaseMutex();
			}
			if (qf != null)
			{
				qf.NewHit -= new QueryFilter.NewHitEventHandler(ResearchFilter_NewHit);
				qf.Cancel();
			}
		}
		#endregion
	}
}
