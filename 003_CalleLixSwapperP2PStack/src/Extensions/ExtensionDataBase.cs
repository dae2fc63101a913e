/*
 * Typed payload classes for packet extensions, each holding the raw bytes and decoding them on
 * demand. ExtensionDataBase turns any exception from a subclass's Validate2 into a published error
 * and a false result, and provides empty XML persist hooks. ExtensionDataSelfParse derives raw
 * bytes from a Persist text form and picks ToString output by the ToStringWithXml flag. Concrete
 * classes expose a static Create(BufferOffset) matching CreateProc, which ExtensionBase registers
 * by ID, plus constructors that encode values into new bytes. Decoded views such as endpoint
 * lists, parameter tables and strings are cached after first use.
 */
using System;
using System.Net;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using P2PStack = CalleLix.Swapper.P2PStack;

namespace CalleLix.Swapper.P2PStack.Extensions
{
    public abstract class ExtensionDataBase : IExtensionData, ISimplePersist
    {

        /// <summary>
        /// Signature of each payload class's static Create factory, which builds the typed object
        /// from the raw payload bytes.
        /// </summary>
        public delegate IExtensionData CreateProc(BufferOffset bo);

        public abstract BufferOffset GetRawData();

        public abstract ExtensionID ID_get();

        /// <summary>
        /// When true, ToString gives the XML persist form instead of the default or Persist text.
        /// </summary>
        protected bool ToStringWithXml = false;

        protected ExtensionDataBase()
        {}

        /// <summary>
        /// Any exception from Validate2 is published and reported as invalid rather than passed on.
        /// </summary>
        public bool Validate()
        {
            try
            {
                return Validate2();
            }
            catch (Exception e)
            {
                ExceptionManager.Publish(new PacketExtensionsException("Problem validating extension = " + this.GetType().ToString(), e));
                return false;
            }
        }

        /// <summary>
        /// Default accepts everything; subclasses add their own checks on top of this result.
        /// </summary>
        protected virtual bool Validate2()
        {
            return true;
        }

        public override string ToString()
        {
            if (ToStringWithXml)
            {
                return PersistToString();
            }
            return base.ToString();
        }

        public virtual void PersistAttributeValuePairs(XmlTextWriter w)
        {}
        public virtual void PersistChildNodes(XmlTextWriter w)
        {}
        public virtual void PersistBody(XmlTextWriter w)
        {}
        public string PersistToString()
        {
            return SimplePersist.ToString(this);
        }
    }

    /// <summary>
    /// This class will self parse subchunks of contents.  I.e. bitrate, alts, push, &c
    /// </summary>
    public abstract class ExtensionDataSelfParse : ExtensionDataBase, IDataAsHuman
    {
        protected ExtensionDataSelfParse() : this(false)
        {}

        protected ExtensionDataSelfParse(bool toStringWithXml)
        {
            ToStringWithXml = toStringWithXml;
        }

        /// <summary>
        /// With ToStringWithXml set, the base ToString produces XML. Otherwise Persist() is used,
        /// which throws unless a subclass overrides it.
        /// </summary>
        public override string ToString()
        {
            return ToStringWithXml ? base.ToString() : Persist();
        }
        public string DataAsHuman()
        {
            return ToString();
        }
        public virtual string Persist()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Raw bytes are re-encoded from the Persist text; classes that keep their original bytes
        /// override this.
        /// </summary>
        public override BufferOffset GetRawData()
        {
            return new BufferOffset(CalleLix.ZALDETOR.Raw.String2Buf(this.Persist()));
        }
    }

    /// <summary>
    /// Payload is a packed list of 6-byte endpoints. Each entry is read with the address at i*6 and
    /// the port offset at i*6 + 4.
    /// </summary>
    public class ExtensionDataAlts : ExtensionDataSelfParse, IDataAsHuman
    {
        public static readonly ExtensionID ID = new ExtensionID("Alt Hits", "ALT");
        IPEndPoint[] alternateLocations;
        private readonly BufferOffset bo;

        public override ExtensionID ID_get()
        {
            return ID;
        }

        public static IExtensionData Create(BufferOffset bo)
        {
            return new ExtensionDataAlts(bo);
        }

        public IPEndPoint[] AlternateLocations
        {
            get
            {
                if (null == alternateLocations)
                {
                    // Integer division drops trailing bytes; for example size 20 gives 3
                    // endpoints, and entry 2 is read from offset+12 with its port offset at
                    // offset+16.
                    IPEndPoint[] tmp = new IPEndPoint[bo.size / 6];
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        tmp[i] = ServentGnutella.ReadGnutellaFormattedIPEndPoint(bo.buffer, bo.offset + (i * 6), bo.offset + (i * 6) + 4);
                    }
                    alternateLocations = tmp;
                }
                return alternateLocations;
            }
            // Writes into the existing buffer in place, so the count must stay the same. The cache
            // is cleared so the next get decodes the new bytes.
            set
            {
                if (value.Length != (bo.size / 6))
                {
                    throw new P2PStackException("Cannot change the length of the proxy list");
                }
                for (int i = 0; i < value.Length; i++)
                {
                    ServentGnutella.WriteGnutellaFormattedIPEndPoint(value[i], bo.buffer, bo.offset + (i * 6), bo.offset + (i * 6) + 4);
                }

                alternateLocations = null;
            }
        }

        /// <summary>
        /// Build from raw bytes
        /// </summary>
        /// <param name="bo"></param>
        public ExtensionDataAlts(BufferOffset bo) : base(true)
        {
            this.bo = bo;
        }

        /// <summary>
        /// Build if you know what you want
        /// </summary>
        /// <param name="alternateLocations"></param>
        public ExtensionDataAlts(IPEndPoint[] alternateLocations) : base(true)
        {
            byte[] xx = new byte[6*alternateLocations.Length];
            bo = new BufferOffset(xx);
            AlternateLocations = alternateLocations;
        }


        public override BufferOffset GetRawData()
        {
            return bo;
        }

        /// <summary>
        /// Valid only for a non-empty payload whose length is an exact multiple of 6.
        /// </summary>
        protected override bool Validate2()
        {
            return base.Validate2() && (bo.size > 0) && ((bo.size % 6) == 0);
        }

        /// <summary>
        /// Adds one Alt element per decoded endpoint.
        /// </summary>
        public override void PersistChildNodes(XmlTextWriter w)
        {
            base.PersistChildNodes(w);
            foreach (IPEndPoint ep in AlternateLocations)
            {
                w.WriteElementString("Alt", Format.Host(ep));
            }
        }

    }

    /// <summary>
    /// Payload is URL-encoded key/value text. Every constructor ends with htParams parsed from bo,
    /// so lookups always reflect the encoded bytes.
    /// </summary>
    public abstract class ExtensionDataParamsBase : ExtensionDataSelfParse, IDataAsHuman
    {
        private BufferOffset bo;
        protected readonly IDictionary htParams;

        protected ExtensionDataParamsBase(BufferOffset bo) : base(true)
        {
            this.bo = bo;
            htParams = WebHelpers.ParseGetParams(Raw.Buf2String(bo.buffer, bo.offset, bo.size));
        }
        /// <summary>
        /// Values are stored via ToString(). The pairs are encoded into bo by Construct and then
        /// parsed back into htParams.
        /// </summary>
        protected ExtensionDataParamsBase(params DictionaryEntry[] entries) : base(true)
        {
            NameValueCollection nvc = new NameValueCollection();
            foreach (DictionaryEntry e in entries)
            {
                nvc.Add((string)e.Key, e.Value.ToString());
            }
            Construct(nvc);
            htParams = WebHelpers.ParseGetParams(Raw.Buf2String(bo.buffer, bo.offset, bo.size));
        }

        protected ExtensionDataParamsBase(NameValueCollection nvc) : base(true)
        {
            Construct(nvc);
            htParams = WebHelpers.ParseGetParams(Raw.Buf2String(bo.buffer, bo.offset, bo.size));
        }

        /// <summary>
        /// Must run before htParams is parsed, because the parse reads bo.
        /// </summary>
        protected void Construct(NameValueCollection nvc)
        {
            // Builds the raw bytes from the URL-encoded pairs. htParams is filled by the calling
            // constructor.
            string tmp = Format.DictionaryURLEncode(nvc);
            bo = new BufferOffset(Raw.String2Buf(tmp));
        }

        public override BufferOffset GetRawData()
        {
            return bo;
        }

        /// <summary>
        /// Writes each parsed pair as an attribute.
        /// </summary>
        public override void PersistChildNodes(XmlTextWriter w)
        {
            base.PersistChildNodes(w);
            foreach (DictionaryEntry e in htParams)
            {
                w.WriteAttributeString(e.Key.ToString(), e.Value.ToString());
            }
        }
    }

    /// <summary>
    /// Carries an authentication scheme under key "s" and a realm under key "r".
    /// </summary>
    public class ExtensionDataAuth : ExtensionDataParamsBase
    {
        public static readonly ExtensionID ID = new ExtensionID("Authenticator", "AUTH");
        protected class Prefixes
        {
            public const string Scheme = "s";
            public const string Realm = "r";
        }

        public override ExtensionID ID_get()
        {
            return ID;
        }

        public static IExtensionData Create(BufferOffset bo)
        {
            return new ExtensionDataAuth(bo);
        }

        public ExtensionDataAuth(BufferOffset bo) : base(bo)
        {}

        public ExtensionDataAuth(AuthenticationServices.IAuthenticate auth) : base(
            new DictionaryEntry(Prefixes.Scheme, auth.Scheme),
            new DictionaryEntry(Prefixes.Realm, auth.Realm))
        { }

        /// <summary>
        /// Returns "" when the key is absent.
        /// </summary>
        public string Scheme
        {
            get
            {
                return (string) Stuff.DictionaryFind(htParams, Prefixes.Scheme, "");
            }
        }

        public string Realm
        {
            get
            {
                return (string) Stuff.DictionaryFind(htParams, Prefixes.Realm, "");
            }
        }
    }

    /// <summary>
    /// Subclasses set boRawData in their constructors; GetRawData returns it unchanged.
    /// </summary>
    public abstract class ExtensionDataBinary : ExtensionDataBase
    {
        protected BufferOffset boRawData;
        protected ExtensionDataBinary()
        { }
        public override BufferOffset GetRawData()
        {
            return boRawData;
        }
    }

    /// <summary>
    /// Payload is text such as "128 kbps 44 khz 3:25". The regex captures rate, frequency, minutes
    /// and seconds; the kbps word may carry trailing non-space characters.
    /// </summary>
    public class ExtensionDataBitrate : ExtensionDataSelfParse
    {
        protected static System.Text.RegularExpressions.Regex rBitrate = new System.Text.RegularExpressions.Regex(@"\s*(\d+)\s+kbps\S*\s+(\d+)\s+khz\s+(\d+):(\d+)",System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        public static readonly ExtensionID ID = new ExtensionID("Bitrate","b");
        public int Bps; 
        
        /// <summary>
        /// Scales by 1024, the same factor Create and Persist use, so values round-trip.
        /// </summary>
        public int Kbps
        {
            get
            {
                return Bps / 1024;
            }
            set
            {
                Bps = value * 1024;
            }
        }

        public int Hz;
        public int Khz
        {
            get
            {
                return Hz / 1024;
            }
            set
            {
                Hz = value * 1024;
            }
        }

        public int Seconds;

        public override ExtensionID ID_get()
        {
            return ID;
        }

        public static IExtensionData Create(string StupidlyFormattedString)
        {
            return Create(new BufferOffset(Raw.String2Buf(StupidlyFormattedString)));
        }

        /// <summary>
        /// Returns null unless all four groups match. For "128 kbps 44 khz 3:25": Bps = 131072, Hz
        /// = 45056, Seconds = 3*60 + 25 = 205.
        /// </summary>
        public static IExtensionData Create(BufferOffset bo)
        {
            ExtensionDataBitrate rc = null;
            string StupidlyFormattedString = Raw.Buf2String(bo.buffer, bo.offset, bo.size);
            string[] bits = RegexHelpers.Matches(StupidlyFormattedString, rBitrate,false);
            if (4 == bits.Length)
            {
                int Bps = 1024 * System.Convert.ToInt32(bits[0]);
                int Hz = 1024 * System.Convert.ToInt32(bits[1]);
                int Seconds = 60 * System.Convert.ToInt32(bits[2]) + System.Convert.ToInt32(bits[3]);
                rc = new ExtensionDataBitrate(Bps, Hz, Seconds);
            }
            return rc;
        }
        public ExtensionDataBitrate(int Bps, int Hz, int Seconds)
        {
            this.Bps = Bps;
            this.Hz = Hz;
            this.Seconds = Seconds;
        }

        /// <summary>
        /// Rejects zero or negative values.
        /// </summary>
        protected override bool Validate2()
        {
            return base.Validate2() && (this.Seconds > 0) && (this.Hz > 0) && (this.Bps > 0);
        }

        /// <summary>
        /// Seconds are not zero-padded: 65 seconds gives "1:5", which Create reads back as 65.
        /// </summary>
        public override string Persist()
        {
            return String.Format("{0} Kbps {1} Khz {2}:{3}", Kbps, Khz, this.Seconds / 60, this.Seconds % 60);
        }
    }

    /// <summary>
    /// Payload is always empty; Create ignores the bytes it is given.
    /// </summary>
    public class ExtensionDataBrowseHost : ExtensionDataBinary
    {

        public static readonly ExtensionID ID = new ExtensionID("BrowseHost", "BH");

        public override ExtensionID ID_get()
        {
            return ID;
        }


        public sealed class Vs
        {
            private Vs() {}
            public const string Extension = ".gp";
            public const string MimeType = "application/x-gnutella-packets";
        }

        public ExtensionDataBrowseHost()
        {
            this.boRawData = Stuff.Empty.bufferOffsetEmpty;
        }
        public static IExtensionData Create(BufferOffset bo)
        {
            return new ExtensionDataBrowseHost();
        }
    }

    /// <summary>
    /// Payload is a 4-byte Int32 uptime value. MinutesInDay holds 86400, and W is one week in
    /// milliseconds (604,800,000).
    /// </summary>
    public class ExtensionDataDailyUptime : ExtensionDataSelfParse
    {
        public static readonly ExtensionID ID = new ExtensionID("DailyUptime", "DU");
        private const int MinutesInDay = 24 * 60 * 60;
        private const double W = 7 * 24 * 60 * 60 * 1000.0;
        private readonly BufferOffset bo;

        /// <summary>
        /// Process-wide state: the start time is taken when the class is first used, and the static
        /// constructor hooks the shutdown signal. That handler records the uptime fraction and time
        /// so FractionalUptime can weight them.
        /// </summary>
        public sealed class Vs
        {
            private Vs() { }
            public static readonly DateTime CurrentStart = DateTime.Now;
            public static DateTime LastShutdown = DateTime.MinValue;
            public static double LastFractionalUptime = 0.0;
            static Vs()
            {
                Core.Instance.ShutdownSignalled+=new EventHandler(Instance_ShutdownSignalled);
            }

            static void Instance_ShutdownSignalled(object sender, EventArgs e)
            {
                LastFractionalUptime = FractionalUptime;
                LastShutdown = DateTime.Now;
            }
        }

        public override ExtensionID ID_get()
        {
            return ID;
        }

        public static IExtensionData Create(BufferOffset bo)
        {
            return new ExtensionDataDailyUptime(bo);
        }

        /// <summary>
        /// Copies the payload into a 4-byte array and reads it as an Int32.
        /// </summary>
        public int Uptime
        {
            get
            {
                byte[] buf = new byte[4];
                bo.CopyTo(buf, 0);
                return Raw.ReadInt32FromBuf(buf, 0);
            }
        }

        /// <summary>
        /// Valid when the value is at most 86400; the lower bound isn't checked.
        /// </summary>
        protected override bool Validate2()
        {
            int UpMinutes = this.Uptime;
            return base.Validate2() && !(UpMinutes > MinutesInDay);

        }

        public ExtensionDataDailyUptime(BufferOffset bo) : base(true)
        {
            this.bo = bo;
        }
        /// <summary>
        /// Encodes this process's current daily uptime.
        /// </summary>
        public ExtensionDataDailyUptime() : base(true)
        {
            int Uptime = ExtensionDataDailyUptime.DailyUptime;
            bo = new BufferOffset(Raw.Num2Buf(Uptime));
        }

        public override BufferOffset GetRawData()
        {
            return bo;
        }

        public override void PersistChildNodes(XmlTextWriter w)
        {
            base.PersistChildNodes(w);
            int Uptime = this.Uptime;
            w.WriteAttributeString("Uptime", Uptime.ToString());
            // PctOfDay is Uptime / 86400; for example 43200 gives "50%".
            w.WriteAttributeString("PctOfDay", String.Format("{0:0.#%}", Uptime / (double)MinutesInDay));
        }

        /// <summary>
        /// Truncates the fraction times 86400; a fraction of 1/7 gives 12342.
        /// </summary>
        private static int DailyUptime
        {
            get
            {
                return (int)(FractionalUptime * MinutesInDay);
            }
        }
        /// <summary>
        /// Both elapsed times are capped at one week. The result is the share of the week run so
        /// far plus the earlier fraction, scaled down by how long ago the last shutdown was. With
        /// LastShutdown at MinValue, the second term is 0, so one day of running gives 1/7.
        /// Negative spans, or a start earlier than the last shutdown, return the stored fraction
        /// unchanged.
        /// </summary>
        private static double FractionalUptime
        {
            get
            {
                double MillisecondsSinceLastShutdown = Math.Min(W, DateTime.Now.Subtract(Vs.LastShutdown).TotalMilliseconds);
                double MillisecondsSinceCurrentStart = Math.Min(W, DateTime.Now.Subtract(Vs.CurrentStart).TotalMilliseconds);
                double LastFractionalUptime = Vs.LastFractionalUptime;
                if (MillisecondsSinceCurrentStart < 0 || MillisecondsSinceLastShutdown < 0 || MillisecondsSinceCurrentStart > MillisecondsSinceLastShutdown)
                {
                    return LastFractionalUptime;
                }
                return (MillisecondsSinceCurrentStart / W) + (((W - MillisecondsSinceLastShutdown) / W) * LastFractionalUptime);
            }
        }
    }

    public abstract class ExtensionDataStringVal : ExtensionDataSelfParse, IDataAsHuman
    {
        private BufferOffset bo;
        private string stringVal;

        /// <summary>
        /// Decoded from bo on first read and cached. The string constructor leaves this null, so
        /// the text comes back decoded from its encoded bytes.
        /// </summary>
        protected string StringVal
        {
            get
            {
                if (stringVal == null)
                {
                    stringVal = Raw.Buf2String(bo.buffer, bo.offset, bo.size);
                }
                return stringVal;
            }
        }

        protected ExtensionDataStringVal(BufferOffset bo) : base(true)
        {
            this.bo = bo;
        }
        protected ExtensionDataStringVal(string stringVal)
            : base(true)
        {
            bo = new BufferOffset(Raw.String2Buf(stringVal));
        }

        public override BufferOffset GetRawData()
        {
            return bo;
        }

        /// <summary>
        /// Writes the decoded text as the element body.
        /// </summary>
        public override void PersistBody(XmlTextWriter w)
        {
            base.PersistBody(w);
            w.WriteString(this.StringVal);
        }
    }
    public class ExtensionDataFriendlyMachineName : ExtensionDataStringVal
    {
        public sealed class Vs {
            private Vs() {}
            public static bool Read = true;
            public static bool Write = true;
        }

        public static readonly ExtensionID ID = new ExtensionID("FriendlyMachineName", "SWAP.F");

        public override ExtensionID ID_get()
        {
            return ID;
        }

        /// <summary>
        /// Factory for raw bytes; the bytes constructor is private, so this is its only way in from
        /// outside the class.
        /// </summary>
        public static IExtensionData Create(BufferOffset bo)
        {
            return new ExtensionDataFriendlyMachineName(bo);
        }
        private ExtensionDataFriendlyMachineName(BufferOffset bo) : base(bo)
        {}

        public ExtensionDataFriendlyMachineName(string friendlyMachineName) : base(friendlyMachineName)
        {}

        public string FriendlyMachineName
        {
            get
            {
                return StringVal;
            }
        }
    }
}
