/*
 * Runs one Gnutella peer link: it performs the text handshake in either direction, then loops
 * reading a fixed-length descriptor header and its payload and hands each message type to a
 * handler that replies, relays or updates per-link state. An outbound link goes Connect,
 * ConnectAsPeerComplete, ReceiveGnutellaConnectOKComplete, HandshakeComplete. An inbound link goes
 * IncomingGnutella, then the same OK completion, then HandshakeComplete. HandshakeComplete applies
 * the header-derived settings and starts the cycle ReceiveDescriptorHeader,
 * ReceiveDescriptorHeaderComplete, ReceivePayload, ReceivePayloadComplete, which repeats while the
 * link is active. Per-period message counters are reset by FlushTask, and Maintenance sends
 * keep-alive pings and closes silent, idle or overloaded links.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;
using CalleLix.Swapper.P2PStack.VendorMessages;

namespace CalleLix.Swapper.P2PStack
{
  /// <summary>
  /// Holds the negotiated state of one link: the role of each end, the protocol version, the remote
  /// headers, the compression flags and the remote route table. Static completion procedures
  /// receive a WeakReference to the instance and drop the completion once the instance has been
  /// collected.
  /// </summary>
  public class ConnectionGnutellaGnet : ConnectionSocketSleeve, IConnectionGnutella
  {
    /// <summary>
    /// Host-cache entry this link was built from. The constructor requires it to be non-null,
    /// Connect counts attempts on it, and its Source appears in Close messages and in
    /// ToStringAVPairs.
    /// </summary>
    private readonly Pong pong;
    protected readonly ServentGnutella serventGnutella;
    /// <summary>
    /// Incremented with Interlocked in Close, so only the first Close call flushes pending output,
    /// even when several threads close at once.
    /// </summary>
    private int CloseInitiated;

    /// <summary>
    /// Filled from a 32-character Servent-ID header, or else from the first QueryHit received with
    /// Hops 0. HandshakeComplete compares it with our own ID to detect a connection to ourselves.
    /// </summary>
    public byte[] ServentId = null;
    /// <summary>
    /// Starts as a full table and is changed only by Route messages with Hops 0. ReceivedQuery
    /// consults it before forwarding to shielded nodes, and to ultrapeers once the TTL is 2 or
    /// less. It is registered with rtm when the remote becomes a ShieldedNode.
    /// </summary>
    public readonly RouteTable routeTableRemote;
    /// <summary>
    /// Created once in the constructor. The same delegate instance is attached in the statureRemote
    /// setter and detached in Close, so removal matches the earlier subscription.
    /// </summary>
    private readonly EventHandler SendRouteTableHandler = null;

    /// <summary>
    /// Tunables shared by every connection, because they are static. Each pair of Ignore/Drop
    /// limits feeds MaxMessagesPerPeriod for one message type.
    /// </summary>
    public sealed class Vs
    {
      private Vs() {}

      /// <summary>
      /// Checked both before sending (SendPacket) and before reading a payload (ReceivePayload), so
      /// a packet larger than 49152 bytes is never written and an incoming one closes the link.
      /// </summary>
      public static int PayloadLengthMax = 49152;
      public static readonly int HTTPHeaderLengthMax = 4096;

      /// <summary>
      /// ReceivedPing returns at most this many cached pongs, or the WithHops count when the ping
      /// has already travelled 3 or more hops.
      /// </summary>
      public static int PongsToReturnOnPing = 10;
      public static int PongsToReturnOnPingWithHops = 5;
      public static int MaxIncomingPongsPerPeriodBeforeIgnore = 128;
      public static int MaxIncomingPongsPerPeriodBeforeConnectionDrop = 1024;

      /// <summary>
      /// Minimum gap in milliseconds between two extension-less pings that get more than our own
      /// pong. A ping arriving sooner is counted and dropped.
      /// </summary>
      public static int PingObservationFrequency = 2000;
      /// <summary>
      /// Chance that ReceivedPing relays a plain ping even though the pong cache already holds
      /// enough entries.
      /// </summary>
      public static double PingRelayRatio = .05;
      /// <summary>
      /// A period is the span between FlushTask calls. Above the Ignore count a message is skipped;
      /// above the Drop count the link is closed with a Bye.
      /// </summary>
      public static int MaxIncomingPingsPerPeriodBeforeIgnore = 256;
      public static int MaxIncomingPingsPerPeriodBeforeConnectionDrop = 1024;

      public static int MaxIncomingQueryPerPeriodBeforeIgnore = 1024;
      public static int MaxIncomingQueryPerPeriodBeforeConnectionDrop = 4096;

      public static int MaxIncomingQueryHitPerPeriodBeforeIgnore = 1024;
      public static int MaxIncomingQueryHitPerPeriodBeforeConnectionDrop = 4096;

      public static int MaxIncomingPushPerPeriodBeforeIgnore = 128;
      public static int MaxIncomingPushPerPeriodBeforeConnectionDrop = 1024;

      /// <summary>
      /// Ignore and Drop are both 16 here, and the drop test runs first, so the 17th Route in a
      /// period closes the link rather than being skipped.
      /// </summary>
      public static int MaxIncomingRoutePerPeriodBeforeIgnore = 16;
      public static int MaxIncomingRoutePerPeriodBeforeConnectionDrop = 16;

      /// <summary>
      /// The Drop value is below the Ignore value, so the 17th vendor message in a period closes
      /// the link before the ignore limit of 128 is ever reached.
      /// </summary>
      public static int MaxIncomingVendorMessagePerPeriodBeforeIgnore = 128;
      public static int MaxIncomingVendorMessagePerPeriodBeforeConnectionDrop = 16;

      /// <summary>
      /// HandshakeComplete picks the size of the write cache buffer from these: 512 bytes when the
      /// remote is a ShieldedNode and 4096 otherwise.
      /// </summary>
      public static int OutboundBufferWhenShielded = 512;
      public static int OutboundBufferWhenNotShielded = 4096;
    }

    /// <summary>
    /// Durations in milliseconds, compared against differences of Environment.TickCount.
    /// </summary>
    public class Timeouts
    {
      /// <summary>
      /// A link that has never carried a Query counts as boring 60 s after it became active. Once a
      /// Query has been seen, it counts as boring after 180 s with no further Query.
      /// </summary>
      public static int BoringNeverSeen = 60000;
      public static int BoringSeen = 180000;
      /// <summary>
      /// 20000 ms in all. Maintenance sends a probe ping after two thirds of it (13333 ms) without
      /// input, and closes once the full span has passed.
      /// </summary>
      public static int NoResponse = 2*10000;
      /// <summary>
      /// How long IsOverloaded may stay true without a break before Maintenance closes the link.
      /// </summary>
      public static int Overloaded = 30000;

      public static int TempNodeTimeout = 10000;
    }

    /// <summary>
    /// Role of a node. ShieldedNode is the role a node has behind an ultrapeer; the crawler answer
    /// in IncomingGnutella lists such links as Leaves.
    /// </summary>
    public enum Stature
    {
      NormalNode = 0,
      UltraPeer = 1,
      ShieldedNode = 2
    }

    private Stature statureRemote_p = Stature.NormalNode;

    /// <summary>
    /// Setting a new value triggers its subscriptions once, because setting the same value returns
    /// early. A ShieldedNode remote has its table added to rtm and listens for locally applied
    /// routes. An UltraPeer remote listens for master table changes. Close removes both handlers.
    /// </summary>
    [FieldApplicatorField("SubType", false)]
    public Stature statureRemote
    {
      [System.Diagnostics.DebuggerStepThrough]
      get { return statureRemote_p; }
      set
      {
        if (value == statureRemote_p) return;
        statureRemote_p = value;
        switch (value)
        {
          case Stature.NormalNode:
            break;
          case Stature.ShieldedNode:
            serventGnutella.rtm.Add(routeTableRemote);
            serventManager.fs.CurrentRouteTable.RoutesSucessfullyApplied += this.SendRouteTableHandler;
            break;
          case Stature.UltraPeer:
            serventGnutella.rtm.MasterTableChanged += this.SendRouteTableHandler;
            break;
        }
      }
    }

    /// <summary>
    /// The constructor sets this from whether our servent is shielded.
    /// ReceiveGnutellaConnectOKComplete can lower it to ShieldedNode when the peer says
    /// X-Ultrapeer-Needed is false.
    /// </summary>
    public Stature statureThis = Stature.NormalNode;
    /// <summary>
    /// On an outbound link this starts at the version asked for in Connect. On an inbound link it
    /// starts at the version the peer offered, capped at our maximum. Both handshake paths then
    /// lower it to the smaller of the two sides.
    /// </summary>
    public double ProtocolVersion = 0.0;

    public NameValueCollection nvHeadersRemote = new NameValueCollection();
    public override NameValueCollection HeadersRemote
    {
      get { return nvHeadersRemote; }
    }

    /// <summary>
    /// Passed as the delta to RelayHeader and to the servent's query and push handlers. It is -1 by
    /// default and 0 once the remote is a ShieldedNode.
    /// </summary>
    private int RelayHeaderDelta = -1;
    /// <summary>
    /// Tick of the last keep-alive ping. Maintenance sends a new one only while this is not later
    /// than tcAnyIn, so at most one probe is outstanding until some input arrives.
    /// </summary>
    private int tcAnybodyThere = 0;
    public bool GGEPAble = false;
    /// <summary>
    /// Scratch lists reused by every ReceivedQuery call and emptied in its finally block, so they
    /// never carry targets from one query into the next.
    /// </summary>
    private readonly ArrayList QueryForwardShieldedList = new ArrayList();
    private readonly ArrayList QueryForwardOtherList = new ArrayList();
    public Supported MessagesSupported = null;
    public IPEndPoint PushProxyIpep = null;
    /// <summary>
    /// Tick of the most recently received descriptor header, stamped before validation. It is the
    /// "heard from" time used by Maintenance.
    /// </summary>
    private int tcAnyIn = 0;
    /// <summary>
    /// Becomes true once we have written our own 200 OK. It stops ReceiveGnutellaConnectOKComplete
    /// from answering a second time on an inbound link.
    /// </summary>
    private bool handshakepart2 = false;
    private bool CompressionIn = false;
    private bool CompressionOut = false;

    /// <summary>
    /// Only a transition to Active is checked. It is rejected when the address has too many links,
    /// when the count for the remote's group has reached its high-water mark, or when an active
    /// ultrapeer link to the same address and user agent already exists. The static sm serializes
    /// these counts across connections. The Bye is sent only after the base handler has run and the
    /// mutex is released, and a return inside the try still reaches that finally block.
    /// </summary>
    protected override void OnStateChanged(StateChangedEventArgs e)
    {
      if (e.stateNew != State.Active)
      {
        base.OnStateChanged(e);
        return;
      }
      Bye b = null;
      sm.WaitOne();
      try
      {
        int sc, uc, nc, tc;
        // Fills the counts of shielded, ultrapeer and normal peers and a total for this remote
        // address. Only the total is compared with the per-address limit.
        serventGnutella.CountActive(base.RemoteMachineID, out sc, out uc, out nc, out tc);
        if (tc > ServentGnutella.Limits.PeerSingleAddress)
        {
          b = new Bye(Bye.Codes.AccessForbidden, "Too many simultaneous connections from single address");
          return;
        }

        // Starts true, so a stature outside the three handled cases would be refused. Each case
        // replaces it with its own high-water test.
        bool overloaded = true;
        switch (statureRemote)
        {
          case Stature.NormalNode:
            overloaded = (nc >= ServentGnutella.Limits.NormalHighWater);
            break;
          case Stature.ShieldedNode:
            overloaded = (sc >= ServentGnutella.Limits.ShieldedHighWater);
            break;
          case Stature.UltraPeer:
            overloaded = (uc >= ServentGnutella.Limits.UltraHighWater);
            if (!overloaded)
            {
              foreach (Connection cnx in serventGnutella.connections.ToList(typeof(ConnectionGnutellaGnet), false))
              {
                if (
                  cnx.ActiveConnection
                  && (cnx.UserAgent == this.UserAgent)
                  && (cnx.RemoteHost.Address.Equals(RemoteHost.Address))
                  && (cnx) is ConnectionGnutellaGnet
                  && (((ConnectionGnutellaGnet)cnx).statureRemote == Stature.UltraPeer)
                  )
                {
                  // The same port means we dialled a peer we already hold. A different port means
                  // the peer advertised two ports for one service.
                  if (cnx.RemoteHost.Port == RemoteHost.Port) b = new Bye(Bye.Codes.AccessForbidden, "I'm already connection to you on this port.  Shame on me for doing this.");
                  else b = new Bye(Bye.Codes.AccessForbidden, "I'm already connection to you on another port.  Shame on you for advertising the same service on 2 ports.");
                  return;
                }
              }
            }
            break;
          default:
            break;
        }

        if (overloaded)
        {
          string ua = this.nvHeadersRemote.Get("User-Agent");
          // Refusals are counted per user agent under the parent stats, so the refused agents can
          // be told apart in the statistics.
          stats.Parent.Increment("User Agent Refused: " + ua, 1);
          b = new Bye(Bye.Codes.AccessForbidden, string.Format("Too many connections from this group = {0}", statureRemote));
        }
      }
      finally
      {
        {
          base.OnStateChanged(e);
          sm.ReleaseMutex();
          if (b != null) this.CloseBye(b);
        }
      }
    } // OnStateChanged

    /// <summary>
    /// Each link gets its own child Stats under the servent's Stats, and the remote route table
    /// reports into it.
    /// </summary>
    public ConnectionGnutellaGnet(ServentGnutella serventGnutella, Socket s, Stats statsServent, Pong p)
      : base(serventGnutella, serventGnutella.connections, new Stats(statsServent), s)
    {
			if (p == null) throw new System.ArgumentNullException("p");
      type = Type.Gnutella;

      this.serventGnutella = serventGnutella;
      pong = p;

      routeTableRemote = RouteTable.CreateFullTable();
      routeTableRemote.stats = stats;

      statureThis = serventGnutella.IsShieldedNode ? Stature.ShieldedNode : Stature.UltraPeer;

      SendRouteTableHandler = new Stuff.EventHandlerProxy(wrThis, "SendRouteTable").TheHandler;
    }

    /// <summary>
    /// Status text: the handshake version while Connecting or Negotiating. Afterwards it combines
    /// flags, for example "Overloaded; CompressionIn; ", or "OK; " when neither Boring nor
    /// Overloaded applies.
    /// </summary>
    [FieldApplicatorField("Message")]
    public override string Message
    {
      get
      {
        string x = "";
        switch (state)
        {
          case State.Connecting:
          case State.Negotiating:
            x += string.Format("Handshake Version {0}; ", Format.Version(ProtocolVersion));
            break;
          default:
            if (IsBoring) x += "Boring; ";
            if (IsOverloaded) x += "Overloaded; ";
            if (x.Length == 0) x += "OK; ";
            if (CompressionIn && CompressionOut) x += "CompressionInOut; ";
            else if (CompressionIn) x += "CompressionIn; ";
            else if (CompressionOut) x += "CompressionOut; ";
            break;
        }
        return x;
      }
    }

    /// <summary>
    /// Per-period counts of received messages, raised by MaxMessagesPerPeriod and zeroed together
    /// in FlushTask.
    /// </summary>
    int tpPing = 0;
    int tpPong = 0;
    int tpQuery = 0;
    int tpQueryHit = 0;
    int tpPush = 0;
    int tpRoute = 0;
    int tpVendorMessage = 0;

    protected override void FlushTask()
    {
      base.FlushTask();
      tpPing = tpPong = tpQuery = tpQueryHit = tpPush = tpRoute = tpVendorMessage = 0;
    }

    /// <summary>
    /// tc is the current tick. Example: with the last input at 0, a call at 14000 exceeds 13333 and
    /// sends a ping, setting tcAnybodyThere to 14000. If nothing arrives, a call at 34001 finds
    /// 34001 - max(0, 14000) = 20001 &gt; 20000 and closes with NoPingResponse. Otherwise it closes
    /// boring or long-overloaded links.
    /// </summary>
    public override void Maintenance(MaintenanceFlags flags, int tc)
    {
      base.Maintenance(flags, tc);

      State st = this.state;
      if (State.Active != st) return;
      {
        if (IsOverloaded)
        {
          // Keeps the tick at which the current overload began, and resets to 0 when it clears.
          // That way only an unbroken overload longer than Timeouts.Overloaded closes the link.
          if (tcOverloaded == 0) tcOverloaded = tc;
        }
        else tcOverloaded = 0;

        Ping p;
        if (tc - tcAnyIn > Timeouts.NoResponse * 2 / 3 && tcAnybodyThere <= tcAnyIn)
        {
          p = Ping.InstanceNoExtensions();
          this.SendData(p.GenerateHeader(null, 1), p);
          tcAnybodyThere = tc;
        }
        else
          if (tc - System.Math.Max(tcAnyIn, tcAnybodyThere) > Timeouts.NoResponse)
        {
          this.CloseBye(new Bye(Bye.Codes.NoPingResponse, "No ping response."));
        }
        else
        {
          // Idle links are dropped only when we are an ultrapeer and the remote is a normal node
          // or another ultrapeer. A ShieldedNode remote is never closed as boring.
          if ((Stature.NormalNode == statureRemote || Stature.UltraPeer == statureRemote)
            && (Stature.UltraPeer == statureThis) && IsBoring)
            this.CloseBye(new Bye(Bye.Codes.InactivityTimeout, "Boring..."));
          else if (tcOverloaded != 0 && (tc - this.tcOverloaded) > Timeouts.Overloaded)
            this.CloseBye(new Bye(Bye.Codes.SendQueueFull, "Overloaded for too long."));
        }
      }
      // A fallback for when no route table has gone out 15 s after the last state change. It is
      // reached only while Active, because of the earlier return. SendRouteTable counts a send
      // only for an UltraPeer remote, so for other roles this call repeats on every pass and
      // returns at once.
      if (0 == RouteTablesSent)
      {
        if (15 * 1000 < (tc - StateChangedAt))
        {
          try
          {
            this.SendRouteTable(this, EventArgs.Empty);
          }
          catch (Exception)
          {}
        }
      }
    }

    /// <summary>
    /// Measured from the stats entry for incoming Query messages; a tcLastModified of 0 means none
    /// has arrived. Example: active for 70 s with no query gives tcLastQuery 0 and 70000 &gt;
    /// 60000, so the link is boring.
    /// </summary>
    private bool IsBoring
    {
      get
      {
        State st = this.state;
        if (State.Active == st)
        {
          if (Stature.ShieldedNode == statureThis && Stature.UltraPeer == statureRemote) return false;

          int tc = System.Environment.TickCount;
          int tcLastQuery = stats.Get(ServentBase.IOStrings.Create(DescriptorHeader.PayloadDescriptor.Query, true)).tcLastModified;
          if (((tcLastQuery == 0)
            && (tc - StateChangedAt > Timeouts.BoringNeverSeen))
            || ((tcLastQuery != 0) && (tc - tcLastQuery > Timeouts.BoringSeen)))
          {
            return true;
          }
        }
        return false;
      }
    }

    /// <summary>
    /// The Bye built here, with code 999 when active and 998 otherwise, is only handed to the trace
    /// and is not written to the link. The event handlers are removed only when base.Close reports
    /// that this call closed the connection.
    /// </summary>
    public override bool Close(string dbgmsg)
    {
      Bye b = new Bye((Bye.Codes)(ActiveConnection ? 999 : 998),
        string.Format("{0}; Source={1}", dbgmsg, this.pong.Source));
      serventGnutella.TraceTransmittingData(
        this.ipepRemote,
        this.csThis,
        b.GenerateHeader(),
        b,
        false,
        this);

      if (1 == Interlocked.Increment(ref this.CloseInitiated))
      {
        this.Flush();
      }

      if (base.Close(dbgmsg))
      {
        serventManager.fs.CurrentRouteTable.RoutesSucessfullyApplied -= this.SendRouteTableHandler;
        serventGnutella.rtm.MasterTableChanged -= this.SendRouteTableHandler;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Sends the Bye only while the link is active, and flushes before closing so the message is
    /// queued ahead of the close. A Bye with code 412 is also counted under the parent stats by
    /// user agent.
    /// </summary>
    public void CloseBye(Bye b)
    {
      if (base.state == State.Closed) return;

      if (ActiveConnection)
      {
        SendData(b.GenerateHeader(null, 1), b);
        Flush();
      }
      if (b.Code == 412)
        stats.Parent.Increment("User Agent with SV: " + base.UserAgent, 1);

      this.Close(b.Message);
    }

    /// <summary>
    /// Appends a CSV line for hosts on a standard Gnutella port. The static counter is shared by
    /// every connection, and the log is flushed when the value before the increment ends in 2.
    /// Example: the 3rd, 13th and 23rd calls flush.
    /// </summary>
    protected override void ResolveRemoteHostCb2()
    {
      if (ServentGnutella.IsStandardGnutellaPort(RemoteHost.Port))
      {
        string s = CSV.FormatLine(new object[] { RemoteHostName, RemoteHost.Address, RemoteHost.Port, DateTime.Now });
        serventGnutella.logHosts.Append(s);
        if (2 == (ResolveRemoteHostCb_p++ % 10)) serventGnutella.logHosts.Flush();
      }
    }

    /// <summary>
    /// Adds this class's attributes to the base pairs. PushProxyIpep and ServentId are written only
    /// when they are set.
    /// </summary>
    public override string ToStringAVPairs(bool verbose)
    {
      StringBuilder sb = new StringBuilder();

      sb.Append(base.ToStringAVPairs(verbose));

      sb.AppendFormat(" ProtocolVersion=\"{0}\"", Format.Version(ProtocolVersion));
      sb.AppendFormat(" statureThis=\"{0}\"", statureThis);
      sb.AppendFormat(" statureRemote=\"{0}\"", statureRemote);
      sb.AppendFormat(" Source=\"{0}\"", pong.Source);
      sb.AppendFormat(" VendorMessageSupport=\"{0}\"", this.VendorMessageSupport);
      sb.AppendFormat(" MaxHopsQueryRemote=\"{0}\"", this.MaxHopsQueryRemote);
      sb.AppendFormat(" MaxHopsQueryThis=\"{0}\"", this.MaxHopsQueryThis);
      if (null != this.PushProxyIpep)
        sb.AppendFormat(" PushProxyIpep=\"{0}\"", Format.Host(this.PushProxyIpep));

      if (ServentId != null)
        sb.AppendFormat(" ServentId=\"{0}\"", Base16.Encode(ServentId));

      return sb.ToString();
    }

    /// <summary>
    /// The remote route table dump is included only in verbose output. The Supported list is
    /// included whenever one has been received.
    /// </summary>
    public override string ToStringChildNodes(bool verbose)
    {
      StringBuilder sb = new StringBuilder();

      sb.Append(base.ToStringChildNodes(verbose));

      if (verbose)
      {
        sb.Append(Format.Indent(routeTableRemote.ToString(verbose)));
      }

      if (MessagesSupported != null)
      {
        sb.Append(Format.Indent(MessagesSupported.ToString()));
      }

      return sb.ToString();
    }

    /// <summary>
    /// Completion for the final handshake rejection writes in IncomingGnutella. UserData is a Pair
    /// of the connection and a reason string, and the connection is closed with that reason when
    /// the write succeeded.
    /// </summary>
    private static void SendDataCloseComplete_s(SocketSleeve.Return ssr)
    {
      Stuff.Pair p = (Stuff.Pair)ssr.UserData;
      Connection st = (Connection)p.a;
      if (ssr.Success) st.Close((string)p.b);
      else st.Close("Arbitrary SendDataCloseComplete Failed");
    }

    internal static SocketSleeve.CompletionProc sendDataCloseCompleteCP = new SocketSleeve.CompletionProc(SendDataCloseComplete_s);

    public void Flush()
    {
      ss.Flush();
    }

    private readonly static SocketSleeve.CompletionProc cpReceivePayloadComplete = ReceivePayloadCompleteShim;

    /// <summary>
    /// UserData holds only a WeakReference, so the descriptor header waiting for this payload
    /// travels in dhForReceivePayloadComplete. It is moved into UserData and the field is cleared
    /// before ReceivePayloadComplete runs.
    /// </summary>
    private static void ReceivePayloadCompleteShim(SocketSleeve.Return ssr)
    {
      ConnectionGnutellaGnet me = ((WeakReference)ssr.UserData).Target as ConnectionGnutellaGnet;
      if (me == null) return;
      ssr.UserData = me.dhForReceivePayloadComplete;
      me.dhForReceivePayloadComplete = null;
      me.ReceivePayloadComplete(ssr);
    }

    /// <summary>
    /// Returns null when the packet is dropped, otherwise the SendPacketInfo actually written,
    /// which may have been rebuilt. Checks run in order: a valid type, the size limit, overload
    /// (Push and Bye still pass), query TTL against MaxHopsQueryRemote, GGEP stripping or the relay
    /// block for shielded nodes, and the initial-TTL rewrite.
    /// </summary>
    public SendPacketInfo SendPacket(SendPacketInfo spi)
    {
      if (!DescriptorHeader.IsPayloadDescriptorValid(spi.dh.Type))
      {
        DebugMessages.WriteLine("We wanted to send a {0} bogus descritor header", spi.dh);
        stats.Increment(string.Format(
          "We wanted to send a {0} bogus descriptor header",
          spi.dh), 1);
        return null;
      }
      if (spi.bAllLength > Vs.PayloadLengthMax)
      {
        DebugMessages.WriteLine("We wanted to send a {0} packet that was too large", spi.dh);
        stats.Increment(string.Format(
          "We wanted to send a {0} packet that was too large",
          spi.dh.Type), 1);
        return null;
      }
      var overloaded = this.IsOverloaded;
      if (!overloaded
        || DescriptorHeader.PayloadDescriptor.Push == spi.dht
        || DescriptorHeader.PayloadDescriptor.Bye == spi.dht)
      {
        var query = DescriptorHeader.PayloadDescriptor.Query == spi.dht;
        // Uses the TTL from before the rewrite below. Example: a new query with TTL 7 to a peer
        // whose MaxHopsQueryRemote is 4 is dropped here and never reaches the rewrite.
        if (query && spi.dh.TTL > this.MaxHopsQueryRemote)
        {
          stats.Increment("Queries non sent due to MaxHops", 1);
          return null;
        }

        // For a peer that cannot take GGEP, the header is rebuilt to declare 14 payload bytes for
        // a Pong and 0 for other types, keeping the same payload object. Because this is an
        // else-if chain, a packet rebuilt here skips the shielded-node check that follows.
        if (spi.ggeppingpongpush && !this.GGEPAble)
        {
          int PayloadLength = (spi.dht == DescriptorHeader.PayloadDescriptor.Pong) ? 14 : 0;
          spi = new SendPacketInfo(new DescriptorHeader(
            spi.dh.DescriptorID, spi.dh.Type, PayloadLength, spi.dh.TTL, spi.dh.Hops), spi.p);
        }
        else if ((spi.Hops != 0) && (this.statureRemote == Stature.UltraPeer) && (statureThis == Stature.ShieldedNode))
        {
          if ((DescriptorHeader.PayloadDescriptor.Query == spi.dht) || (DescriptorHeader.PayloadDescriptor.Ping == spi.dht))
          {
            return null;
          }
        }
        // A query we originate is rewritten to the peer's X-Max-TTL whenever that value is set and
        // differs, in either direction. Example: X-Max-TTL 4 turns TTL 7 into 4, and TTL 3 into 4.
        if (query && this.MaxInitialQueryTTL > 0 && spi.dh.Hops == 0 && spi.dh.TTL != this.MaxInitialQueryTTL)
        {
          spi = new SendPacketInfo(new DescriptorHeader(
            spi.dh.DescriptorID, spi.dh.Type, spi.dh.PayloadLength, (byte)this.MaxInitialQueryTTL, 0), spi.p);
        }

        // A packet written while overloaded is still queued, and its bytes are counted apart so
        // the backlog shows in stats.
        if (overloaded)
        {
          stats.Increment("Overloaded Bytes Queued", spi.bAllLength, spi.tcCreated);
          stats.Increment("Overloaded Packets Queued", 1, spi.tcCreated);
        }
        stats.Increment(spi.sStat, 1, spi.tcCreated);
        ss.Write(spi.bAll, 0, spi.bAllLength);
        return spi;
      }
      else
      {
        stats.Increment("Packets Overloaded", 1, spi.tcCreated);
      }
      return null;
    }

    public void SendData(DescriptorHeader dh, Payload p)
    {
      serventGnutella.SendData(csThis, null, dh, p, false);
    }

    /// <summary>
    /// The threshold of 4 is used by SendPacket to drop traffic, by Maintenance to start the
    /// overload timer, and by Message.
    /// </summary>
    public bool IsOverloaded
    {
      get
      {
        return ss.WriteQueueLen > 4;
      }
    }

    /// <summary>
    /// Captures the version after CONNECT/, accepting forms such as 0.6, 1 or .6. IncomingGnutella
    /// needs exactly one match.
    /// </summary>
    private static readonly Regex rHandshakeVersion = new Regex(@"CONNECT/(\d+\.?\d*|\.\d+)", RegexOptions.Compiled | RegexOptions.Multiline);

    private void TraceTransmittingData(
      DescriptorHeader dh,
      Payload p,
      bool Outgoing,
      object Originator)
    {
      serventGnutella.TraceTransmittingData(RemoteHost, csThis, dh, p, Outgoing, Originator);
    }

    private static void ReceiveDescriptorHeaderComplete_s(SocketSleeve.Return ssr)
    {
      ConnectionGnutellaGnet me = ((WeakReference)ssr.UserData).Target as ConnectionGnutellaGnet;
      if (me == null) return;
      me.ReceiveDescriptorHeaderComplete(ssr);
    }

    private static SocketSleeve.CompletionProc receiveDescriptorHeaderCompleteCP = new SocketSleeve.CompletionProc(ReceiveDescriptorHeaderComplete_s);

    /// <summary>
    /// Matches a GNUTELLA/ status line and yields two groups: the version and the rest of the line,
    /// such as "200 OK".
    /// </summary>
    private static readonly Regex rHandshakeOK = new Regex(@"^GNUTELLA/(\d+\.?\d*|\.\d+) (.+)", RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>
    /// The address the remote reported in Remote-IP is used only once incoming TCP has been
    /// verified. Until then the base address is returned.
    /// </summary>
    public override IPAddress ServentAddress
    {
      get
      {
        if (this.AddrFromRemote != null && serventManager.IncomingTcpVerified)
        {
          return AddrFromRemote;
        }
        return base.ServentAddress;
      }
    }

    IPAddress AddrFromRemote = null;

    /// <summary>
    /// Set from HopsFlow messages sent by a ShieldedNode remote. SendPacket drops queries whose TTL
    /// exceeds it.
    /// </summary>
    public byte MaxHopsQueryRemote = 255;
    /// <summary>
    /// Incoming queries whose Hops exceed the smaller of this and HopsRelayMax are ignored in
    /// ReceivePayloadComplete.
    /// </summary>
    public byte MaxHopsQueryThis = 255;

    public string QueryRoutingVersion
    {
      get
      {
        string v = nvHeadersRemote.Get("X-Query-Routing");
        return (v != null) ? v : "0.0";
      }
    }

    private Ternary VendorMessageSupport_p = Ternary.Unknown;

    /// <summary>
    /// Worked out on first use and cached in VendorMessageSupport_p. It is true when the
    /// Vendor-Message header is exactly "0.1" or the lower-cased user agent contains one fixed
    /// substring. Headers that arrive later do not change the cached answer.
    /// </summary>
    public bool VendorMessageSupport
    {
      get
      {
        if (VendorMessageSupport_p == Ternary.Unknown)
        {
          string v = nvHeadersRemote.Get("Vendor-Message");
          if ((v == "0.1") || (this.UA.AgentLower.IndexOf("bearshare") > -1))
            VendorMessageSupport_p = Ternary.True;
          else
            VendorMessageSupport_p = Ternary.False;
        }
        if (Ternary.True != VendorMessageSupport_p) return false;
        return true;
      }
    }

    public string GGEPVersion
    {
      get
      {
        string v = nvHeadersRemote.Get("GGEP");
        return (v != null) ? v : "0.0";
      }
    }

    /// <summary>
    /// On an outbound link the port we dialled is used. On an inbound link only the first value
    /// among the X-Node, X-My-Address and Listen-IP headers is parsed, because the loop returns at
    /// once. With none of these headers the result is 0.
    /// </summary>
    public int RemoteConnectablePort
    {
      get
      {
        if (origin == Connection.Origin.Out)
        {
          return RemoteHost.Port;
        }
        foreach (string s in WebHelpers.HeaderGetValues(nvHeadersRemote, "X-Node", "X-My-Address", "Listen-IP"))
        {
          string h;
          int p;
          WebHelpers.ParseHostPort(s, out h, out p);
          return p;
        }
        return 0;
      }
    }

    /// <summary>
    /// A peer is known by the port it listens on, so the host cache's entry for a peer that
    /// connected to us matches its link and is not dialled again.
    /// </summary>
    public override int RemoteMachineServiceID
    {
      get { return MachineServiceID.IDFromAddrPort(RemoteHost.Address, RemoteConnectablePort); }
    }

    /// <summary>
    /// -1 leaves query TTLs alone. HandshakeComplete sets it from X-Max-TTL, capped at TTLInitial,
    /// and keeps -1 when the value does not parse.
    /// </summary>
    public int MaxInitialQueryTTL = -1;

    /// <summary>
    /// Baseline for the next Diff. Diff returns the routes to send and gives back the new baseline
    /// through its out parameter, so each send carries only the changes since the previous one.
    /// </summary>
    protected RouteTable routeTableLocalLastSent = RouteTable.FullTableInstance;
    /// <summary>
    /// Reached from the route-table events, from Maintenance, and under the name given to the
    /// handler proxy. RouteTablesSent counts only calls that pass the stature check, which lets
    /// Maintenance stop its fallback.
    /// </summary>
    public void SendRouteTable(object sender, EventArgs e)
    {
      // Route tables go to an ultrapeer only, from its leaves and from other ultrapeers.
      if (Stature.UltraPeer != statureRemote) return;
      ++RouteTablesSent;
      var routes = serventGnutella.rtm.Diff(this.routeTableLocalLastSent, out this.routeTableLocalLastSent);
      foreach (Route r in routes)
      {
        this.SendData(r.GenerateHeader(null, 1), r);
      }
    }

    /// <summary>
    /// Tick of the last extension-less ping that was given more than our own pong. It is used for
    /// the PingObservationFrequency gate.
    /// </summary>
    private int tcReceivedPingReal = 0;
    private int RouteTablesSent = 0;

    /// <summary>
    /// Our own pong is always sent first. The early return parses as (Hops 0 and TTL &lt; 3) or TTL
    /// &lt; 2. Example: Hops 0 with TTL 2 stops, Hops 1 with TTL 2 continues, and any TTL 1 stops.
    /// Later steps are rate-limiting plain pings, optionally relaying, then returning cached pongs.
    /// </summary>
    private void ReceivedPing(DescriptorHeader dh, byte[] Buf, Connection Originator)
    {
      Ping p = Ping.Create(Buf);
      TraceTransmittingData(dh, p, false, Originator);
      Pong myPong = serventGnutella.GetMyPong(false);
      DescriptorHeader dhPong = myPong.GenerateReturnHeader(dh);
      this.SendData(dhPong, myPong);
      if (dh.Hops == 0 && dh.TTL < 3 || dh.TTL < 2) return;
      int NExt = p.Extensions.Count;
      if (NExt == 0)
      {
        int tc = System.Environment.TickCount;
        // Avoid too many actual pings.  Note that this assumes a single processor machine
        if ((tc - this.tcReceivedPingReal) < Vs.PingObservationFrequency)
        {
          stats.Increment("Pings Not observed because too frequent", 1);
          return;
        }
        this.tcReceivedPingReal = tc;
      }

      DescriptorHeader dhToSend = null;
      // Relays when the pong cache has fewer than PongsToReturnOnPing entries, on a 5% random
      // draw, or whenever the ping has extensions. The descriptor ID is recorded with this link as
      // originator, so a later copy of the same ID counts as a duplicate.
      if (serventGnutella.pongs.Count < ConnectionGnutellaGnet.Vs.PongsToReturnOnPing
        || (Stuff.random.NextDouble() < Vs.PingRelayRatio)
        || NExt > 0)
      {
        dhToSend = dh.RelayHeader(this.RelayHeaderDelta);
        if (dhToSend != null)
        {
          serventGnutella.DescriptorIdCache.Add(dh.DescriptorIDBasePtr, this);
          serventGnutella.SendDataToActivePeers(dhToSend, p, this, false);
        }
      }

      int cMaxPongs = (dh.Hops >= 3)
        ? Vs.PongsToReturnOnPingWithHops
        : Vs.PongsToReturnOnPing;
      if (cMaxPongs > 0)
      {
        foreach (Pong pong in serventGnutella.pongs.FindAnyN(cMaxPongs))
        {
          // A cached pong whose raw length matches our pong's header can reuse that header.
          // Otherwise a fresh header is built with the same descriptor ID, so the payload length
          // stays correct.
          if (dhPong.PayloadLength == pong.GetRawData().Length)
          {
            this.SendData(dhPong, pong);
          }
          else
          {
            SendData(pong.GenerateHeader(dhPong.DescriptorIDBasePtr), pong);
          }
        }
      }
    }

    /// <summary>
    /// The peer's code and message become the close reason. No reply is sent.
    /// </summary>
    private void ReceivedBye(DescriptorHeader dh, byte[] Buf, Connection Originator)
    {
      Bye obj = new Bye(Buf);
      TraceTransmittingData(dh, obj, false, Originator);
      this.Close(string.Format("Bye Incoming:{0}:{1}",
        obj.Code, obj.Message));
      return;
    }

    /// <summary>
    /// A Route that fails Validate is dropped without closing. Only routes sent directly (Hops 0)
    /// change the remote table, and a rejected route closes the link.
    /// </summary>
    private void ReceivedRoute(DescriptorHeader dh, byte[] Buf, Connection Originator)
    {
      Route r = new Route(Buf);
      if (r.Validate())
      {
        TraceTransmittingData(dh, r, false, Originator);
        if (dh.Hops == 0 && !routeTableRemote.AddRoute(r))
        {
          this.Close("RouteTable Error");
        }
      }
    }

    private void ReceivedQuery(DescriptorHeader dh, byte[] Buf, Connection Originator)
    {
      // The servent does the local handling and returns null to stop forwarding. A shielded node
      // never forwards queries.
      Query q = serventGnutella.ReceivedQuery(this, dh, Buf, Originator, RelayHeaderDelta, false);
      if (q == null || statureThis == Stature.ShieldedNode) return;

      // When RelayHeader returns null, normal and ultrapeer neighbours get nothing, while shielded
      // neighbours can still receive the query under its original header if their table matches.
      DescriptorHeader dhRelay = dh.RelayHeader(RelayHeaderDelta);
      byte ttl = dh.TTL;
      try
      {
        int tc = System.Environment.TickCount;
        foreach (ConnectionGnutellaGnet cnx in connections.ToList(typeof(ConnectionGnutellaGnet)))
        {
          if (cnx == this || !cnx.ActiveConnection) continue;
          switch (cnx.statureRemote)
          {
            case Stature.NormalNode:
              if (dhRelay != null) QueryForwardOtherList.Add(cnx);
              break;
            case Stature.ShieldedNode:
              if (cnx.routeTableRemote.ShouldForwardXors(q.XORWords)) QueryForwardShieldedList.Add(cnx);
              break;
            case Stature.UltraPeer:
              if (dhRelay == null) break;
              // Ultrapeer neighbours get the query unconditionally while the TTL is above 2. At
              // TTL 2 or less it goes only to those whose route table matches the query's XOR
              // words, and both outcomes are counted when LogManyStats is set.
              if (ttl > 2)
              {
                QueryForwardOtherList.Add(cnx);
              }
              else if (cnx.routeTableRemote.ShouldForwardXors(q.XORWords))
              {
                QueryForwardOtherList.Add(cnx);
                if (ServentBase.Vs.LogManyStats)
                  stats.Increment("X-Ultrapeer-Query-Routing query forwards", 1, tc);
              }
              else if (ServentBase.Vs.LogManyStats)
              {
                stats.Increment("X-Ultrapeer-Query-Routing query short circuits", 1, tc);
              }
              break;
          }
        }
        if (ServentBase.Vs.LogManyStats)
        {
          stats.Increment("In Query Ticks", System.Environment.TickCount - tc);
          stats.Increment("In Query Calls", 1);
        }
        if (QueryForwardShieldedList.Count > 0)
        {
          // Shielded targets receive the original header dh, and all other targets receive the
          // relay header, so the two lists are sent separately.
          serventGnutella.SendData(QueryForwardShieldedList, null, dh, q, false);
        }
        if (QueryForwardOtherList.Count > 0)
        {
          serventGnutella.SendData(QueryForwardOtherList, null, dhRelay, q, false);
        }
      }
      finally
      {
        QueryForwardShieldedList.Clear();
        QueryForwardOtherList.Clear();
      }
    }

    /// <summary>
    /// The first QueryHit sent directly by the peer (Hops 0) gives its servent ID when the
    /// handshake did not. Raw.Xerox takes a copy of the bytes from the hit.
    /// </summary>
    private void ReceivedQueryHit(DescriptorHeader dh, byte[] Buf, Connection Originator)
    {
      QueryHit qh = serventGnutella.ReceivedQueryHit(this, dh, Buf, Originator, RelayHeaderDelta);
      if (qh == null) return;
      if (ServentId == null && dh.Hops == 0)
      {
        ServentId = Raw.Xerox(qh.ServentId);
      }
    }

    /// <summary>
    /// Dispatches on the concrete vendor message type. Messages VendorMessage.Create cannot build
    /// (null) are ignored.
    /// </summary>
    private void ReceivedVendorMessage(DescriptorHeader dh, byte[] Buf, Connection Originator)
    {
      VendorMessage vm = VendorMessage.Create(dh, Buf);
      if (vm == null) return;
      TraceTransmittingData(dh, vm, false, Originator);

      // HopsFlow is honoured only from a ShieldedNode remote. From any other role it falls through
      // the chain and is ignored.
      if (vm is HopsFlow && statureRemote == Stature.ShieldedNode)
      {
        MaxHopsQueryRemote = ((HopsFlow)vm).MaxHops;
      }
      else if (vm is Supported)
      {
        // Only one Supported message is allowed per link. A second one closes the link with
        // ExcessiveMessages.
        if (MessagesSupported != null)
        {
          CloseBye(new Bye(Bye.Codes.ExcessiveMessages, "You've already sent a Supported message"));
          return;
        }
        MessagesSupported = (Supported)vm;
        // After the Supported list on an outbound link, we ask the peer for TCP and UDP
        // connect-backs to our external ports, and track the UDP one by the remote host. When
        // incoming TCP is still unverified we also ask for a push proxy.
        if (Connection.Origin.Out == origin)
        {
          ConnectbackTcp cbTcp = new ConnectbackTcp(serventManager.PortTcpExternal);
          SendData(cbTcp.GenerateHeader(), cbTcp);
          ConnectbackUdp cbUdp = new ConnectbackUdp(serventManager.PortUdpExternal);
          SendData(cbUdp.GenerateHeader(), cbUdp);
          ConnectbackUdp.TrackConnectionbackSends(RemoteHost, cbUdp);
          if (!serventManager.IncomingTcpVerified)
          {
            PushProxyRequest ppr = new PushProxyRequest(serventManager.ServentId);
            SendData(ppr.GenerateHeader(), ppr);
          }
        }
      }
      else if (vm is ConnectbackUdp)
      {
        // As an ultrapeer, the request goes to the first connection whose Supported list includes
        // the redirect message, carrying the requester's address, and the method returns.
        // Otherwise we answer it ourselves.
        if (statureThis == Stature.UltraPeer)
        {
          foreach (ConnectionGnutellaGnet cnx in connections.ToList(typeof(ConnectionGnutellaGnet)))
          {
            if (cnx.MessagesSupported != null && cnx.MessagesSupported.IsSupported(ConnectbackRedirectUdp.Id))
            {
              ConnectbackRedirectUdp redirect = new ConnectbackRedirectUdp((ConnectbackUdp)vm, RemoteHost.Address);
              cnx.SendData(redirect.GenerateHeader(), redirect);
              return;
            }
          }
        }
        ((ConnectbackUdp)vm).PhoneHome(((SocketServerBase)serventManager.ServerUdp).TheSocket, RemoteHost.Address);
      }
      else if (vm is ConnectbackTcp)
      {
        if (statureThis == Stature.UltraPeer)
        {
          foreach (ConnectionGnutellaGnet cnx in connections.ToList(typeof(ConnectionGnutellaGnet)))
          {
            if (cnx.MessagesSupported != null && cnx.MessagesSupported.IsSupported(ConnectbackRedirectTcp.Id))
            {
              ConnectbackRedirectTcp redirect = new ConnectbackRedirectTcp((ConnectbackTcp)vm, RemoteHost.Address);
              cnx.SendData(redirect.GenerateHeader(), redirect);
              return;
            }
          }
        }
        ((ConnectbackTcp)vm).PhoneHome(RemoteHost.Address);
      }
      else if (vm is ConnectbackRedirectUdp)
      {
        ((ConnectbackRedirectUdp)vm).PhoneHome(((SocketServerBase)serventManager.ServerUdp).TheSocket);
      }
      else if (vm is ConnectbackRedirectTcp)
      {
        ((ConnectbackRedirectTcp)vm).PhoneHome();
      }
      else if (vm is PushProxyRequest)
      {
        // A push proxy is offered only when we are an ultrapeer and our incoming TCP is verified.
        // Otherwise the request gets no answer.
        if (serventGnutella.IsUltraPeer && serventManager.IncomingTcpVerified)
        {
          PushProxyAcknowledgement ack = new PushProxyAcknowledgement(serventManager.PortTcpExternal);
          SendData(ack.GenerateReturnHeader(dh), ack);
        }
      }
      else if (vm is PushProxyAcknowledgement)
      {
        // The push proxy endpoint is the remote's address combined with the port named in the
        // acknowledgement.
        PushProxyIpep = new IPEndPoint(RemoteHost.Address, ((PushProxyAcknowledgement)vm).Port);
      }
      else if (vm is QueryStatusRequest)
      {
        // Answers from the first active filter whose SearchIdSet holds the query's ID, then stops.
        // Convert.ToInt16 throws above 32767, and that exception reaches the catch in
        // ReceivePayloadComplete.
        QueryStatusRequest qsr = (QueryStatusRequest)vm;
        foreach (QueryFilter qf in serventManager.queryFilters.activefilters)
        {
          Guid id = new Guid(qsr.QueryId);
          if (qf.SearchIdSet.Contains(id))
          {
            QueryStatusResponse resp = new QueryStatusResponse(qsr.QueryId, Convert.ToInt16(qf.GetAcceptedHitCount()));
            SendData(resp.GenerateReturnHeader(dh), resp);
            break;
          }
        }
      }
    }

    /// <summary>
    /// Tick at which the current overload began, or 0 when not overloaded.
    /// </summary>
    private int tcOverloaded = 0;

    /// <summary>
    /// Lists the endpoints of our outbound links only: ultrapeers go in X-Try-Ultrapeers and normal
    /// nodes in X-Try, each comma-separated. ShieldedNode links are left out, and a header is added
    /// only when its list is not empty.
    /// </summary>
    protected void HandshakeIncorporateXTry(NameValueCollection nvc)
    {
      string U = "";
      string P = "";

      {
        foreach (ConnectionGnutellaGnet cnx in connections.ToList(typeof(ConnectionGnutellaGnet)))
        {
          if (Connection.Origin.Out == cnx.origin)
          {
            if (Stature.UltraPeer == cnx.statureRemote)
            {
              if (U.Length != 0) U += ",";
              U += Format.Host(cnx.ipepRemote);
            }
            else if (Stature.NormalNode == cnx.statureRemote)
            {
              if (P.Length != 0) P += ",";
              P += Format.Host(cnx.ipepRemote);
            }
          }
        }
      }
      if (P.Length > 0 || U.Length > 0)
      {
        if (P.Length > 0) nvc.Add("X-Try", P);
        if (U.Length > 0) nvc.Add("X-Try-Ultrapeers", U);
      }
    }

    /// <summary>
    /// Offers deflate only when compression is on and the remote's Accept-Encoding is exactly
    /// "deflate", so a list such as "deflate, gzip" gets no Content-Encoding. The nvHeadersRemote
    /// field is read rather than the nvcRemote argument.
    /// </summary>
    protected void HandshakeAnswerContentEncoding(NameValueCollection nvcRemote, NameValueCollection nvc)
    {
      if (ServentGnutella.Vs.UseCompression && "deflate" == this.nvHeadersRemote.Get("Accept-Encoding"))
      {
        nvc.Add("Content-Encoding", "deflate");
      }
    }

    /// <summary>
    /// buf holds the peer's CONNECT request. A version that fails to parse is treated as 0.0 and
    /// rejected as below 0.6. Versions under the configured minimum get a 403, and a shielded
    /// servent answers 503 with X-Try headers; both close once the write completes. Otherwise we
    /// reply 200 OK and wait for the peer's final headers.
    /// </summary>
    public void IncomingGnutella(byte[] buf)
    {
      origin = Connection.Origin.In;
      string s = Raw.Buf2String(buf, null);
      string[] versions = RegexHelpers.Matches(s, rHandshakeVersion, false);
      if (1 == versions.Length)
      {
        double v = 0.0;
        try
        {
          v = Convert.ToDouble(versions[0], Stuff.cultureUS);
        }
        catch (Exception)
        {}
        if (v < 0.6)
        {
          Close("Bad handshake: Invalid version # " + versions[0]);
          return;
        }

        byte[] bOut = null;
        string line1, st;
        if (v < ServentGnutella.Vs.HandshakeVersionIncomingMinimal)
        {
          line1 = string.Format("GNUTELLA/{0} 403 Handshake version not allowed", Format.Version(ProtocolVersion));
          st = HTTPHeaders.Print(line1, null, false);
          bOut = System.Text.Encoding.ASCII.GetBytes(st);
          ss.Write(bOut, 0, bOut.Length, sendDataCloseCompleteCP, new Stuff.Pair(this, "Handshake version not allowed"));
          Flush();
          return;
        }

        ProtocolVersion = System.Math.Min(ServentGnutella.Vs.HandshakeVersionMaximum, v);
        string line;
        nvHeadersRemote = HTTPHeaders.Combine(nvHeadersRemote, HTTPHeaders.Parse(s, out line));
        NameValueCollection nvResponse = serventGnutella.HeadersPart1;
        nvResponse.Add("Remote-IP", RemoteHost.Address.ToString());
        HandshakeIncorporateXTry(nvResponse);

        if (serventGnutella.IsShieldedNode)
        {
          line = string.Format("GNUTELLA/{0} 503 I am a shielded client", Format.Version(ProtocolVersion));
          st = HTTPHeaders.Print(line, nvResponse, false);
          if (ServentBase.Vs.LogOutgoingHeaders)
          {
            WriteBlock("outgoing headers in response to connect from remote", st);
          }
          bOut = System.Text.Encoding.ASCII.GetBytes(st);
          ss.Write(bOut, 0, bOut.Length, sendDataCloseCompleteCP, new Stuff.Pair(this, "I am a shielded client"));
          Flush();
          return;
        }

        // A request carrying a Crawler header is answered with every active link, listed under
        // Leaves for ShieldedNode peers and Peers for the rest. HandshakeComplete later closes it
        // with RequestSatisfied.
        if (nvHeadersRemote.Get("Crawler") != null)
        {
          foreach (ConnectionGnutellaGnet cnx in connections.ToList(typeof(ConnectionGnutellaGnet)))
          {
            if (cnx.ActiveConnection)
            {
              nvResponse.Add(Stature.ShieldedNode == cnx.statureRemote ? "Leaves" : "Peers", Format.Host(cnx.ipepRemote));
            }
          }
        }

        HandshakeAnswerContentEncoding(nvHeadersRemote, nvResponse);
        s = nvHeadersRemote.Get("X-Ultrapeer");
        // When the peer declares itself not an ultrapeer, Accept-Encoding is removed from our
        // reply, so we do not ask it to compress toward us.
        if (s != null && s.ToLower() == "false")
        {
          nvResponse.Remove("Accept-Encoding");
        }

        line = string.Format("GNUTELLA/{0} 200 OK", Format.Version(ProtocolVersion));
        st = HTTPHeaders.Print(line, nvResponse, false);
        if (ServentBase.Vs.LogOutgoingHeaders)
        {
          WriteBlock("outgoing headers in response to connect from remote", st);
        }
        bOut = System.Text.Encoding.ASCII.GetBytes(st);
        // Set before the write so that the OK completion, which handles the peer's closing
        // headers, does not send a second 200 OK.
        handshakepart2 = true;
        ss.Write(bOut);
        Flush();
        // The same completion serves outbound links, and here it reads the peer's closing headers
        // up to RNRN with 10000 passed as the limit.
        ss.Read(receiveGnutellaConnectOKCompleteCP, wrThis, 10000, null, RegexHelpers.Common.RNRN);
        return;
      }
      Close("Bad handshake: Could not parse version#");
    }

    private static SocketSleeve.CompletionProc receiveGnutellaConnectOKCompleteCP = new SocketSleeve.CompletionProc(ReceiveGnutellaConnectOKComplete_s);

    /// <summary>
    /// Applies the merged remote headers, marks the link active, then refuses self-loops, shielded
    /// nodes without QRP 0.1, banned shielded agents and crawlers. Survivors get a ping, and a
    /// Supported list when vendor messages are supported, and the descriptor read loop starts.
    /// </summary>
    private void HandshakeComplete()
    {
      if (nvHeadersRemote.Count == 0)
      {
        Close("The remote host didn't send any connection headers");
      }

      if (ServentBase.Vs.LogIncomingHeaders)
      {
        WriteBlock("Remote Headers", Format.NameValueCollection(nvHeadersRemote));
      }

      this.UserAgent = nvHeadersRemote.Get("User-Agent");

      string headerValue = nvHeadersRemote.Get("X-Ultrapeer");
      if (headerValue != null)
      {
        // An X-Ultrapeer of "true" gives UltraPeer. "false" or an unparsable value gives
        // NormalNode on outbound links and ShieldedNode on inbound ones. Assigning the property
        // starts the route-table subscriptions for that role.
        Stature statureParsed = (origin == Connection.Origin.Out) ? Stature.NormalNode : Stature.ShieldedNode;
        try
        {
          if (bool.Parse(headerValue))
          {
            statureParsed = Stature.UltraPeer;
          }
        }
        catch (Exception)
        {
        }
        statureRemote = statureParsed;

        if (Stature.ShieldedNode == statureRemote)
        {
          this.RelayHeaderDelta = 0;
        }

        // GGEP capability is taken only when X-Ultrapeer is present and the GGEP header is exactly
        // "0.5".
        this.GGEPAble = "0.5" == GGEPVersion;
      }
      try
      {
        headerValue = nvHeadersRemote.Get("Servent-ID");
        if (headerValue != null && headerValue.Length == 32)
        {
          WebHelpers.ServentID(headerValue, out this.ServentId);
        }
      }
      catch (Exception)
      {}

      headerValue = nvHeadersRemote.Get("X-Max-TTL");
      if (headerValue != null)
      {
        // Example: a header of "10" with a TTLInitial of 7 stores 7. A header that does not parse
        // keeps the current value of -1.
        this.MaxInitialQueryTTL = System.Math.Min((int)DescriptorHeader.TTLInitial,
          Stuff.ParseInt32(headerValue, this.MaxInitialQueryTTL));
      }

      headerValue = nvHeadersRemote.Get("Remote-IP");
      if (headerValue != null)
        try
        {
          this.AddrFromRemote = IPAddress.Parse(headerValue);
          // Only on outbound links is the address the peer saw us as passed to the servent manager
          // as a claimed local address.
          if (Connection.Origin.Out == this.origin)
            serventGnutella.serventManager.RemoteClaimedLocalAddrAdd(this.AddrFromRemote);
        }
        catch (Exception)
        {}

      // Accept-Encoding deflate wraps our outgoing stream in a compressor, and Content-Encoding
      // deflate wraps the incoming stream in an inflater. The two directions are decided
      // separately.
      if (ServentGnutella.Vs.UseCompression)
      {
        headerValue = this.nvHeadersRemote.Get("Accept-Encoding");
        if (headerValue == "deflate")
        {
          this.ss.stOut = new Compression.DeflateStream(this.ss.stOut, false, true);
          this.CompressionOut = true;
        }
        headerValue = this.nvHeadersRemote.Get("Content-Encoding");
        if (headerValue == "deflate")
        {
          this.ss.stIn = new Compression.InflateStream(this.ss.stIn, false);
          this.CompressionIn = true;
        }
      }

      ss.WriteCacheBuffer = new byte[(this.statureRemote == Stature.ShieldedNode) ?
        Vs.OutboundBufferWhenShielded :
        Vs.OutboundBufferWhenNotShielded];

      base.ActiveConnection = true;
      // Setting ActiveConnection can be refused, for example by the admission checks in
      // OnStateChanged, so the result is read back before any more traffic.
      if (!base.ActiveConnection) return;

      if (!ServentBase.Vs.AllowSelfLoops && CompareHelpers.Compare(this.ServentId, this.serventGnutella.ServentId))
      {
        CloseBye(new Bye(Bye.Codes.InternalServerError, "Self Gnet-Connect Detected"));
        return;
      }

      if (statureRemote == Stature.ShieldedNode
        && nvHeadersRemote.Get("X-Query-Routing") != "0.1")
      {
        CloseBye(new Bye(Bye.Codes.AccessForbidden, string.Format(
          "Shielded nodes MUST support QRP {0}",
          "0.1")));
        return;
      }

      if (ServentBase.vendors.IsBanned(UserAgent) && statureRemote == Stature.ShieldedNode)
      {
        CloseBye(new Bye(Bye.Codes.AccessForbidden, string.Format(
          "Your useragent [{0}] has been banned from connecting to this host",
          UserAgent)));
        return;
      }

      if (nvHeadersRemote.Get("Crawler") != null)
      {
        CloseBye(new Bye(Bye.Codes.RequestSatisfied, "You've been given what you want."));
        return;
      }

      {
        Ping ping = Ping.InstanceNoExtensions();
        this.SendData(ping.GenerateHeader(null), ping);
      }

      if (this.VendorMessageSupport)
      {
        var sv = new VendorMessages.Supported();
        SendData(sv.GenerateHeader(), sv);
      }

      this.Flush();

      // Read the next message
      this.ReceiveDescriptorHeader();
    }

    private static void ReceiveGnutellaConnectOKComplete_s(SocketSleeve.Return ssr)
    {
      ConnectionGnutellaGnet me = ((WeakReference)ssr.UserData).Target as ConnectionGnutellaGnet;
      if (me == null) return;
      me.ReceiveGnutellaConnectOKComplete(ssr);
    }

    /// <summary>
    /// Handles the peer's status line and headers for both directions. A 0.4 link must send the
    /// exact text shown. Otherwise the status must begin with 200 and a version of at least 0.6.
    /// X-Try-Ultrapeers, or else X-Try, feed the pong cache. On an outbound link our 200 OK is sent
    /// here. Any failure reason closes the link, otherwise HandshakeComplete runs.
    /// </summary>
    private void ReceiveGnutellaConnectOKComplete(SocketSleeve.Return ssr)
    {
      string cs = null;
      m.WaitOne();
      try
      {
        if (ssr.Success && Connection.State.Negotiating == state)
        {
          string TranscriptString = Raw.Buf2String(ssr.Buf, null);

          if (0.4 == this.ProtocolVersion)
          {
            if ("GNUTELLA OK\n\n" != TranscriptString)
            {
              cs = "ReceiveGnutellaConnectOKComplete Failed - 0.4 Handshake not accepted";
            }
          }
          else
          {
            if (ServentBase.Vs.LogIncomingHeaders)
            {
              WriteBlock("incoming connect headers", TranscriptString);
            }

            string line1;
            nvHeadersRemote = HTTPHeaders.Combine(nvHeadersRemote, HTTPHeaders.Parse(TranscriptString, out line1));
            string[] s = RegexHelpers.Matches(line1, rHandshakeOK, false);
            string st;
            if (2 != s.Length)
            {
              cs = "ReceiveGnutellaConnectOKComplete Failed - ?.? Handshake not accepted";
            }
            else
            {
              double p = 0.0;
              try
              {
                p = Convert.ToDouble(s[0], Stuff.cultureUS);
              }
              catch (Exception)
              {}
              // The agreed version is the smaller of ours and the peer's. Example: our 0.6 against
              // the peer's 0.7 stays 0.6.
              ProtocolVersion = System.Math.Min(ProtocolVersion, p);

              if (p < 0.6)
              {
                cs = "ReceiveGnutellaConnectOKComplete: Invalid version # " + s[0];
              }
              else
              {
                NameValueCollection nvResponse = new NameValueCollection();
                string[] xtryues;
                string xtryultrapeers = this.nvHeadersRemote.Get("X-Try-Ultrapeers");
                if (Stuff.StringHasData(xtryultrapeers))
                {
                  xtryues = xtryultrapeers.Split(',');
                  serventGnutella.pongs.Add(xtryues, Pong.PongSource.GnutellaConnectionHeader);
                }
                else
                {
                  xtryultrapeers = nvHeadersRemote.Get("X-Try");
                  if (Stuff.StringHasData(xtryultrapeers))
                  {
                    xtryues = xtryultrapeers.Split(',');
                    this.serventGnutella.pongs.Add(xtryues, Pong.PongSource.GnutellaConnectionHeader);
                  }
                }
                string xultrapeerneeded = nvHeadersRemote.Get("X-Ultrapeer-Needed");
                // A peer saying it needs no more ultrapeers is refused when we are an ultrapeer.
                // Otherwise we answer X-Ultrapeer false and become its ShieldedNode.
                if (xultrapeerneeded != null && !Boolean.Parse(xultrapeerneeded))
                {
                  if (serventGnutella.IsUltraPeer)
                  {
                    cs = "I'm looking for an ultrapeer that needs other ultrapeers";
                  }
                  else
                  {
                    nvResponse.Add("X-Ultrapeer", Boolean.FalseString);
                    statureThis = Stature.ShieldedNode;
                  }
                }

                // The status text must start with "200". Any other code becomes the close reason
                // and replaces an earlier reason.
                if (0 != s[1].IndexOf("200"))
                {
                  cs = "ReceiveGnutellaConnectOKComplete: Bad status code " + s[1];
                }
                else if (false == this.handshakepart2)
                {
                  this.handshakepart2 = true;
                  line1 = string.Format(
                    "GNUTELLA/{0} 200 OK",
                    Format.Version(this.ProtocolVersion));

                  this.HandshakeAnswerContentEncoding(this.nvHeadersRemote, nvResponse);

                  st = HTTPHeaders.Print(line1, nvResponse, false);
                  byte[] bOut = System.Text.Encoding.ASCII.GetBytes(st);
                  this.ss.Write(bOut);
                  this.Flush();
                }
              }
            }
          }
        }
        else
        {
          cs = "ReceiveGnutellaConnectOKComplete Failed";
        }

        if (null == cs) HandshakeComplete();
        else Close(cs);
      }
      catch (Exception e)
      {
        // This is bad.  Don't know how much of a state the Connection is in
        ExceptionManager.Publish(e);
      }
      finally
      {
        m.ReleaseMutex();
      }
    }

    /// <summary>
    /// Shared by every connection, because it is static. It paces the host-log flushes in
    /// ResolveRemoteHostCb2.
    /// </summary>
    private static int ResolveRemoteHostCb_p = 0;
    /// <summary>
    /// Static DbgMutex shared by every instance. It serializes the admission counting in
    /// OnStateChanged.
    /// </summary>
    protected static readonly DbgMutex sm = new DbgMutex();

    /// <summary>
    /// Returns true when the caller should skip the message. The drop limit is tested first.
    /// Example: for pings (ignore 256, drop 1024), the 257th to 1024th in a period are skipped and
    /// the 1025th closes the link.
    /// </summary>
    private bool MaxMessagesPerPeriod(ref int currentThisPeriod, int MaxBeforeIgnore, int MaxBeforeDrop, DescriptorHeader.PayloadDescriptor Type)
    {
      ++currentThisPeriod;
      if (currentThisPeriod > MaxBeforeDrop)
      {
        CloseBye(new Bye(Bye.Codes.ExcessiveMessages, string.Format(
          "Received too many {0} from your host in this period",
          Type)));
        return true;
      }
      if (currentThisPeriod > MaxBeforeIgnore)
      {
        stats.Increment(string.Format(
          "Ignored {0} because we received too many this period",
          Type));
        return true;
      }
      return false;
    }

    /// <summary>
    /// Holds the header between ReceivePayload and the payload completion, because the read's
    /// UserData carries only the weak reference.
    /// </summary>
    private DescriptorHeader dhForReceivePayloadComplete;

    /// <summary>
    /// UserData is the header for this payload. For Ping, Query and Push, a descriptor ID already
    /// in the originator cache is a duplicate and is only counted. Pong, QueryHit, Bye, Route and
    /// vendor messages are processed regardless. Exceptions are counted and logged without ending
    /// the loop, a failed read closes the link, and the next header read is issued while the link
    /// stays active.
    /// </summary>
    private void ReceivePayloadComplete(SocketSleeve.Return ssr)
    {
      if (ssr.Success)
      {
        DescriptorHeader dh = null;
        try
        {
          dh = (DescriptorHeader)ssr.UserData;
          DescriptorId dih = new DescriptorId(dh.DescriptorIDBasePtr);
          if (ServentBase.Vs.LogManyStats)
          {
            if (dih.Modern) stats.Increment("DescriptorId Modern", 1);
            else stats.Increment("DescriptorId Antiquated", 1);
          }
          DescriptorHeader.PayloadDescriptor dht = dh.Type;
          Connection originator = serventGnutella.DescriptorIdCache.FindOriginator(dh.DescriptorIDBasePtr);
          switch (dht)
          {
            case DescriptorHeader.PayloadDescriptor.Ping:
              if (originator == null)
              {
                if (MaxMessagesPerPeriod(ref tpPing,
                  ConnectionGnutellaGnet.Vs.MaxIncomingPingsPerPeriodBeforeIgnore,
                  ConnectionGnutellaGnet.Vs.MaxIncomingPingsPerPeriodBeforeConnectionDrop,
                  dht)) break;
                this.ReceivedPing(dh, ssr.Buf, originator);
              }
              else stats.Increment("Duplicate Descriptor ID", 1);
              break;

            case DescriptorHeader.PayloadDescriptor.Pong:
              if (MaxMessagesPerPeriod(ref tpPong,
                  ConnectionGnutellaGnet.Vs.MaxIncomingPongsPerPeriodBeforeIgnore,
                  ConnectionGnutellaGnet.Vs.MaxIncomingPongsPerPeriodBeforeConnectionDrop,
                  dht)) break;
              serventGnutella.ReceivedPong(this, dh, new Pong(Pong.PongSource.GnutellaPong, ssr.Buf));
              break;

            case DescriptorHeader.PayloadDescriptor.Bye:
              this.ReceivedBye(dh, ssr.Buf, originator);
              break;

            case DescriptorHeader.PayloadDescriptor.Query:
              if (originator == null)
              {
                if (MaxMessagesPerPeriod(ref tpQuery,
                  ConnectionGnutellaGnet.Vs.MaxIncomingQueryPerPeriodBeforeIgnore,
                  ConnectionGnutellaGnet.Vs.MaxIncomingQueryPerPeriodBeforeConnectionDrop,
                  dht)) break;
                // Example: with MaxHopsQueryThis 255, the limit is HopsRelayMax, and a query that
                // has travelled more hops than that is counted and not handled.
                if (dh.Hops > System.Math.Min(this.MaxHopsQueryThis, DescriptorHeader.HopsRelayMax))
                {
                  stats.Increment(string.Format("Packets RIgnored Type/Hops Map: {0}-{1}/{2}",
                    dh.Type, dh.Hops, dh.TTL) , 1);
                  break;
                }
                this.ReceivedQuery(dh, ssr.Buf, originator);
              }
              else stats.Increment("Duplicate Descriptor ID", 1);
              break;

            case DescriptorHeader.PayloadDescriptor.Push:
              if (originator == null)
              {
                if (MaxMessagesPerPeriod(ref tpPush,
                  ConnectionGnutellaGnet.Vs.MaxIncomingPushPerPeriodBeforeIgnore,
                  ConnectionGnutellaGnet.Vs.MaxIncomingPushPerPeriodBeforeConnectionDrop,
                  dht)) break;
                serventGnutella.ReceivedPush(this, dh, ssr.Buf, originator, RelayHeaderDelta);
              }
              else stats.Increment("Duplicate Descriptor ID", 1);
              break;

            case DescriptorHeader.PayloadDescriptor.QueryHit:
              if (MaxMessagesPerPeriod(ref tpQueryHit,
                ConnectionGnutellaGnet.Vs.MaxIncomingQueryHitPerPeriodBeforeIgnore,
                ConnectionGnutellaGnet.Vs.MaxIncomingQueryHitPerPeriodBeforeConnectionDrop,
                dht)) break;
              this.ReceivedQueryHit(dh, ssr.Buf, originator);
              break;

            case DescriptorHeader.PayloadDescriptor.Route:
              if (MaxMessagesPerPeriod(ref tpRoute,
                ConnectionGnutellaGnet.Vs.MaxIncomingRoutePerPeriodBeforeIgnore,
                ConnectionGnutellaGnet.Vs.MaxIncomingRoutePerPeriodBeforeConnectionDrop,
                dht)) break;
              // Route tables are accepted only while we act as an ultrapeer. Otherwise the sender
              // gets an InvalidPayload Bye.
              if (Stature.UltraPeer != this.statureThis)
              {
                this.CloseBye(new Bye(Bye.Codes.InvalidPayload, string.Format(
                  "Not expecting a {0} packet since I'm not an ultrapeer", dht)));
                break;
              }
              this.ReceivedRoute(dh, ssr.Buf, originator);
              break;

            case DescriptorHeader.PayloadDescriptor.VendorMessage:
              if (MaxMessagesPerPeriod(ref tpVendorMessage,
                ConnectionGnutellaGnet.Vs.MaxIncomingVendorMessagePerPeriodBeforeIgnore,
                ConnectionGnutellaGnet.Vs.MaxIncomingVendorMessagePerPeriodBeforeConnectionDrop,
                dht)) break;
              this.ReceivedVendorMessage(dh, ssr.Buf, originator);
              break;
          }
        }
        catch (Exception e)
        {
          stats.Increment("Exception in ReceivePayloadComplete", 1);
          WriteException(e);
        }
      }
      else
      {
        stats.Increment("Incoming DescriptorPayload Rejected", 1);
        this.Close("Incoming DescriptorPayload Rejected");
      }
      if (this.ActiveConnection)
      {
        this.ReceiveDescriptorHeader();
      }
    }

    /// <summary>
    /// Rejects lengths over PayloadLengthMax and negative lengths with a Bye. For payloads under
    /// 128 bytes, ReadAheadPrefetch is set to one header length, and ReceiveDescriptorHeader sets
    /// it back to 0.
    /// </summary>
    private void ReceivePayload(DescriptorHeader dh)
    {
			if (dh == null) throw new ArgumentNullException("dh");
      int len = dh.PayloadLength;
      if (len > Vs.PayloadLengthMax)
      {
        CloseBye(new Bye(Bye.Codes.PayloadSize, "Payload length too large"));
        return;
      }
      if (len < 0)
      {
        CloseBye(new Bye(Bye.Codes.PayloadSize, "Payload length is negative"));
        return;
      }
      dhForReceivePayloadComplete = dh;
      ss.ReadAheadPrefetch = (len < 128) ? DescriptorHeader.SpecLength : 0;
      ss.Read(cpReceivePayloadComplete, wrThis, len);
    }

    /// <summary>
    /// Counts every header by type and stamps tcAnyIn before validation. A zero-length Ping is
    /// handled directly with no further read, and a Ping with payload is accepted only from a
    /// GGEP-capable peer. Other known types need a non-zero payload, and queries from a
    /// ShieldedNode must have Hops 0. Any Bye or close ends the read loop, because no further read
    /// is issued.
    /// </summary>
    private void ReceiveDescriptorHeaderComplete(SocketSleeve.Return ssr)
    {
      string cs = null;
      if (ssr.Success)
      {
        int tc = System.Environment.TickCount;
        DescriptorHeader obj = new DescriptorHeader(ssr.Buf, false);
        stats.Increment(ServentBase.IOStrings.Create(obj.Type, true), 1);
        this.tcAnyIn = tc;
        if (obj.Validate())
        {
          switch (obj.Type)
          {
            case DescriptorHeader.PayloadDescriptor.Ping:
              if (obj.PayloadLength == 0)
              {
                this.ReceivePayloadComplete(new SocketSleeve.Return(true, null, obj));
              }
              else if (GGEPAble)
              {
                ReceivePayload(obj);
              }
              else
              {
                  CloseBye(new Bye(Bye.Codes.UnknownMessages, "Payload Length for Ping Must be Zero or come from a GGEPable servent"));
              }
              break;

            case DescriptorHeader.PayloadDescriptor.Pong:
            case DescriptorHeader.PayloadDescriptor.Bye:
            case DescriptorHeader.PayloadDescriptor.Route:
            case DescriptorHeader.PayloadDescriptor.VendorMessage:
            case DescriptorHeader.PayloadDescriptor.Query:
            case DescriptorHeader.PayloadDescriptor.Push:
            case DescriptorHeader.PayloadDescriptor.QueryHit:
              if (DescriptorHeader.PayloadDescriptor.Query == obj.Type
                && Stature.ShieldedNode == statureRemote && 0 != obj.Hops)
              {
                CloseBye(new Bye(Bye.Codes.SecurityViolation, "Packets of this type from shielded nodes MUST have Hops=0"));
                return;
              }
              if (obj.PayloadLength == 0)
              {
                CloseBye(new Bye(Bye.Codes.UnknownMessages, string.Format(
                  "Payload Length for {0} Must be non-Zero", obj.Type)));
              }
              else
              {
                ReceivePayload(obj);
              }
              break;

            default:
              CloseBye(new Bye(Bye.Codes.UnknownMessages, string.Format(
                "Unknown PayloadDescriptor {0}", obj.Type)));
              break;
          }
        }
        else cs = "DescriptorHeader Validation Failed";
      }
      else cs = "Incoming DescriptorHeader incomplete";

      if (null != cs) Close(cs);
    }

    /// <summary>
    /// Starts the read of the next SpecLength-byte descriptor header, clearing any read-ahead left
    /// by ReceivePayload.
    /// </summary>
    private void ReceiveDescriptorHeader()
    {
      int len = DescriptorHeader.SpecLength;
      ss.ReadAheadPrefetch = 0;
      ss.Read(receiveDescriptorHeaderCompleteCP, wrThis, len);
    }

    private static readonly SocketSleeve.CompletionProc connectAsPeerCompleteCP = ConnectAsPeerComplete_s;

    /// <summary>
    /// Resolves the weak reference and does nothing once the connection has been collected.
    /// </summary>
    private static void ConnectAsPeerComplete_s(SocketSleeve.Return ssr)
    {
      ConnectionGnutellaGnet me = ((WeakReference)ssr.UserData).Target as ConnectionGnutellaGnet;
      if (me == null) return;
      me.ConnectAsPeerComplete(ssr);
    }

    /// <summary>
    /// After the TCP connect succeeds, the link moves to Negotiating and sends GNUTELLA CONNECT
    /// with our headers plus a Listen-IP of our external endpoint. It then reads the reply up to
    /// RNRN, passing 3000 here against 10000 on the inbound path.
    /// </summary>
    private void ConnectAsPeerComplete(SocketSleeve.Return ssr)
    {
      m.WaitOne();
      try
      {
        if (ssr.Success)
        {
          state = Connection.State.Negotiating;
          stats.Increment("ConnectAsPeer Success", 1);
          string line1;
          NameValueCollection nvRequest = this.serventGnutella.HeadersPart1;
          nvRequest.Add("Listen-IP", ServentGnutella.Node(this.serventManager.ServentEndPointTcpExternal));
          line1 = HTTPHeaders.Print(string.Format("GNUTELLA CONNECT/{0}",
            Format.Version(ProtocolVersion)), nvRequest, false);

          byte[] bOut = Raw.String2Buf(line1);
          ss.Write(bOut);
          Flush();
          ss.Read(receiveGnutellaConnectOKCompleteCP, wrThis,
            3000, null, RegexHelpers.Common.RNRN);

        }
        else Close("ConnectAsPeerComplete Failed");
      }
      catch (Exception e)
      {
        // This is bad.  Don't know how much of a state the Connection is in
        ExceptionManager.Publish(e);
      }
      finally
      {
        m.ReleaseMutex();
      }
    } // ConnectAsPeerComplete

    public void Connect()
    {
      Connect(0.0);
    }

    /// <summary>
    /// A version of 0 selects HandshakeVersionInitial. The attempt count and tick are recorded on
    /// the pong before the asynchronous connect starts, so they count even connects that later
    /// fail.
    /// </summary>
    public void Connect(double protocolVersion)
    {
      if (0 == protocolVersion)
      {
        protocolVersion = ServentGnutella.Vs.HandshakeVersionInitial;
      }

      ++pong.ConnectAttempts;
      pong.tcConnectAttempt = System.Environment.TickCount;

      ProtocolVersion = protocolVersion;
      origin = Origin.Out;
      state = State.Connecting;
      ipepRemote = pong.IPEndPoint;
      ss.Connect(connectAsPeerCompleteCP, wrThis, pong.IPEndPoint, Connection.Timeouts.Connect);
    } // Connect
  } // ConnectionGnutellaGnet
}
