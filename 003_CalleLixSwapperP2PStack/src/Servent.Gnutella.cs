/*
 * Runs the Gnutella side of the swapper. It builds its route, push and host-cache helpers when
 * constructed, then keeps the number of peer connections near the targets in Limits on every
 * Watermark call. It takes in pushes, query hits, pongs, vendor messages and queries, and answers
 * queries from the shared file system. DescriptorIdCache records which connection each descriptor
 * id arrived on, so replies can travel back the same way. Searches are sent under a descriptor id
 * that a two-way map links to the caller's search id, and TraceTransmittingData uses that map to
 * turn incoming hits into ResultsFound events. Run must follow construction before UDP sends can
 * work, because it creates the GUESS connection that SendDataToAddress needs. The class also
 * serves legacy /get/ HTTP requests.
 */
namespace CalleLix.Swapper.P2PStack {
    using Microsoft.ApplicationBlocks.ExceptionManagement;
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using CalleLix.ZALDETOR;
    using static CalleLix.ZALDETOR.AuthenticationServices;
    using CalleLix.ZALDETOR.Caching;
    using CalleLix.ZALDETOR.Net;
    using CalleLix.Swapper.P2PStack.Extensions;
    using CalleLix.Swapper.P2PStack.Interfaces;
    using CalleLix.Swapper.P2PStack.TransferStuff;
    using CalleLix.Swapper.P2PStack.VendorMessages;

    public partial class ServentGnutella : ServentBase, ISearchEngine, IWebHandler {
        /// <summary>
        /// IsStandardGnutellaPort treats this port and the four above it as standard.
        /// </summary>
        public const int StandardGnutellaPort = 6346;

        public readonly ServentDownloads serventDownloads;
        public readonly ServentWebserver serventWebserver;

        /// <summary>
        /// Hosts are written to rotating CSV files. LoadOldies reads them back, taking the address
        /// from column 1 and the port from column 2.
        /// </summary>
        internal RotatingFile logHosts = new RotatingFile(
            Environment.CurrentDirectory
            + Path.DirectorySeparatorChar
            + @"Discovered Hosts" + Path.DirectorySeparatorChar
            + "Gnutella" + Path.DirectorySeparatorChar
            + "hosts_{0}.csv", 8192, 4, true);

        /// <summary>
        /// Maps each descriptor id to the connection it came in on. ReturnToRequester and
        /// ReceivedQueryHit use FindOriginator to send replies back along that path.
        /// </summary>
        internal readonly DescriptorIdList DescriptorIdCache = new DescriptorIdList();
        internal readonly PongList pongs = null;
        protected readonly GuessList guesses = new GuessList();
        /// <summary>
        /// Filled lazily by the Oldies property, the first time Watermark runs short of hosts.
        /// </summary>
        private System.Collections.Stack Oldies_p;

        internal const int FileIndexMin=1;
        /// <summary>
        /// ID2FileIndex keeps the indexes it produces near this range.
        /// </summary>
        internal const int FileIndexMax=1073741822;
        internal readonly PushRouteTable prt;
        internal readonly GWebCache gwc;
        public readonly RouteTableManager rtm;

        private int tcFirstEnter = 0;
        private int ConnectToHomeAttempts = 0;
        private AsyncCallback ConnectNameResolvedCb = null;
        private AlwaysNeverAutomatic ultraPeerAffinity = AlwaysNeverAutomatic.Automatic;
        /// <summary>
        /// Counts hops-zero query hits whose advertised address differs from the sending
        /// connection. The counter is shared by all connections, not kept per connection.
        /// </summary>
        private int QHHopsZeroViolations = 0;
        private int QHHopsZeroTolerance = 32;
        /// <summary>
        /// Only the hash of the single most recent query hit is kept, so a duplicate is caught only
        /// when it arrives straight after the original.
        /// </summary>
        private int LastQueryHitHash=0;
        internal static readonly Encoding TextEncoding = Encoding.ASCII;
        private static IExtension[] NoGGEPQHDExtensions = new IExtension[0]; 
        /// <summary>
        /// Holds the cached QHD GGEP block for the boGGEPQHD property. Watermark resets it to null
        /// on every tenth call.
        /// </summary>
        private BufferOffset boGGEPQHD_p = null;

        /// <summary>
        /// Holds queries whose hits are waiting for an OobQueryHitAck, keyed by descriptor id.
        /// ReceivedQuery adds entries and ReceivedVendorMessage removes them.
        /// </summary>
        protected readonly ICache OobQueryPacketByDescriptorIdCache = Cache.Synchronized(new CacheRandom(64, DescriptorId.CreateHashtable(false)));

        /// <summary>
        /// Stores the deduplication keys for ReceivedQuery. Watermark flushes it at the start of
        /// every call, so a repeated query is only suppressed within one watermark period.
        /// </summary>
        private readonly ICache RecentQueryCriteria = Cache.Synchronized(new CacheRandom(16));

        /// <summary>
        /// One dictionary holds both directions: the caller's search id maps to the wire descriptor
        /// id, and the wire id maps back. Search adds both pairs, and Cancel removes both.
        /// </summary>
        private readonly IDictionary SearchIdTransformedSearchIdBiDirectionalMap = new System.Collections.Specialized.HybridDictionary();

        /// <summary>
        /// Adds this servent to the webserver's handler list so HandleWebRequest receives requests.
        /// It seeds the route table manager with the current local route table and forwards
        /// GWebCache host lists into the pong list.
        /// </summary>
        public ServentGnutella(ServentManager serventManager,ServentWebserver serventWebserver,ServentDownloads serventDownloads)
            : base(serventManager, serventManager.stats, true) {
            if (null == serventManager) throw new ArgumentNullException("serventManager");
            if (null == serventWebserver) throw new ArgumentNullException("serventWebserver");
            if (null == serventDownloads) throw new ArgumentNullException("serventDownloads");
            WriteLine("Gnutella Servent Starting up!");
            ConnectNameResolvedCb = new AsyncCallback(ConnectNameResolvedCallback);
            this.serventDownloads = serventDownloads;
            this.serventWebserver = serventWebserver;
            pongs = new PongList(this);
            pongs.BannedMasks = Core.Instance.BannedMasks;
            gwc = new GWebCache(serventManager.MyStorage);
            gwc.NewHosts += new Stuff.CollectionEventHandler(NewGWebCacheHosts);
            prt = new PushRouteTable(stats, connections);
            serventWebserver.WebHandlerList.Add(this);
            rtm = new RouteTableManager(stats);
            rtm.Add(serventManager.fs.CurrentRouteTable);
        }

        /// <summary>
        /// The GUESS UDP connection is created only when GUESS is switched on. Without it,
        /// SendDataToAddress sends nothing and returns 0.
        /// </summary>
        public override void Run() {
            base.Run();
            if (ExtensionDataGuess.Vs.On) {
                connectionGnutellaGuess = new ConnectionGnutellaGuess(this, stats);
            }
        }

        /// <summary>
        /// Only the GWebCache state is written, whatever the value of full.
        /// </summary>
        public override void Save(bool full) {
            gwc.Save();
        }

        /// <summary>
        /// When hostName is not a literal address, a DNS lookup is queued with the port as its
        /// async state, and ConnectNameResolvedCallback finishes the job. A parsed address that
        /// IsIpAddressInitialized rejects is dropped without any message.
        /// </summary>
        public void Connect(string hostName, int port) {
            IPAddress ipa = WebHelpers.ParseHost(hostName);
            if (ipa == null) {
                InvokeQueueAsyncCall.Vs.iqacDns.QueueCall(null, typeof(Dns), "BeginResolve", new object[] { hostName, ConnectNameResolvedCb, port });
            } else if (Stuff.IsIpAddressInitialized(ipa)) {
                Connect(new IPEndPoint(ipa, port));
            }
        }

        public static string Node(IPAddress addr, int Port) {
            return String.Format("{0}:{1}", addr, Port);
        }

        public static string Node(IPEndPoint ipep) {
            return Format.Host(ipep);
        }

        /// <summary>
        /// The cast to short keeps the low 16 bits, so any port up to 65535 keeps its bit pattern.
        /// ReadGnutellaFormattedIPEndPoint reads the port back as unsigned, which undoes the cast.
        /// </summary>
        public static void WriteGnutellaFormattedIPEndPoint(IPEndPoint ipep, byte[] buf, int offsetAddress, int offsetPort) {
            if (ipep.AddressFamily != AddressFamily.InterNetwork) throw new P2PStackException("Can only write IPv4 addresses");
            Raw.WriteInt32ToBuf(buf, offsetAddress, Stuff.IPAddress2Int(ipep.Address));
            Raw.WriteInt16ToBuf(buf, offsetPort, (short) ipep.Port);
        }

        /// <summary>
        /// The port is read as ushort, so a port written as a negative short, such as 40000, comes
        /// back as 40000.
        /// </summary>
        public static IPEndPoint ReadGnutellaFormattedIPEndPoint(byte[] buf, int offsetAddress, int offsetPort) {
            uint address = (uint) Raw.ReadInt32FromBuf(buf, offsetAddress);
            ushort port = Raw.ReadUInt16FromBuf(buf, offsetPort);
            return new IPEndPoint(address, port);
        }

        public void Connect(IPEndPoint ipep) {
            Pong p = new Pong(Pong.PongSource.User, ipep, 0, 0, null);
            Connect(p);
        }

        /// <summary>
        /// Skips the servent's own external and internal TCP endpoints, comparing formatted host
        /// strings, and skips any machine already connected. Otherwise it starts a new outgoing
        /// connection.
        /// </summary>
        internal void Connect(Pong p) {
            if (Format.Host(p.IPEndPoint) == Format.Host(serventManager.ServentEndPointTcpExternal)) {
                return;
            }
            if (Format.Host(p.IPEndPoint) == Format.Host(serventManager.ServentEndPointTcpInternal)) {
                return;
            }
            if (null != connections.FindByRemoteMachineServiceID(p.MachineServiceID())) {
                return;
            }
            ConnectionGnutellaGnet cgg = new ConnectionGnutellaGnet(this, null, stats, p);
            cgg.Connect();
        }

        /// <summary>
        /// The DNS queue is told the call has finished before anything else happens. A failed
        /// lookup is dropped quietly, and only the first usable address is dialled.
        /// </summary>
        private void ConnectNameResolvedCallback(IAsyncResult ar) {
            if (ar.IsCompleted) {
                InvokeQueueAsyncCall.Vs.iqacDns.Finish();
                int port = (int)ar.AsyncState;
                IPHostEntry ihe = null;
                try { 
                    ihe = Dns.EndResolve(ar);
                } catch(Exception) {
                    return;
                }
                try {
                    IPAddress[] ipas = ihe.AddressList;
                    foreach (IPAddress ipa in ipas) {
                        if (Stuff.IsIpAddressInitialized(ipa)) {
                            Connect(new IPEndPoint(ipa, port));
                            return;
                        }
                    }
                } catch(Exception ex) {
                    WriteException(ex);
                }
            }
        }

        public override IList GetDiscoveredHosts() {
            return pongs.FindAnyN(-1);
        }

        /// <summary>
        /// Every sent and received packet passes through here for bookkeeping. An empty connection
        /// list returns at once, so nothing is counted or reported. Incoming pongs feed the GUESS
        /// host list, and incoming query hits for our own searches are raised through ResultsFound.
        /// Outgoing packets add one to the sent count per connection, while incoming packets add
        /// one each.
        /// </summary>
        public void TraceTransmittingData(EndPoint ep, IList cs, DescriptorHeader dh, Payload p, bool Outgoing, object Originator) {
            if (cs.Count == 0) {
                return;
            }
            if (!Outgoing) {
                if (p is Pong) {
                    guesses.Push((Pong)p);
                } else if (p is QueryHit) {
                    // A hit carries the descriptor id of the query it answers. Search stored that
                    // id as a key pointing back to the caller's SearchId, so this lookup recovers
                    // the id the caller knows.
                    Guid searchId = new Guid(dh.DescriptorID);
                    if (SearchIdTransformedSearchIdBiDirectionalMap.Contains(searchId)) {
                        searchId = (Guid)SearchIdTransformedSearchIdBiDirectionalMap[searchId];
                        SearchEngineResultEventHandler handler = ResultsFound;
                        if (handler != null) {
                            stats.Increment("Matching QueryHit Packets Returned", 1);
                            QueryHit qh = (QueryHit)p;
                            IFileSource[] sources = SearchEngineHelpers.QuickFilter(qh.FileSourceGetter.Items, null, null);
                            if (sources.Length > 0) {
                                try {
                                    // An exception thrown by a subscriber is swallowed, so one bad
                                    // handler cannot stop packet processing.
                                    handler(this, new SearchEngineResultEventArgs(sources, searchId));
                                } catch (Exception) {
                                }
                            }
                        }
                    }
                }
            }
            serventManager.NotifyNewDescriptor(this, ep, cs, dh, p, !Outgoing, Originator);
            if (Outgoing) {
                stats.Increment("Packets Sent", cs.Count);
                return;
            }
            stats.Increment("Packets Received", 1);
            if (ServentBase.Vs.LogManyStats) {
                stats.Increment(String.Format("Packets Received Type/Hops Map: {0}-{1}/{2}", dh.Type, dh.Hops, dh.TTL), 1);
            }
        }

        /// <summary>
        /// A new collection is built on every read, so the headers reflect the current ultrapeer
        /// state and settings.
        /// </summary>
        public NameValueCollection HeadersPart1 {
            get {
                NameValueCollection r = new NameValueCollection();
                r.Add("User-Agent", Core.Instance.AppSettings.UserAgent);
                r.Add(HeaderStrings.GGEP, "0.5");
                r.Add(HeaderStrings.QueryRouting, "0.1");
                r.Add(HeaderStrings.Ultrapeer, IsUltraPeer.ToString());
                r.Add("X-Live-Since", String.Format("{0:r}", dtCreated));
                r.Add("Bye-Packet", "0.1");
                r.Add("Vendor-Message", "0.1");

                if (IsUltraPeer) {
                    r.Add("X-Ultrapeer-Query-Routing", "0.1");
                    // With the defaults, (16 + 2) / 2 = 9 in integer division.
                    r.Add("X-Degree", ((Limits.UltraUltraHighWater + Limits.UltraLowWater) / 2).ToString());
                } else {
                    r.Add("X-Dynamic-Querying", "0.1");
                }

                if (Vs.UseCompression) {
                    r.Add("Accept-Encoding", "deflate");
                }

                r.Add(HeaderStrings.ServentID, WebHelpers.ServentID(ServentId));

                if (IsGuessServer) {
                    r.Add("X-Guess", "0.1");
                }
                return r;
            }
        }

        public override string ToStringChildNodes(bool verbose) {
            string s = base.ToStringChildNodes(verbose);
            if (verbose) {
                StringBuilder sb = new StringBuilder();
                sb.Append(pongs.ToString());
                sb.Append("\n");
                sb.AppendFormat("<HeadersPart1>\n", stats);
                sb.Append(Format.NameValueCollection(HeadersPart1, "\t<name=\"{0}\" val=\"{1}\"/>\n"));
                sb.AppendFormat("</HeadersPart1>\n", stats);
                s += sb.ToString();
            }
            return s;
        }

        /// <summary>
        /// Returns null for any path other than /uri-res/N2R. Otherwise it looks for a parameter
        /// key that starts with "urn:" and has a null value, which is the shape CreateUri builds
        /// when the whole query string is the URN.
        /// </summary>
        public static string ExtractUrnFromN2rUrl(Uri u) {
            if (u.AbsolutePath != "/uri-res/N2R") return null;
            IDictionary id = WebHelpers.ParseGetParams(u.Query);
            foreach (string k in id.Keys) {
                if (id[k] == null && k.StartsWith("urn:")) return k;
            }
            return null;
        }


        /// <summary>
        /// A null protocol becomes http, and the file name is path-encoded. Any exception is
        /// published, and null is returned.
        /// </summary>
        public static Uri CreateUri(string protocol, string host, int port, int fileIndex, string fileName) {
            try {
                if (protocol == null) protocol = "http";
                string s = String.Format("{0}://{1}:{2}/get/{3}/{4}", protocol, host, port, fileIndex, HttpUtility.UrlPathEncode(fileName));
                return new Uri(s);
            } catch (Exception ex) {
                ExceptionManager.Publish(ex);
                return null;
            }
        }

        public static Uri CreateUri(string protocol, IPAddress host, int port, int fileIndex, string fileName) {
            return CreateUri(protocol, host.ToString(), port, fileIndex, fileName);
        }

        /// <summary>
        /// The ServerId is written as hex, and the host is the formatted zero endpoint. FileIndex
        /// is left out when it is -1.
        /// </summary>
        public static Uri CreateUri(byte[] serverId, int fileIndex) {
            NameValueCollection nvp = new NameValueCollection();
            nvp.Add("ServerId", Base16.Encode(serverId));
            if (fileIndex != -1)
                nvp.Add("FileIndex", fileIndex.ToString());
            string s2 = Format.DictionaryURLEncode(nvp);
            string s = String.Format("{0}://{1}?{2}", "gnet-push", Format.Host(Stuff.Empty.ipEndPointZero), s2);
            return new Uri(s);
        }

        /// <summary>
        /// Works like the gnet-push form, but the host part is the proxy endpoint and the URN is
        /// added.
        /// </summary>
        public static Uri CreateUri(byte[] serverId, IPEndPoint proxy, string urn, int fileIndex) {
            NameValueCollection nvp = new NameValueCollection();
            nvp.Add("ServerId", Base16.Encode(serverId));
            nvp.Add("Urn", urn);
            if (fileIndex != -1)
                nvp.Add("FileIndex", fileIndex.ToString());
            string s2 = Format.DictionaryURLEncode(nvp);
            string s = String.Format("{0}://{1}?{2}", "gnet-push-proxy", Format.Host(proxy), s2);
            return new Uri(s);
        }

        public static Uri CreateUri(string protocol,string host,int port, string urn) {
            return CreateUri(protocol, host, port, urn, UriType.Datafile);
        }

        public static Uri CreateUri(string protocol, IPAddress host, int port, string urn) {
            return CreateUri(protocol, host.ToString(), port, urn, UriType.Datafile);
        }

        public enum UriType { Datafile = 0, Thumbnail = 1 };

        public static Uri CreateUri(string protocol, string host, int port, string urn, UriType ut) {

            try {
                if (protocol == null) protocol = "http";
                string urlSpecial = "";
                switch (ut) {
                    case UriType.Datafile:
                        urlSpecial = "uri-res/N2R";
                        break;
                    case UriType.Thumbnail:
                        urlSpecial = "uri-res/N2Thumb";
                        break;
                }
                string s = String.Format("{0}://{1}:{2}/{3}?{4}", protocol, host, port, urlSpecial, urn);
                return new Uri(s, true);
            } catch (Exception ex) {
                ExceptionManager.Publish(ex);
                return null;
            }
        }

        public static Uri CreateUri(string protocol, IPAddress host, int port, string urn,UriType ut) {
            return CreateUri(protocol, host.ToString(), port, urn, ut);
        }

        /// <summary>
        /// For example, 6346 through 6350 pass, as do 16346 and 7348, because 16346 % 1000 is 346
        /// and 7348 % 1000 is 348. The port 6351 fails.
        /// </summary>
        public static bool IsStandardGnutellaPort(int Port) {
            return (Port >= StandardGnutellaPort && Port <= 6350) || Port % 1000 == 346 || Port % 1000 == 348;
        }

        /// <summary>
        /// Ports up to and including 1024 count as suspicious, as do ports above 65535.
        /// </summary>
        internal static bool IsPortSuspicious(int port) {
            return port <= 1024 || port > 65535;
        }

        /// <summary>
        /// XORs the high and low 32-bit halves, takes the absolute value, halves large results, and
        /// adds 1, so results start at 1. For example, 0x0000000100000002 gives 1 ^ 2 = 3, which
        /// returns 4. Math.Abs throws an OverflowException when the XOR equals int.MinValue.
        /// </summary>
        public static int ID2FileIndex(long ID) {
            int index = (int)((ID >> 32) & 0xFFFFFFFFL) ^ (int)(ID & 0xFFFFFFFFL);
            index = Math.Abs(index);
            if (index >= FileIndexMax) {
                index = index / 2 - 1;
            }
            return index + 1;
        }

        /// <summary>
        /// Reads every rotating host file and keeps rows with at least 3 columns and a standard
        /// port. Rows that fail to parse are skipped one by one. A failure outside a row is
        /// published, and the hosts gathered so far are kept. Hosts are deduplicated by a hash of
        /// address and port. They are pushed in load order, so the host loaded last is popped
        /// first.
        /// </summary>
        private Stack LoadOldies() {
            string[] fileNames = logHosts.GetFileNames();
            Hashtable pongByKey = new Hashtable();
            ArrayList keys = new ArrayList();
            try {
                foreach (string fileName in fileNames) {
                    string text = Stuff.GetFileAsText(fileName);
                    IList rows = CSV.ParseText(text);
                    foreach (IList row in rows) {
                        try {
                            if (row.Count >= 3) {
                                IPAddress address = IPAddress.Parse((string)row[1]);
                                int port = Convert.ToInt32((string)row[2], Stuff.cultureUS);
                                if (!IsStandardGnutellaPort(port)) {
                                    continue;
                                }
                                Pong p = new Pong(Pong.PongSource.PersistantCache, address, (ushort)port, 0, 0, null);
                                int key = address.GetHashCode() ^ port.GetHashCode();
                                if (!pongByKey.Contains(key)) {
                                    pongByKey[key] = p;
                                    keys.Add(key);
                                }
                            }
                        } catch (Exception) {
                        }
                    }
                }
            } catch (Exception ex) {
                ExceptionManager.Publish(ex);
            }
            Stack oldies = new Stack();
            foreach (int key in keys) {
                Pong p = (Pong)pongByKey[key];
                if (p != null) {
                    oldies.Push(p);
                    pongByKey[key] = null;
                }
            }
            DebugMessages.WriteLine("Just loaded {0} oldies", oldies.Count);
            return oldies;
        }

        /// <summary>
        /// The host files are read on first access only. After that the same stack is drained by
        /// Watermark.
        /// </summary>
        protected Stack Oldies {
            get {
                if (Oldies_p == null) {
                    Oldies_p = LoadOldies();
                }
                return Oldies_p;
            }
        }

        public byte[] ServentId { get { return serventManager.ServentId; } }

        /// <summary>
        /// Counts only active connections that have been in their current state for at least
        /// TimeBeforeConsideredWellConnected. The weights are 1 for a normal node, 0.1 for a
        /// shielded node and 1.5 for an ultrapeer. For example, two normal peers give 2.0, which is
        /// true, while one ultrapeer and four leaves give 1.9, which is false.
        /// </summary>
        public bool WellConnected {
            get {
                IList l =connections.ToList(typeof(ConnectionGnutellaGnet), true);
                int tcNow = Environment.TickCount;
                double w = 0d;
                foreach (ConnectionGnutellaGnet cgg in l) {
                    if (cgg.ActiveConnection && tcNow - cgg.StateChangedAt >= Limits.TimeBeforeConsideredWellConnected.TotalMilliseconds) {
                        switch (cgg.statureRemote) { 
                            case ConnectionGnutellaGnet.Stature.NormalNode:
                                w += 1;
                                break;
                            case ConnectionGnutellaGnet.Stature.ShieldedNode:
                                w += 0.1;
                                break;
                            case ConnectionGnutellaGnet.Stature.UltraPeer:
                                w += 1.5;
                                break;
                        }
                    }
                }
                return w >= 2d;
            }
        }

        /// <summary>
        /// Counts active gnutella peer connections by remote stature. cAddr counts connections
        /// whose remote machine id equals MachineID. Passing 0 leaves cAddr at 0.
        /// </summary>
        internal void CountActive(int MachineID, out int cShielded, out int cUltra, out int cNormal,out int cAddr) {
            cShielded=cUltra=cNormal = cAddr=0;
            IList l=connections.ToList(typeof(ConnectionGnutellaGnet), true);
            foreach (ConnectionGnutellaGnet cgg in l) {
                if (cgg.ActiveConnection) {
                    if ((MachineID != 0) && (MachineID == cgg.RemoteMachineID)) {
                        ++cAddr;
                    }
                    switch (cgg.statureRemote) {
                        case ConnectionGnutellaGnet.Stature.NormalNode:
                            ++cNormal; break;
                        case ConnectionGnutellaGnet.Stature.ShieldedNode:
                            ++cShielded; break;
                        case ConnectionGnutellaGnet.Stature.UltraPeer:
                            ++cUltra; break;
                    }
                }
            }
        }

        protected ConnectionGnutellaGuess connectionGnutellaGuess = null;
        #region WatermarkProcess
        /// <summary>
        /// ThreadStatic fields start as null on every thread, which is why SendData and
        /// SendDataPrep create them lazily instead of using initialisers.
        /// </summary>
        [ThreadStatic]
        static byte[] bAll_s = null;
        [ThreadStatic]
        static ArrayList SendDataConnectionsOut = null;

        /// <summary>
        /// Runs once per maintenance period. It clears per-period caches, advertises this leaf's
        /// hop limit to its peers, and when auto-connect is on, tops up connections using the low
        /// and high marks in Limits. Any exception after the auto-connect check is written out and
        /// does not escape.
        /// </summary>
        protected override void Watermark() {
            RecentQueryCriteria.Flush();
            // This fires on calls 9, 19, 29 and so on, forcing the cached pongs and the QHD block
            // to be rebuilt with current data.
            if (9 == WatermarkCalls % 10) {
                boGGEPQHD_p = null;
                ClearMyPongs();
            }

            base.Watermark();

            if (gwc.UpdateNeeded && IsUltraPeer) {
                gwc.BeginUpdate(serventManager.ServentAddressExternal, serventManager.PortTcpExternal,Core.Instance.AppSettings.VendorCode,Core.Instance.AppSettings.Version);
            }

            IList l = connections.ToList(typeof(ConnectionGnutellaGnet), false);
            if (IsShieldedNode) {
                bool downloadActive = serventDownloads.ConnectionsWithActiveData > 0;
                // A leaf accepts queries from up to 2 hops away while a download is active, 255
                // otherwise, and 0 when sharing is off. A HopsFlow message is sent only to active,
                // vendor-message-capable peers whose recorded value differs, so an unchanged limit
                // is not resent.
                byte hops = (downloadActive) ? (byte)(2) : (byte)(255);
                if (!serventWebserver.ShareFilesActivated) {
                    hops = (byte)0;
                }
                HopsFlow hf = new HopsFlow();
                hf.MaxHops = hops;
                DescriptorHeader dh = hf.GenerateHeader(null, 1);
                foreach (ConnectionGnutellaGnet cgg in l) {
                    if (hops != cgg.MaxHopsQueryThis) {
                        if (cgg.ActiveConnection && cgg.VendorMessageSupport) {
                            cgg.MaxHopsQueryThis = hops;
                            cgg.SendData(dh, hf);
                        }
                    }
                }
            }

            if (!serventManager.AutoConnect) {
                InternetConnectionManager.Instance.SkipCycle();
                return;
            }
            try {
                #region Compute    
                int tcNow = Environment.TickCount;
                if (tcFirstEnter == 0) {
                    tcFirstEnter = tcNow;
                }
                // Random.Next(5) returns 0 to 4, so roughly one call in five closes the links
                // where this node is still a leaf of an ultrapeer.
                if (IsUltraPeer && 1==Stuff.random.Next(5)) {
                    foreach (ConnectionGnutellaGnet cgg in l) {
                        if (cgg.ActiveConnection && cgg.statureRemote == ConnectionGnutellaGnet.Stature.UltraPeer && cgg.statureThis==ConnectionGnutellaGnet.Stature.ShieldedNode) {
                            cgg.CloseBye(new Bye(Bye.Codes.StatusChange, "I became an ultrapeer and our current relationship was doomed to fail."));
                        }
                    }
                }

                int cShieldedActive, cUltraActive, cNormalActive, cAddrActive;
                CountActive(0, out cShieldedActive, out cUltraActive, out cNormalActive, out cAddrActive);
                int cTotalActive = cShieldedActive + cUltraActive + cNormalActive;

                if (cAddrActive > 3) {
                    InternetConnectionManager.Instance.SkipCycle();
                }

                // Any active query filter created within UltraSearchBoostTicks raises the
                // ultrapeer target by UltraSearchBoost. The smaller UltraSearchBoostFirewalled
                // applies when incoming TCP or UDP is not verified.
                uint uSearchBoost = 0;
                foreach (QueryFilter qf in serventManager.queryFilters.activefilters) {
                    if (tcNow - qf.tcCreated < Limits.UltraSearchBoostTicks) {
                        uSearchBoost = serventManager.IncomingTcpVerified && serventManager.IncomingUdpVerified ? Limits.UltraSearchBoost : Limits.UltraSearchBoostFirewalled;
                        break;
                    }
                }

                int allowedToConnect = 0;
                int ccUltraLow = (IsUltraPeer) ? Limits.UltraUltraLowWater : Limits.UltraLowWater;
                int ccUltraHigh = (IsUltraPeer) ? Limits.UltraUltraHighWater : Limits.UltraHighWater;
                // For example, a leaf with no boost has a low mark of 2 and a high mark of 4. With
                // 1 active ultrapeer and no normal peers, allowedToConnect is 16 - 0 + (4 - 1) =
                // 19. Nothing below runs while the ultrapeer count is at or above the low mark.
                if (cUltraActive < (ccUltraLow + uSearchBoost)) {
                    SendDataToAddress(Ping.InstanceNoExtensions().GenerateHeader(null, 1), Ping.InstanceNoExtensions(), Vs.MulticastGnutellaEndPoints, Vs.WhitelistExpiration);
                    allowedToConnect = (int)(Limits.NormalHighWater - cNormalActive + (ccUltraHigh + uSearchBoost - cUltraActive));
                    if (allowedToConnect < 1) {
                        return;
                    }
                    // When the pong list is short, the code pings peers, refills from saved hosts
                    // and asks GWebCaches, before choosing hosts to dial.
                    if (pongs.Count < PongList.Limits.Lonely) {
                        #region Smack Discovery
                        // Peers are pinged only on every third call.
                        if ((WatermarkCalls % 3) == 0) {
                            Ping pp = Ping.InstanceNoExtensions();
                            SendDataToActivePeers(pp.GenerateHeader(), pp, null, false);
                        }

                        #region Take from Old Stuff
                        if (Oldies.Count > 0) {
                            // Moves at most Lonely saved hosts per call into the pong list, so the
                            // saved stack drains over several calls.
                            for (int i = Math.Min(Oldies.Count, (int)PongList.Limits.Lonely) - 1; i >= 0; i--) {
                                pongs.Add((Pong)(Oldies.Pop()));
                            }
                        }
                        #endregion
                       // Uses integer division, so a MaxSimultaneous of 4 starts 3 host requests.
                       for (int i = 0; i < 1+GWebCache.Vs.MaxSimultaneous/2; ++i) {
                            gwc.BeginGetHosts(serventManager.ServentAddressExternal, serventManager.PortTcpExternal,Core.Instance.AppSettings.VendorCode,Core.Instance.AppSettings.Version);
                        }
                        #endregion
                    }
                    // Continuing the example, 19 * 10 plus the connections that are not yet
                    // active, minus one, gives the number to attempt. That number is then capped
                    // by PeerMaxPerPeriod and the async connection budget.
                    int ccTryToConnect = (int)(allowedToConnect * 10 + (connections.Count - cTotalActive - 1));
                    ccTryToConnect = Math.Min(ccTryToConnect, Limits.PeerMaxPerPeriod);
                    ccTryToConnect = Math.Min(ccTryToConnect, ServentBase.GetMaxAsyncConnectionsToStartThisPeriod());
                    Pong[] pctc = pongs.FindUnconnected(connections, ccTryToConnect, true);
                    DebugMessages.WriteLine("Connecting to {0} nodes", pctc.Length);
                    foreach(Pong p in pctc) {
                        Connect(p);
                    }
                    ConnectToHome();
                }
            } catch (Exception ex) {
                WriteException(ex);
            }
        }
        #endregion

        private void NewGWebCacheHosts(object sender, Stuff.CollectionEventArgs e) {
            this.pongs.Add(Stuff.StringCollectionToStringArray(e.Items), Pong.PongSource.GWebCache);
        }

        /// <summary>
        /// The counter goes up on every call, so the home host is dialled only on the first call,
        /// and only when ConnectToHome is enabled. A missing HomePort resource throws out of the
        /// cast here and lands in Watermark's catch.
        /// </summary>
        private void ConnectToHome() {
            ConnectToHomeAttempts++;
            if (ConnectToHomeAttempts == 1 && Vs.ConnectToHome) {
                string host = (string)Core.RM.GetString("HomeIP");
                if (host != null) {
                    int port = (int)Core.RM.GetObject("HomePort");
                    Connect(host, port);
                }
            }
        }
        #endregion

        public bool IsGuessServer {
            get { return IsGuessClient && IsUltraPeer; }
        }

        public bool IsGuessClient { get { return ExtensionDataGuess.Vs.On && serventManager != null && serventManager.IncomingUdpVerified; } }

        /// <summary>
        /// Only an ultrapeer serves as a push proxy.
        /// </summary>
        public bool IsPushProxy { get { return IsUltraPeer; } }

        /// <summary>
        /// Returns the shared empty endpoint array when no connection has a push proxy endpoint.
        /// </summary>
        public IPEndPoint[] MyPushProxyServers {
            get {
                ArrayList pps = null;
                foreach (ConnectionGnutellaGnet cgg in connections.ToList(typeof(ConnectionGnutellaGnet))) {
                    if (cgg.PushProxyIpep != null) {
                        Stuff.ArrayListAdd(ref pps, cgg.PushProxyIpep);
                    }
                }
                return (pps == null) ? Stuff.Empty.ipepsEmpty : (IPEndPoint[])(pps.ToArray(typeof(IPEndPoint)));
            }
        }

        public AlwaysNeverAutomatic UltraPeerAffinity {
            get {
                return ultraPeerAffinity;
            }
            set {
                ultraPeerAffinity = value;
            }
        }

        /// <summary>
        /// Recomputed on every read, so in automatic mode a node can change role as its conditions
        /// change. Automatic ultrapeer status requires auto-connect, verified incoming TCP, upload
        /// and download speeds above 20 and 7, and either fewer than 1024 shared files or sharing
        /// disallowed. It also requires uptime beyond UptimeBeforeUltrapeer and a Win32NT platform.
        /// </summary>
        public bool IsUltraPeer {
            get {
                bool ultraPeer = false;
                switch (this.UltraPeerAffinity) {
                    case AlwaysNeverAutomatic.Always: ultraPeer = true; break;
                    case AlwaysNeverAutomatic.Never: ultraPeer = false; break;
                    case AlwaysNeverAutomatic.Automatic:
                        ultraPeer = (serventManager.AutoConnect && serventManager.IncomingTcpVerified && serventManager.SpeedUpload > 20 && serventManager.SpeedDownload > 7 && (serventManager.fs.NumSharedFiles < 1024 || !serventWebserver.ShareFilesAllowed));
                        if (ultraPeer) ultraPeer = (Environment.TickCount - tcCreated > Vs.UptimeBeforeUltrapeer);
                        if (ultraPeer) {
                            OperatingSystem os = Environment.OSVersion;
                            ultraPeer = (os.Platform == PlatformID.Win32NT);
                        }
                        break;
                }
                return ultraPeer;
            }
        }
        public bool IsShieldedNode { get { return !IsUltraPeer; } }

        /// <summary>
        /// Looks at the first 10 bytes at most. With check set it only reports whether the buffer
        /// starts a Gnutella handshake. Otherwise it also creates the connection in the Negotiating
        /// state and passes the buffer on.
        /// </summary>
        public override bool IncomingConnection(bool check, Socket s, byte[] buf) {
            string s2 = Raw.Buf2String(buf, 0, Math.Min(buf.Length, 10));
            if (s2.IndexOf("GNUTELLA ") == 0) {
                if (!check) {
                    ConnectionGnutellaGnet cgg = new ConnectionGnutellaGnet(this, s, stats, new Pong(Pong.PongSource.Incoming, (IPEndPoint)s.RemoteEndPoint, 0, 0, null));
                    cgg.state = Connection.State.Negotiating;
                    cgg.IncomingGnutella(buf);
                }
                return true;
            } else {
                return false;
            }
        }

        #region IncomingProcessing
        /// <summary>
        /// A push addressed to our servent id starts a GIV connection through the webserver, and
        /// the result is counted. Any other push has its descriptor recorded and is relayed only to
        /// the connection the push route table lists for the target servent. Nothing is relayed
        /// when RelayHeader returns null.
        /// </summary>
        internal void ReceivedPush(Connection c, DescriptorHeader dh, byte[] Buf, Connection Originator, int RelayHeaderDelta) {
            Push p = new Push(Buf);
            TraceTransmittingData(c.RemoteHost, c.csThis, dh, p, false, Originator);
            if (CompareHelpers.Compare(ServentId, p.ServentId)) {
                if (serventWebserver.ConnectToGiv(p)) {
                    c.stats.Increment("Push Initiation Succeeded");
                } else {
                    c.stats.Increment("Push Initiation Failed");
                }
                return;
            }
            DescriptorIdCache.Add(dh.DescriptorIDBasePtr, c);
            DescriptorHeader dh2 = dh.RelayHeader(RelayHeaderDelta);
            if (dh2 != null) {
                Connection c2 = prt.FindRoute(p.ServentIdBO);
                if (c2 != null) {
                    // The push is rebuilt from its raw bytes before sending, so the object that
                    // went to TraceTransmittingData is not reused.
                    p = new Push(p.GetRawData());
                    SendData(new Connection[] { c2 }, null, dh2, p, false);
                }
            }
        }

        /// <summary>
        /// Drops the hit when it repeats the previous hit or comes from a banned address. It then
        /// traces the hit, checks hops-zero hits, and drops hits from vendors marked to be dropped.
        /// Hits from peer connections are routed back toward the query's originator, and the sender
        /// is recorded as the push route for the responding servent.
        /// </summary>
        internal QueryHit ReceivedQueryHit(Connection c, DescriptorHeader dh, byte[] Buf, Connection Originator, int RelayHeaderDelta) {
            ConnectionGnutellaGnet cgg = c as ConnectionGnutellaGnet;
            {
                int hash = HashCodes.GetHashCode(Buf, true);
                if (hash == LastQueryHitHash) {
                    this.stats.Increment("Just got this query hit");
                    return null;
                } else {
                    LastQueryHitHash = hash;
                }
            }
            QueryHit qh = new QueryHit(Buf);
            // A non-null result from IsHit means the address is banned, and the hit is dropped.
            IPAddress unbannedIpAddress = Core.Instance.BannedMasks.IsHit(qh.IPEndPoint.Address);
            if (unbannedIpAddress != null) {
                this.stats.Increment(string.Format("Banned Query Hit from {0}", unbannedIpAddress), 1);
                return null;
            }

            TraceTransmittingData(c.RemoteHost, c.csThis, dh, qh, false, Originator);
            // A hit with hops 0 was produced by the neighbour itself, so its advertised address
            // should match the connection's. The check is skipped when the remote address converts
            // to 0 or -1, or when the hit's port is 0.
            if (cgg != null && dh.Hops == 0) {
                int ipi = Stuff.IPAddress2Int(cgg.RemoteHost.Address);
                if (ipi != 0 && ipi != -1 && qh.IPEndPoint.Port != 0 && !cgg.RemoteHost.Address.Equals(qh.IPEndPoint.Address)) {
                    // The count is compared before it goes up, so the 34th such hit closes the
                    // connection. That hit is returned without being routed.
                    if (QHHopsZeroViolations++ > QHHopsZeroTolerance) {
                        cgg.CloseBye(new Bye(Bye.Codes.SecurityViolation, "SV: You MUST be the destination of queryhits with hops=0"));
                        return qh; // Skip processing 
                    }
                }
            }
            try {
                string vc = qh.Trailer.VendorCode;
                if (ServentBase.Vs.LogManyStats) {
                    c.stats.Increment("QueryHit Files", qh.NumberOfHits);
                    c.stats.Increment("QueryHit KBytes", qh.NumberOfKBytes);
                    this.stats.Increment(string.Format("QueryHit Stats VC: {0}={1}", vc, vendors.UserAgentFromVendorCode(vc)), 1);
                    foreach (IExtension ext in qh.Trailer.Extensions) {
                        this.stats.Increment(string.Format("QueryHit Stats GGEP: {0}={1}", vc, ext.ID.HumanName), 1);
                    }
                }
                var vend = vendors.FindByCode(vc);
                if (vend.DropQueryHits) {
                    c.stats.Increment(string.Format("QueryHit Dropped from bad UA={0}", vc), 1);
                    return null;
                }
            } catch (Exception) {
            }
            if (cgg != null) {
                DescriptorHeader dh2 = dh.RelayHeader(RelayHeaderDelta);
                if (dh2 != null) {
                    // A null relay header means the hit is not forwarded normally. In that case it
                    // is still returned with the original header when the query came from a leaf.
                    ReturnToRequester(dh2, qh);
                } else {
                    cgg = DescriptorIdCache.FindOriginator(dh.DescriptorIDBasePtr) as ConnectionGnutellaGnet;
                    if (cgg != null && cgg.statureRemote == ConnectionGnutellaGnet.Stature.ShieldedNode) {
                        ReturnToRequester(dh, qh);
                    }
                }
                prt.AddRoute(c, qh.ServentIdBO);
            }
            return qh;
        }

        private void ClearMyPongs() {
            MyInternalPong = MyExternalPong = null;
        }

        private Pong MyInternalPong = null;
        private Pong MyExternalPong = null;
        /// <summary>
        /// Pongs are cached separately for the internal UDP endpoint and the external TCP endpoint,
        /// until ClearMyPongs resets them. Ultrapeers add free slot counts, for example 100 - 30
        /// active leaves gives 70 leaf slots. Only the internal pong carries the multicast and name
        /// extensions. Shared size is sent in KB.
        /// </summary>
        internal Pong GetMyPong(bool useInternalIp) {
            Pong pong = useInternalIp ? MyInternalPong : MyExternalPong;
            if (pong == null) {
                ArrayList exts = new ArrayList();
                BufferOffset exdata = null;
                Extensions.ExtensionDataVC extVc = new Extensions.ExtensionDataVC();
                exts.Add(Extensions.ExtensionGGEP.Create(extVc, "Pong"));
                if (IsUltraPeer) {
                    int cShieldedActive;
                    int cUltraActive;
                    int cNormalActive;
                    int cAddrActive;
                    CountActive(0, out cShieldedActive, out cUltraActive, out cNormalActive, out cAddrActive);
                    Extensions.ExtensionDataUP extUp = new Extensions.ExtensionDataUP();
                    extUp.VersionNum = 0.1F;
                    extUp.SlotsFreeLeaf = (byte)Math.Min(255, Limits.ShieldedHighWater - cShieldedActive);
                    extUp.SlotsFreeUP = (byte)Math.Min(255, Limits.UltraUltraHighWater - cUltraActive);
                    exts.Add(Extensions.ExtensionGGEP.Create(extUp, "Pong"));
                }
                exts.Add(Extensions.ExtensionGGEP.Create(new ExtensionDataDailyUptime(), "Pong"));
                if (IsGuessServer) {
                    exts.Add(Extensions.ExtensionGGEP.Create(new ExtensionDataGuess(), "Pong"));
                }
                if (useInternalIp) {
                    exts.Add(Extensions.ExtensionGGEP.Create(new ExtensionDataMcast(), "Pong"));
                    exts.AddRange(this.CreateNameExtensions("Pong"));
                }
                exdata = ExtensionBase.WriteMany(exts, "Pong");
                pong = new Pong(Pong.PongSource.Us, useInternalIp ? serventManager.ServentEndPointUdpInternal : serventManager.ServentEndPointTcpExternal, serventManager.fs.NumSharedFiles, (int)(serventManager.fs.NumSharedBytes / 1024), exdata);
                if (useInternalIp) {
                    MyInternalPong = pong;
                } else {
                    MyExternalPong = pong;
                }
            }
            return pong;
        }

        /// <summary>
        /// With FixupAddr set and no verified incoming TCP, the hit asks for push and gives the
        /// zero address instead of our unreachable one. Without it, a copy that accepts no incoming
        /// connections asks for push but keeps its address, as a hit from 0.0.0.0 is dropped as
        /// banned.
        /// </summary>
        public void InitTrailer(QueryHit qh, bool FixupAddr) {
            QHDTrailer t = qh.Trailer;
            t.VendorCode = Core.Instance.AppSettings.VendorCode;
            t.OpenDataFlagGGEP = Ternary.True;
            if (FixupAddr) {
                if (serventManager.IncomingTcpVerified) {
                    t.OpenDataFlagPush = Ternary.False;
                } else {
                    t.OpenDataFlagPush = Ternary.True;
                    qh.IPEndPoint = Stuff.Empty.ipEndPointZero;
                }
            } else if (AlwaysNever.Always != serventManager.AcceptIncomingAffinity) {
                t.OpenDataFlagPush = Ternary.True;
            }
            qh.Speed = serventManager.SpeedUpload;
            // The upload speed flag is set once the webserver has transferred more than 128 KB.
            t.OpenDataFlagUploadSpeed = (ServentWebserver.bytesTransferred > 1024 * 128) ? Ternary.True : Ternary.False;
            t.OpenDataFlagHaveUploaded = (serventManager.stats.Get("Upload Any").Val > 0) ? Ternary.True : Ternary.False;
            // Should really be: Ternary.Unknown, but publishing an unknown flag is kinda nasty looking
            // This is because these flags are intended to provide sorting hints
            t.OpenDataFlagBusy = Ternary.False;
        }

        /// <summary>
        /// The block is built on first use and then shared by all query hits that need no
        /// per-packet extensions, until Watermark clears it.
        /// </summary>
        internal BufferOffset boGGEPQHD {
            get {
                BufferOffset bo = boGGEPQHD_p;
                if (bo == null) {
                    bo = ExtensionBase.WriteMany(GGEPQHDExtensions, "QHDPrivate");
                    boGGEPQHD_p = bo;
                }
                return bo;
            }
        }

        /// <summary>
        /// The host name is published only with verified incoming TCP and a known external name.
        /// The friendly name is published only when it is set. When neither applies, the shared
        /// empty array is returned.
        /// </summary>
        protected IExtension[] CreateNameExtensions(string location) {
            ArrayList exts = null;
            if (Extensions.ExtensionDataHostName.Vs.Write && serventManager.IncomingTcpVerified && serventManager.ExternalHostName != null) {
                Stuff.ArrayListAdd(ref exts, Extensions.ExtensionGGEP.Create(new ExtensionDataHostName(serventManager.ExternalHostName), location));
            }
            if (Extensions.ExtensionDataFriendlyMachineName.Vs.Write && Stuff.StringHasData(Core.Instance.AppSettings.FriendlyMachineName)) {
                Stuff.ArrayListAdd(ref exts, Extensions.ExtensionGGEP.Create(new ExtensionDataFriendlyMachineName(Core.Instance.AppSettings.FriendlyMachineName), location));
            }
            return (exts == null) ? ServentGnutella.NoGGEPQHDExtensions : (IExtension[])exts.ToArray(typeof(IExtension));
        }


        /// <summary>
        /// Returns the shared empty array when sharing is not allowed or nothing is shared.
        /// Otherwise it builds browse host, uptime, name and authentication extensions, plus push
        /// proxy extensions when there are proxies.
        /// </summary>
        protected IExtension[] GGEPQHDExtensions {
            get {
                if(!serventWebserver.ShareFilesAllowed || serventManager.fs.NumSharedFiles == 0) {
                    return ServentGnutella.NoGGEPQHDExtensions;
                }
                ArrayList exts = new ArrayList();
                exts.Add(Extensions.ExtensionGGEP.Create(new Extensions.ExtensionDataBrowseHost(), "QHDPrivate"));
                exts.Add(Extensions.ExtensionGGEP.Create(new ExtensionDataDailyUptime(), "QHDPrivate"));
                exts.AddRange(CreateNameExtensions("QHDPrivate"));
                foreach (IAuthenticate ia in serventManager.Auth.GetAuthenticates(serventWebserver)) {
                    exts.Add(Extensions.ExtensionGGEP.Create(new ExtensionDataAuth(ia), "QHDPrivate"));
                }
                IPEndPoint[] ipheps = MyPushProxyServers;
                if (ipheps.Length > 0) {
                    exts.Add(Extensions.ExtensionGGEP.Create(new ExtensionDataPush(ipheps), "QHDPrivate"));
                }
                return (IExtension[])exts.ToArray(typeof(IExtension));
            }
        }

        internal void ReceivedPong(Connection c, DescriptorHeader dh, Pong p) {
            TraceTransmittingData(c.RemoteHost, c.csThis, dh, p, false, null);

            AddPong(p);
        }

        /// <summary>
        /// Throws on null. Pongs that fail Validate are counted as invalid payloads and never reach
        /// the pong list.
        /// </summary>
        public void AddPong(Pong p) {
            if (null == p) throw new ArgumentNullException("p");
            if (p.Validate()) {
                if (ServentBase.Vs.LogManyStats) {
                    try {
                        foreach(IExtension ed in p.Extensions) {
                            this.stats.Increment(String.Format("Pong Stats GGEP: {0}", ed.ID.HumanName), 1);
                        }
                    } catch(Exception) {
                    }
                }
                pongs.Add(p);
            } else {
                this.stats.Increment("Invalid Payload");
            }
        }

        /// <summary>
        /// Unknown vendor messages return early and are not traced. An OobQueryHitAck for a saved
        /// query removes the saved packet and replays the query with its OOB flag cleared, so the
        /// hits go out over this connection one per packet instead of being announced again.
        /// </summary>
        internal void ReceivedVendorMessage(Connection c, DescriptorHeader dh, byte[] Buf, Connection Originator) {
            VendorMessage vm = VendorMessage.Create(dh, Buf);
            if (vm == null) return;
            TraceTransmittingData(c.RemoteHost, c.csThis, dh, vm, false, Originator);
            object o;
            if ((vm is OobQueryHitAck) && OobQueryPacketByDescriptorIdCache.Find(dh.DescriptorIDBasePtr, out o)) {
                GnutellaPacketProcessor.Packet p = (GnutellaPacketProcessor.Packet)o;
                OobQueryPacketByDescriptorIdCache.Remove(dh.DescriptorIDBasePtr);
                // Since this is an undocumented extension, we won't set any oob operations in the new query
                ((Query)p.p).OOBQueryHits = false;
                ReceivedQuery(c, p.dh, p.p.GetRawData(), Originator, 0, false,1);
            }
        }


        internal Query ReceivedQuery(Connection c, DescriptorHeader dh, byte[] Buf, Connection Originator, int RelayHeaderDelta, bool IsMulticast) {
            return ReceivedQuery(c, dh, Buf, Originator, RelayHeaderDelta, IsMulticast, 0);
        }

        /// <summary>
        /// The descriptor is recorded before validation, so replies can be routed even for queries
        /// answered later. Invalid or recently repeated queries return null. Other queries are
        /// returned, whether or not they matched anything.
        /// </summary>
        internal Query ReceivedQuery(Connection c, DescriptorHeader dh, byte[] Buf, Connection Originator, int RelayHeaderDelta, bool IsMulticast, byte maxHitsPerPacket) {
            DescriptorIdCache.Add(dh.DescriptorIDBasePtr, c);
            Query q = new Query(Buf);
            if (!q.Validate()) {
                c.stats.Increment("Invalid Payload");
                return null;
            }
            // Multicast queries are answered with the internal TCP endpoint; others use the
            // external one.
            q.ReturnIncomingAddress = IsMulticast;
            if (ServentGnutella.Vs.ThrowAwayRepeatedQueries) {
                // The dedup key is the URN of a URN query, else the criteria text, else empty; a
                // URN filter such as "urn:sha1:", which keyword queries carry, is no key. All
                // queries with neither share one key, so only the first per cycle passes.
                string key = q.Urn;
                if (key == null || q.URN.IsFilter) {
                    key = q.Criteria;
                }
                if (key == null) {
                    key = "";
                }
                if (RecentQueryCriteria.Exists(key)) {
                    c.stats.Increment("Query killed due to recently seen similar query");
                    return null;
                }
                RecentQueryCriteria.Add(key, true);
            }
            if (ServentBase.Vs.LogManyStats) {
                if (q.OverloadedMinSpeed) {
                    c.stats.Increment("Query Stats Overloaded MinSpeed Query", 1);
                }
                try {
                    if (q.URN != null && !q.URN.IsFilter) {
                        c.stats.Increment("Query Stats URN Queries", 1);
                    } else {
                        c.stats.Increment("Query Stats Normal Queries", 1);
                    }
                    foreach (IExtension ext in q.Extensions) {
                        this.stats.Increment(String.Format("Query Stats GGEP: {0}", ext.ID.HumanName), 1);
                    }
                } catch (Exception) {
                }
            }
            // When both the requester and this servent lack reachable incoming TCP, no hit could
            // lead to a transfer, so matching is skipped.
            if (q.IAmFirewalled && !serventManager.IncomingTcpVerified) {
                c.stats.Increment("Query Stats Firewalled Shortcircuit");
                return q;
            }
            bool overloadedXpathQUery = q.IsXPathQuery;
            if (overloadedXpathQUery) {
                this.stats.Increment("Incoming Query's (XML)", 1);
            }
            {
                TraceTransmittingData(c.RemoteHost, c.csThis, dh, q, false, Originator);
                if (serventWebserver.ShareFilesActivated || q.ReturnNonSharedItems) {
                    // The local route table's XOR check acts as a cheap pre-filter. XPath and URN
                    // queries bypass it.
                    if (overloadedXpathQUery || serventManager.fs.CurrentRouteTable.ShouldForwardXors(q.XORWords) || q.URN != null) {
                        FileSystem.IItem[] mis = serventManager.fs.Match(q);
                        if (mis != null && mis.Length > 0) { /// Something to return?
                            // A unicast OOB query from a reachable requester only triggers an
                            // OobQueryHitAvailable sent over UDP to the query's endpoint. The hits
                            // themselves wait for the ack.
                            if (!IsMulticast && q.OOBQueryHits && !q.IAmFirewalled && this.IsGuessClient) {
                                //Save the packet, so that we can send the QueryHits when we recieve the ack
                                this.OobQueryPacketByDescriptorIdCache.Add(dh.DescriptorIDBasePtr, new GnutellaPacketProcessor.Packet(dh, q));
                                // make up a new packet just to send on to the server
                                IPEndPoint originIpep = dh.EndPoint;
                                OobQueryHitAvailable oob_avail = new OobQueryHitAvailable(dh.DescriptorID, mis.Length);
                                dh = oob_avail.GenerateHeader();
                                this.TraceTransmittingData(originIpep, this.connectionGnutellaGuess.csThis, dh, oob_avail, true, this);
                                this.connectionGnutellaGuess.SendPacket(new SendPacketInfo(dh, oob_avail), originIpep);
                                return q;
                            }
                            ExtensionDataMetaRequest metaResponseRequest = (Extensions.ExtensionDataMetaRequest)Extensions.ExtensionBase.FindData(q.Extensions, ExtensionID.Vs.Swapper.MetaRequest);
                            if (maxHitsPerPacket == 0) {
                                maxHitsPerPacket = QueryHit.MaxResults;
                            }
                            // For example, 25 matches with maxHitsPerPacket 10 produce packets of
                            // 10, 10 and 5 hits.
                            for (int i = 0; i < mis.Length; i += maxHitsPerPacket) {
                                BufferOffset bo = null;
                                int count=Math.Min((int)maxHitsPerPacket, mis.Length - i);
                                // A meta request or a multicast query needs per-packet extensions
                                // built fresh. Otherwise the cached shared QHD block is used.
                                if (metaResponseRequest != null || IsMulticast) {
                                    ArrayList exts = new ArrayList(GGEPQHDExtensions);
                                    exts.Add(Extensions.ExtensionGGEP.Create(new ExtensionDataMcast(), "QHDPrivate"));
                                    ExtensionDataMetaResponse metaResponse = ExtensionDataMetaResponse.Create(metaResponseRequest, mis, i, count);
                                    if (metaResponse != null) {
                                        exts.Add(Extensions.ExtensionGGEP.Create(metaResponse, "QHDPrivate"));
                                    }
                                    bo = ExtensionBase.WriteMany((Extensions.IExtension[])exts.ToArray(typeof(Extensions.IExtension)), "QHDPrivate");
                                }
                                if (bo == null) {
                                    bo = boGGEPQHD;
                                }
                                QueryHit qh = new QueryHit(mis, i, count, q.ReturnIncomingAddress ? serventManager.ServentEndPointTcpInternal : serventManager.ServentEndPointTcpExternal, ServentId, bo, q.URN, q.WantXmlMetadata);
                                InitTrailer(qh, false);
                                SendData(c.csThis, null, qh.GenerateReturnHeader(dh), qh, false);
                            }
                        }
                    }
                }
                return q;
            }
        }
        #endregion


        #region DLLProcessing
        /// <summary>
        /// Unknown search ids are ignored. Otherwise a QueryStatusResponse with -1 is sent for the
        /// wire descriptor id, and both map entries are removed.
        /// </summary>
        public void Cancel(Guid searchId) {
            if(!SearchIdTransformedSearchIdBiDirectionalMap.Contains(searchId)) {
                return;
            }
            Guid otherSearchId = (Guid) SearchIdTransformedSearchIdBiDirectionalMap[searchId];
            Payload p = new QueryStatusResponse(otherSearchId.ToByteArray(), unchecked((short)-1));
            DescriptorHeader dh = p.GenerateHeader();
            this.SendDataToActivePeers(dh, p, null, true);
            SearchIdTransformedSearchIdBiDirectionalMap.Remove(searchId);
            SearchIdTransformedSearchIdBiDirectionalMap.Remove(otherSearchId);
        }

        /// <summary>
        /// The wire descriptor id comes from GenerateHeader seeded with the caller's SearchId, and
        /// both directions are mapped so hits can be traced back. Unless the search is low impact,
        /// the query goes to active peers and, for GUESS clients, to popped GUESS hosts. Every
        /// search also goes out by multicast with TTL 2, OOB replies requested, and the internal
        /// UDP endpoint as the return address.
        /// </summary>
        public void Search(SearchParams searchParams) {
            if(null == searchParams) {
                throw new ArgumentNullException("searchParams");
            }
            Query q = new Query(searchParams.Criteria, searchParams.Extensions);
            DescriptorHeader dh = q.GenerateHeader(searchParams.SearchId.ToByteArray());
            q.LeafGuidedDynamicQuery = true; // Needed for QHDGGEP
            q.WantXmlMetadata = true;
            if(!serventManager.IncomingTcpVerified) {
                q.IAmFirewalled = true;
            } else {
                if(IsGuessClient) {
                    q.OOBQueryHits = true;
                    // OOB hits are requested only when incoming TCP is verified and GUESS is
                    // usable. The header then carries our external UDP endpoint for the replies.
                    dh.EndPoint = serventManager.ServentEndPointUdpExternal;
                }
            }
            Guid g = new Guid(dh.DescriptorID);
            SearchIdTransformedSearchIdBiDirectionalMap[searchParams.SearchId] = g;
            SearchIdTransformedSearchIdBiDirectionalMap[g] = searchParams.SearchId;
            if(!searchParams.LowImpact) {
                SendDataToActivePeers(dh, q, null, true);
                if (IsGuessClient) {
                    dh = q.GenerateHeader(dh.DescriptorID, ExtensionDataGuess.Vs.QueryTTL);
                    SendDataToAddress(dh, q, this.guesses.Pop(ExtensionDataGuess.Vs.HostsPerQuery), Vs.WhitelistExpiration);
                }
            }
            q.IAmFirewalled = false;
            q.OOBQueryHits = true;
            dh = q.GenerateHeader(dh.DescriptorID, 2);
            dh.EndPoint = serventManager.ServentEndPointUdpInternal;
            SendDataToAddress(dh, q, Vs.MulticastGnutellaEndPoints, Vs.WhitelistExpiration);
        }

        /// <summary>
        /// Sends the packet over the GUESS connection to each endpoint and returns how many sends
        /// were accepted. An exception for one endpoint is published, and the loop moves on to the
        /// next. A target is whitelisted only while tcWhitelistExpireAt is still in the future.
        /// </summary>
        public int SendDataToAddress(DescriptorHeader dh, Payload p, EndPoint[] eps, int tcWhitelistExpireAt) {
            if (this.connectionGnutellaGuess == null) {
                return 0;
            }
            SendPacketInfo spi = SendDataPrep(dh, p);
            int cSenders = 0;
            object[] senders = new object[] { this.connectionGnutellaGuess };
            int tcNow = Environment.TickCount;
            foreach (EndPoint ep in eps) {
                try {
                    SendPacketInfo spi2 = this.connectionGnutellaGuess.SendPacket(spi, ep);
                    if (spi2 != null) {
                        if (tcWhitelistExpireAt > tcNow && ep is IPEndPoint) {
                            this.serventManager.ServerUdp.DOS.AddToWhitelist(tcWhitelistExpireAt, new IPAddress[] { ((IPEndPoint)ep).Address });
                        }
                        ++cSenders;
                        this.TraceTransmittingData(ep, senders, dh, p, true, null);
                    }
                } catch (Exception ex) {
                    ExceptionManager.Publish(ex);
                }
            }
            return cSenders;
        }

        /// <summary>
        /// The per-thread list is cleared on entry and on exit so it can be reused without
        /// allocation. Non-gnutella, excluded and inactive connections are skipped. Connections
        /// that sent the prepared packet unchanged are traced together in one call. A connection
        /// that returned a different packet is traced on its own with that packet.
        /// </summary>
        public void SendData(ICollection cs, Connection cExcluded, DescriptorHeader dh, Payload p, bool flush) {
            if (SendDataConnectionsOut == null) {
                SendDataConnectionsOut = new ArrayList();
            }
            ArrayList al = SendDataConnectionsOut;
            al.Clear();
            SendPacketInfo spi = SendDataPrep(dh, p);
            foreach (Connection c in cs) {
                try {
                    if (Connection.Type.Gnutella != c.type || cExcluded == c || !c.ActiveConnection) {
                        continue;
                    }
                    IConnectionGnutella cg = (IConnectionGnutella)c;
                    SendPacketInfo spi2 = cg.SendPacket(spi);
                    if (spi2 != null) {
                        if (flush) {
                            cg.Flush();
                        }
                        if (spi == spi2) {
                            al.Add(c);
                        } else {
                            this.TraceTransmittingData(null, c.csThis, spi2.dh, spi2.p, true, null);
                        }
                    }
                } catch (Exception ex) {
                    ExceptionManager.Publish(ex);
                }
            }
            this.TraceTransmittingData(null, al, dh, p, true, null);
            al.Clear();
        }

        public void SendDataToActivePeers(DescriptorHeader dh, Payload p, Connection cExcluded, bool flush) {
            this.SendData(connections.ToList(null, flush), cExcluded, dh, p, flush);
        }

        /// <summary>
        /// Does nothing without verified incoming TCP. Push proxies are preferred when the hit
        /// lists any. Otherwise, if a gnutella peer connection exists, a push is broadcast to all
        /// active peers.
        /// </summary>
        public void PushToActivePeers(Hit hit) {
            if (!serventManager.IncomingTcpVerified) {
                return;
            }
            if (hit.PushProxies.Length > 0) {
                hit.PushProxiesQueueRequests(serventManager.ServentEndPointTcpExternal);
                return;
            }
            IList l = connections.ToList(typeof(ConnectionGnutellaGnet));
            if (l.Count > 0) {
                ConnectionGnutellaGnet cgg = (ConnectionGnutellaGnet)l[0];
                Push p = new Push();
                p.FileIndex = hit.FileIndex;
                p.IPEndPoint = serventManager.ServentEndPointTcpExternal;
                p.ServentId = (byte[])hit.ServentID.Clone();
                SendDataToActivePeers(p.GenerateHeader(null), p, null, true);
            }
        }

        /// <summary>
        /// The reply goes only to the connection recorded for the descriptor. It is dropped when
        /// that connection is gone or is not a gnutella connection.
        /// </summary>
        internal void ReturnToRequester(DescriptorHeader dh, Payload p) {
            IConnectionGnutella cg = DescriptorIdCache.FindOriginator(dh.DescriptorIDBasePtr) as IConnectionGnutella;
            if (cg != null) {
                SendPacketInfo spi = cg.SendPacket(SendDataPrep(dh, p));
                if (spi != null) {
                    ConnectionGnutellaGnet cgg = cg as ConnectionGnutellaGnet;
                    if (cgg != null) {
                        this.TraceTransmittingData(cgg.RemoteHost,cgg.csThis, spi.dh, spi.p, true, null);
                    }
                }
            }
        }

        /// <summary>
        /// Throws when the header's payload length disagrees with the payload. Header and payload
        /// are joined in this thread's reused 8192-byte buffer when they fit, so a later call on
        /// the same thread overwrites the earlier result. Larger packets get their own array. An
        /// empty payload uses the header bytes directly.
        /// </summary>
        protected SendPacketInfo SendDataPrep(DescriptorHeader dh, Payload p) {
            if (dh.PayloadLength != p.Length) {
                throw new P2PStackException(String.Format("Connection.SendData PayloadLength{0}!=BufferLength{1}", dh.PayloadLength, p.Length));
            }
            int l;
            byte[] arr;
            if (p.Length > 0) {
                l = dh.Length + p.Length;
                if (bAll_s == null) {
                    bAll_s = new byte[8192];
                    stats.Increment("SendData static buffers", 1);
                }
                if (l <= bAll_s.Length) {
                    arr = bAll_s;
                } else {
                    arr = new byte[l];
                    stats.Increment("SendData private buffers", 1);
                }
                dh.GetRawData().CopyTo(arr, 0);
                p.GetRawData().CopyTo(arr, dh.Length);
            } else {
                l = dh.Length;
                arr = dh.GetRawData();
            }
            return new SendPacketInfo(dh, p, arr, l);
        }

        public event SearchEngineResultEventHandler ResultsFound;
        #endregion

        #region IWebHandler Members

        /// <summary>
        /// Matches /get/&lt;index&gt;/&lt;name&gt;, where the index may be negative; the case of
        /// /get/ is ignored.
        /// </summary>
        internal static readonly Regex rUriOld = new Regex("/get/([\\-]?[0-9]+)/(.+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns false when the path does not match, and true otherwise, even when it answers
        /// not-found. A file index match wins and stops the scan. Otherwise the last
        /// case-insensitive name match is used. Remote hosts are refused when sharing is off or
        /// when the match is an unshared Transfer, but local hosts skip that check.
        /// </summary>
        public bool HandleWebRequest(ServentWebserver ws, ConnectionWebserver conn, WebHelpers.RequestInfo ri, NameValueCollection nvResponse) {
            string[] parts = RegexHelpers.Matches(ri.Obj, rUriOld);
            if (2 != parts.Length) { return false; }
            int fileIndex = Convert.ToInt32(parts[0], Stuff.cultureUS);
            string fileName = parts[1].ToLower();

            FileSystem.IItem mi1 = null;
            FileSystem.IItem miname = null;
            foreach (IFieldApplicator fa in serventManager.fs.FileSourceGetter.Items) {
                FileSystem.IItem mi = (FileSystem.IItem)fa;
                if (ID2FileIndex(((ILocalFileSource)mi).ID) == fileIndex) {
                    mi1 = mi;
                    break;
                }
                if (((IFileSource)mi).Name.ToLower()==fileName) {
                    miname = mi;
                }
            }
            mi1 = (mi1 == null) ? miname : mi1;
            Transfer t = mi1 as Transfer;
            if(mi1 == null || (!conn.IsRemoteHostLocal && (!serventWebserver.ShareFilesActivated || (t != null && !t.IsShared)))) {
                if(mi1!=null) {
                    conn.stats.Increment("Request for files by name that are no longer shared", 1);
                }
                conn.RespondFileNotFound(nvResponse, string.Format("Could not find requested file {0}", fileName));
            } else {
                conn.RespondItem(ri.Headers, nvResponse, mi1);
            }
            return true;
        }

        #endregion
    }
}
