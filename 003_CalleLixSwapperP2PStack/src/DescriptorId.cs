/*
 * Holds a 16-byte descriptor ID and provides a hash and hashtable support for such IDs. New IDs
 * are random bytes with byte 8 set to 0xFF and byte 15 set to version 1. IDs built from an
 * existing array keep that array rather than copying it.
 */
using System;
using System.Collections;

using ZALDETOR = CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
  public class DescriptorId
  {
    protected sealed class Offsets
    {
      public const int Modern = 8;
      public const int XOR = Modern + 3;	// In ascii not defined
      public const int Factor0 = XOR + 1;	// In ascii not defined
      public const int Factor1 = Factor0 + 1;	// In ascii not defined
      public const int Product = Factor1 + 1;	// In ascii not defined
      public const int Version = Product + 1;	// In ascii not defined
      private Offsets() { }
    }
    /// <summary>
    /// Offset 15 for Version plus one gives 16.
    /// </summary>
    public const int SpecLength = Offsets.Version + 1;

    private byte[] bRaw;

    public static IDictionary CreateHashtable() { return CreateHashtable(false); }
    public static IDictionary CreateHashtable(bool synchronized)
    {
      // Keys are byte arrays handled through the ZALDETOR array hash and comparer sized to 16
      // bytes; Hashtable.Synchronized wraps the table for multi-threaded use.
      Hashtable db = new Hashtable(new ZALDETOR.HashCodes.ProviderArray(SpecLength), new ZALDETOR.Comparers.ComparerArray(SpecLength));
      if (synchronized) db = Hashtable.Synchronized(db);
      return db;
    }

    /// <summary>
    /// I'm using this to calculate a hashcode
    /// </summary>
    public static long GetHashCode(byte[] RawData)
    {
      long ret = 0;
      // Eight passes each XOR one byte pair into a single byte and shift it in, so bytes 0^1 end
      // in the top byte and 14^15 in the lowest; e.g. the pair 0x12, 0x34 contributes 0x26.
      for (int i = 0; i < DescriptorId.SpecLength; i += 2)
      {
        ret <<= 8;
        long n = RawData[i] ^ RawData[i + 1];
        ret |= n;
      }
      return ret;
    }
    public override int GetHashCode()
    {
      long l = GetHashCode(bRaw);
      // Folds the 64-bit value into 32 bits by XORing its low and high halves.
      int pos1 = (int)(l & 0xffffffff);
      int pos2 = (int)(l >> 32);
      return pos1 ^ pos2;
    }

    #region Accessors
    public byte[] GetRawData() { return bRaw; }

    public byte Version { get { return bRaw[Offsets.Version]; } set { bRaw[Offsets.Version] = value; } }
    public bool Modern { get { return 0xFF == bRaw[Offsets.Modern]; } set { bRaw[Offsets.Modern] = (value) ? (byte)0xFF : (byte)0x00; } }
    #endregion

    public bool IsOurServent()
    {
      return false;
    }

    public static bool IsOurServent(byte[] buf)
    {
      return false;
    }

    public DescriptorId(bool NoNuts)
    {
      this.bRaw = new byte[DescriptorId.SpecLength];
      ZALDETOR.Stuff.random.NextBytes(this.bRaw);
      // Set after the random fill, overwriting bytes 8 and 15.
      Modern = true;
      Version = 0x01;
    }

    public DescriptorId(byte[] bRaw)
    {
      this.bRaw = bRaw;
    }

    private DescriptorId(byte[] bRaw, bool InternalCheck)
    {
      this.bRaw = bRaw;
    }
  }
}
