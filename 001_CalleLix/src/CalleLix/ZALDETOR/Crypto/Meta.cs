/*
 * Converts named byte records to and from a length-prefixed binary form. WriteMany writes a 4-byte
 * record count and then each record's GetRawData bytes. LoadMany reads that count and calls Load
 * once per record, so records are read back in the order they were written.
 */
using System;
using System.Collections;
using System.IO;
using CalleLix.ZALDETOR.Streams;

namespace CalleLix.ZALDETOR.Crypto
{
  public class Meta
  {
    public string Name;
    public byte[] Data;
    public Meta() {}
    public Meta(string Name, byte[] Data)
    {
      this.Name = Name;
      this.Data = Data;
    }
    /// <summary>
    /// Shared zero-length result that LoadMany returns when the count is zero, instead of
    /// allocating a new array.
    /// </summary>
    static private Meta[] metaNone = new Meta[0];
    static public byte[] WriteMany(ICollection metas)
    {
      // Sized for the count prefix plus one buffer per record.
      ArrayList empty = new ArrayList(metas.Count + 1);
      empty.Add(Raw.Num2Buf(metas.Count));
      foreach (Meta meta in metas)
      {
        empty.Add(meta.GetRawData());
      }
      return Raw.BufListJoin(empty);
    }
    static public Meta[] LoadMany(Stream st)
    {
      byte[] b = StreamStuff.Read(st, 4);
      int len = Raw.ReadInt32FromBuf(b, 0);
      if (len < 0) throw new InvalidDataException("Negative meta record count");
      if (len==0) return metaNone;
      
      ArrayList a = new ArrayList();
      for (int count = 0; count < len; count++)
      {
        a.Add(Load(st));
      }
      return (Meta[])a.ToArray(typeof(Meta));
    }
    static private byte[] ReadBounded(Stream st, int len)
    {
      if (len < 0) throw new InvalidDataException("Negative meta record length");
      MemoryStream ms = new MemoryStream();
      // Reads in chunks of at most 64 KiB, so a large declared length grows memory only as bytes
      // arrive, and a short stream fails with EndOfStreamException.
      byte[] buf = new byte[System.Math.Min(len, 65536)];
      int left = len;
      while (left > 0)
      {
        int n = st.Read(buf, 0, System.Math.Min(left, buf.Length));
        if (n <= 0) throw new EndOfStreamException("Meta record truncated");
        ms.Write(buf, 0, n);
        left -= n;
      }
      return ms.ToArray();
    }
    public byte[] GetRawData()
    {
      byte[] b1 = Raw.String2Buf(this.Name);
      // Layout is a length prefix, the name bytes, one zero byte left by the array allocation,
      // then Data; a 2-byte name with 3 data bytes gives 10 bytes.
      byte[] b2 = new byte[4 + b1.Length + 1 + Data.Length];
      b1.CopyTo(b2, 4);
      this.Data.CopyTo(b2, 4 + b1.Length + 1);
      // The prefix excludes its own 4 bytes, so the example above stores 6.
      Raw.WriteInt32ToBuf(b2, 0, b2.Length - 4);
      return b2;
    }
    static public Meta Load(Stream st)
    {
      Meta a = new Meta();
      byte[] b = StreamStuff.Read(st, 4);
      int len = Raw.ReadInt32FromBuf(b, 0);
      b = ReadBounded(st, len);
      a.Name = Raw.Buf2AsciiSZ(b, 0);
      // Whatever follows the name and its one separator byte becomes Data; a negative remainder
      // means the record is too short.
      len = b.Length - (1 + a.Name.Length);
      if (len < 0) throw new InvalidDataException("Malformed meta record");
      a.Data = new byte[len];
      Array.Copy(b, a.Name.Length + 1, a.Data, 0, a.Data.Length);
      return a;
    }
  }
}
