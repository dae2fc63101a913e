/*
 * Decides which file sources from incoming search results satisfy one search, and hands the
 * accepted ones to NewHit subscribers. The constructor turns the query's keywords into an AND of
 * case-insensitive regex filters and registers the filter with its QueryFilterList; toggling Pause
 * adds or removes it there. FindMatches walks a batch of sources, checks each distinct server with
 * IsMatch(IFileServer) and each source with IsMatch(IFileSource, byte[]), then fires NewHit once
 * with all winners. Counters go into the Stats object shared with QueryFilterList.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Filters;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Extensions;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
	public class QueryFilter
	{
		/// <summary>
		/// Static state shared by every filter: stats returns the list's Stats instance, and
		/// amNonRouteable is the one address mask used for all non-routeable checks.
		/// </summary>
		public sealed class Vs
		{
			private Vs() {}
			public static Stats stats
			{
				get {return QueryFilterList.Vs.stats;}
			}
			public static AddressMask amNonRouteable;
		}

		/// <summary>
		/// Builds the non-routeable mask once per process, before any filter instance can test an
		/// address against it.
		/// </summary>
		static QueryFilter()
		{
			Vs.amNonRouteable = new AddressMask();
			Vs.amNonRouteable.Masks.AddRange(AddressMask.NonRouteable);
		}

		public delegate int AcceptedHitCountDelegate(object sender);
		private int getAcceptedHitCount=0;
		private AcceptedHitCountDelegate au;
		/// <summary>
		/// Returns the running total of sources passed to NewHit, unless AcceptedHitCount has
		/// subscribers; then the multicast delegate's result, which is the last handler's return
		/// value, replaces it.
		/// </summary>
		public virtual int GetAcceptedHitCount()
		{
			int h = this.getAcceptedHitCount;
			if (au!=null)
			{
				h = au(this);
			}
			return h;
		}

		public event AcceptedHitCountDelegate AcceptedHitCount
		{
              [MethodImplAttribute(MethodImplOptions.Synchronized)]
			add			{au+=value;}
              [MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove		{au-=value;}
		}

		public class NewHitEventArgs : EventArgs
		{
			public readonly QueryFilter qf;
			public readonly IFileSource[] FileSources;
			public NewHitEventArgs(QueryFilter qf, IFileSource[] fileSources)
			{
				this.qf = qf;
				this.FileSources = fileSources;
			}
		}

		public delegate void NewHitEventHandler(object sender , NewHitEventArgs e);

		private NewHitEventHandler av;
		public event NewHitEventHandler NewHit
		{
              [MethodImplAttribute(MethodImplOptions.Synchronized)]
			add			{av+=value;}
              [MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove		{av-=value;}
		}

		/// <summary>
		/// The count is raised before the handlers run, so it still grows when a handler throws.
		/// Handler exceptions are published and swallowed. With no NewHit subscribers nothing is
		/// counted.
		/// </summary>
		protected void FireNewHit(NewHitEventArgs e)
		{
			if (av!=null)
			{
				try
				{
					this.getAcceptedHitCount+=e.FileSources.Length;
					av(this,e);
				}
				catch (Exception q)
				{
					ExceptionManager.Publish(q);
				}
			}
		}

		private bool Pause_p=true;
		/// <summary>
		/// Pausing removes the filter from the list's dictionary entirely, and unpausing adds it
		/// back. A new filter starts paused, so it stays out of the active set until Pause is set
		/// to false.
		/// </summary>
		public bool Pause
		{
			get {return Pause_p;}
			set
			{
				Pause_p = value;
				if (value)
				{
					this.qfl.Remove(this);
				}
				else
				{
					this.qfl.Add(this);
				}
			}
		}

		public string MimeFilter = "";
		private string MimeExpressions_p="*/*";
		public string MimeExpressions
		{
			get {return MimeExpressions_p;}
			set
			{
				MimeExpressions_p = value;
				MimeFilter = CalleLix.ZALDETOR.RegexHelpers.Common.MimeExpression2RegexString(value);
				rMimeFilter = CalleLix.ZALDETOR.RegexHelpers.Common.MimeExpression2Regex(value);
			}
		}

		private Regex rMimeFilter=null;
		public string MimeExpressionsFriendlyName="";
		public readonly int tcCreated = Environment.TickCount;
		public bool BehindFirewall = false;
		public Regex RegexFilter=null;
		public bool IgnoreFirewall2FirewallHits=true;
		public bool IgnoreFirewall2NonRouteableHits=true;
		public bool IgnoreSuspiciousPorts=true;
		public bool IgnoreNonRouteableNonPushHits=false;
		public bool AcceptAllHitsWithOurDescriptorID=false;
		public bool RewriteNonRouteableNonPushHits=true;
		public long FileSizeMin=0;
		public long FileSizeMax=long.MaxValue;
		public bool FilterFileSize=false;
		public FileExtensionFilter efInclusion=null;
		public bool UseExtensionInclusionFilter=false;
		private string FriendlyName_p=null;
		public string FriendlyName
		{
			get {return Stuff.StringHasNoData(FriendlyName_p) ? FriendlyNameGenerate() : FriendlyName_p;}
			set {FriendlyName_p = value;}
		}
		/// <summary>
		/// Builds a label such as 'foo' followed by " AND "-joined size, media type and file type
		/// terms. Equal min and max give a single Size= term; otherwise only bounds that differ
		/// from 0 and long.MaxValue are shown.
		/// </summary>
		public string FriendlyNameGenerate()
		{
			string q=string.Format("'{0}'",this.q.Criteria);
			ArrayList a = new ArrayList();
			if (this.FilterFileSize)
			{
				if (this.FileSizeMax==this.FileSizeMin)
					a.Add(string.Format("Size={0}",Format.FileSize(this.FileSizeMin)));					
				else
				{
					if (this.FileSizeMin>0)
						a.Add(string.Format("Size>={0}",Format.FileSize(this.FileSizeMin)));
					if (this.FileSizeMax<long.MaxValue)
						a.Add(string.Format("Size<={0}",Format.FileSize(this.FileSizeMax)));
				}
			}
			ExtensionDataMediaType edmt = (ExtensionDataMediaType) ExtensionBase.FindData(this.q.Extensions,ExtensionDataMediaType.ID);
			if (edmt!=null)
				a.Add(string.Format("MediaType='{0}'",edmt.Types));
			if (Stuff.StringHasData(this.MimeExpressionsFriendlyName) && this.MimeExpressions!="*/*")
				a.Add(string.Format("FileType='{0}'",this.MimeExpressionsFriendlyName));
			if (a.Count>0)
				q += Format.List(a,null," AND {0}");
			return q;
		}

		public readonly Query q;
		protected readonly QueryFilterList qfl;
		protected readonly IFilter KeywordFilter;
		public AddressMask BannedMasks;
		public int Hits=0;
		/// <summary>
		/// Each keyword becomes a regex and all must match; a query without keywords gets
		/// AlwaysNeverFilter.Always, so the keyword step passes everything.
		/// </summary>
		public QueryFilter(QueryFilterList qfl, Query q)
		{
			this.q = q;
			if (0<this.q.Keywords.Length)
			{
				ArrayList a = new ArrayList();
				foreach (string qq in this.q.Keywords)
				{
					// The keyword text is used as a regex pattern as it stands, so regex
					// metacharacters in a keyword keep their regex meaning.
					a.Add(new RegexFilter(new Regex(qq,RegexOptions.Compiled | RegexOptions.IgnoreCase)));
				}
				this.KeywordFilter = new AndFilter((IFilter[]) a.ToArray(typeof(IFilter)));
			}
			else
			{
				this.KeywordFilter = AlwaysNeverFilter.Always;
			}
			this.qfl = qfl;
			this.CriteriaLower = q.Criteria.ToLower();
			// Registration comes last so the list never sees a half-built filter; because Pause
			// starts true, Add does not rebuild the active cache here.
			this.qfl.Add(this);
		}

		public void Cancel()
		{
			this.Pause=true;
			this.qfl.Remove(this);
		}

		internal readonly IDictionary SearchIdSet = new HybridDictionary();
		public Guid[] WatchedSearchIds
		{
			get {return (Guid[]) new ArrayList(this.SearchIdSet.Keys).ToArray(typeof(Guid));}
		}
		internal Guid SearchIdLast;
		internal int tcLastWatch = Environment.TickCount;
		public void ResearchComing()
		{
			this.tcLastWatch = System.Environment.TickCount;
		}
		/// <summary>
		/// Records a search id this filter answers to and rebuilds the list cache so the list's
		/// merged id set includes it. tcLastWatch is also refreshed by ResearchComing.
		/// </summary>
		public void WatchSearchId(Guid searchId)
		{
			this.SearchIdSet[searchId]=true;
			this.qfl.UpdateCache();
			this.SearchIdLast = searchId;
			this.tcLastWatch = System.Environment.TickCount;
		}

		public readonly string CriteriaLower;
		public override string ToString()
		{
			StringBuilder q = new StringBuilder();
			q.Append("<QueryFilter");
			q.AppendFormat(" Pause=\"{0}\"",this.Pause);
			q.AppendFormat(" FilterFileSize=\"{0}\"",this.FilterFileSize);
			q.AppendFormat(" FileSizeMin=\"{0}\"",this.FileSizeMin);
			q.AppendFormat(" FileSizeMax=\"{0}\"",this.FileSizeMax);
			q.Append(">");
			q.Append(Format.Indent(this.q.ToString()));
			q.Append("\n");
			if (this.SearchIdSet.Count>0)
			{
				q.Append("\n\t<DescriptorIDs>");
				q.Append(Format.Indent(Format.Dictionary(this.SearchIdSet)));
				q.Append("\n\t</DescriptorIDs>");
			}
			q.Append("\n</QueryFilter>");
			return q.ToString();
		}

		public void FindMatches(IFileServer fileServer)
		{
			this.FindMatches(fileServer,null);
		}
		public void FindMatches(IFileServer fileServer, DescriptorHeader dh)
		{
			this.FindMatches(fileServer.FileSourceGetter.Items,dh==null ? null : dh.DescriptorIDBasePtr);
		}
		public void FindMatches(IFileSource[] fileSources)
		{
			this.FindMatches(fileSources,null);
		}
		/// <summary>
		/// One scratch list per thread, reused across calls to avoid allocating; concurrent threads
		/// never share it.
		/// </summary>
		[System.ThreadStaticAttribute]
		private static ArrayList FindMatchesHits;
		private void FindMatches(IList fileSources, byte[] descriptorIDBasePtr)
		{
			if (null==fileSources || 0==fileSources.Count)
				return;
			if (null==FindMatchesHits)
				FindMatchesHits = new ArrayList();
			ArrayList hits = FindMatchesHits;
			try
			{
				IFileServer fileServerLast =null;
				bool fileServerLastIsMatch=false;
				// Sources are walked from last to first. The server verdict is reused while
				// consecutive sources share the same server, so a batch from one server is checked
				// once.
				for (int i=fileSources.Count-1; 0<=i; i--)
				{
					IFileSource fileSource = (IFileSource) fileSources[i];
					IFileServer fileServer = fileSource.FileServer;
					if (fileServer!=fileServerLast)
					{
						fileServerLastIsMatch = IsMatch(fileServer);
						fileServerLast = fileServer;
					}
					if (fileServerLastIsMatch)
					{
						try
						{
							// A source whose test throws is skipped silently; the rest of the
							// batch is still checked.
							if (IsMatch(fileSource,descriptorIDBasePtr))
								hits.Add(fileSource);
						}
						catch (Exception)
						{
						}
					}
				}
				if (0<hits.Count)
				{
					this.Hits+=hits.Count;
					// Handlers get an array copy, so clearing the scratch list afterwards does not
					// affect what they received.
					this.FireNewHit(new NewHitEventArgs(this,(IFileSource[]) hits.ToArray(typeof(IFileSource))));
				}
				if (QueryFilterList.Vs.RecordStats)
				{
					Stats s = QueryFilterList.Vs.stats;
					int tcNow = Environment.TickCount;
					long clHits = hits==null ? 0 : hits.Count;
					s.Increment("Packets",1,tcNow);
					s.Increment("Potential",fileSources.Count,tcNow);
					s.Increment("Hits",clHits,tcNow);
				}
			}
			finally
			{
				// Clearing in finally leaves the per-thread list empty for the next call even if a
				// handler or stats call threw.
				hits.Clear();
			}
		}

		/// <summary>
		/// Tests run in order and the first failure returns false: size range, MIME type from
		/// extension, extension inclusion, RegexFilter, then either exact URN or keyword matching.
		/// For example, with FilterFileSize set, FileSizeMin 100 and FileSizeMax 200, a 250-byte
		/// file is rejected at the first test.
		/// </summary>
		protected bool IsMatch(IFileSource fileSource, byte[] descriptorIDBasePtr)
		{
			if (QueryFilterList.Vs.RecordStats)
				QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Tests",1);
			if (this.FilterFileSize && (fileSource.Size<this.FileSizeMin || fileSource.Size>this.FileSizeMax))
			{
				if (QueryFilterList.Vs.RecordStats)
					QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Losses::Size",1);
				return false;
			}
			string ext = null;
			string lcName = fileSource.Name.ToLower();
			// The content type is looked up from the lowercased extension only; the file's
			// contents are never examined.
			if (null!=this.rMimeFilter)
			{
				ext = Path.GetExtension(lcName);
				if (null==ext)
					return false;
				string contentType = ContentTypeStuff.ContentTypeFromExtension(ext);
				if (!rMimeFilter.IsMatch(contentType))
				{
					if (QueryFilterList.Vs.RecordStats)
						QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Losses::Mime",1);
					return false;
				}
			}
			if (this.UseExtensionInclusionFilter && null!=this.efInclusion)
			{
				// Reuses the extension already taken for the MIME test when there was one.
				if (null==ext)
					ext = Path.GetExtension(lcName);
				if (!this.efInclusion.IsMatch(ext))
				{
					if (QueryFilterList.Vs.RecordStats)
						QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Losses::Extension",1);
					return false;
				}
			}
			// A RegexFilter match excludes the file rather than admitting it.
			if (this.RegexFilter!=null && this.RegexFilter.IsMatch(lcName))
			{
				if (QueryFilterList.Vs.RecordStats)
					QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Losses::Adult Filter",1);
				return false;
			}
			// A query whose URN is not a filter is matched by exact equality of its persisted form
			// with the source's primary URN; keywords are not consulted.
			if (this.q.URN!=null && !this.q.URN.IsFilter)
			{
				string sidPrimaryUrn=fileSource.PrimaryUrn;
				if (null==sidPrimaryUrn)
				{
					if (QueryFilterList.Vs.RecordStats)
						QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Losses::Urn",1);
					return false;
				}
				string nidUrn = this.q.URN.Persist();
				return nidUrn==sidPrimaryUrn;
			}
			else // keyword search
			{
				if (!this.q.IsExtensionFilterMatch(fileSource))
				{
					if (QueryFilterList.Vs.RecordStats)
						QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Losses::IsExtensionMatch",1);
					return false;
				}
				// descriptorIDBasePtr is only non-null when FindMatches was reached through a
				// DescriptorHeader.
				if (null!=descriptorIDBasePtr)
				{
					// Hits that answer one of our own search ids may skip the keyword test, but
					// only when that is enabled or the query is XPath. The header starts with the id.
					if (DescriptorId.SpecLength<=descriptorIDBasePtr.Length && this.SearchIdSet.Contains(new Guid(Raw.Xerox(descriptorIDBasePtr, 0, DescriptorId.SpecLength))))
					{
						if (this.AcceptAllHitsWithOurDescriptorID || this.q.IsXPathQuery)
						{
							if (QueryFilterList.Vs.RecordStats)
								QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Wins::DescriptorId",1);
							return true;
						}
					}
				}
				// A file whose lowercased name fails the keywords can still pass if any
				// string-valued metadata field matches them; the first such field wins.
				if (!this.KeywordFilter.IsMatch(lcName))
				{
					bool keywordGranted = false;
					object o;
					foreach (string field in fileSource.FieldNames)
					{
						if (fileSource.FieldGet(field,out o) && o is string && this.KeywordFilter.IsMatch(o))
						{
							if (QueryFilterList.Vs.RecordStats)
							{
								QueryFilter.Vs.stats.Increment(string.Format("FileSource::IsMatch Keywords in Metadata field {0}",field),1);
							}
							keywordGranted = true;
							break;
						}
					}
					if (!keywordGranted)
					{
						if (QueryFilterList.Vs.RecordStats)
							QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Losses::Keywords",1);
						return false;
					}
				}
			}
			if (QueryFilterList.Vs.RecordStats)
				QueryFilter.Vs.stats.Increment("FileSource::IsMatch::Wins::Default",1);
			return true;
		}
		/// <summary>
		/// Vets the server sending a result: paused filters, banned addresses, non-routeable or
		/// suspicious endpoints, push and firewall combinations, and vendors flagged DropQueryHits.
		/// These counters are updated whether or not RecordStats is set.
		/// </summary>
		protected bool IsMatch(IFileServer fileServer)
		{
			bool isExempt = false;
			QueryHit qh = fileServer as QueryHit;
			QueryFilter.Vs.stats.Increment("FileServer::IsMatch::Tests",1);
			if (this.Pause)
				return false;
			IPEndPoint ep = fileServer.EndPoint as IPEndPoint;
			QHDTrailer qhdt=null;
			// Any failure while reading the trailer, including a server that is not a QueryHit,
			// leaves qhdt null.
			try
			{
				qhdt = qh.Trailer;
			}
			catch (Exception)
			{
			}
			if (null!=ep)
			{
				if (null!=this.BannedMasks)
				{
					if (null!=this.BannedMasks.IsHit(ep.Address))
					{
						QueryFilter.Vs.stats.Increment("FileServer::IsMatch::Banned Mask",1);
						return false;
					}
				}
				if (qh!=null && qhdt!=null)
				{
					// A trailer carrying a multicast extension that is not bogus exempts the hit
					// from the non-routeable checks below.
					ExtensionDataMcast edm = ((ExtensionDataMcast) ExtensionBase.FindData(qhdt.Extensions,ExtensionDataMcast.ID));
					isExempt = null!=edm && !edm.IsBogus;
				}
				// When we are behind a firewall, a result from a non-routeable address is dropped
				// unless exempt.
				if (this.IgnoreFirewall2NonRouteableHits 
					&& this.BehindFirewall 
					&& null!=QueryFilter.Vs.amNonRouteable.IsHit(ep.Address) 
					&& !isExempt)
				{
					QueryFilter.Vs.stats.Increment("FileServer::IsMatch::NonRouteable -> Firewall QueryHit Packets Ignored",1);
					return false;
				}
				// Ports flagged suspicious are rejected unless they are a standard download port.
				if (IgnoreSuspiciousPorts && ServentGnutella.IsPortSuspicious(ep.Port) && !ServentDownloads.IsStandardDownloadPort(ep.Port))
				{
					QueryFilter.Vs.stats.Increment("FileServer::IsMatch::Suspicious Ports",1);
					return false;
				}
			}
			if (qh!=null)
			{
				// A QueryHit without a readable trailer is always rejected.
				if (qhdt==null)
					return false;
				try
				{
					// A non-exempt non-routeable hit without the push flag has it set in place on
					// the trailer. With BehindFirewall and IgnoreFirewall2FirewallHits also on,
					// that rewritten hit is then rejected by the firewall-to-firewall test below.
					if (RewriteNonRouteableNonPushHits
						&& Ternary.One != qhdt.OpenDataFlagPush
						&& null!=QueryFilter.Vs.amNonRouteable.IsHit(ep.Address)
						&& !isExempt)
					{
						qhdt.OpenDataFlagPush=Ternary.One;
					}
					// This test runs after the rewrite, so it only catches hits the rewrite left
					// alone: exempt ones, or all of them when RewriteNonRouteableNonPushHits is
					// off.
					if (this.IgnoreNonRouteableNonPushHits
						&& Ternary.One != qhdt.OpenDataFlagPush
						&& null!=QueryFilter.Vs.amNonRouteable.IsHit(ep.Address))
					{
						QueryFilter.Vs.stats.Increment("FileServer::IsMatch::NonRouteableNonPush -> Firewall QueryHit Packets Ignored",1);
						return false;
					}
					if (this.IgnoreFirewall2FirewallHits && this.BehindFirewall && Ternary.One==qhdt.OpenDataFlagPush)
					{
						QueryFilter.Vs.stats.Increment("FileServer::IsMatch::Firewall -> Firewall QueryHit Packets Ignored",1);
						return false;
					}
					string vendorCode = qh.Trailer.VendorCode;
					Vendor vendor = ServentBase.vendors.FindByCode(vendorCode);
					// The vendor is looked up by the trailer's vendor code; hits from vendors
					// marked DropQueryHits are discarded, and any exception in this block also
					// rejects the hit.
					if (vendor.DropQueryHits)
					{
						QueryFilter.Vs.stats.Increment(string.Format("FileServer::IsMatch::QueryHit Dropped from bad UA={0}",vendorCode),1);
						return false;
					}
				}
				catch (Exception)
				{
					QueryFilter.Vs.stats.Increment("FileServer::IsMatch::Exception!",1);
					return false;
				}
			}
			QueryFilter.Vs.stats.Increment("FileServer::IsMatch::Wins",1);
			return true;
		}

	}
}
