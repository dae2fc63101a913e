/*
 * Describes one byte range of a download taken from a single hit: where it starts in the remote
 * file, how many bytes were wanted and received, its running CRC32, its hash check state, its
 * timing and the HTTP headers exchanged. Write pushes each received buffer into the hit's transfer
 * at the span's current remote offset, advancing bytesProcessed and the checksum under a lock, and
 * only while the span is active. IsChecksumAccurate later rereads that range from the local file
 * and compares. Headers are kept either as parsed collections or as strings so XmlSerializer can
 * persist them, with parsing put off until first access. Spans sort by start offset through
 * CompareTo, or by stop time through DateComparer.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Xml.Serialization;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;
using System.ComponentModel;
using CalleLix.ZALDETOR.Crypto;

namespace CalleLix.Swapper.P2PStack.TransferStuff
{
    public class Span : IComparable
    {
        public readonly static Span[] NoSpans = new Span[0];

        /// <summary>
        /// Orders spans by dtStop, the time of their last write; the constructor is private, so the
        /// shared Instance is the one comparer in use.
        /// </summary>
        internal sealed class DateComparer : IComparer
        {
            private DateComparer()
            {
            }

            public int Compare(object o1, object o2)
            {
                Span s1 = (Span)o1;
                Span s2 = (Span)o2;
                return s1.dtStop.CompareTo(s2.dtStop);
            }

            public static readonly DateComparer Instance = new DateComparer();
        }

        [FlagsAttribute]
        public enum HashValidationState
        {
            /// <summary>
            /// 0x10 is the error bit: ChecksumBad (0x11) and HashBad (0x12) both include it, and
            /// Error tests for it, while Good (0x01) and Undone (0x00) do not carry it.
            /// </summary>
            Undone = 0x00,
            Good = 0x01,
            AnyBad = 0x10,
            ChecksumBad = 0x10 | 0x01,
            HashBad = 0x10 | 0x02,
        }

        [XmlAttribute()]
        public HashValidationState hashValidationState = HashValidationState.Undone;

        [XmlAttribute()]
        public DateTime dtStop;
        [XmlAttribute()]
        public DateTime dtStart = DateTime.UtcNow;
        
        public string ProtocolVersion;
        public int StatusCode;
        public string StatusDescription;

		private bool Active_p = false;

		[XmlIgnore()]
		public bool Active
		{
			get
			{
				return Active_p;
			}

			// Clearing Active also clears ActiveData; setting it to true leaves ActiveData as it
			// was.
			set
			{
				Active_p = value;
				if (!value)
				{
					ActiveData = false;
				}
			}
		}

        private bool ActiveData_p = false;
        [XmlIgnore()]
        public bool ActiveData
        {
			get
			{
				return ActiveData_p;
			}

			set
			{
				ActiveData_p = value;
			}
        }

        public bool Error
        {
            get
            {
                return this.hashValidationState.FlagAny(HashValidationState.AnyBad);
            }
        }

        #region Headers
        private NameValueCollection HeadersOutgoing_p;
        private string HeadersOutgoingAsString_p;

        [XmlIgnore()]
        public NameValueCollection HeadersOutgoing
        {
			// Parsed on first read from the string restored by deserialization; the parsed result
			// is assigned through the setter, which drops the string, so from then on the
			// collection is the only copy.
			get
			{
				if (HeadersOutgoing_p == null)	HeadersOutgoing = HTTPHeaders.Parse(HeadersOutgoingAsString_p);
				return HeadersOutgoing_p;
			}
			set
			{
				HeadersOutgoing_p = value;
				HeadersOutgoingAsString_p = null;
			}
		}

		/// <summary>
		/// Serialization view of HeadersOutgoing: the getter formats the live collection if one
		/// exists, else passes on a non-empty stored string, else returns null so no element is
		/// written. The setter may only run before HeadersOutgoing has been read, as during
		/// deserialization; after that it throws NotNowException.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never ),XmlElement("HeadersOutgoing")]
		public string HeadersOutgoingAsString_FORSERIALIZATIONONLY
        {
			get
			{
				if (HeadersOutgoing_p != null) return Format.NameValueCollection(this.HeadersOutgoing);
				if (HeadersOutgoingAsString_p != null && HeadersOutgoingAsString_p.Length > 0) return HeadersOutgoingAsString_p;
				return null;
			}
			set
			{
				if (HeadersOutgoing_p != null) throw new NotNowException("This can only be done once, and must be done so before the HeadersOutgoing is accessed");
				HeadersOutgoingAsString_p = value;
			}
        }

        private NameValueCollection HeadersIncoming_p = null;
        private string HeadersIncomingAsString_p = null;
        [XmlIgnore()]
		public NameValueCollection HeadersIncoming
		{
			get
			{
				if (HeadersIncoming_p == null) HeadersIncoming = HTTPHeaders.Parse(HeadersIncomingAsString_p);
				return HeadersIncoming_p;
			}
			set
			{
				HeadersIncoming_p = value;
				HeadersIncomingAsString_p = null;
			}
		}

		/// <summary>
		/// Same scheme as the outgoing headers, applied to HeadersIncoming.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never ),XmlElement("HeadersIncoming")]
		public string HeadersIncomingAsString_FORSERIALIZATIONONLY
        {
			get
			{
				if (HeadersIncoming_p != null) return Format.NameValueCollection(this.HeadersIncoming);
				if (HeadersIncomingAsString_p != null && HeadersIncomingAsString_p.Length > 0) return HeadersIncomingAsString_p;
				return null;
			}
			set
			{
				if (HeadersIncoming_p != null) throw new NotNowException("This can only be done once, and must be done so before the HeadersIncoming is accessed");
				HeadersIncomingAsString_p = value;
			}
        }

        #endregion

        #region Offsets
        [XmlAttribute()]public long offsetRemoteStart;
        [XmlIgnore()]
		public long offsetRemoteCurrent
        {
			get { return this.offsetRemoteStart + this.bytesProcessed; }
        }

        [XmlIgnore()]
        public long offsetRemoteNext
        {
			get
			{	if (!this.Active)
			    {	return this.offsetRemoteStart + this.bytesProcessed;
                }
				else
				{	return this.offsetRemoteStart + this.bytesDesired;
                }
			}
        }
        #endregion

        #region Number of bytes
        [XmlAttribute()]public long bytesProcessed;
        [XmlAttribute()]public long bytesDesired;
        #endregion

        /// <summary>
        /// Not serialized, so a deserialized span has no hit until PostCreateFixups sets it.
        /// </summary>
        [XmlIgnore()]
        public Hit hit = null;

        public Span(Hit hit)
        {
            this.PostCreateFixups(hit);
        }
        internal void PostCreateFixups(Hit hit)
        {   this.hit = hit;
        }

        public Span()
        {
        }

        /// <summary>
        /// The finalizer only marks the span inactive through Close.
        /// </summary>
        ~Span()
        {	this.Close();
        }

        public void Close()
        {	this.Active = false;
        }

        /// <summary>
        /// Running checksum object, created by the first Write and kept across writes, so CRC32
        /// covers every byte written into this span so far; being private, it is not persisted by
        /// XmlSerializer, only CRC32 is.
        /// </summary>
        private IChecksum Checksum = null;
        public long CRC32;

        /// <summary>
        /// Checks the hit's error state before the active flag, then does all of its updates under
        /// the span's lock so concurrent writes do not mix their offsets or counts.
        /// </summary>
        public void Write(BufferOffset bo)
        {   if (this.hit.Error) throw new P2PStackException("Can not write into hit that is in an error state.");
			if (!this.Active) throw new NotNowException("Can only write into active spans");
			lock (this)
            {	if (Checksum== null) Checksum = new CRC32Checksum();
                Checksum.Update(bo.buffer,bo.offset,bo.size);
                this.CRC32 = Checksum.Checksum;
                // offsetRemoteCurrent is read here before bytesProcessed grows below, so this
                // order fixes where the buffer lands: with offsetRemoteStart 1000, bytesProcessed
                // 300 and a 200-byte buffer, the bytes go to 1300 and bytesProcessed becomes 500.
                this.hit.transfer.Write(bo.buffer,bo.offset,bo.size,this.offsetRemoteCurrent);
                this.dtStop = DateTime.UtcNow;
                bytesProcessed += bo.size;
                this.hit.transfer.BytesDownloadedApproxSinceLastFlush += bo.size;
            }
        }

        /// <summary>
        /// Rereads bytesProcessed bytes of the local file starting at offsetRemoteStart and
        /// compares their CRC32 with the one kept during Write. A span with no bytes or a zero
        /// CRC32 counts as accurate without any reading. For 10000 bytes the reads ask for 4096,
        /// 4096 and 1808; if the file ends early, the loop stops and the shorter data is compared.
        /// </summary>
        public bool IsChecksumAccurate()
        {
            // Must run after Close, since an active span may still be receiving bytes.
            if (Active) throw new NotNowException("Cannot verify checksum while span is active");
            if (bytesProcessed == 0 || CRC32 == 0) return true;
            using (var s = File.OpenRead(hit.transfer.lfid.FullName))
            {
                s.Position = offsetRemoteStart;
                
                var c = new CRC32Checksum();
                var buf = new byte[4096];
                long b = bytesProcessed;
                while (b > 0)
                {
                    int r = s.Read(buf, 0, (int)Math.Min(b, buf.Length));
                    if (r <= 0) break;
                    b -= r;
                    c.Update(buf, 0, r);
                }
                return CRC32 == c.Checksum;
            }
        }

        /// <summary>
        /// Debug description in attribute form; it includes the owning hit's retry counters and
        /// times, so it reads through hit.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("<Span");
            sb.AppendFormat(" hc=\"{0}\"", this.GetHashCode());
            sb.AppendFormat(" err=\"{0}\"", this.Error);
            sb.AppendFormat(" active=\"{0}\"", this.Active);
            sb.AppendFormat(" attempts=\"{0}\"", this.hit.Attempts);
            sb.AppendFormat(" AttemptsThisSession=\"{0}\"", this.hit.AttemptsThisSession);
            sb.AppendFormat(" tcConnectLast=\"{0}\"", this.hit.tcLastConnectAttempt);
            sb.AppendFormat(" tcConnectNext=\"{0}\"", this.hit.tcEarliestPossibleRetryAttempt);
            sb.AppendFormat(" or_start=\"{0}\"", this.offsetRemoteStart);
            sb.AppendFormat(" or_curr=\"{0}\"", this.offsetRemoteCurrent);
            sb.AppendFormat(" or_next=\"{0}\"", this.offsetRemoteNext);
            sb.AppendFormat(" bytes_proc=\"{0}\"", this.bytesProcessed);
            sb.AppendFormat(" bytes_des=\"{0}\"", this.bytesDesired);
            sb.Append("/>");
            return sb.ToString();
        }
        #region IComparable Members

        /// <summary>
        /// Sorts by ascending start offset. At the same start, the arguments are swapped for
        /// bytesProcessed, so that key runs in the opposite direction to the other two. Remaining
        /// ties fall back to the numeric hashValidationState.
        /// </summary>
        public int CompareTo(object o2)
        {
            Span s2 = (Span)o2;
            int cmp = CompareHelpers.CompareTo(this.offsetRemoteStart, s2.offsetRemoteStart);
            if (cmp == 0)
            {
                cmp = CompareHelpers.CompareTo(s2.bytesProcessed, this.bytesProcessed);
                if (cmp == 0)
                {   cmp = CompareHelpers.CompareTo((int)this.hashValidationState,(int)s2.hashValidationState);
                }
            }
            return cmp;
        }

        #endregion
    }
}
