/*
 * Parses and builds vendor message payloads, each of which starts with an 8-byte identification
 * (vendor code, selector, version) followed by message-specific bytes. VendorMessage.Create first
 * wraps the raw bytes in a generic instance and validates it. It then looks up the identification
 * in a static table of creation procedures and, when one is registered, rebuilds the payload as
 * that subclass and validates it again. Connectback subclasses find their port, address and guid
 * fields through overridable offsets, so their properties read and write the shared raw buffer
 * directly.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Text;
using System.Net.Sockets;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
  public class VendorMessage : Payload, CalleLix.ZALDETOR.ISimplePersist
  {
    public override string ToString() {return PersistToString();}
    public string PersistToString()
    {
      return SimplePersist.ToString(this);
    }
    public virtual void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
    {
      w.WriteAttributeString("VendorCode", this.Id_p.VendorCode);
      w.WriteAttributeString("Selector", this.Id_p.Selector.ToString());
      w.WriteAttributeString("Version", this.Id_p.Version.ToString());
      // PayloadLength excludes the 8 identification bytes, so it counts only message-specific
      // data.
      w.WriteAttributeString("PayloadLength", this.PayloadLength.ToString());
    }
    public virtual void PersistChildNodes(System.Xml.XmlTextWriter w)
    {
    }
    public virtual void PersistBody(System.Xml.XmlTextWriter w)
    {
    }
    public sealed class Vs
    {
      public const bool On = true;
      public const string HeaderString = "Vendor-Message";
      public const string HeaderVersion = "0.1";
      private Vs()
      {
      }
    }
    protected sealed class Offsets
    {
      /// <summary>
      /// Message-specific data begins right after the identification, at the same position as
      /// SpecLengthMin.
      /// </summary>
      public const int Payload = 8;
      private Offsets()
      {
      }
    }
    public int PayloadLength
    {
      get
      {
        // For the 10-byte buffer built by ConnectbackTcp(int), this gives 10 - 8 = 2.
        return bRaw.Length - VendorMessage.SpecLengthMin;
      }
    }
    public override DescriptorHeader.PayloadDescriptor GetDescriptor()
    {
      return DescriptorHeader.PayloadDescriptor.VendorMessage;
    }
    public struct Identification
    {
      public readonly string VendorCode;
      public readonly ushort Selector;
      public readonly ushort Version;
      private sealed class Offsets
      {
        public const int VendorCode = 0;
        public const int Selector = 4;
        public const int Version = 6;
        private Offsets()
        {
        }
      }
      /// <summary>
      /// Selector and version are combined by XOR, and the vendor code is folded in only when it
      /// has data. Equal field values give equal hashes, which the CreationProcs lookup depends on
      /// together with the struct's field-wise equality.
      /// </summary>
      public override int GetHashCode()
      {
        int rc;
        rc = Selector.GetHashCode() ^ Version.GetHashCode();
        if (Stuff.StringHasData(VendorCode))
        {
          rc ^= VendorCode.GetHashCode();
        }
        return rc;
      }
      public Identification(string VendorCode, ushort Selector, ushort Version)
      {
        this.VendorCode = VendorCode;
        this.Selector = Selector;
        this.Version = Version;
      }
      /// <summary>
      /// Layout: vendor code in the 4 bytes at offset, selector at offset + 4, version at offset +
      /// 6, for 8 bytes in all.
      /// </summary>
      public void Write(byte[] buffer, int offset)
      {
        VendorCodeStuff.Write(VendorCode, buffer, offset);
        Raw.WriteUInt16ToBuf(buffer, offset + 4, Selector);
        Raw.WriteUInt16ToBuf(buffer, offset + 6, Version);
      }
      /// <summary>
      /// Reads back the layout written by Write.
      /// </summary>
      public static VendorMessage.Identification Create(byte[] buffer, int offset)
      {
        return new VendorMessage.Identification(VendorCodeStuff.Read(buffer, offset), Raw.ReadUInt16FromBuf(buffer, offset + 4), Raw.ReadUInt16FromBuf(buffer, offset + 6));
      }
    }
    protected const int SpecLengthMin = 8;
    /// <summary>
    /// Counts live message creations across threads. Create decrements it when it discards its
    /// generic wrapper, so each specialized message counts once.
    /// </summary>
    public static long TotalCreated = 0;
    private readonly VendorMessage.Identification Id_p;
    protected VendorMessage(byte[] bRaw)
    {
      System.Threading.Interlocked.Increment(ref VendorMessage.TotalCreated);
      this.bRaw = bRaw;
      // A payload too short for its identification has none; Validate2 then refuses it.
      if (bRaw.Length >= VendorMessage.SpecLengthMin) Id_p = VendorMessage.Identification.Create(bRaw, 0);
    }
    /// <summary>
    /// A negative PayloadLength skips building the buffer, which leaves ConstructBuffer to be
    /// called later.
    /// </summary>
    protected VendorMessage(VendorMessage.Identification id, int PayloadLength)
    {
      System.Threading.Interlocked.Increment(ref VendorMessage.TotalCreated);
      Id_p = id;
      if (PayloadLength >= 0)
      {
        ConstructBuffer(PayloadLength);
      }
    }
    protected void ConstructBuffer(int PayloadLength)
    {
      // For example, a PayloadLength of 6 gives a 14-byte buffer whose first 8 bytes hold the
      // identification.
      bRaw = new byte[VendorMessage.SpecLengthMin + PayloadLength];
      Id_p.Write(bRaw, 0);
    }
    protected override bool Validate2()
    {
      // The length is checked before the base validation runs.
      return bRaw.Length >= VendorMessage.SpecLengthMin && base.Validate2();
    }
    public delegate VendorMessage DCreateProc(DescriptorHeader dh, byte[] bRaw);
    /// <summary>
    /// Maps each Identification to the procedure that builds its subclass; lookups rely on the
    /// struct's equality and hash code.
    /// </summary>
    protected static readonly IDictionary CreationProcs;
    public static void AddCreationProc(VendorMessage.Identification id, DCreateProc cp)
    {
      if (cp == null)
      {
        throw new ArgumentNullException("cp");
      }
      // Registering the same identification again replaces the earlier procedure.
      CreationProcs[id] = (object)cp;
    }
    /// <summary>
    /// Registers the twelve built-in message types before any lookup can happen.
    /// </summary>
    static VendorMessage()
    {
      CreationProcs = new HybridDictionary();
      AddCreationProc(HopsFlow.Id, new DCreateProc(HopsFlow.CreateProc));
      AddCreationProc(Supported.Id, new DCreateProc(Supported.CreateProc));
      AddCreationProc(ConnectbackTcp.Id, new DCreateProc(ConnectbackTcp.CreateProc));
      AddCreationProc(ConnectbackUdp.Id, new DCreateProc(ConnectbackUdp.CreateProc));
      AddCreationProc(ConnectbackRedirectTcp.Id, new DCreateProc(ConnectbackRedirectTcp.CreateProc));
      AddCreationProc(ConnectbackRedirectUdp.Id, new DCreateProc(ConnectbackRedirectUdp.CreateProc));
      AddCreationProc(QueryStatusRequest.Id, new DCreateProc(QueryStatusRequest.CreateProc));
      AddCreationProc(QueryStatusResponse.Id, new DCreateProc(QueryStatusResponse.CreateProc));
      AddCreationProc(PushProxyRequest.Id, new DCreateProc(PushProxyRequest.CreateProc));
      AddCreationProc(PushProxyAcknowledgement.Id, new DCreateProc(PushProxyAcknowledgement.CreateProc));
      AddCreationProc(OobQueryHitAvailable.Id, new DCreateProc(OobQueryHitAvailable.CreateProc));
      AddCreationProc(OobQueryHitAck.Id, new DCreateProc(OobQueryHitAck.CreateProc));
    }
    /// <summary>
    /// Returns null if either the generic or the specialized validation fails. An unregistered
    /// identification returns the generic VendorMessage; otherwise the result is the registered
    /// subclass built from the same bRaw.
    /// </summary>
    public static VendorMessage Create(DescriptorHeader dh, byte[] bRaw)
    {
      VendorMessage vm, rc;
      vm = new VendorMessage(bRaw);
      rc = vm;
      if (vm.Validate())
      {
        Identification id;
        DCreateProc cp;
        id = new VendorMessage.Identification(vm.Id_p.VendorCode, vm.Id_p.Selector, vm.Id_p.Version);
        cp = (DCreateProc)Stuff.DictionaryFind(CreationProcs, id, null);
        if (cp != null)
        {
          // The generic instance is discarded here, so its creation is taken back out of the
          // count.
          System.Threading.Interlocked.Decrement(ref VendorMessage.TotalCreated);
          rc = cp(dh, bRaw);
          if (rc == null || !rc.Validate())
            rc = null;
        }
      }
      else
      {
        rc = null;
      }
      return rc;
    }
    public override DescriptorHeader GenerateHeader()
    {
      return this.GenerateHeader(null, 1);
    }
    public override DescriptorHeader GenerateReturnHeader(DescriptorHeader dh)
    {
      DescriptorHeader rc;
      rc = base.GenerateReturnHeader(dh);
      if (rc != null)
      {
        // Return headers are limited to a TTL of 1, which keeps the reply to a single hop.
        rc.TTL = 1;
      }
      return rc;
    }
  }
  /// <summary>
  /// Subclasses supply field offsets. OffsetGuid and OffsetAddress throw NotSupportedException by
  /// default, which marks a message that lacks that field.
  /// </summary>
  public abstract class ConnectbackBase : VendorMessage
  {
    protected ConnectbackBase(VendorMessage.Identification id, int payloadLength)
      : base(id, payloadLength)
    {
    }
    protected ConnectbackBase(byte[] bRaw)
      : base(bRaw)
    {
    }
    public override void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
    {
      base.PersistAttributeValuePairs(w);
      // A message without an address slot (ConnectbackTcp) throws from OffsetAddress, so only its
      // port is written. Any failure while reading the guid leaves that attribute out.
      try { w.WriteAttributeString("Host", Format.Host(this.IPEndPoint)); }
      catch (NotSupportedException) { w.WriteAttributeString("Port", this.Port.ToString()); }
      try { w.WriteAttributeString("Guid", Base16.Encode(this.Guid)); }
      catch (Exception) { }
    }
    protected abstract int OffsetPort
    {
      get;
    }
    public virtual int Port
    {
      get
      {
        return Raw.ReadUInt16FromBuf(this.bRaw, this.OffsetPort);
      }
      set
      {
        Raw.WriteUInt16ToBuf(this.bRaw, this.OffsetPort, (ushort)value);
      }
    }
    protected virtual int OffsetGuid
    {
      get
      {
        throw new NotSupportedException();
      }
    }
    protected virtual int OffsetAddress
    {
      get
      {
        throw new NotSupportedException();
      }
    }
    /// <summary>
    /// Decoded lazily from bRaw on first read and cached after that.
    /// </summary>
    private System.Net.IPEndPoint ipEndPoint = null;
    public System.Net.IPEndPoint IPEndPoint
    {
      get
      {
        if (ipEndPoint == null)
        {
          ipEndPoint = ServentGnutella.ReadGnutellaFormattedIPEndPoint(this.bRaw, this.OffsetAddress, this.OffsetPort);
        }
        return ipEndPoint;
      }
      set
      {
        ipEndPoint = value;
        // The setter updates both the cache and the raw bytes, so the two stay consistent.
        ServentGnutella.WriteGnutellaFormattedIPEndPoint(value, this.bRaw, this.OffsetAddress, this.OffsetPort);
      }
    }
    /// <summary>
    /// Holds a guid set in memory, which covers messages whose payload has no guid slot.
    /// </summary>
    private byte[] guid;
    public byte[] Guid
    {
      get
      {
        if (guid != null)
          return guid;
        // With nothing stored, each read copies 16 bytes out of the payload at OffsetGuid.
        return Raw.Xerox(this.bRaw, this.OffsetGuid, 16);
      }
      set
      {
        if (value == null || value.Length != 16)
        {
          throw new ArgumentException("Guid MUST be 16 bytes");
        }
        guid = value;
        // An offset of -1 means the payload has no guid slot, so the value is kept only in the
        // field.
        if (-1 != this.OffsetGuid)
        {
          value.CopyTo(this.bRaw, this.OffsetGuid);
        }
      }
    }
    public override DescriptorHeader GenerateHeader(byte[] descriptorID)
    {
      // Falls back to the stored guid so the header's descriptor ID matches it. If no guid was
      // set, null is passed on.
      if (descriptorID == null)
        descriptorID = guid;
      return base.GenerateHeader(descriptorID);
    }
  }
  /// <summary>
  /// Payload: a 2-byte port at offset 8; the message has no address or guid field.
  /// </summary>
  public class ConnectbackTcp : ConnectbackBase
  {
    public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("LIME", 1, 1);
    /// <summary>
    /// Connect attempts are queued here instead of running on the caller's thread.
    /// </summary>
    protected static readonly InvokeQueueAsyncCall iqac = new InvokeQueueAsyncCall(Stuff.ThreadPoolWorkerThreadMin(), Handles.HInvokeQueueAsycCallProfile.Get("ConnectbackTcp"));
    protected static readonly System.Threading.WaitCallback wcConnect = Connect;
    /// <summary>
    /// These bytes are sent right after each successful TCP connect.
    /// </summary>
    private static readonly byte[] BufNN = StringStuff.UTF8Encoder.GetBytes("NN");
    public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
    {
      return new ConnectbackTcp(bRaw);
    }
    private ConnectbackTcp(byte[] bRaw)
      : base(bRaw)
    {
    }
    /// <summary>
    /// A 2-byte payload gives a 10-byte buffer, and the port goes into its last two bytes.
    /// </summary>
    public ConnectbackTcp(int Port)
      : base(Id, 2)
    {
      this.Port = Port;
    }
    /// <summary>
    /// Queues a connect to the given address on the port carried in this message.
    /// </summary>
    public void PhoneHome(System.Net.IPAddress ipaddr)
    {
      iqac.QueueUserWorkItem(wcConnect, new System.Net.IPEndPoint(ipaddr, Port), true);
    }
    protected static void Connect(object state)
    {
      System.Net.IPEndPoint ipep = (System.Net.IPEndPoint)state;
      using (Socket s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
      {
        try
        {
          // Connects and then sends "NN". A failure is counted in the stats and rethrown; the
          // finally block and the using block both close the socket.
          s.Connect(ipep);
          s.Send(BufNN, 0, BufNN.Length, System.Net.Sockets.SocketFlags.None);
          Payload.Vs.Stats.Increment("VendorMessage.ConnectbackTcp connectback success", 1);
        }
        catch (Exception)
        {
          Payload.Vs.Stats.Increment("VendorMessage.ConnectbackTcp connectback failure", 1);
          throw;
        }
        finally
        {
          s.Close();
        }
      }
    }
    protected override int OffsetPort
    {
      [DebuggerStepThrough]
      get
      {
        return 8;
      }
    }
    protected override bool Validate2()
    {
      // Ensures the port bytes exist: the buffer must be at least 10 bytes long.
      return base.Validate2() && bRaw.Length >= this.OffsetPort + 2;
    }
  }
  /// <summary>
  /// Payload: a 4-byte address at offset 8 and a port at offset 12, 14 bytes in all, with no guid
  /// slot.
  /// </summary>
  public class ConnectbackRedirectTcp : ConnectbackBase
  {
    public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("LIME", 1, 4);
    public void PhoneHome()
    {
      // Carries out the redirect by sending a plain ConnectbackTcp to this message's address and
      // port.
      new ConnectbackTcp(Port).PhoneHome(IPEndPoint.Address);
    }
    public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
    {
      return new ConnectbackRedirectTcp(dh, bRaw);
    }
    private ConnectbackRedirectTcp(DescriptorHeader dh, byte[] bRaw)
      : base(bRaw)
    {
    }
    public ConnectbackRedirectTcp(ConnectbackTcp cu, System.Net.IPAddress addr)
      : base(Id, 6)
    {
      // Takes the address from the caller and the port from the original ConnectbackTcp.
      this.IPEndPoint = new System.Net.IPEndPoint(addr, cu.Port);
    }
    protected override int OffsetPort
    {
      [DebuggerStepThrough]
      get
      {
        return this.OffsetAddress + 4;
      }
    }
    protected override int OffsetAddress
    {
      [DebuggerStepThrough]
      get
      {
        return 8;
      }
    }
    protected override int OffsetGuid
    {
      [DebuggerStepThrough]
      get
      {
        return -1;
      }
    }
    protected override bool Validate2()
    {
      // The buffer must reach offset 12 + 2, so at least 14 bytes.
      return base.Validate2() && bRaw.Length >= this.OffsetPort + 2;
    }
  }
  public class ConnectbackRedirectUdp : ConnectbackBase
  {
    public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("LIME", 1, 3);
    /// <summary>
    /// Sends a ping header whose descriptor ID is this message's guid to the carried endpoint,
    /// asynchronously and with no completion callback.
    /// </summary>
    public void PhoneHome(Socket s)
    {
      DescriptorHeader dh;
      byte[] bRaw;
      // The guid comes from the in-memory field, because OffsetGuid is -1 here.
      dh = Ping.InstanceNoExtensions().GenerateHeader(this.Guid, 1);
      bRaw = dh.GetRawData();
      s.BeginSendTo(bRaw, 0, bRaw.Length, SocketFlags.None, this.IPEndPoint, null, null);
    }
    public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
    {
      return new ConnectbackRedirectUdp(dh, bRaw);
    }
    private ConnectbackRedirectUdp(DescriptorHeader dh, byte[] bRaw)
      : base(bRaw)
    {
      // The payload has no guid slot, so the incoming descriptor header's ID supplies it and it is
      // kept only in memory.
      Guid=dh.DescriptorID;
    }
    public ConnectbackRedirectUdp(ConnectbackUdp cu, System.Net.IPAddress addr)
      : base(Id, 6)
    {
      // Keeps the original ConnectbackUdp's guid so the ping sent by PhoneHome carries it.
      Guid=cu.Guid;
      // Takes the address from the caller and the port from the original ConnectbackUdp.
      this.IPEndPoint = new System.Net.IPEndPoint(addr, cu.Port);
    }
    protected override int OffsetPort
    {
      [DebuggerStepThrough]
      get
      {
        return this.OffsetAddress + 4;
      }
    }
    protected override int OffsetAddress
    {
      [DebuggerStepThrough]
      get
      {
        return 8;
      }
    }
    protected override int OffsetGuid
    {
      [DebuggerStepThrough]
      get
      {
        return -1;
      }
    }
    protected override bool Validate2()
    {
      // The buffer must hold the address and the port, so at least 14 bytes.
      return base.Validate2() && bRaw.Length >= this.OffsetPort + 2;
    }
  }
}
