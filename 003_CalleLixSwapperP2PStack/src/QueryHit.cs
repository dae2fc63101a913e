/*
 * Represents a query-hit payload as one byte buffer, bRaw, holding a hit count, the responder's
 * port and address, a speed, a run of per-file results, an optional trailer, and a 16-byte servent
 * ID at the very end. One constructor wraps received bytes; the other lays out a new buffer from
 * local items, writing results and trailer first and then setting header fields and the servent ID
 * through the same properties that later read them. Readers parse lazily and cache: GetHits walks
 * the results from offset 11, ExtensionOffset adds up their lengths to find the trailer, and
 * Trailer parses the span between that point and the servent ID. The nested Result type is a view
 * of one file entry inside a buffer and merges its extensions and trailer metadata into named
 * fields, while the outer class exposes server-level fields through a proxy.
 */
using System;
using System.Net;
using System.Text;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Collections.Specialized;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.TransferStuff;
using CalleLix.Swapper.P2PStack.Extensions;
using CalleLix.Swapper.P2PStack.MetaDataStuff;
using static CalleLix.Swapper.P2PStack.FileSystem;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
  public class QueryHit : Payload , IFileServer, IFieldApplicator {

    /// <summary>
    /// Counts instances made by either constructor; Interlocked keeps the count right under
    /// concurrent construction.
    /// </summary>
    public static long TotalCreated=0;

    /// <summary>
    /// Builds an XML-like log text: header attributes, then the indented trailer when one parses,
    /// then each result indented under Results with newlines between them.
    /// </summary>
    public override string ToString()
    {
      StringBuilder szLog = new StringBuilder();

      szLog.Append("<QueryHit");
      szLog.AppendFormat(" NumberOfHits=\"{0}\"", NumberOfHits);
      szLog.AppendFormat(" EndPoint=\"{0}\"", Format.Host(IPEndPoint));
      szLog.AppendFormat(" HostName=\"{0}\"", HostName);
      szLog.AppendFormat(" Speed=\"{0}\"", Speed);
      szLog.AppendFormat(" ServentId=\"{0}\"", Base16.Encode(ServentId));
      szLog.Append(">\n");
      QHDTrailer t = this.Trailer;
      if (null != t)
      {
        szLog.Append(Format.Indent(t));
        szLog.Append("\n");
      }
      Result[] results = this.GetHits();
      if (results.Length > 0)
      {
        szLog.Append("\t<Results>\n");
        int i = 0;
        foreach (Result result in results)
        {
          if (i++ > 0)
          {
            szLog.Append("\n");
          }
          szLog.Append(Format.Indent(result, "\t\t"));
        }
        szLog.Append("\n\t</Results>\n");
      }
      szLog.Append("</QueryHit>");
      return szLog.ToString();
    }
    /// <summary>
    /// Supplies the trailer's extensions, or null when there is no valid trailer.
    /// </summary>
    protected override ICollection ExtensionsGet()
    {
      QHDTrailer t = this.Trailer;
      return null != t ? t.Extensions : null;
    }
    /// <summary>
    /// Header layout, inferred from the gaps between offsets: one-byte hit count, two-byte port,
    /// four-byte IPv4 address, four-byte speed, results from byte 11.
    /// </summary>
    protected sealed class Offsets
    {
      public const int NumberOfHits = 0;
      public const int Port = 1;
      public const int Addr = 3;
      public const int Speed = 7;
      public const int ResultSet = 11;
      private Offsets()
      {
      }
    }

    /// <summary>
    /// Cache for the trailer's start offset; -1 means not yet computed.
    /// </summary>
    private int ExtensionOffset_p = -1;
    /// <summary>
    /// Computed once from the result lengths, e.g. results of 30 and 40 bytes put the trailer at 11
    /// + 30 + 40 = 81. It is never reset, so it reflects the hits as they were at first use.
    /// </summary>
    private int ExtensionOffset
    {
      get
      {
        if (-1 == ExtensionOffset_p)
        {
          int o = Offsets.ResultSet;
          foreach (Result result in this.GetHits())
          {
            o += result.Length;
          }
          ExtensionOffset_p = o;
        }
        return ExtensionOffset_p;
      }
    }
    /// <summary>
    /// Whatever lies between the last result and the servent ID; zero or less means there is no
    /// trailer.
    /// </summary>
    private int ExtensionLength
    {
      get
      {
        return ServentIdOffset - ExtensionOffset;
      }
    }
    /// <summary>
    /// The servent ID occupies the final 16 bytes, so its place depends only on the buffer length.
    /// </summary>
    private int ServentIdOffset
    {
      get
      {
        return bRaw.Length - 16;
      }
    }
    /// <summary>
    /// Keeps the given array itself; beyond the null check nothing is validated here, and fields
    /// are parsed only when read.
    /// </summary>
    public QueryHit(byte[] bRaw)
    {
      if (null == bRaw) { throw new ArgumentNullException("bRaw"); }
      Interlocked.Increment(ref TotalCreated);
      this.bRaw = bRaw;
    }

    /// <summary>
    /// Builds a hit from up to MaxResults items starting at offset in ResultSet, with optional XML
    /// metadata in the trailer.
    /// </summary>
    internal QueryHit(IItem[] ResultSet,
                      int offset,
                      int Length,
                      IPEndPoint ipep,
                      byte[] ServentId,
                      BufferOffset boExtensions,
                      ExtensionDataURN urnFilter,
                      bool generateXmlMetaData)
    {
      Interlocked.Increment(ref TotalCreated);
      int bLength = 0;
      // Clamped so the count fits the one-byte header; 300 items become 254.
      Length = Math.Min(MaxResults, Length);
      Result[] pendingResults = new Result[Length];
      if (null == urnFilter) { urnFilter = Query.Vs.urnFilterDefaultIn; }
      for (int i = 0; i < Length; i++)
      {
        IItem item = ResultSet[offset + i];
        // Each Result is first encoded in its own buffer so the total size is known before bRaw is
        // allocated.
        Result res = new Result(this, (ILocalFileSource)item, urnFilter);
        bLength += res.Length;
        pendingResults[i] = res;
      }
      byte[] bXmlMetaData = null;
      if (generateXmlMetaData)
      {
        // Any failure while generating XML is swallowed; the trailer is then built without XML.
        try
        {
          string xml = AllXmlMetaDataGenerator.Instance.GenerateXml(ResultSet, offset, Length);
          if (null != xml) { bXmlMetaData = QHDTrailer.EncodeXml(xml); }
        }
        catch (Exception)
        {
        }
      }
      QHDTrailer qt = new QHDTrailer(boExtensions, bXmlMetaData);

      // Example: results of 30 and 40 bytes and a 10-byte trailer give 70 + 11 + 10 + 16 = 107
      // bytes, so ServentIdOffset is 91, right after the trailer.
      bRaw = new byte[bLength + Offsets.ResultSet + qt.Length + 16];
      // bRaw must exist before these setters run, since they write straight into it.
      this.IPEndPoint = ipep;
      this.NumberOfHits = (byte)pendingResults.Length;
      // offset is reused from here on as the write cursor within the results area.
      offset = 0;
      foreach (Result result in pendingResults)
      {
        result.CopyTo(bRaw, Offsets.ResultSet + offset);
        offset += result.Length;
      }
      qt.CopyTo(bRaw, Offsets.ResultSet + offset);
      // Written into the last 16 bytes, which the layout above left free.
      this.ServentId = ServentId;
    }
    /// <summary>
    /// The getter returns a fresh 16-byte copy, so changing it leaves the buffer alone; the setter
    /// writes from ServentIdOffset, so an array longer than 16 bytes does not fit.
    /// </summary>
    public byte[] ServentId
    {
      get
      {
        byte[] serventId = new byte[16];
        Array.Copy(bRaw, ServentIdOffset, serventId, 0, 16);
        return serventId;
      }
      set
      {
        value.CopyTo(bRaw, ServentIdOffset);
      }
    }
    /// <summary>
    /// Gives the same 16 bytes as a BufferOffset over bRaw at ServentIdOffset.
    /// </summary>
    public BufferOffset ServentIdBO
    {
      get
      {
        return new BufferOffset(bRaw, ServentIdOffset, 16);
      }
    }

    private QHDTrailer Trailer_p;
    /// <summary>
    /// Parsed on first use from the span between ExtensionOffset and the servent ID. A trailer that
    /// fails Validate yields null, and since null is what gets cached, later calls parse and
    /// validate again; with no trailer bytes nothing is parsed.
    /// </summary>
    public QHDTrailer Trailer
    {
      get
      {
        QHDTrailer qht = Trailer_p;
        if (null == qht)
        {
          if (ExtensionLength > 0)
          {
            qht = new QHDTrailer(bRaw, ExtensionOffset, ExtensionLength);
            if (!qht.Validate()) { qht = null; }
            Trailer_p = qht;
          }
        }
        return qht;
      }
    }

    private Result[] Hits_p = null;
    /// <summary>
    /// Walks NumberOfHits entries from offset 11, each starting where the previous one ended, and
    /// stores each one's position in Index. The array is cached and returned itself, so all callers
    /// share it.
    /// </summary>
    public Result[] GetHits()
    {
      if (null == Hits_p)
      {
        int o = Offsets.ResultSet;
        int i;
        int n = NumberOfHits;
        Result[] res = new Result[n];
        for (i = 0; i < n; i++)
        {
          Result rs = new Result(this, bRaw, o);
          rs.Index = i;
          res[i] = rs;
          o += rs.Length;
        }
        Hits_p = res;
      }
      return Hits_p;
    }
    private string hostName = null;
    /// <summary>
    /// Defaults to the textual IP address; when host-name reading is enabled and the trailer
    /// carries a host-name extension, that name replaces it. Any exception during the lookup,
    /// including one from a missing trailer, leaves the address. The result is cached.
    /// </summary>
    public string HostName
    {
      get
      {
        if (null == hostName)
        {
          hostName = this.IPEndPoint.Address.ToString();
          if (ExtensionDataHostName.Vs.Read)
          {
            try
            {
              ExtensionDataHostName ehn = (ExtensionDataHostName)
                ExtensionBase.FindData(Trailer.Extensions, ExtensionDataHostName.ID);
              if (null != ehn)
              {
                hostName = ehn.HostName;
              }
            }
            catch (Exception) { }
          }
        }
        return hostName;
      }
    }
    private IPEndPoint ipEndPoint = null;
    /// <summary>
    /// Read from the Addr and Port offsets on first use; the setter updates both the cache and the
    /// buffer so they agree.
    /// </summary>
    public IPEndPoint IPEndPoint
    {
      get
      {
        if (null == ipEndPoint)
        {
          ipEndPoint = ServentGnutella.ReadGnutellaFormattedIPEndPoint(bRaw, Offsets.Addr, Offsets.Port);
        }
        return ipEndPoint;
      }
      set
      {
        ipEndPoint = value;
        ServentGnutella.WriteGnutellaFormattedIPEndPoint(value, bRaw, Offsets.Addr, Offsets.Port);
      }
    }

    /// <summary>
    /// Sum of result sizes in thousands of bytes, truncated: sizes 1500, 2500 and 999 give 4999 /
    /// 1000 = 4.
    /// </summary>
    public int NumberOfKBytes
    {
      get
      {
        Result[] results = GetHits();
        long size = 0;
        foreach (Result result in results)
        {
          size += result.Size;
        }
        return (int)(size / 1000);
      }
    }

    /// <summary>
    /// Byte 0 of the buffer; GetHits relies on it to know how many results to walk.
    /// </summary>
    public byte NumberOfHits
    {
      get
      {
        return bRaw[Offsets.NumberOfHits];
      }
      set
      {
        bRaw[Offsets.NumberOfHits] = value;
      }
    }

    /// <summary>
    /// The buffer holds eight times the value: setting 56 writes 448, and reading divides back,
    /// dropping any remainder.
    /// </summary>
    public int Speed
    {
      get
      {
        return Raw.ReadInt32FromBuf(bRaw, Offsets.Speed) / 8;
      }
      set
      {
        Raw.WriteInt32ToBuf(bRaw, Offsets.Speed, value * 8);
      }
    }

#region --- IFileServer ---
    /// <summary>
    /// These two properties expose the responder's endpoint and servent ID under the Server.Address
    /// and Server.ID field names.
    /// </summary>
    [FieldApplicatorField("Server.Address")]
    public EndPoint EndPoint
    {
      get
      {
        return this.IPEndPoint;
      }
    }

    [FieldApplicatorField("Server.ID")]
    public byte[] ID
    {
      get
      {
        return this.ServentId;
      }
    }
    public override DescriptorHeader.PayloadDescriptor GetDescriptor()
    {
      return DescriptorHeader.PayloadDescriptor.QueryHit;
    }

#endregion

    /// <summary>
    /// A view of one file entry at baseOffset: a four-byte file index, a four-byte size, name bytes
    /// ending in a zero, then an extension block ending in a second zero. Parsed entries share the
    /// QueryHit's buffer; built entries own a buffer of exactly their length.
    /// </summary>
    public class Result : IFileSource, IFieldApplicator
    {
      public static CompareMode compareMode = CompareMode.Hash;

      /// <summary>
      /// Hashes only Size, which agrees with Equals because equal results always have equal sizes.
      /// </summary>
      public override int GetHashCode()
      {
        return this.Size.GetHashCode();
      }
      public override bool Equals(object o)
      {
        if (this == o) { return true; }
        if (null == o || !(o is Result)) { return false; }
        Result that = (Result)o;
        return Result.Equals(Name, Size, Urns, that.Name, that.Size, that.Urns);
      }
      /// <summary>
      /// Sizes must match; if either side has URNs, the results are equal when any URN of the first
      /// appears in the second; only when neither has URNs are canonicalized names compared,
      /// ignoring case.
      /// </summary>
      public static bool Equals(string name1, long size1, string[] urns1, string name2, long size2, string[] urns2)
      {
        if (size1 != size2) { return false; }
        if (Stuff.ArrayHasData(urns1) || Stuff.ArrayHasData(urns2))
        {
          foreach (string urn1 in urns1)
          {
            if (Stuff.Contains(urns2, urn1))
            {
              return true;
            }
          }
          return false;
        }
        name1 = TransferStuff.Transfer.CanonicalizeFilename(name1, true);
        name2 = TransferStuff.Transfer.CanonicalizeFilename(name2, true);
        return (0 == String.Compare(name1, name2, true));
      }
      private byte[] bRaw;
      /// <summary>
      /// Position within the hit, set by GetHits; stays -1 for entries built from local items.
      /// </summary>
      public int Index = -1;
      private int baseOffset;
      /// <summary>
      /// Cached scan results for the name field; -1 until computed.
      /// </summary>
      protected int FileNameFieldLength_p = -1;
      protected int FileNameLength_p = -1;

      /// <summary>
      /// Records the tick count at creation and exposes it as a field.
      /// </summary>
      [FieldApplicatorField("M.Internal.MetaModifyTicks", false)]
      public int MetaModifyTicks = Environment.TickCount;

      protected ICollection Extensions_p = null;
      private ICollection Extensions2_p = null;

      /// <summary>
      /// Encodes a local item as a standalone entry. The directory part of the item's name goes
      /// into a path extension and only the file name into the name field; each URN the filter
      /// accepts is added in the encoding chosen by the static mode.
      /// </summary>
      internal Result(QueryHit qh,
                      ILocalFileSource item,
                      ExtensionDataURN urnFilter)
      {
        this.qh = qh;
        string[] urns = item.Urns;
        string name = item.Name;
        string dir = System.IO.Path.GetDirectoryName(name);
        name = System.IO.Path.GetFileName(name);
        byte[] nameBuf = ServentGnutella.TextEncoding.GetBytes(name);
        // Eight header bytes, the name, and two zero terminators: one after the name and one after
        // the extension block.
        int length = nameBuf.Length + Offsets.Name + 2;
        BufferOffset boExtensions = Stuff.Empty.bufferOffsetEmpty;
        ArrayList als = null;
        if (Stuff.StringHasData(dir))
        {
          Stuff.ArrayListAdd(ref als, ExtensionGGEP.Create(new ExtensionDataPath(dir), "QHFile"));
        }
        if (Stuff.ArrayHasData(urns) && null != urnFilter)
        {
          foreach (string urn in urns)
          {
            if (urnFilter.IsMatch(urn))
            {
              switch (mode)
              {
                case HUGEMode.Legacy:
                  Stuff.ArrayListAdd(ref als, ExtensionLegacy.Create(urn, ExtensionDataURN.ID, "QHFile"));
                  break;

                case HUGEMode.GGEP:
                  Stuff.ArrayListAdd(ref als, ExtensionGGEP.Create(urn, ExtensionDataURN.ID, "QHFile"));
                  break;
              }
            }
          }
        }
        if (null != als)
        {
          boExtensions = ExtensionBase.WriteMany(als, "QHFile");
        }
        length += boExtensions.size;
        // A new array is zero-filled, so the terminators need no explicit writes; the name and
        // extension copies leave them in place.
        bRaw = new byte[length];
        baseOffset = 0;
        this.FileIndex = ServentGnutella.ID2FileIndex(item.ID);
        Size = item.Size;
        Name = name;
        // The extension block starts right after the name's terminator, and the final byte stays
        // zero as the block's terminator.
        boExtensions.CopyTo(bRaw, Offsets.Name + nameBuf.Length + 1);
      }

      /// <summary>
      /// Wraps an entry inside an existing buffer; nothing is parsed until a property is read.
      /// </summary>
      public Result(QueryHit qh, byte[] bRaw, int baseOffset)
      {
        this.qh = qh;
        this.bRaw = bRaw;
        this.baseOffset = baseOffset;
      }
      /// <summary>
      /// The name followed by the text of each text-carrying extension, joined by spaces.
      /// </summary>
      public string KeywordsString
      {
        get
        {
          string kw = Name;

          foreach (IExtension ex in Extensions)
          {
            if (ex.DataIsText)
            {
              kw = kw + " " + ex.DataAsString(null);
            }
          }
          return kw;
        }
      }

      /// <summary>
      /// Copies exactly Length bytes; the build constructor uses this to place each entry in the
      /// hit's buffer.
      /// </summary>
      public void CopyTo(byte[] bDest, int offset)
      {
        Array.Copy(bRaw, baseOffset, bDest, offset, this.Length);
      }

      /// <summary>
      /// Field offsets relative to baseOffset.
      /// </summary>
      protected sealed class Offsets
      {
        public const int FileIndex = 0;
        public const int Size = 4;
        public const int Name = 8;
        private Offsets()
        {
        }
      }

      public int FileIndex
      {
        get
        {
          return Raw.ReadInt32FromBuf(bRaw, baseOffset);
        }
        set
        {
          Raw.WriteInt32ToBuf(bRaw, baseOffset, value);
        }
      }

      /// <summary>
      /// Eight header bytes plus the name-and-extensions field.
      /// </summary>
      internal int Length
      {
        get
        {
          return FileNameFieldLength + 8;
        }
      }

      /// <summary>
      /// Scans from the name for the second zero byte and counts bytes up to and including it. For
      /// "a.mp3" with 20 extension bytes at baseOffset 0, the zeros fall at 13 and 34, giving 34 -
      /// 8 + 1 = 27, so Length is 35. A zero byte inside the extension block ends the scan there.
      /// </summary>
      int FileNameFieldLength
      {
        get
        {
          if (-1 == FileNameFieldLength_p)
          {
            int curOffset = baseOffset + Offsets.Name;
            int n = bRaw.Length;
            int count = 0;
            int i;
            for (i = curOffset; i < n; i++)
            {
              byte b = bRaw[i];
              if (0 == b)
              {
                count++;
                if (2 == count)
                {
                  break;
                }
              }
            }
            i = Math.Max(0, i - curOffset + 1);
            FileNameFieldLength_p = i;
          }
          return FileNameFieldLength_p;
        }
      }

      /// <summary>
      /// Number of bytes before the first zero, which is the encoded name without its terminator.
      /// </summary>
      public int FileNameLength
      {
        get
        {
          if (-1 == FileNameLength_p)
          {
            int curOffset = baseOffset + Offsets.Name;
            int n = bRaw.Length;
            int i;
            for (i = curOffset; i < n; i++)
            {
              byte b = bRaw[i];
              if (0 == b)
              {
                break;
              }
            }
            i = Math.Max(0, i - curOffset);
            FileNameLength_p = i;
          }
          return FileNameLength_p;
        }
      }

      /// <summary>
      /// Parsed once from the block after the name's terminator, cut at the next zero byte, in the
      /// QHFile context.
      /// </summary>
      public ICollection Extensions
      {
        get
        {
          if (null == Extensions_p)
          {
            BufferOffset bo;

            bo = new BufferOffset(bRaw);
            bo.Advance(baseOffset + Offsets.Name + FileNameLength + 1);
            int i = bo.IndexOf((byte)0);
            if (-1 < i)
            {
              bo.size = Math.Min(bo.size, i);
            }
            ICollection col = ExtensionBase.LoadMany(bo, "QHFile");
            Extensions_p = col;
          }
          return Extensions_p;
        }
      }

      /// <summary>
      /// These extensions might come from the QHD or Remote MetaData Engine
      /// </summary>
      public ICollection Extensions2
      {
        get
        {
          // Built once: XML metadata from the trailer's meta responses for this FileIndex, the
          // trailer's XML chunks for this Index, a bitrate extension rendered as an Audio element,
          // and Morpheus-metadata output extensions, followed by this entry's own extensions. With
          // none of these sources it is the very same collection as Extensions.
          if (null == Extensions2_p)
          {
            ArrayList a = null;

            {
              string sXml;
              ExtensionGGEP exXml;
              QHDTrailer qhdTrailer = qh.Trailer;
              if (null != qhdTrailer)
              {
                ExtensionDataMetaResponse emr = (ExtensionDataMetaResponse)
                   ExtensionBase.FindData(qhdTrailer.Extensions, ExtensionID.Vs.Swapper.MetaResponse);
                if (null != emr)
                {
                  foreach (ExtensionDataMetaResponse.Item emri in emr.GetItems(FileIndex))
                  {
                    if (null != emri.data && emri.data is string)
                    {
                      // A meta-response item that fails to convert is skipped; the others still
                      // load.
                      try
                      {
                        exXml = (ExtensionGGEP)ExtensionGGEP.Create(new ExtensionDataXmlMetaData((string)emri.data), "QHFile");
                        // Tagged with the internal XML metadata ID so CollectFields picks it up.
                        exXml.ID_p = ExtensionID.Vs.Internal.XmlMetaData;
                        Stuff.ArrayListAdd(ref a, exXml);
                      }
                      catch (Exception) { }
                    }
                  }
                }
                // Chunks are keyed by position within the hit, so they are matched against Index
                // rather than FileIndex.
                foreach (int index in qhdTrailer.XmlDataChunksByIndex.Keys)
                {
                  if (this.Index == index)
                  {
                    foreach (string xml in (IList)qhdTrailer.XmlDataChunksByIndex[index])
                    {
                      exXml = (ExtensionGGEP)ExtensionGGEP.Create(new ExtensionDataXmlMetaData(xml), "QHFile");
                      exXml.ID_p = ExtensionID.Vs.Internal.XmlMetaData;
                      Stuff.ArrayListAdd(ref a, exXml);
                    }
                  }
                }
              }

              ExtensionDataBitrate eb = (ExtensionDataBitrate)ExtensionBase.FindData(this.Extensions, ExtensionDataBitrate.ID);
              if (null != eb)
              {
                // For example, Bps 128000 and Seconds 200 give <Audio Bit_Rate="128000"
                // Duration="200" />.
                sXml = string.Format("<Audio Bit_Rate=\"{0}\" Duration=\"{1}\" />", eb.Bps, eb.Seconds);
                exXml = (ExtensionGGEP)ExtensionGGEP.Create(new ExtensionDataXmlMetaData(sXml), "QHFile");
                exXml.ID_p = ExtensionID.Vs.Internal.XmlMetaData;
                Stuff.ArrayListAdd(ref a, exXml);
              }

              ExtensionDataMorpheusMetadata emm = (ExtensionDataMorpheusMetadata)ExtensionBase.FindData(this.Extensions, ExtensionDataMorpheusMetadata.ID);
              if (null != emm)
              {
                Stuff.ArrayListAddRange(ref a, emm.OutputExtensions);
              }
              if (null != a)
              {
                a.AddRange(this.Extensions);
                this.Extensions2_p = a;
              }
              else
              {
                this.Extensions2_p = this.Extensions;
              }
            }
          }
          return Extensions2_p;
        }
      }

      /// <summary>
      /// Copies attribute AttrIn of n to the writer when present, renamed to AttrOut, or kept under
      /// AttrIn when AttrOut is null.
      /// </summary>
      private static void Transfer(System.Xml.XmlNode n, string AttrIn, System.Xml.XmlWriter w, string AttrOut)
      {
        System.Xml.XmlAttribute xa = n.Attributes[AttrIn];
        if (null != xa)
        {
          w.WriteAttributeString(null == AttrOut ? AttrIn : AttrOut, xa.Value);
        }
      }

      /// <summary>
      /// The flag lets a missing URN be cached as null too, so the extension lookup runs only once.
      /// </summary>
      private bool URN_check = false;
      private ExtensionDataURN URN_p = null;
      public ExtensionDataURN URN
      {
        get
        {
          if (!URN_check)
          {
            IExtension ex = ExtensionBase.Find(Extensions, ExtensionDataURN.ID);
            URN_p = (null == ex) ? null : (ExtensionDataURN)ex.ED;
            URN_check = true;
          }
          return URN_p;
        }
      }

      /// <summary>
      /// Prints a placeholder instead of the name when Query.ScrewyName flags the raw name bytes,
      /// and a self-closing element when Extensions2 is empty.
      /// </summary>
      public override string ToString()
      {
        StringBuilder szLog = new StringBuilder();
        szLog.Append("<Result");
        szLog.AppendFormat(" Index=\"{0}\"", Index);
        szLog.AppendFormat(" FileIndex=\"{0}\"", FileIndex);
        szLog.AppendFormat(" Size=\"{0}\"", Size);
        szLog.AppendFormat(" Name=\"{0}\"", Query.ScrewyName(bRaw, baseOffset + Offsets.Name, FileNameLength) ? "[ScrewyName]" : this.Name);
        if (this.Extensions2.Count > 0)
        {
          szLog.Append(">\n");
          szLog.Append(Format.Indent(ExtensionBase.PrintMany(Extensions2)));
          szLog.Append("\n</Result>");
        }
        else
        {
          szLog.Append("/>");
        }
        return szLog.ToString();
      }
      public IFileServer FileServer
      {
        get
        {
          return this.qh;
        }
      }
      string[] urls = null;
      protected readonly QueryHit qh;

      /// <summary>
      /// Built once: a direct URI by primary URN or, lacking one, by FileIndex and Name; when the
      /// trailer's push flag is True, one URI per push proxy and then a plain push URI by servent
      /// ID and file index follow. Returned as strings in that order.
      /// </summary>
      public string[] Urls
      {
        get
        {
          if (null == urls)
          {
            ArrayList a = new ArrayList();
            Uri uri = null;
            string primaryUrn = this.PrimaryUrn;
            if (null == primaryUrn)
            {
              uri = ServentGnutella.CreateUri(null, qh.IPEndPoint.Address, qh.IPEndPoint.Port,
                                                   this.FileIndex, Name);
            }
            else
            {
              uri = ServentGnutella.CreateUri(null, qh.IPEndPoint.Address, qh.IPEndPoint.Port, primaryUrn);
            }
            a.Add(uri);
            QHDTrailer trailer = qh.Trailer;
            if (null != trailer && trailer.OpenDataFlagPush == Ternary.True)
            {
              byte[] bServentId = qh.ServentId;
              ExtensionDataPush ep = (ExtensionDataPush)ExtensionBase.FindData(trailer.Extensions, ExtensionDataPush.ID);
              if (null != ep)
              {
                foreach (IPEndPoint proxy in ep.Proxies)
                {
                  uri = ServentGnutella.CreateUri(bServentId, proxy, primaryUrn, this.FileIndex);
                  a.Add(uri);
                }
              }
              uri = ServentGnutella.CreateUri(bServentId, FileIndex);
              a.Add(uri);
            }
            urls = new string[a.Count];
            for (int i = 0; i < urls.Length; i++)
            {
              urls[i] = a[i].ToString();
            }
          }
          return urls;
        }
      }

      /// <summary>
      /// First entry of Urns, which holds at most one, or null.
      /// </summary>
      [FieldApplicatorField("FileInfo.URN", false)]
      public string PrimaryUrn
      {
        get
        {
          return (0 < Urns.Length) ? Urns[0] : null;
        }
      }

      /// <summary>
      /// Never null: an empty array when the entry has no URN extension.
      /// </summary>
      public string[] Urns
      {
        get
        {
          if (null == URN) { return Stuff.Empty.StringArray; }
          return new string[] { URN.Urn };
        }
      }

      /// <summary>
      /// Stored in 32 bits; setting a value above Int32.MaxValue makes Convert.ToInt32 throw
      /// OverflowException.
      /// </summary>
      [FieldApplicatorField("FileInfo.Size", false)]
      public long Size
      {
        get
        {
          return Raw.ReadInt32FromBuf(bRaw, baseOffset + Offsets.Size);
        }
        set
        {
          int size = Convert.ToInt32(value);
          Raw.WriteInt32ToBuf(bRaw, baseOffset + Offsets.Size, size);
        }
      }

      string name = null;

      /// <summary>
      /// Decoded from the name bytes, with alternate separators turned into native ones and the
      /// path extension's directory prefixed, then cached.
      /// </summary>
      [FieldApplicatorField("FileInfo.Name", false)]
      public string Name
      {
        get
        {
          if (null == name)
          {
            this.name = Raw.Buf2String(bRaw, baseOffset + Offsets.Name, FileNameLength, ServentGnutella.TextEncoding);
            //Make the separator character sensible
            name = name.Replace(System.IO.Path.AltDirectorySeparatorChar,
										 System.IO.Path.DirectorySeparatorChar);
            ExtensionDataPath ed = (ExtensionDataPath)
               ExtensionBase.FindData(this.Extensions, ExtensionDataPath.ID);
            if (null != ed)
            {
              name = Stuff.ConcatPaths(ed.Path, name);
            }
          }
          return this.name;
        }
        set
        {
          // Writes no terminator, so the byte after the name must already be zero, as in a fresh
          // buffer; clearing the cache makes the next read decode again.
          name = null;
          string name2 = value.Replace(System.IO.Path.DirectorySeparatorChar,
                            System.IO.Path.AltDirectorySeparatorChar);
          byte[] bName = ServentGnutella.TextEncoding.GetBytes(name2);
          bName.CopyTo(bRaw, baseOffset + Offsets.Name);
        }
      }

      public IFileSource[] ConstituentSources
      {
        get
        {
          return FileSourceHelpers.NoSources;
        }
      }

      /// <summary>
      /// Union of collected metadata keys and attribute-backed field names.
      /// </summary>
      public string[] FieldNames
      {
        get
        {
          CollectFields();
          ArrayList al = new ArrayList(Fields.Keys);
          al.AddRange(CalleLix.ZALDETOR.FieldApplicatorFieldAttribute.FieldNames(this));
          return Stuff.StringCollectionToStringArray(al);
        }
      }

      /// <summary>
      /// Counter used as a run-once guard for CollectFields.
      /// </summary>
      private int fieldsCollected = 0;

      /// <summary>
      /// Fills Fields from basic file-info XML and from every XML metadata extension in
      /// Extensions2. Only the first call does the work; later calls return at once whether or not
      /// it has finished or succeeded, and exceptions are swallowed.
      /// </summary>
      private void CollectFields()
      {
        if (Interlocked.Increment(ref fieldsCollected) > 1)
        {
          return;
        }
        try
        {
          int start = Environment.TickCount;
          string xml = HardCoded.FileInfoXml(Name, Size, PrimaryUrn);
          Stuff.DictionaryMerge(Fields, MetaDataExtractor.ExtractNameValuePairsFromXml(xml));
          foreach (IExtension ed in Extensions2)
          {
            if (ed.ID == ExtensionID.Vs.Internal.XmlMetaData)
            {
              ExtensionDataXmlMetaData xd = (ExtensionDataXmlMetaData)ed.ED;
              xml = xd.xml;
              Stuff.DictionaryMerge(Fields, MetaDataExtractor.ExtractNameValuePairsFromXml(xml));
            }
          }
          Stats.Vs.statsDebug.Increment("QueryHit CollectFields Ticks", Environment.TickCount - start);
          Stats.Vs.statsDebug.Increment("QueryHit CollectFields Calls", 1);
        }
        catch (Exception) { }
      }

      private IDictionary fields = null;
      private IDictionary Fields
      {
        get
        {
          if (null == fields)
          {
            // Keys compare case-insensitively.
            fields = new HybridDictionary(true);
          }
          return fields;
        }
      }

      /// <summary>
      /// Attribute-backed properties take precedence; otherwise the collected metadata answers.
      /// </summary>
      public bool FieldGet(string FieldName, out object Val)
      {
        if (FieldApplicatorFieldAttribute.FieldGet(FieldName, out Val, this, null))
        {
          return true;
        }
        CollectFields();
        if (!Fields.Contains(FieldName))
        {
          return false;
        }
        Val = Fields[FieldName];
        return true;
      }
      public void FieldSet(string FieldName, object Val)
      {
        if (!FieldApplicatorFieldAttribute.FieldSet(FieldName, Val, this))
        {
          // Collecting first means the one-time collection cannot run later and merge over this
          // value.
          CollectFields();
          Fields[FieldName] = Val;
        }
      }

      public enum CompareMode
      {
        Hash,
        HashEqualsOld,
      }
    }

    /// <summary>
    /// Chooses how URN extensions are encoded in built entries, through the static mode field.
    /// </summary>
    public enum HUGEMode
    {
      Legacy,
      GGEP,
    };

    public static HUGEMode mode = HUGEMode.Legacy;
    /// <summary>
    /// 254 keeps the count within the one-byte header.
    /// </summary>
    public static readonly byte MaxResults = 254;
    /// <summary>
    /// Set explicitly through FileSourcesGetter_Set or built on first read from the hits.
    /// </summary>
    IFieldApplicatorListGetter fileSourcesGetter;
    internal void FileSourcesGetter_Set(IFieldApplicatorListGetter fileSourcesGetter)
    {
      this.fileSourcesGetter = fileSourcesGetter;
    }
    public IFieldApplicatorListGetter FileSourceGetter
    {
      get
      {
        if (null == fileSourcesGetter)
        {
          fileSourcesGetter = QueryHit.ConstructFileSourceGetterFromResultSet(GetHits());
        }
        return fileSourcesGetter;
      }
    }
    /// <summary>
    /// Wraps the given results in a new getter; its list must be an ArrayList for the cast to work.
    /// </summary>
    public static IFieldApplicatorListGetter ConstructFileSourceGetterFromResultSet(ICollection resultSet)
    {
      FieldApplicatorListGetter getter = new FieldApplicatorListGetter();
      ((ArrayList)getter.a).AddRange(resultSet);
      return getter;
    }
    FieldApplicatorFieldAttribute.Proxy FAProxy_p;
    /// <summary>
    /// Created on first field access, with a handler that adds derived server flags on the proxy's
    /// first data access.
    /// </summary>
    FieldApplicatorFieldAttribute.Proxy FAProxy
    {
      get
      {
        if (null == FAProxy_p)
        {
          FAProxy_p = new FieldApplicatorFieldAttribute.Proxy(this, new HybridDictionary());
          FAProxy_p.FirstDataAccess += new EventHandler(FAProxy_FirstDataAccess);
        }
        return FAProxy_p;
      }
    }
    /// <summary>
    /// Sets Server.BrowseHost and PP to true when browse-host or push extensions are found among
    /// this payload's Extensions.
    /// </summary>
    private void FAProxy_FirstDataAccess(object sender, EventArgs e)
    {
      ExtensionDataBrowseHost ehost = (ExtensionDataBrowseHost)
        ExtensionBase.FindData(Extensions, ExtensionDataBrowseHost.ID);
      if (null != ehost)
      {
        FieldSet("Server.BrowseHost", true);
      }

      ExtensionDataPush epush = (ExtensionDataPush)
        ExtensionBase.FindData(Extensions, ExtensionDataPush.ID);
      if (null != epush)
      {
        FieldSet("PP", true);
      }
    }

    public string[] FieldNames
    {
      [System.Diagnostics.DebuggerStepThroughAttribute()]
      get
      {
        return FAProxy.FieldNames;
      }
    }

    public bool FieldGet(string FieldName, out object Val)
    {
      return FAProxy.FieldGet(FieldName, out Val);
    }

    public void FieldSet(string FieldName, object Val)
    {
      FAProxy.FieldSet(FieldName, Val);
    }

    /// <summary>
    /// Cached label made of the trailer's vendor code, '@', and Format.Host of the endpoint; with
    /// no trailer the part before '@' is empty. A set value replaces it.
    /// </summary>
    [FieldApplicatorField("Server.Name")]
    public string Name
    {
      get
      {
        if (null == this.name)
        {
          QHDTrailer t = this.Trailer;
          this.name = string.Format("{0}@{1}", null != t ? (object)t.VendorCode : null, Format.Host(this.EndPoint), Base16.Encode(this.ID));
        }
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
    string name = null;
  }
}
