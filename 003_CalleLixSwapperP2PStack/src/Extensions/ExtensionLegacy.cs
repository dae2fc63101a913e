/*
 * Holds a legacy extension as an opaque run of bytes with no header, and guesses which known
 * extension it carries from its text and from the place in a message where it was found. Load
 * trims incoming data at the first 28 byte or, failing that, the first zero byte, then tastes the
 * ID. The Create overloads wrap the given bytes under a caller-chosen ID, with no trimming or
 * tasting. Validate accepts any data.
 */
using System;
using System.Text.RegularExpressions;


using CalleLix.ZALDETOR;


namespace CalleLix.Swapper.P2PStack.Extensions
{
	public class ExtensionLegacy : ExtensionBase
	{
		protected BufferOffset boData = null;

		public override int TotalLength
		{
			get { return boData.size; }
		}

		public override int Write(byte[] buf, int offset)
		{
			boData.CopyTo(buf, offset);	
			return TotalLength;
		}

		protected static Regex rBitrate=new Regex("(khz)|(kbps)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		protected ExtensionID ID_p=ExtensionID.Vs.Unknown;
		public override ExtensionID ID
		{
			get { return ID_p; }
		}

		public override BufferOffset DataAsByte()
		{
			return boData;
		}

		public override BufferOffset Header()
		{
			// With no header bytes, Write emits only the data.
			return Stuff.Empty.bufferOffsetEmpty;
		}

		/// <summary>
		/// Unrecognised locations or contents fall back to LegacyUnknown. In QHFile a leading
		/// "urn:" is checked before the khz/kbps match, so "urn:x 128kbps" tastes as a URN.
		/// </summary>
		public ExtensionID TasteID(string location)
		{
			ExtensionID rc=ExtensionID.Vs.LegacyUnknown;
			string s=DataAsString(null);
			switch (location)
			{
				case "QHFile":
					if (s.StartsWith("urn:")) rc=ExtensionDataURN.ID;
					else 
						if (rBitrate.IsMatch(s)) rc=ExtensionDataBitrate.ID;
						else
							if (s.StartsWith("s:xml:")) rc=ExtensionDataMorpheusMetadata.ID;
							break;
				case "QHDPrivate":
					if (s.IndexOf("<?xml")>-1) rc=ExtensionID.Vs.Limewire.MetaSearchResult;
					break;
				case "Query":
					if (s.StartsWith("urn:")) rc=ExtensionDataURN.ID;
					else
						if (s.IndexOf("<?xml")>-1) rc=ExtensionID.Vs.Limewire.MetaSearch;
					break;
			}
			return rc;
		}


		public static IExtension Load(BufferOffset bo, string location)
		{
			ExtensionLegacy rc=new ExtensionLegacy();
			rc.boData=new BufferOffset(bo);
			// Example: the bytes 'a','b','c',28,'d' give size 3. With no 28 and no zero byte, the
			// whole buffer stays.
			int len=rc.boData.IndexOf((byte)28);
			if (-1==len) len=rc.boData.IndexOf((byte)0);
			if (-1==len) len=rc.boData.size;
			len=Math.Min(len, rc.boData.size);
			rc.boData.size=len;
			rc.ID_p=rc.TasteID(location);
			return rc;
		}

		public static IExtension Create(ExtensionDataBase ed)
		{
			return Create(ed.GetRawData(), ed.ID_get(), null);
		}

		public static IExtension Create(string s, ExtensionID ID, string location)
		{
			return Create(new BufferOffset(Raw.String2Buf(s)), ID, location);
		}

		public static IExtension Create(BufferOffset bo, ExtensionID ID, string location)
		{
			ExtensionLegacy rc=new ExtensionLegacy();
			rc.boData=new BufferOffset(bo);
			rc.ID_p=ID;
			return rc;
		}

		public override bool Validate()
		{
			return true;
		}
	}
}
