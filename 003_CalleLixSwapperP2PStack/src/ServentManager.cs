/*
 * Coordinates a peer-to-peer node: it owns the storage, configuration, shared file system, server
 * manager and servent list, and it picks the address and ports to advertise. The constructor only
 * builds objects, and Run has to follow it. Run loads saved settings, makes sure there is a
 * 16-byte servent id, and opens TCP, UDP and multicast listeners. It then starts the file system,
 * each servent and the research manager, and starts NAT mapping in automatic mode. Incoming TCP
 * requests are offered to the servents in round-robin order. The external address comes from the
 * manual setting, the NAT mapping, or addresses reported by peers.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Specialized;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;
using CalleLix.ZALDETOR.Storage;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.P2PStack
{
    public partial class ServentManager : ServentBase, ISearchEngine
    {
        const string ConfigName = "settings.xml";
        public readonly FileSystem fs;
        public readonly ServerManager ServerManager;
        public string FriendlyName;
        readonly Configuration Config;
        public readonly BaseCompoundFile MyStorage;
        public readonly ResearchManager ResearchManager;
        public IList servents = new ArrayList();
        public AuthenticationServices Auth = new AuthenticationServices();
        /// <summary>
        /// Stays empty until Run checks it. Any id that is not exactly 16 bytes is replaced with a
        /// new one.
        /// </summary>
        public byte[] ServentId = new byte[0];
        public byte[] MachineId = new byte[0];
        public readonly string HostName = Dns.GetHostName();
        IPAddress AddressByInternal_p = IPAddress.None;
        public IPAddress AddressByManualConfiguration = Stuff.Empty.addrZero;
        /// <summary>
        /// The address vote from peers is only recomputed once Environment.TickCount is more than
        /// 3000 past this value.
        /// </summary>
        int tcAddrAutomatic = 0;
        /// <summary>
        /// The number of claims an address needs before AddressByPeers accepts it. With 1, a single
        /// claim is enough.
        /// </summary>
        long AddrAutomaticMinGood = 1L;
        IPAddress IPAddressByPeers_p = new IPAddress(0);
        System.Threading.ReaderWriterLock rwlRemoteClaimed = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// Counts how often each address string was reported by remote peers as this node's
        /// address. Access is guarded by rwlRemoteClaimed.
        /// </summary>
        Stats statsRemoteClaimedLocalAddr = new Stats(null, "RemoteClaimedLocalAddr");
        /// <summary>
        /// The port the TCP server asks for. The UDP server also uses it if the TCP server reports
        /// no bound port.
        /// </summary>
        public int PortDesired = 6346;
        string ExternalHostNameByPeers_p = null;
        public readonly NatPortMapper NatPortMapper = new NatPortMapper();
        public AutomaticManual AddressSetting = AutomaticManual.Automatic;
        AlwaysNever AcceptIncomingAffinity_p = AlwaysNever.Always;
        /// <summary>
        /// Keyed by address string, so the same local address is recorded only once.
        /// </summary>
        internal IDictionary LocalAddrSet = new ListDictionary();
        /// <summary>
        /// The index of the servent that last took a real connection. The next search starts right
        /// after it.
        /// </summary>
        int lastacceptingindex = 0;
        public bool FirstRun = false;
        public QueryFilterList queryFilters = new QueryFilterList();
        /// <summary>
        /// Applied to the stored speeds at every Run. For example, a stored 200 becomes 180.
        /// </summary>
        public double SpeedSessionMultiplier=0.9;
        int SpeedUpload_p = 0;
        int SpeedDownload_p = 0;
        public bool AutoConnect = true;
        public ISearchEngine[] UserDefinedSearchEngines = null;
        /// <summary>
        /// The file system is created before ServerManager because ServerManager takes it as an
        /// argument. Config gets this manager under the name "core" and can resolve types from the
        /// executing assembly.
        /// </summary>
        public ServentManager(ICompoundFile store, ServentManager serventManager, Stats statsParent)
            : base(serventManager, statsParent, false)
        {
            if (store == null) { throw new ArgumentNullException("store"); }
            MyStorage = new BaseCompoundFile(BaseCompoundFile.CreateOrOpenFile(store, "P2PStack"));
            IDictionary environment = new ListDictionary();
            environment.Add("core", this);
            Config = new Configuration(null, Core.GetEmbeddedResourceAsString(ConfigName), environment);
            Config.AddAssembly(new Assembly[] { Assembly.GetExecutingAssembly() });
            fs = new CalleLix.Swapper.P2PStack.FileSystem(this);
            ServerManager = new ServerManager(fs);
            this.ResearchManager = new ResearchManager(this);
            Core.Instance.ShutdownSignalled += new EventHandler(Instance_ShutdownSignalled);
        }
        public string AddressByInternalString
        {
            get
            {
                return this.AddressByInternal.ToString();
            }
        }
        public System.Net.IPAddress AddressByInternal
        {
            get
            {
                if (!Stuff.IsIpAddressInitialized(AddressByInternal_p))
                {
                    // Resolved lazily from the host name, using the first returned address, and
                    // kept for later reads once it is initialized.
                    AddressByInternal_p = Dns.Resolve(Dns.GetHostName()).AddressList[0];
                }
                return AddressByInternal_p;
            }
        }
        public string AddressByManualConfigurationString
        {
            [DebuggerStepThrough]
            get
            {
                return this.AddressByManualConfiguration.ToString();
            }
            // Text that cannot be parsed is logged and ignored, and the previous address stays in
            // place.
            set
            {
                try
                {
                    this.AddressByManualConfiguration = System.Net.IPAddress.Parse(value);
                }
                catch (Exception e)
                {
                    DebugMessages.WriteException(e, string.Format("ipAddrManualString_set({0})", value));
                }
            }
        }
        public IPAddress AddressByUPnP
        {
            get
            {
                if (NatPortMapper.UPnPRouterDetected != Ternary.True)
                {
                    return Stuff.Empty.addrZero;
                }
                return NatPortMapper.ExternalIPAddress;
            }
        }
        public string AddressByUPnPString
        {
            get
            {
                if (NatPortMapper.UPnPRouterDetected != Ternary.True)
                {
                    return "0.0.0.0";
                }
                return NatPortMapper.ExternalIPAddress.ToString();
            }
        }
        public string AddressByPeersString
        {
            get
            {
                return this.AddressByPeers.ToString();
            }
        }
        /// <summary>
        /// Returns the cached vote until the tick threshold passes, and then takes the entry
        /// FindMax reports from the claim stats. If that entry is missing or has fewer than
        /// AddrAutomaticMinGood claims, the result is 0.0.0.0.
        /// </summary>
        public IPAddress AddressByPeers
        {
            get
            {
                IPAddress ret = IPAddressByPeers_p;
                if (tcAddrAutomatic + 3000 < Environment.TickCount)
                {
                    string IPString = null;
                    // The read lock is held only for FindMax. Parsing and DNS happen outside the
                    // lock, so RemoteClaimedLocalAddrAdd is not blocked during the lookup.
                    rwlRemoteClaimed.AcquireReaderLock(-1);
                    Stats.Stat x = statsRemoteClaimedLocalAddr.FindMax();
                    rwlRemoteClaimed.ReleaseReaderLock();
                    if (x != null && x.Val >= AddrAutomaticMinGood)
                    {
                        IPString = (string)x.Key;
                        ret = IPAddress.Parse(IPString);
                    }
                    else
                    {
                        ret = new IPAddress(0);
                    }
                    // The host name is cleared and looked up again only when the voted address
                    // changes. If the lookup fails, or the name has no dot, the name stays null.
                    if (!IPAddressByPeers_p.Equals(ret))
                    {
                        IPAddressByPeers_p = ret;
                        ExternalHostNameByPeers_p = null;
                        // now we will attempt to resolve the IP to a hostname
                        try
                        {
                            IPHostEntry x2 = System.Net.Dns.GetHostByAddress(ret);
                            if (x2 != null && x2.HostName.IndexOf('.') > -1)
                            {
                                ExternalHostNameByPeers_p = x2.HostName;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return ret;
            }
        }
        /// <summary>
        /// Takes the writer lock so that increments do not overlap with FindMax or with dumping the
        /// stats.
        /// </summary>
        public void RemoteClaimedLocalAddrAdd(System.Net.IPAddress ipaddr)
        {
            rwlRemoteClaimed.AcquireWriterLock(-1);
            statsRemoteClaimedLocalAddr.Increment(ipaddr.ToString(), 1);
            rwlRemoteClaimed.ReleaseWriterLock();
        }
        /// <summary>
        /// Returns 0 before Run has created the server.
        /// </summary>
        public int PortTcpInternal
        {
            get
            {
                if ((null != ServerTcp))
                {
                    return ServerTcp.PortActual;
                }
                return 0;
            }
        }
        public int PortUdpInternal
        {
            get
            {
                if ((null != ServerUdp))
                {
                    return ServerUdp.PortActual;
                }
                return 0;
            }
        }
        /// <summary>
        /// Without a configured NAT mapping, the external port equals the internal one.
        /// </summary>
        public int PortTcpExternal
        {
            get
            {
                if (!NatPortMapper.Configured)
                {
                    return PortTcpInternal;
                }
                return NatPortMapper.ExternalTcpPort;
            }
        }
        public int PortUdpExternal
        {
            get
            {
                if (!NatPortMapper.Configured)
                {
                    return PortUdpInternal;
                }
                return NatPortMapper.ExternalUdpPort;
            }
        }
        public IPAddress ServentAddressInternal
        {
            get
            {
                return AddressByInternal;
            }
        }
        /// <summary>
        /// Precedence is manual setting first, then the configured NAT mapping, then the address
        /// voted by peers.
        /// </summary>
        public IPAddress ServentAddressExternal
        {
            get
            {
                if (AutomaticManual.Manual == AddressSetting)
                {
                    return AddressByManualConfiguration;
                }
                if (NatPortMapper.Configured)
                {
                    return NatPortMapper.ExternalIPAddress;
                }
                return AddressByPeers;
            }
        }
        public IPEndPoint ServentEndPointTcpInternal
        {
            get
            {
                return new IPEndPoint(ServentAddressInternal, PortTcpInternal);
            }
        }
        public IPEndPoint ServentEndPointUdpInternal
        {
            get
            {
                return new IPEndPoint(ServentAddressInternal, PortUdpInternal);
            }
        }
        public IPEndPoint ServentEndPointTcpExternal
        {
            get
            {
                return new IPEndPoint(ServentAddressExternal, PortTcpExternal);
            }
        }
        public IPEndPoint ServentEndPointUdpExternal
        {
            get
            {
                return new IPEndPoint(ServentAddressExternal, PortUdpExternal);
            }
        }
        public string ExternalHostNameAutomatic
        {
            [DebuggerStepThrough]
            get
            {
                if (!NatPortMapper.Configured)
                {
                    return ExternalHostNameByPeers_p;
                }
                return NatPortMapper.ExternalHostName;
            }
        }
        /// <summary>
        /// Returns an empty string in manual mode. In automatic mode the name comes from NAT when
        /// it is configured, and otherwise from the peer reverse lookup.
        /// </summary>
        public string ExternalHostName
        {
            get
            {
                if (AddressSetting != AutomaticManual.Automatic)
                {
                    return "";
                }
                return ExternalHostNameAutomatic;
            }
        }
        /// <summary>
        /// Requires affinity Always, a bound port, no restriction to the local host, and at least
        /// two connections received from the internet.
        /// </summary>
        public bool IncomingTcpVerified
        {
            get
            {
                return AcceptIncomingAffinity == AlwaysNever.Always && (null != ServerTcp) && !ServerTcp.AcceptIncomingFromLocalHostOnly && ServerTcp.PortActual > 0 && ServerTcp.ConnectionsReceivedFromInternet > 1;
            }
        }
        public bool IncomingUdpVerified
        {
            get
            {
                // The UDP check has the same conditions as the TCP check, and it also requires
                // manual address setting.
                return AcceptIncomingAffinity == AlwaysNever.Always && (null != ServerUdp) && !ServerUdp.AcceptIncomingFromLocalHostOnly && ServerUdp.PortActual > 0 && ServerUdp.ConnectionsReceivedFromInternet > 1 && AddressSetting == AutomaticManual.Manual;
            }
        }
        void NatPortMapper_ConfigurationComplete(object sender, EventArgs e)
        {
            if (!NatPortMapper.Configured)
            {
            }
        }
        public IPAddress ServentAddressForMulticast
        {
            get
            {
                return AddressByInternal;
            }
        }
        SocketServerTcp ServerTcp_p;
        public SocketServerTcp ServerTcp
        {
            [DebuggerStepThrough]
            get
            {
                return ServerTcp_p;
            }
        }
        SocketServerUdp ServerUdp_p;
        public SocketServerUdp ServerUdp
        {
            [DebuggerStepThrough]
            get
            {
                return ServerUdp_p;
            }
        }
        SocketServerUdp ServerMulticast_p;
        public SocketServerUdp ServerMulticast
        {
            [DebuggerStepThrough]
            get
            {
                return ServerMulticast_p;
            }
        }
        /// <summary>
        /// Setting the affinity always leaves the TCP server accepting connections. A value other
        /// than Always only restricts it to the local host. Before Run there is no server, so only
        /// the stored value changes.
        /// </summary>
        public AlwaysNever AcceptIncomingAffinity
        {
            get
            {
                return AcceptIncomingAffinity_p;
            }
            set
            {
                bool b = (AlwaysNever.Always == value);
                if (null != ServerTcp)
                {
                    ServerTcp.AcceptIncoming = true;
                    ServerTcp.AcceptIncomingFromLocalHostOnly = !b;
                }
                AcceptIncomingAffinity_p = value;
            }
        }
        public void LocalAddrAdd(IPAddress ipaddr)
        {
            Stuff.HashTableAdd(LocalAddrSet, ipaddr.ToString(), true);
        }
        /// <summary>
        /// Each servent is asked in turn, starting after lastacceptingindex and wrapping around.
        /// For example, with three servents and a last index of 1, the order is 2, 0, 1, and the
        /// loop ends after asking index 1 again.
        /// </summary>
        public override bool IncomingConnection(bool check, System.Net.Sockets.Socket s, byte[] buf)
        {
            IServent server;
            int i = lastacceptingindex;
            // The socket's local address is recorded as one of this node's addresses. Any failure
            // while reading it is ignored.
            try
            {
                IPEndPoint ep = (IPEndPoint)SocketSleeve.LocalEndPoint(s);
                LocalAddrAdd(ep.Address);
            }
            catch (Exception)
            {
            }
            do
            {
                i++;
                if (i == servents.Count)
                {
                    i = 0;
                }
                server = (IServent)servents[i];
                if (server.IncomingConnection(check, s, buf))
                {
                    // A check-only probe does not move the round-robin start, and only a real
                    // accept does.
                    if (!check)
                    {
                        lastacceptingindex = i;
                    }
                    return true;
                }
            }
            while (i != lastacceptingindex);
            return false;
        }
        /// <summary>
        /// Every handshake callback ends here. A socket that no servent accepts is counted and
        /// closed.
        /// </summary>
        void NewIncomingConnection(Socket s, object UserData, byte[] buf)
        {
            stats.Increment("Incoming Connections " + UserData.ToString(), 1);
            bool accepted = IncomingConnection(false, s, buf);
            if (!accepted)
            {
                stats.Increment("Incoming Connection Rejected");
                s.Close();
                s = null;
            }
        }
        /// <summary>
        /// The order matters. Settings load before the servent id is checked, the id is set before
        /// servers open, and the TCP server exists before the UDP server copies its port and before
        /// affinity is applied.
        /// </summary>
        public override void Run()
        {
            base.Run();
            try
            {
                using (var s = MyStorage.OpenStream(ConfigName))
                {
                    Config.Load(s);
                }
            }
            catch (Exception)
            {
                // No saved settings yet: loading none binds the variables now, so what changes
                // in this session differs from its bound value and is saved.
                Config.LoadXml("<settings/>");
            }
            try
            {
                // An id that is missing or not 16 bytes marks this as a first run. If
                // ServerManager.Run throws, a new id is created again in the catch.
                if (ServentId == null || ServentId.Length != 16)
                {
                    FirstRun = true;
                    ServentId = new DescriptorId(true).GetRawData();
                }
                ServerManager.Run();

            }
            catch (Exception e)
            {
                ServentId = new DescriptorId(true).GetRawData();
                WriteException(e);
            }
            // The saved speed estimates decay each session, so old peaks fade unless measured
            // rates bring them back up.
            SpeedDownload_p = (int)(SpeedDownload_p * this.SpeedSessionMultiplier);
            SpeedUpload_p = (int)(SpeedUpload_p * this.SpeedSessionMultiplier);
            SocketServerTcp.Handshake.Callback Callback = new SocketServerTcp.Handshake.Callback(NewIncomingConnection);
            // Each handshake sends connections whose first bytes match its prefix (the HTTP verbs,
            // GIV or GNUTELLA) to NewIncomingConnection. The header terminator differs by kind.
            SocketServerTcp.Handshake[] Handshakes = new SocketServerTcp.Handshake[]{
			new SocketServerTcp.Handshake(Callback, "GET", false, "GET ", 10000, RegexHelpers.Common.RNRN),
			new SocketServerTcp.Handshake(Callback, "POST", false, "POST ", 10000, RegexHelpers.Common.RNRN),
			new SocketServerTcp.Handshake(Callback, "PUT", false, "PUT ", 10000, RegexHelpers.Common.RNRN),
			new SocketServerTcp.Handshake(Callback, "HEAD", false, "HEAD ", 10000, RegexHelpers.Common.RNRN),
			new SocketServerTcp.Handshake(Callback, "GIV", false, "GIV ", 10000, RegexHelpers.Common.NN),
			new SocketServerTcp.Handshake(Callback, "GNUTELLA", false, "GNUTELLA ", 10000, RegexHelpers.Common.RNRNorNN)
			};
            ServerTcp_p = new SocketServerTcp(PortDesired, Handshakes, 3000, true);
            ServerTcp.DOS = new SocketServerBase.DenialOfService();
            // The loaded setting reached no server yet; it is handed on to the one just created.
            AcceptIncomingAffinity = AcceptIncomingAffinity_p;
            // UDP takes the port TCP actually bound, so both share one number when possible.
            ServerUdp_p = new SocketServerUdp(ServerTcp.PortActual > 0 ? ServerTcp.PortActual : PortDesired, true);
            ServerUdp.DOS = new SocketServerBase.DenialOfService();
            ServerUdp.IncomingData += new SocketServerUdp.IncomingDataEventHandler(IncomingUdpData);

            // we will try to create a MulticastServer
            // however we will just attempt to connect to the multicast endpoints using our ServerUdp
            if (ServerUdp.PortActual == ServentGnutella.Vs.MulticastGnutellaEndPoints[0].Port)
            {
                // When UDP already holds the multicast port, the same server handles multicast,
                // and no group membership is added here.
                ServerMulticast_p = ServerUdp;
            }
            else
            {

                ServerMulticast_p = new SocketServerUdp(ServentGnutella.Vs.MulticastGnutellaEndPoints[0].Port, true);

                // A mismatch between the actual and requested port means the multicast port could
                // not be bound. The server is then disposed and ServerMulticast stays null.
                if (ServerMulticast.PortActual == ServentGnutella.Vs.MulticastGnutellaEndPoints[0].Port)
                {
                    // Multicast shares the UDP denial-of-service tracker and data handler. Each
                    // group is joined separately, so one failed join does not stop the others.
                    ServerMulticast.DOS = ServerUdp.DOS;
                    ServerMulticast.IncomingData += new SocketServerUdp.IncomingDataEventHandler(IncomingUdpData);
                    foreach (IPEndPoint mcep in ServentGnutella.Vs.MulticastGnutellaEndPoints)
                    {
                        try
                        {
                            ServerMulticast.TheSocket.SetSocketOption(
                                SocketOptionLevel.IP,
                                SocketOptionName.AddMembership,
                                new MulticastOption(mcep.Address, IPAddress.Any));
                            DebugMessages.WriteLine(
                                "JoinMulticastGroups::SUCCESS! The local server listening on port {0} joined the multicast group {1}",
                                new object[] { ServerMulticast.PortActual, Format.Host(mcep) });
                        }
                        catch (Exception e)
                        {
                            DebugMessages.WriteException(e, string.Format(
                                "JoinMulticastGroups::ERROR! The local server listening on port {0} could NOT join the multicast group {1}",
                                ServerMulticast.PortActual,
                                Format.Host(mcep)));
                        }
                    }
                }
                else
                {
                    DebugMessages.WriteLine("Could not create SocketServerM on port {0}", new object[] { ServentGnutella.Vs.MulticastGnutellaEndPoints[0].Port });
                    ServerMulticast.Dispose();
                    ServerMulticast_p = null;
                }
            }
            // The file system, the servents and the research manager start only after all
            // listeners exist.
            fs.Run();
            foreach (IServent server in this.servents)
            {
                server.Run();
            }
            this.ResearchManager.Run();

            // NAT mapping starts only in automatic mode and maps the ports the servers actually
            // bound.
            if (AutomaticManual.Automatic == AddressSetting)
            {
                NatPortMapper.ConfigurationComplete += new EventHandler(NatPortMapper_ConfigurationComplete);
                NatPortMapper.Go(ServerTcp.PortActual, ServerUdp.PortActual);
            }

        }
        /// <summary>
        /// UDP data is only sampled into the read-rate meter here.
        /// </summary>
        protected void IncomingUdpData(Object sender, SocketServerUdp.IncomingDataEventArgs args)
        {
            SocketSleeve.Vs.datarateRead.Sample(args.boData.size);
        }
        /// <summary>
        /// Returns the larger of the stored value and the peak measured rate divided by 1024. For
        /// example, a stored 50 and a peak of 102400 give 100.
        /// </summary>
        public int SpeedUpload
        {
            get
            {
                return (int)(Math.Max(SpeedUpload_p, SocketSleeve.Vs.datarateWrite.RateMax / 1024));
            }
            set
            {
                SpeedUpload_p = value;
            }
        }
        public int SpeedDownload
        {
            get
            {
                return (int)(Math.Max(SpeedDownload_p, SocketSleeve.Vs.datarateRead.RateMax / 1024));
            }
            set
            {
                SpeedDownload_p = value;
            }
        }
        /// <summary>
        /// Only servents of type ServentGnutella receive the hit.
        /// </summary>
        public void Push(Hit hit)
        {
            foreach (ServentGnutella servent in new CalleLix.ZALDETOR.Enumerables.InterfaceEnumerable(servents, typeof(ServentGnutella)))
            {
                servent.PushToActivePeers(hit);
            }
        }
        public override IList GetDiscoveredHosts()
        {
            ArrayList ret = new ArrayList();
            foreach (IServent server in servents)
            {
                ret.AddRange(server.GetDiscoveredHosts());
            }
            return ret;
        }
        /// <summary>
        /// A full save writes the file system first. Each servent is saved inside its own try
        /// block, so one failure does not skip the rest. The settings file is always rewritten.
        /// </summary>
        public override void Save(bool full)
        {
            if (full)
            {
                fs.Save();
            }
            foreach (IServent server in servents)
            {
                try
                {
                    server.Save(full);
                }
                catch (Exception e)
                {
                    ExceptionManager.Publish(e);
                }
            }
            using (var strm = MyStorage.CreateStream(ConfigName))
            {
                Config.Save(strm);
            }
        }
        /// <summary>
        /// Settings are saved before connections are closed. Gnutella network connections get a Bye
        /// with the app-shutdown code, and all others get a plain close.
        /// </summary>
        void Instance_ShutdownSignalled(object sender, EventArgs e)
        {
            Save(true);
            foreach (Connection c in GetConnections(null))
            {
                if (c is ConnectionGnutellaGnet)
                {
                    ((ConnectionGnutellaGnet)c).CloseBye(new Bye(Bye.Codes.AppShutdown, "App Exit"));
                }
                else
                {
                    c.Close("App Exit");
                }
            }
        }

        public virtual void AppExit()
        {
            Core.Instance.Shutdown();
        }
        /// <summary>
        /// Combines the connections from every servent with those the base class holds. The type
        /// filter is passed through unchanged, and shutdown passes null.
        /// </summary>
        public override IList GetConnections(Type type)
        {
            ArrayList ret = new ArrayList();
            foreach (IServent server in servents)
            {
                ret.AddRange(server.GetConnections(type));
            }
            ret.AddRange(base.GetConnections(type));
            return ret;
        }
        /// <summary>
        /// Matches the exact runtime type, so subclasses do not match. Returns the first match, or
        /// null if there is none.
        /// </summary>
        public IServent GetServent(Type type)
        {
            foreach (IServent server in servents)
            {
                if (server.GetType() == type)
                {
                    return server;
                }
            }
            return null;
        }
        /// <summary>
        /// The verbose output adds each servent, the current route table, and the claimed-address
        /// stats, which are read under the reader lock.
        /// </summary>
        public override string ToStringChildNodes(bool verbose)
        {
            string s = base.ToStringChildNodes(verbose);
            if (verbose)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<servents>");
                foreach (IServent server in servents)
                {
                    sb.Append("\n");
                    sb.Append(Format.Indent(server.ToString(verbose)));
                }
                sb.Append("\n</servents>\n");
                sb.Append(fs.CurrentRouteTable.ToString(verbose));
                sb.Append("\n");
                rwlRemoteClaimed.AcquireReaderLock(-1);
                sb.Append(statsRemoteClaimedLocalAddr);
                rwlRemoteClaimed.ReleaseReaderLock();
                s += sb.ToString();
            }
            return s;
        }
    }
}
