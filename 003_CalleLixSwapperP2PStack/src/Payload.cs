/*
 * Base class for protocol payloads: it holds a payload's raw bytes, builds the descriptor headers
 * that carry it, and validates it. Subclasses supply the descriptor kind and their own checks.
 * Validate runs those checks without letting exceptions escape. Construct rebuilds a payload by
 * joining a header and a body and parsing the result again.
 */
using System;
using System.Collections;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
  public abstract class Payload
  {
    protected byte[] bRaw;
    public abstract DescriptorHeader.PayloadDescriptor GetDescriptor();
    /// <summary>
    /// Tick count at construction, in the wrapping millisecond units of Environment.TickCount.
    /// </summary>
    public readonly int tcCreated = Environment.TickCount;
    public sealed class Vs
    {
      public static readonly CalleLix.ZALDETOR.Stats Stats=new CalleLix.ZALDETOR.Stats();
      public Vs()
      {
      }
    }
    protected Payload()
    {
    }
    public virtual byte[] GetRawData()
    {
      return bRaw;
    }
    public int Length
    {
      get
      {
        return GetRawData().Length;
      }
    }
    public virtual DescriptorHeader GenerateReturnHeader(DescriptorHeader dh)
    {
      DescriptorHeader rc;
      rc = new DescriptorHeader(dh.DescriptorIDBasePtr, this);
      // A reply must reach as far as the request travelled: for example, TTL 3 and Hops 4 give TTL
      // 5. The result is capped at 255 so the byte cast cannot wrap, and the reply starts at zero
      // hops.
      rc.TTL = (byte)Math.Min(255, 1 + Math.Max(dh.TTL, dh.Hops));
      rc.Hops = 0;
      return rc;
    }
    public DescriptorHeader GenerateHeader(byte[] DescriptorID, byte TTL)
    {
      DescriptorHeader rc;
      rc = GenerateHeader(DescriptorID);
      rc.TTL = TTL;
      return rc;
    }
    public virtual DescriptorHeader GenerateHeader(byte[] DescriptorID)
    {
      return new DescriptorHeader(DescriptorID, this);
    }
    public virtual DescriptorHeader GenerateHeader()
    {
      return this.GenerateHeader(null);
    }
    /// <summary>
    /// Filled on first read of Extensions and reused after that; ExtensionsGet is called again only
    /// while the cached value is null.
    /// </summary>
    protected ICollection Extensions_p = null;
    protected virtual ICollection ExtensionsGet()
    {
      return Stuff.Empty.listEmpty;
    }
    public ICollection Extensions
    {
      get
      {
        if (Extensions_p==null)
        {
          Extensions_p=ExtensionsGet();
        }
        return Extensions_p;
      }
    }
    /// <summary>
    /// Never throws: any exception from Validate2 is published as a PacketValidationException and
    /// the payload counts as invalid.
    /// </summary>
    public bool Validate()
    {
      try
      {
        return Validate2();
      }
      catch (Exception e)
      {
        Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(new PacketValidationException(string.Format("Problem validating packet type {0}", GetType()), e));
      }
      return false;
    }
    protected virtual bool Validate2()
    {
      return true;
    }
    public static Payload Construct(DescriptorHeader dh, byte[] bRaw)
    {
      BufferOffset bufferOffset;
      ICollection packets;
      // The buffer holds the header bytes followed by the payload bytes, so the parser sees a
      // complete packet.
      bufferOffset = new BufferOffset(new byte[dh.Length + bRaw.Length]);
      dh.GetRawData().CopyTo(bufferOffset.buffer, 0);
      bRaw.CopyTo(bufferOffset.buffer, dh.Length);
      packets = GnutellaPacketProcessor.Parse(bufferOffset);
      // Returns the payload of the first parsed packet only, or null when parsing yields none.
      foreach (GnutellaPacketProcessor.Packet p in packets)
      {
        return p.p;
      }
      return null;
    }
  }
}
