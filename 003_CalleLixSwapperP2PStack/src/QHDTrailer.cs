using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Extensions;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// The query hit trailer (QHD) between the last result and the servent ID: a 4-byte vendor
	/// code, a 1-byte open data size, the open data, then the private area.
	/// The open data is a flags byte and a flags2 byte. For busy, have-uploaded, upload speed and
	/// GGEP a set bit in flags says the same bit of flags2 is meaningful, and flags2 holds the
	/// value; for push it is the other way round (value in flags, meaningful-bit in flags2).
	/// With 4 bytes of open data, bytes 2-3 are the little-endian size of the XML block that
	/// ends the trailer, its zero byte included. The private area holds the GGEP block.
	/// A flag reads Ternary.True or Ternary.False, or Ternary.Invalid when not meaningful.
	/// </summary>
	public class QHDTrailer
	{
		protected sealed class Offsets
		{
			public const int VendorCode = 0;
			public const int OpenDataSize = 4;
			public const int Flags = 5;
			public const int Flags2 = 6;
			public const int XmlSize = 7;
			private Offsets() { }
		}
		protected sealed class Masks
		{
			public const byte Push = 0x01;
			public const byte Busy = 0x04;
			public const byte HaveUploaded = 0x08;
			public const byte UploadSpeed = 0x10;
			public const byte GGEP = 0x20;
			private Masks() { }
		}
		public const int SpecLengthMin = 5;
		private const string XmlDeflatePrefix = "{deflate}";
		private const string XmlPlainPrefix = "{plaintext}";
		private static readonly Regex rXmlDeclaration = new Regex(@"<\?xml[^>]*\?>", RegexOptions.Compiled);

		private readonly byte[] bRaw;
		private readonly int offset;
		private readonly int length;

		/// <summary>
		/// A view over length bytes of a query hit's buffer; the setters write into that buffer.
		/// </summary>
		public QHDTrailer(byte[] bRaw, int offset, int length)
		{
			this.bRaw = bRaw;
			this.offset = offset;
			this.length = length;
		}

		/// <summary>
		/// A new trailer in its own buffer: the extensions make the private area and bXml (from
		/// EncodeXml, may be null) ends the trailer. The vendor code and the other flags are left
		/// for the caller (ServentGnutella.InitTrailer).
		/// </summary>
		public QHDTrailer(BufferOffset boExtensions, byte[] bXml)
		{
			int sizeExtensions = (null == boExtensions) ? 0 : boExtensions.size;
			int sizeXml = (null == bXml || bXml.Length > ushort.MaxValue) ? 0 : bXml.Length;
			int sizeOpenData = (sizeXml > 0) ? 4 : 2;
			this.length = SpecLengthMin + sizeOpenData + sizeExtensions + sizeXml;
			this.bRaw = new byte[length];
			this.offset = 0;
			bRaw[Offsets.OpenDataSize] = (byte)sizeOpenData;
			if (sizeExtensions > 0)
			{
				boExtensions.CopyTo(bRaw, SpecLengthMin + sizeOpenData);
			}
			if (sizeXml > 0)
			{
				Raw.WriteUInt16ToBuf(bRaw, Offsets.XmlSize, (ushort)sizeXml);
				bXml.CopyTo(bRaw, length - sizeXml);
			}
			OpenDataFlagGGEP = (sizeExtensions > 0) ? Ternary.True : Ternary.False;
		}

		/// <summary>
		/// UTF-8 text with the closing zero byte, as the XML block is sent.
		/// </summary>
		public static byte[] EncodeXml(string xml)
		{
			byte[] b = Raw.String2Buf(xml);
			byte[] rc = new byte[b.Length + 1];
			b.CopyTo(rc, 0);
			return rc;
		}

		public int Length
		{
			get { return length; }
		}

		public void CopyTo(byte[] buf, int offsetTo)
		{
			Array.Copy(bRaw, offset, buf, offsetTo, length);
		}

		public bool Validate()
		{
			if (length < SpecLengthMin || offset + length > bRaw.Length)
			{
				return false;
			}
			int privateAt = SpecLengthMin + OpenDataSize;
			return privateAt <= length && XmlSize <= length - privateAt;
		}

		public string VendorCode
		{
			get { return VendorCodeStuff.Read(bRaw, offset + Offsets.VendorCode); }
			set { VendorCodeStuff.Write(value, bRaw, offset + Offsets.VendorCode); }
		}

		private int OpenDataSize
		{
			get { return bRaw[offset + Offsets.OpenDataSize]; }
		}

		private int XmlSize
		{
			get { return (OpenDataSize >= 4) ? Raw.ReadUInt16FromBuf(bRaw, offset + Offsets.XmlSize) : 0; }
		}

		#region Flags
		public Ternary OpenDataFlagPush
		{
			get { return FlagGet(Masks.Push, true); }
			set { FlagSet(Masks.Push, true, value); }
		}

		public Ternary OpenDataFlagBusy
		{
			get { return FlagGet(Masks.Busy, false); }
			set { FlagSet(Masks.Busy, false, value); }
		}

		public Ternary OpenDataFlagHaveUploaded
		{
			get { return FlagGet(Masks.HaveUploaded, false); }
			set { FlagSet(Masks.HaveUploaded, false, value); }
		}

		public Ternary OpenDataFlagUploadSpeed
		{
			get { return FlagGet(Masks.UploadSpeed, false); }
			set { FlagSet(Masks.UploadSpeed, false, value); }
		}

		public Ternary OpenDataFlagGGEP
		{
			get { return FlagGet(Masks.GGEP, false); }
			set { FlagSet(Masks.GGEP, false, value); }
		}

		/// <summary>
		/// valueInFlags is true only for push, whose value sits in flags and whose meaningful-bit
		/// sits in flags2.
		/// </summary>
		private Ternary FlagGet(byte mask, bool valueInFlags)
		{
			if (OpenDataSize < 2)
			{
				return Ternary.Invalid;
			}
			byte flags = bRaw[offset + Offsets.Flags];
			byte flags2 = bRaw[offset + Offsets.Flags2];
			byte meaningful = valueInFlags ? flags2 : flags;
			byte val = valueInFlags ? flags : flags2;
			if (0 == (meaningful & mask))
			{
				return Ternary.Invalid;
			}
			return (0 != (val & mask)) ? Ternary.True : Ternary.False;
		}

		/// <summary>
		/// Any value but True or False clears the meaningful-bit. A trailer with less than 2 bytes
		/// of open data has no room for flags and throws.
		/// </summary>
		private void FlagSet(byte mask, bool valueInFlags, Ternary t)
		{
			if (OpenDataSize < 2)
			{
				throw new P2PStackException("Query hit trailer has no open data flags");
			}
			int iMeaningful = offset + (valueInFlags ? Offsets.Flags2 : Offsets.Flags);
			int iVal = offset + (valueInFlags ? Offsets.Flags : Offsets.Flags2);
			bool known = (Ternary.True == t || Ternary.False == t);
			bRaw[iMeaningful] = (byte)(known ? (bRaw[iMeaningful] | mask) : (bRaw[iMeaningful] & ~mask));
			bRaw[iVal] = (byte)((Ternary.True == t) ? (bRaw[iVal] | mask) : (bRaw[iVal] & ~mask));
		}
		#endregion

		#region Private area
		private ICollection Extensions_p = null;
		/// <summary>
		/// The extensions of the private area. When the GGEP flag is set and the area does not
		/// start with the GGEP magic byte (vendor data comes first), reading starts at the first
		/// magic byte.
		/// </summary>
		public ICollection Extensions
		{
			get
			{
				if (null == Extensions_p)
				{
					int privateAt = SpecLengthMin + OpenDataSize;
					BufferOffset bo = new BufferOffset(bRaw, offset + privateAt, Math.Max(0, length - privateAt - XmlSize));
					if (bo.size > 0 && !ExtensionGGEP.Taste(bo) && Ternary.True == OpenDataFlagGGEP)
					{
						int i = bo.IndexOf(ExtensionGGEP.Vs.MagicDefault);
						bo.Advance((i < 0) ? bo.size : i);
					}
					Extensions_p = (bo.size > 0) ? ExtensionBase.LoadMany(bo, ExtensionBase.Locations.QHDPrivate) : Stuff.Empty.listEmpty;
				}
				return Extensions_p;
			}
		}

		/// <summary>
		/// The XML block as text: "{deflate}" is followed by zlib data, "{plaintext}" or nothing by
		/// the text itself. Null when there is none.
		/// </summary>
		private string XmlText()
		{
			int size = XmlSize;
			if (0 == size)
			{
				return null;
			}
			int at = offset + length - size;
			string head = Encoding.ASCII.GetString(bRaw, at, Math.Min(size, XmlPlainPrefix.Length));
			string xml;
			if (head.StartsWith(XmlDeflatePrefix))
			{
				// The 2-byte zlib header comes before the deflate data.
				int skip = XmlDeflatePrefix.Length + 2;
				using (var ds = new DeflateStream(new MemoryStream(bRaw, at + skip, size - skip), CompressionMode.Decompress))
				using (var sr = new StreamReader(ds, Encoding.UTF8))
				{
					xml = sr.ReadToEnd();
				}
			}
			else
			{
				int skip = head.StartsWith(XmlPlainPrefix) ? XmlPlainPrefix.Length : 0;
				xml = Raw.Buf2String(bRaw, at + skip, size - skip);
			}
			return xml.TrimEnd('\0');
		}

		private IDictionary XmlDataChunksByIndex_p = null;
		/// <summary>
		/// Result index (int) to a list of XML strings. The block holds one root element per
		/// schema with a child per result carrying an "index" attribute; each chunk is that root
		/// (with its attributes) around one child. A block that does not parse gives what was read
		/// before the fault.
		/// </summary>
		public IDictionary XmlDataChunksByIndex
		{
			get
			{
				if (null == XmlDataChunksByIndex_p)
				{
					Hashtable ht = new Hashtable();
					try
					{
						string xml = XmlText();
						if (Stuff.StringHasData(xml))
						{
							SplitXml(rXmlDeclaration.Replace(xml, ""), ht);
						}
					}
					catch (Exception)
					{
					}
					XmlDataChunksByIndex_p = ht;
				}
				return XmlDataChunksByIndex_p;
			}
		}

		private static void SplitXml(string xml, Hashtable ht)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.ConformanceLevel = ConformanceLevel.Fragment;
			settings.DtdProcessing = DtdProcessing.Prohibit;
			XmlDocument doc = new XmlDocument();
			using (XmlReader r = XmlReader.Create(new StringReader(xml), settings))
			{
				r.Read();
				while (!r.EOF)
				{
					if (XmlNodeType.Element != r.NodeType)
					{
						r.Read();
						continue;
					}
					XmlNode root = doc.ReadNode(r);
					foreach (XmlNode child in root.ChildNodes)
					{
						XmlElement e = child as XmlElement;
						if (null == e)
						{
							continue;
						}
						foreach (XmlAttribute a in e.Attributes)
						{
							int index;
							if ("index" == a.LocalName && int.TryParse(a.Value, out index))
							{
								XmlNode chunk = root.CloneNode(false);
								chunk.AppendChild(e.CloneNode(true));
								IList list = (IList)ht[index];
								if (null == list)
								{
									list = new ArrayList();
									ht[index] = list;
								}
								list.Add(chunk.OuterXml);
								break;
							}
						}
					}
				}
			}
		}
		#endregion

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append("<QHDTrailer");
			sb.AppendFormat(" VendorCode=\"{0}\"", VendorCode);
			sb.AppendFormat(" Push=\"{0}\"", OpenDataFlagPush);
			sb.AppendFormat(" Busy=\"{0}\"", OpenDataFlagBusy);
			sb.AppendFormat(" HaveUploaded=\"{0}\"", OpenDataFlagHaveUploaded);
			sb.AppendFormat(" UploadSpeed=\"{0}\"", OpenDataFlagUploadSpeed);
			sb.AppendFormat(" GGEP=\"{0}\"", OpenDataFlagGGEP);
			sb.AppendFormat(" XmlSize=\"{0}\"", XmlSize);
			if (Extensions.Count > 0)
			{
				sb.Append(">\n");
				sb.Append(Format.Indent(ExtensionBase.PrintMany(Extensions)));
				sb.Append("\n</QHDTrailer>");
			}
			else
			{
				sb.Append(" />");
			}
			return sb.ToString();
		}
	}
}
