/*
 * Wraps a query payload kept in the raw buffer bRaw, laid out as two header bytes at offsets 0 and
 * 1, the search criteria ended by a zero byte, and then the encoded extensions. The criteria
 * length, decoded criteria, keywords, XOR words and extension-filter state are worked out from
 * bRaw on first use and cached, so the criteria bytes must not change after they are read.
 * Outgoing queries are built by the criteria constructor, which adds a default URN filter
 * extension when no URN is supplied. Incoming queries wrap the received bytes, are checked by
 * Validate2 and are matched against local files by IsExtensionFilterMatch. Static helpers clean
 * user-typed criteria before a query is built.
 */
namespace CalleLix.Swapper.P2PStack
{
	using System;
	using Microsoft.ApplicationBlocks.ExceptionManagement;
	using System.Collections;
	using System.IO;
	using System.Text;
	using System.Threading;

	using CalleLix.ZALDETOR;

	using CalleLix.Swapper.P2PStack.Extensions;
	using CalleLix.Swapper.P2PStack.Interfaces;

	public class Query : Payload
	{
		/// <summary>
		/// Process-wide settings shared by every Query, read at validation, construction and
		/// printing time; the private constructor keeps it from being instantiated.
		/// </summary>
		public sealed class Vs
		{
			private Vs()
			{
			}

			private static int minSearchCriteriaLength = 4;
			public static int MinSearchCriteriaLength
			{
				[System.Diagnostics.DebuggerStepThrough]
				get { return minSearchCriteriaLength; }

				[System.Diagnostics.DebuggerStepThrough]
				set { minSearchCriteriaLength = Math.Max(1, value); }
			}

			public static readonly bool AllowSettingOfOverloadedMinspeedBits = true;
			public static bool DropQueriesWithUnknownLegacyExtensions = true;
			public static bool PrintXmlQuery = true;
			public static bool IncludeXmlDocumentPrefixDuringAutogen = false;

			public static readonly ExtensionDataURN urnFilterDefaultIn = (ExtensionDataURN)ExtensionDataURN.Create("urn:sha1:");
			public static readonly ExtensionDataURN urnFilterDefaultOut = (ExtensionDataURN)ExtensionDataURN.Create("urn:sha1:");
			/// <summary>
			/// Used by the criteria constructor, either as the whole extension list or appended to
			/// a caller's list that has no URN data.
			/// </summary>
			internal static readonly IExtension[] DefaultOutgoingExtensions = new IExtension[] { ExtensionLegacy.Create(Query.Vs.urnFilterDefaultOut) };
		}

		/// <summary>
		/// MinSpeed and FlagsA share offset 0, so the 16-bit minimum speed spans both flag bytes;
		/// which meaning applies is decided by the OverloadedMinSpeed bit.
		/// </summary>
		protected sealed class Offsets
		{
			public const int FlagsA = 0;
			public const int FlagsB = 1;
			public const int MinSpeed = 0;
			public const int Criteria = 2;

			private Offsets()
			{
			}
		}

		/// <summary>
		/// Bits of header byte 0; apart from OverloadedMinSpeed they count only while that bit is
		/// set.
		/// </summary>
		protected enum FlagsA : byte
		{
			OverloadedMinSpeed = (byte)0x80,
			IAmFirewalled = (byte)0x40,
			WantXmlMetadata = (byte)0x20,
			LeafGuidedDynamicQuery = (byte)0x10,
			GGEP_H = (byte)0x08,
			OOBQueryHits = (byte)0x04
		}

		public static long TotalCreated = 0L;
		private int CriteriaLength_p = -1;
		private string criteria = null;
		private ArrayList XORWords_p = null;
		private string[] Keywords_p = null;
		public bool ReturnIncomingAddress = false;

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			bool overloadedMinSpeed = OverloadedMinSpeed;
			sb.Append("<Query");
			sb.AppendFormat(" OverloadedMinSpeed=\"{0}\"", overloadedMinSpeed);
			if (overloadedMinSpeed)
			{
				sb.AppendFormat(" IAmFirewalled=\"{0}\"", IAmFirewalled);
				sb.AppendFormat(" ReturnIncomingAddress=\"{0}\"", ReturnIncomingAddress);
				sb.AppendFormat(" WantXmlMetadata=\"{0}\"", WantXmlMetadata);
				sb.AppendFormat(" LeafGuidedDynamicQuery=\"{0}\"", LeafGuidedDynamicQuery);
				sb.AppendFormat(" GGEP_H=\"{0}\"", GGEP_H);
				sb.AppendFormat(" OOBQueryHits=\"{0}\"", OOBQueryHits);
			}
			else
			{
				sb.AppendFormat(" MinSpeed=\"{0}\"", MinSpeed);
			}
			// Any criteria byte above 127 prints as a marker instead of the decoded text.
			sb.AppendFormat(" Criteria=\"{0}\"", ScrewyName(bRaw, Offsets.Criteria, CriteriaLength) ? "[ScrewyName]" : Criteria);
			if (Extensions.Count > 0 || (Query.Vs.PrintXmlQuery && IsXPathQuery))
			{
				sb.Append(">\n");
				if (Extensions.Count > 0)
				{
					sb.Append(Format.Indent(ExtensionBase.PrintMany(Extensions)));
					sb.Append("\n");
				}
				if (Query.Vs.PrintXmlQuery && IsXPathQuery)
				{
					sb.AppendFormat("\t<XmlQuery Native=\"{0}\">\n", IsXPathQuery);
					sb.Append(Format.Indent(XPath, "\t\t"));
					sb.Append("\n");
					sb.Append("\t</XmlQuery>\n");
				}
				sb.Append("\n</Query>");
			}
			else
			{
				sb.Append(" />");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Scans from offset 2 to the first zero byte, or to the buffer end if there is none, and
		/// caches the count. For example, bytes 2 to 5 holding "abcd" followed by a zero give 4; a
		/// buffer of 2 bytes or less gives 0.
		/// </summary>
		private int CriteriaLength
		{
			get
			{
				if (-1 == this.CriteriaLength_p)
				{
					int cLen;
					int max = bRaw.Length;
					for (cLen = Offsets.Criteria; cLen < max; ++cLen)
						if (bRaw[cLen] == 0) break;
					this.CriteriaLength_p = cLen - Offsets.Criteria;
				}
				return this.CriteriaLength_p;
			}
		}

		public string Criteria
		{
			get
			{
				if (criteria == null)
					criteria = Raw.Buf2String(bRaw, Offsets.Criteria, CriteriaLength, ServentGnutella.TextEncoding).ToLower();
				return criteria;
			}
		}

		protected override ICollection ExtensionsGet()
		{
			BufferOffset bo = new BufferOffset(bRaw);
			// Skips the 2 header bytes, the criteria and its zero terminator to reach the first
			// extension.
			bo.Advance(1 + CriteriaLength + 2);
			return ExtensionBase.LoadMany(bo, "Query");
		}

		public string MetaInformationSearch
		{
			get
			{
				IExtension x = ExtensionBase.Find(Extensions, ExtensionID.Vs.Limewire.MetaSearch);
				// Returns an empty string, never null, when the meta-search extension is absent.
				return x == null ? "" : x.DataAsString(null);
			}
		}

		internal ICollection XORWords
		{
			get
			{
				if (null == XORWords_p)
				{
					XORWords_p = new ArrayList();
					RouteTable.HashOrXorLowercasePhrase(XORWords_p, Criteria.ToLower(), int.MaxValue, 0);
				}
				return XORWords_p;
			}
		}

		internal string[] Keywords
		{
			get
			{
				if (null == this.Keywords_p)
				{
					// Only the non-empty pieces from the splitter are kept. If none are empty, the
					// split array itself is cached; otherwise they are copied into a smaller
					// array, so a split giving "foo", "", "bar" caches {"foo", "bar"}.
					string[] a = RegexHelpers.Common.NonWordChar.Split(this.Criteria);
					int i, j = 0; int n = a.Length;
					for (i = 0; i < n; ++i) if (a[i].Length > 0) ++j;
					if (j == a.Length) Keywords_p = a;

					if (j != a.Length)
					{
						string[] b = new string[j];
						for (j = i = 0; i < n; ++i) if (a[i].Length > 0) b[j++] = a[i];
						Keywords_p = b;
					}
				}
				return Keywords_p;
			}
		}

		public ExtensionDataURN URN
		{
			get { return (ExtensionDataURN)ExtensionBase.FindData(Extensions, ExtensionDataURN.ID); }
		}

		public string Urn
		{
			get
			{
				ExtensionDataURN b = URN;
				return null == b ? null : b.Urn;
			}
		}

		#region MinSpeed Options
		/// <summary>
		/// True only when every bit of option is set in byte 0.
		/// </summary>
		protected bool FlagsAGet(FlagsA option)
		{
			return ((byte)option) == (this.bRaw[Offsets.FlagsA] & (byte)option) ? true : false;
		}

		protected void FlagsASet(FlagsA option, bool val)
		{
			if (!Query.Vs.AllowSettingOfOverloadedMinspeedBits) return;
			// Clears the bit first, so passing false leaves it off and passing true leaves exactly
			// that bit on.
			this.bRaw[Offsets.FlagsA] &= (byte)~option;
			if (val) this.bRaw[Offsets.FlagsA] |= (byte)option;
		}

		public bool OverloadedMinSpeed
		{
			get { return FlagsAGet(FlagsA.OverloadedMinSpeed); }
			set { FlagsASet(FlagsA.OverloadedMinSpeed, value); }
		}

		public bool IAmFirewalled
		{
			get
			{
				return OverloadedMinSpeed && FlagsAGet(FlagsA.IAmFirewalled);
			}
			set
			{
				// The bit is written before OverloadedMinSpeed is forced on, so setting any option
				// switches byte 0 to flag meaning even when value is false.
				FlagsASet(FlagsA.IAmFirewalled, value);
				OverloadedMinSpeed = true;
			}
		}

		public bool WantXmlMetadata
		{
			get
			{
				// Without the overload bit this reports true, the reverse of the other flags,
				// which report false.
				return !OverloadedMinSpeed || FlagsAGet(FlagsA.WantXmlMetadata);
			}
			set
			{
				FlagsASet(FlagsA.WantXmlMetadata, value);
				OverloadedMinSpeed = true;
			}
		}

		public bool LeafGuidedDynamicQuery
		{
			get
			{
				return OverloadedMinSpeed && FlagsAGet(FlagsA.LeafGuidedDynamicQuery);
			}
			set
			{
				FlagsASet(FlagsA.LeafGuidedDynamicQuery, value);
				OverloadedMinSpeed = true;
			}
		}

		public bool GGEP_H
		{
			get
			{
				return OverloadedMinSpeed && FlagsAGet(FlagsA.GGEP_H);
			}
			set
			{
				FlagsASet(FlagsA.GGEP_H, value);
				OverloadedMinSpeed = true;
			}
		}

		public bool OOBQueryHits
		{
			get
			{
				return OverloadedMinSpeed && FlagsAGet(FlagsA.OOBQueryHits);
			}
			set
			{
				FlagsASet(FlagsA.OOBQueryHits, value);
				OverloadedMinSpeed = true;
			}
		}

		public int MinSpeed
		{
			// Read only while the overload bit is clear; once bytes 0 and 1 hold flags, the speed
			// is reported as 0.
			get { return OverloadedMinSpeed ? 0 : Raw.ReadInt16FromBuf(this.bRaw, Offsets.MinSpeed); }
		}
		#endregion

		public override DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return DescriptorHeader.PayloadDescriptor.Query;
		}

		/// <summary>
		/// The goal of this method is to clean up a search Criteria.
		/// </summary>
		public static string Clean(string Criteria, int MinStringLen)
		{
			if (Criteria == null) throw new ArgumentNullException("Criteria");
			Criteria = Criteria.Trim();
			if (Criteria.Length == 0) throw new KeywordLengthException("Criteria", Criteria, "Trimmed Criteria length must be > 0", true);
			string cLower = Criteria.ToLower();
			string[] a = cLower.Split(' ');
			int maxLen = 0;
			foreach (string s in a) maxLen = Math.Max(maxLen, s.Length);
			if (maxLen < Query.Vs.MinSearchCriteriaLength) throw new KeywordLengthException("Criteria", Criteria, string.Format("At least 1 word in the criteria must have a length of {0}", MinStringLen), false);
			return Criteria;
		}

		public static string CleanForResearch(string Criteria, int MinStringLen)
		{
			if (Criteria == null) throw new ArgumentNullException("Criteria");
			string a = RegexHelpers.Common.NonWordChar.Replace(Criteria, " ");
			string c = a.ToLower();
			string[] sa2 = c.Split(' ');
			ArrayList al = new ArrayList(sa2.Length);
			foreach (string s in sa2) if (s.Length >= MinStringLen) al.Add(s);
			if (al.Count == 0) return Criteria;
			return Format.List(al, " ");
		}

		internal bool ReturnNonSharedItems;

		[Serializable]
		public class KeywordLengthException : ArgumentOutOfRangeException
		{
			/// <summary>
			/// Set for empty criteria and cleared for criteria whose words are all too short.
			/// </summary>
			public readonly bool Fatal;
			public KeywordLengthException(string paramName, object paramValue, string msg, bool fatal) : base(paramName, paramValue, msg)
			{
				this.Fatal = fatal;
			}
		}

		/// <summary>
		/// Cached tri-state. No means no filter extensions were found, so later matches skip the
		/// scan; Unknown makes the next call rescan.
		/// </summary>
		private CalleLix.ZALDETOR.Ternary HasExtensionFilters = CalleLix.ZALDETOR.Ternary.Unknown;
		public readonly bool IsXPathQuery = false;
		public readonly string XPath = null;

		public Query(byte[] bRaw)
		{
			if (bRaw == null)
				throw new ArgumentNullException("bRaw");
			Interlocked.Increment(ref Query.TotalCreated);
			// Parsing is deferred; nothing in the buffer is checked here.
			this.bRaw = bRaw;
		}

		public Query(string criteria) : this(criteria, null)
		{
		}

		public Query(string criteria, ICollection extensions)
		{
			Interlocked.Increment(ref Query.TotalCreated);
			// A missing or empty list is replaced by the shared default array itself.
			if (null == extensions || extensions.Count == 0)
			{
				extensions = Query.Vs.DefaultOutgoingExtensions;
			}
			else
			{
				bool hasUrn = false;
				foreach (IExtension e in extensions)
				{
					if (e.ED is ExtensionDataURN)
					{
						hasUrn = true;
						break;
					}
				}
				if (!hasUrn)
				{
					ArrayList finalExtensions = new ArrayList(extensions);
					finalExtensions.AddRange(Query.Vs.DefaultOutgoingExtensions);
					extensions = finalExtensions;
				}
			}
			byte[] criteriaBytes = criteria == null ? Stuff.Empty.byteArrayEmpty : ServentGnutella.TextEncoding.GetBytes(criteria);
			BufferOffset extensionStuff = ExtensionBase.WriteMany(extensions, "Query");
			// Layout is 2 header bytes, the criteria, 1 zero terminator, then the extensions. For
			// example, 4 criteria bytes and 10 extension bytes give 17 bytes: criteria at 2 to 5,
			// zero at 6, extensions at 7 to 16. The fresh array leaves the header and terminator
			// zero, so MinSpeed is 0 and no flag is set.
			this.bRaw = new byte[extensionStuff.size + criteriaBytes.Length + 1 + 2];
			criteriaBytes.CopyTo(this.bRaw, Offsets.Criteria);
			extensionStuff.CopyTo(this.bRaw, Offsets.Criteria + criteriaBytes.Length + 1);
		}

		public static Query CreateFromUrn(string urn)
		{
			// Empty criteria, so the query is carried by its extension; Validate2 accepts empty
			// criteria when extensions exist.
			return new Query(null, new object[] { ExtensionGGEP.Create(ExtensionDataURN.Create(urn), "Query") });
		}

		public static bool ScrewyName(byte[] buf, int offset, int len)
		{
			// Reports whether any byte in the range is above 127, meaning it is not 7-bit ASCII.
			while (len-- > 0)
				if (buf[offset++] > 127)
					return true;
			return false;
		}

		protected override bool Validate2()
		{
			// Counts criteria bytes, not words. A query passes with enough bytes or with at least
			// one extension, and must also pass the base checks.
			bool rc = (CriteriaLength >= Query.Vs.MinSearchCriteriaLength || Extensions.Count > 0) && base.Validate2();
			if (rc && Query.Vs.DropQueriesWithUnknownLegacyExtensions && Extensions.Count > 0 && ExtensionBase.Find(Extensions, ExtensionID.Vs.LegacyUnknown) != null)
				rc = false;
			return rc;
		}

		public bool IsExtensionFilterMatch(
			IFileSource test
			)
		{
			// Returns true, meaning no filter rejects the file, unless some extension's data is an
			// IFilter that does not match test.
			if (HasExtensionFilters != CalleLix.ZALDETOR.Ternary.No)
			{
				HasExtensionFilters = Extensions.Count == 0 ? CalleLix.ZALDETOR.Ternary.No : CalleLix.ZALDETOR.Ternary.Unknown;
				if (HasExtensionFilters != CalleLix.ZALDETOR.Ternary.No)
				{
					try
					{
						foreach (ExtensionBase e in Extensions)
						{
							CalleLix.ZALDETOR.Filters.IFilter f = e.ED as CalleLix.ZALDETOR.Filters.IFilter;
							if (null != f)
							{
								HasExtensionFilters = CalleLix.ZALDETOR.Ternary.Yes;
								// The first filter that rejects the file ends the scan; the cache
								// keeps Yes, so the next call scans again.
								if (!f.IsMatch(test)) return false;
							}
						}
					}
					catch (Exception e)
					{
						ExceptionManager.Publish(e);
						// An error before any filter was seen marks the query as having none, so
						// later calls stop rescanning; if a filter was already seen, the state
						// stays Yes.
						if (HasExtensionFilters != CalleLix.ZALDETOR.Ternary.Yes)
							HasExtensionFilters = CalleLix.ZALDETOR.Ternary.No;
					}
				}
			}
			return true;
		}
	}
}
