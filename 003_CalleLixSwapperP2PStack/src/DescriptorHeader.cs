/*
 * Wraps a 23-byte Gnutella descriptor header held in a byte array and exposes its fields as
 * properties that read and write that array in place. The layout is a 16-byte descriptor ID, one
 * byte each for type, TTL and hops, then a 4-byte payload length. Headers are built either around
 * received bytes (shared or copied) or from a payload and ID; when no ID is given, a random
 * DescriptorId is generated. RelayHeader produces the copy to send onward, and Validate2 accepts
 * only the listed descriptor types with lengths under 1 MiB.
 */
using System;
using Core = CalleLix.Swapper.P2PStack.Core;
using ZALDETOR = CalleLix.ZALDETOR;
using System.Text;
using System.Threading;
using System.Net;
using System.Collections;
using System.Collections.Specialized;

namespace CalleLix.Swapper.P2PStack
{
  public class DescriptorHeader : Payload
  {
    // Constants
    public static readonly int SpecLength = 23;

    // Where we draw the line for how far we'll relay
    public static byte HopsRelayMax = 6;

    // Per the Gnutella spec
    public static byte TTLInitial = (byte)(DescriptorHeader.HopsRelayMax + 1);

    /// <summary>
    /// Caps the TTL that RelayHeader writes, whatever TTL arrived.
    /// </summary>
    public static int TTLRelayMax = 6;

    protected sealed class Offsets
    {
      // BE CAREFUL TTL isn't meant to be changed
      public const int DescriptorID = 0;
      // In ascii "message_id"				16
      public const int Type = DescriptorID + 16;
      // In ascii "payload_descriptor"	1
      public const int TTL = Type + 1;
      // In ascii "ttl"									1
      public const int Hops = TTL + 1;
      // In ascii "hops"							1
      public const int PayloadLength = Hops + 1;		// In ascii "payload_length"  4

      // Helper for IPEP
      public const int Addr = 0;
      /// <summary>
      /// Addr and Port index into the same buffer as the header fields, so EndPoint reads and
      /// writes from byte 0 and byte 13, inside the 16-byte descriptor ID area.
      /// </summary>
      public const int Port = Addr + 13;

      private Offsets() { }
    }
    public enum PayloadDescriptor : int
    {
      Ping = 0x00,
      Pong = 0x01,
      Bye = 0x02,
      Route = 0x30,
      VendorMessage = 0x31,
      Push = 0x40,
      Query = 0x80,
      QueryHit = 0x81,
      /// <summary>
      /// DescriptorHeader and Unknown are not put in the valid set, so IsPayloadDescriptorValid
      /// rejects them.
      /// </summary>
      DescriptorHeader = 0xFE, // Internal use only
      Unknown = 0xFF  // Internal use only
    }

    // When new protocol features are added consider  whether existing clients will
    // treat the feature appropriately.  If there are any questions either
    // use the TTL Max or nuh uh
    static readonly IDictionary ValidPayloadDescriptorValueSet = new System.Collections.Specialized.HybridDictionary();
    /// <summary>
    /// Only these eight types count as valid; any other byte read into Type, including values with
    /// no enum name, fails validation.
    /// </summary>
    static DescriptorHeader()
    {
      ValidPayloadDescriptorValueSet[PayloadDescriptor.Ping] = true;
      ValidPayloadDescriptorValueSet[PayloadDescriptor.Pong] = true;
      ValidPayloadDescriptorValueSet[PayloadDescriptor.Bye] = true;
      ValidPayloadDescriptorValueSet[PayloadDescriptor.Route] = true;
      ValidPayloadDescriptorValueSet[PayloadDescriptor.VendorMessage] = true;
      ValidPayloadDescriptorValueSet[PayloadDescriptor.Push] = true;
      ValidPayloadDescriptorValueSet[PayloadDescriptor.Query] = true;
      ValidPayloadDescriptorValueSet[PayloadDescriptor.QueryHit] = true;
    }

    /// <summary>
    /// The set holds boxed PayloadDescriptor keys, so only values of that enum type match; a plain
    /// int with the same number does not.
    /// </summary>
    public static bool IsPayloadDescriptorValid(DescriptorHeader.PayloadDescriptor pd) { return ValidPayloadDescriptorValueSet.Contains(pd); }

    /// <summary>
    /// Length comes from the Payload base and must be below 1,048,576 bytes; the base check runs
    /// only when the first two tests pass.
    /// </summary>
    protected override bool Validate2() { return DescriptorHeader.IsPayloadDescriptorValid(Type) && (Length < 1024 * 1024) && base.Validate2(); }


    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();

      sb.AppendFormat("<DescriptorHeader Type=\"{0}\" TTL=\"{1}\" ", Type, TTL);
      sb.AppendFormat("Hops=\"{0}\" PayloadLength=\"{1}\"", Hops, PayloadLength);
      sb.AppendFormat(" DescriptorID=\"{0}\"/>", ZALDETOR.Base16.Encode(DescriptorID));

      return sb.ToString();
    }

    #region Accessors
    public DescriptorHeader.PayloadDescriptor Type
    {
      // The raw byte is cast without a check, so an unlisted type byte comes back as an unnamed
      // enum value.
      get { return (DescriptorHeader.PayloadDescriptor)bRaw[DescriptorHeader.Offsets.Type]; }
      set { bRaw[DescriptorHeader.Offsets.Type] = (byte)value; }
    }
    public byte TTL
    {
      get { return bRaw[DescriptorHeader.Offsets.TTL]; }
      set { bRaw[DescriptorHeader.Offsets.TTL] = value; }
    }
    public byte Hops
    {
      get { return bRaw[DescriptorHeader.Offsets.Hops]; }
      set { bRaw[DescriptorHeader.Offsets.Hops] = value; }
    }
    public int PayloadLength
    {
      // Covers bytes 19 to 22, read and written through ZALDETOR.Raw.
      get { return ZALDETOR.Raw.ReadInt32FromBuf(bRaw, DescriptorHeader.Offsets.PayloadLength); }
      set { ZALDETOR.Raw.WriteInt32ToBuf(bRaw, DescriptorHeader.Offsets.PayloadLength, value); }
    }
    public IPEndPoint EndPoint
    {
      get
      {
        IPEndPoint ipep = ServentGnutella.ReadGnutellaFormattedIPEndPoint(bRaw, Offsets.Addr, Offsets.Port);
        // Returns null rather than an endpoint when the address is uninitialized or
        // ServentGnutella flags the port.
        if (ZALDETOR.Stuff.IsIpAddressInitialized(ipep.Address) && !ServentGnutella.IsPortSuspicious(ipep.Port)) return ipep;
        return null;
      }
      set { ServentGnutella.WriteGnutellaFormattedIPEndPoint(value, bRaw, Offsets.Addr, Offsets.Port); }
    }

    public override DescriptorHeader.PayloadDescriptor GetDescriptor() { return DescriptorHeader.PayloadDescriptor.DescriptorHeader; }

    public byte[] DescriptorID
    {
      get
      {
        // Counts calls across all headers thread-safely; each call also allocates a fresh 16-byte
        // copy, unlike DescriptorIDBasePtr.
        Interlocked.Increment(ref DescriptorIDCalls);
        byte[] ret = new byte[DescriptorId.SpecLength];
        Array.Copy(bRaw, DescriptorHeader.Offsets.DescriptorID, ret, 0, DescriptorId.SpecLength);
        return ret;
      }
      // Copies exactly 16 bytes (DescriptorId.SpecLength), so value must hold at least that many.
      set { Array.Copy(value, 0, bRaw, DescriptorHeader.Offsets.DescriptorID, DescriptorId.SpecLength); }
    }
    static long DescriptorIDCalls;

    public byte[] DescriptorIDBasePtr
    {
      get
      {
        Interlocked.Increment(ref DescriptorIDBasePtrCalls);
        // Returns the live buffer, whose first 16 bytes are the ID; writes through it change this
        // header.
        return bRaw;
      }
    }
    static long DescriptorIDBasePtrCalls;
    #endregion

    public DescriptorHeader(byte[] bRaw, bool Copy)
    {
      // Copying takes only the first 23 bytes, so a longer receive buffer can be passed; without
      // copying, the caller's array is kept and later setter calls write into it.
      if (Copy)
      {
        this.bRaw = new byte[DescriptorHeader.SpecLength];
        Array.Copy(bRaw, 0, this.bRaw, 0, this.bRaw.Length);
      }
      else
      {
        this.bRaw = bRaw;
      }
    }

    /// <summary>
    /// New headers start with TTL 7 (TTLInitial) and zero hops, and take their type and length from
    /// the payload.
    /// </summary>
    public DescriptorHeader(byte[] DescriptorID, Payload p)
        : this(DescriptorID, p.GetDescriptor(), p.Length, DescriptorHeader.TTLInitial, 0x00)
    { }

    public DescriptorHeader(byte[] DescriptorID, DescriptorHeader.PayloadDescriptor Type, int PayloadLength, byte TTL, byte Hops)
    {
      bRaw = new byte[DescriptorHeader.SpecLength];
      this.TTL = TTL;
      this.Hops = Hops;
      this.PayloadLength = PayloadLength;
      this.Type = Type;
      // Assigned last; a null ID gets a fresh random DescriptorId, whose byte 8 is 0xFF and whose
      // version is 1.
      this.DescriptorID = DescriptorID == null ? (new DescriptorId(true)).GetRawData() : DescriptorID;
    }

    public DescriptorHeader RelayHeader(int Delta)
    {
      DescriptorHeader dh = null;
      // A header is produced only when the adjusted TTL stays positive; e.g. TTL 1 with Delta -1
      // gives 0, so null is returned.
      if ((TTL + Delta) > 0)
      {
        dh = new DescriptorHeader(bRaw, true);
        // Example: TTL 5, Hops 2, Delta -1 gives TTL 4 and Hops 3; TTL 9 with Delta -1 is clamped
        // to TTLRelayMax, 6, and hops are capped at 255.
        dh.TTL = (byte)Math.Min(TTL + Delta, TTLRelayMax);
        dh.Hops = (byte)Math.Min(Hops - Delta, 0xFF);
      }
      return dh;
    }
  }
}
