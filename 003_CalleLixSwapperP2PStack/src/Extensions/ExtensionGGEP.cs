/*
 * Reads and writes GGEP extension blocks: a magic byte 0xC3 followed by extensions, each with a
 * flags byte, an ID, a variable-width data length and the payload. Load parses one extension from
 * a received buffer, and LoadMany walks a series until the LastExtension flag. Create builds one
 * extension from extension data, compressing and COBS-encoding the payload as needed, and
 * WriteMany serializes a series. Header fields are read and written directly in boHeader, so
 * setters change the bytes that Write later copies out. boData reverses the encoding and
 * compression flagged in the header.
 */
using System;
using System.Collections;
using System.Xml;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
	/// <summary>
	/// First attempt to refactor out the GGEP part of the extensions. 
	/// </summary>
	public class ExtensionGGEP : ExtensionBase
	{
      public class Vs
      {
         public const string
            Version = "0.5";

         public const byte
            MagicDefault = 0xC3,
            MinExtensionHeaderAndDataSize = 2,
            MaxHeaderLenNoID = 5;

         /// <summary>
         /// Output limit passed to the decompression step in boData: 64 × 1024 = 65536 bytes.
         /// </summary>
         public const int
            UncompressedMaxLen = 64 * 1024; // 64kb

         public static bool
            On = true;

         public Vs()
         {
         }
      }
		
		protected ExtensionGGEP()
		{
		}

      /// <summary>
      /// Given a BufferOffset, try to figure out if it is likely a GGEP extension series
      /// </summary>
      public static bool Taste(BufferOffset bo)
      {
         // Only the first byte is checked, so any buffer starting with 0xC3 counts as likely GGEP;
         // bo must hold at least one byte.
         return Vs.MagicDefault == bo.GetByte(0); 
      }

		public enum Compression : int
		{
			None = 0,
			Deflate = 0x01
		}

      public enum Encoding : int
      {
         None = 0,
         COBS = 0x01
      }

      /// <summary>
      /// Layout of the flags byte: bit 7 marks the last extension, bit 6 COBS encoding, bit 5
      /// Deflate compression, bit 4 is reserved and must be 0 for Validate to pass, and bits 0 to 3
      /// hold the ID length.
      /// </summary>
      [Flags]
      public enum Flags : byte
      {
         LastExtension = 0x80,
         Encoding = 0x40,
         Compression = 0x20,
         ReservedMask = 0x10,
         IDLenMask = 0xF
      }

      protected sealed class Offsets
      {
         public const int
            Flags = 0,
            ID = 1;
         
         private Offsets()
         {
         }
      }

      /// <summary>
      /// Each of these properties tests or sets a single bit of flags, which is the first header
      /// byte; setting one leaves the other bits unchanged.
      /// </summary>
      public Encoding encoding
      {
         get
         {
            return (this.flags & Flags.Encoding) != Flags.Encoding
                      ? Encoding.None
                      : Encoding.COBS;
         }
         set
         {
            this.flags = (Flags)(value == Encoding.COBS
               ? (byte)this.flags | (byte)Flags.Encoding
               : (byte)this.flags & ~((byte)Flags.Encoding));
         }
      }

      public Compression compression
      {
         get
         {
            return (this.flags & Flags.Compression) != Flags.Compression
                      ? Compression.None
                      : Compression.Deflate;
         }

         set
         {
            this.flags = (Flags)(value == Compression.Deflate
                                    ? (byte)this.flags | (byte)Flags.Compression
                                    : (byte)this.flags & ~((byte)Flags.Compression)); 
         }
      }

      public bool LastExtension
      {
         get
         {
            return (byte)Flags.LastExtension == ((byte)this.flags & (byte)Flags.LastExtension);
         }

         set
         {
            this.flags = (Flags)((byte)(value
                                   ? (byte)this.flags | (byte)Flags.LastExtension
                                   : (byte)this.flags & ~((byte)Flags.LastExtension)));
         }
      }

      /// <summary>
      /// The ID length lives in the low four bits, so values must be 0 to 15; the setter clears
      /// those bits and then ORs in the value.
      /// </summary>
      public ushort ExtensionIDLength
      {
         get
         {
            return (ushort)((byte)this.flags & (byte)Flags.IDLenMask);
         }

         set
         {
            this.flags = (Flags)(((byte)this.flags & ~(byte)Flags.IDLenMask)
                                  | (byte)value);
         }
      }

	  public Flags flags
	  {
		 get
		 {
			return (Flags)boHeader.GetByte(Offsets.Flags);
		 }
		 
         set
		 {
			boHeader.SetByte(Offsets.Flags, (byte)value);
		 }
	  }

      internal ExtensionID
         ID_p = null;

      /// <summary>
      /// Decoded once from the header bytes after the flags byte and cached; Load replaces the
      /// cache with the result of emap.KnownIDfromNetID.
      /// </summary>
      public override ExtensionID ID
	  {
         get
         {
            if(null==this.ID_p)
            {
               this.ID_p = new ExtensionID(boHeader.GetBytes(Offsets.ID, ExtensionIDLength));
            }

            return ID_p;
         }
      }

      /// <summary>
      /// Writes the length into flags and the ID bytes right after the flags byte. ID_p is not
      /// updated, so this must run before ID is first read, as it does in Create.
      /// </summary>
      public void ExtensionID_set(ExtensionID val)
	  {
		 ExtensionIDLength = (ushort)val.ID.Length;
		 val.ID.CopyTo(boHeader.buffer, boHeader.offset + Offsets.ID);
	  }

      /// <summary>
      /// Position of the length field: one flags byte plus the ID bytes, so 3 for the two-byte ID
      /// "UP".
      /// </summary>
      public int OffsetDataLength
      {
         get
         {
            return ID.ID.Length + 1;
         }
      }

	  /// <summary>
	  /// Full header size: OffsetDataLength plus the out value of GGEPMungedLength.Read. For a
	  /// two-byte ID and an out value of 1, this gives 4.
	  /// </summary>
	  public ushort HeaderSize
	  {
		 get
		 {
            ushort r = 0;
            
            GGEPMungedLength.Read(boHeader.buffer, boHeader.offset + OffsetDataLength, out r);
            
            return (ushort)(r + OffsetDataLength);
		 }
	  }

      /// <summary>
      /// The value returned by GGEPMungedLength.Read; its out value is discarded here and used by
      /// HeaderSize instead.
      /// </summary>
      public uint LengthData
      {
         get
         {
            ushort
               headerlength;

            return GGEPMungedLength.Read(
               boHeader.buffer, 
               boHeader.offset + OffsetDataLength, 
               out headerlength);
         }

         set
         {
            GGEPMungedLength.Write(
               boHeader.buffer, 
               boHeader.offset + OffsetDataLength, 
               value);
         }
      }

      /// <summary>
      /// Set by Load when the header claims more payload than the buffer holds; Validate then
      /// rejects the extension.
      /// </summary>
      private bool
         ClaimedSizeGreaterThanAvailableBuffer;

      public override void PersistAttributeValuePairs(XmlTextWriter w)
      {
         base.PersistAttributeValuePairs(w);
         w.WriteAttributeString("Encoding", this.encoding.ToString());
         w.WriteAttributeString("Compression", this.compression.ToString());
         w.WriteAttributeString("LastExtension", this.LastExtension.ToString());
         w.WriteAttributeString("ExtensionIDLength", this.ExtensionIDLength.ToString());
         w.WriteAttributeString("LengthData", this.LengthData.ToString());
      }

		/// <summary>
		/// Bytes this extension takes on the wire; LoadMany uses it to step to the next extension,
		/// and Write returns it.
		/// </summary>
		public override int TotalLength
		{
			get
			{
				return HeaderSize + boRawData.size;
			}
		}

		/// <summary>
		/// Header and raw payload are copied back to back, so buf needs TotalLength free bytes from
		/// offset.
		/// </summary>
		public override int Write(byte[] buf, int offset)
		{
         Array.Copy(boHeader.buffer, boHeader.offset, buf, offset, HeaderSize);
			Array.Copy(boRawData.buffer, boRawData.offset, buf, offset + HeaderSize, boRawData.size);
         return TotalLength;
		}

		protected BufferOffset
            boHeader_p;

      protected BufferOffset boHeader { get { return this.boHeader_p; } set { this.boHeader_p = value; } }

      private BufferOffset
         boRawData_p;

		/// <summary>
		/// The setter also writes the size, cast to ushort, into the header length field, so
		/// HeaderSize and Write stay in step with the payload.
		/// </summary>
		protected BufferOffset boRawData
		{
         get
         {
            return boRawData_p;
         }

         set
         {
            this.boRawData_p = value;
            this.LengthData = (ushort)this.boRawData_p.size;
         }
		}
		
      /// <summary>
      /// Undoes the steps of boData_set in reverse order: COBS decoding first, then the Deflate
      /// flag is handled by Compression.Deflate with output limited to Vs.UncompressedMaxLen. The
      /// work is redone on every access.
      /// </summary>
      protected BufferOffset boData
      {
         get
         {
            var
               bo = this.boRawData;

            switch (this.encoding)
            {
               case Encoding.COBS:
                  bo = ZALDETOR.COBS.Decode(bo.buffer, bo.offset, bo.size);
               break;
               case Encoding.None:
               break;
            }

            switch (this.compression)
            {
               case Compression.Deflate:
                  bo = new BufferOffset(P2PStack.Compression.Deflate(bo.buffer, bo.offset, bo.size, Vs.UncompressedMaxLen));
               break;
               case Compression.None:
               break;
            }

            return bo;
         }
      }

      /// <summary>
      /// Clears both flags first, so a payload stays plain unless a step below applies. Payloads
      /// over 192 bytes are compressed, and the result is kept only when it is under 75%: 400 bytes
      /// compressing to 290 keeps Deflate, to 310 does not. When encodeNul is true and a zero byte
      /// remains, COBS encoding is applied and flagged. The final assignment updates the length
      /// field.
      /// </summary>
      protected void boData_set(BufferOffset val, bool encodeNul)
      {
         var
            bo = val;

         this.flags = (Flags)((byte)this.flags & (~((byte)Flags.Encoding | (byte)Flags.Compression)));

         if (bo.size > 192)
         {
            var
               boComp = new BufferOffset(P2PStack.Compression.Compress(bo.buffer, bo.offset, bo.size));

            if (boComp.size < .75 * bo.size)
            {
               bo = boComp;
               this.compression = Compression.Deflate;
            }
         }

         if (encodeNul)
         {
            if(-1 != bo.IndexOf((byte)0))
            {
               bo = ZALDETOR.COBS.Encode(bo.buffer, bo.offset, bo.size);
               this.encoding = Encoding.COBS;
            }
         }

         this.boRawData = bo;
      }

      public override BufferOffset DataAsByte()
      {
         return this.boData;
      }

      /// <summary>
      /// Returns just the header.
      /// </summary>
      public override BufferOffset Header()
      {
         return this.boHeader;
      }

      public static ExtensionGGEP Load(BufferOffset raw)
      {
         ExtensionGGEP
            ext = null;

         ext = new ExtensionGGEP();
         // boHeader and dataBo are views built from raw; boHeader is cut to HeaderSize and dataBo
         // is advanced to start right after it.
         ext.boHeader = new BufferOffset(raw);
         ext.boHeader.size = ext.HeaderSize;

			BufferOffset
            dataBo = new BufferOffset(raw);
         
         dataBo.Advance((int)ext.HeaderSize);

         // Recorded before dataBo.size is forced to the claimed length, so an overlong claim is
         // caught by Validate rather than here.
         ext.ClaimedSizeGreaterThanAvailableBuffer = ext.LengthData > dataBo.size;
         
         dataBo.size = (int)ext.LengthData;
         // Assigns the field, not the property, so the received header bytes are not rewritten.
         ext.boRawData_p = dataBo;

         ext.ID_p = emap.KnownIDfromNetID(ext.ID);

			return ext;
      }

      /// <summary>
      /// bo must start at the magic byte and is advanced past each accepted extension. Extensions
      /// are appended to a until one has LastExtension set (returns true) or one fails Validate
      /// (returns false). Entries added before a failure stay in a.
      /// </summary>
      public static bool LoadMany(BufferOffset bo, ArrayList a)
      {
         /* Skip the first byte, as it is the magic number (0xC3) */

         ExtensionGGEP ext;
         bo.Advance(1);
         
         do
         {
            ext = Load(bo);

            if (ext.Validate())
            {
               a.Add(ext);
               bo.Advance(ext.TotalLength);
            }
            else
            {
               return false;
            }
         } while (!ext.LastExtension);

         return true;
      }

      public static IExtension Create(IExtensionData ed, string location)
      {
         return Create(ed.GetRawData(), ed.ID_get(), location);
      }

      public static IExtension Create(string s, ExtensionID ID, string location)
      {
         return Create(new BufferOffset(Raw.String2Buf(s)), ID, location);
      }

      public static IExtension Create(BufferOffset bo, ExtensionID ID, string location)
      {
         ExtensionGGEP
            ext = null;

         try
         {
            ext = new ExtensionGGEP();
            // The header buffer is sized as MaxHeaderLenNoID (5) plus the ID length.
            ext.boHeader = new BufferOffset(new byte[(int)Vs.MaxHeaderLenNoID + ID.ID.Length]);
            ext.ExtensionID_set(ID);

            bo = new BufferOffset(bo);

            // Only the "QHFile" location asks for zero bytes to be removed by COBS encoding.
            ext.boData_set(bo, "QHFile" == location);
         }
         catch (Exception ex)
         {
            // Exceptions are published rather than thrown, and whatever object was built so far is
            // returned.
            Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
         }

         return ext;
      }

      /// <summary>
      /// Writes the magic byte, then each ExtensionGGEP in order, skipping other kinds. nGGEP must
      /// equal the number of GGEP items: it is counted down, and the item that brings it to 0 gets
      /// LastExtension. With 2, the first is written with the flag clear and the second with it
      /// set. Returns the bytes written, including the magic byte.
      /// </summary>
      public static int WriteMany(byte[] buf, int offset, ICollection extensions, int nGGEP)
      {
         int
            offsetBeg = 1;

         buf[offset] = Vs.MagicDefault;

         ExtensionGGEP
            ggep;

         foreach (IExtension ext in extensions)
         {
            if (ext is ExtensionGGEP)
            {
               ggep = (ExtensionGGEP)ext;

               nGGEP--;
               ggep.LastExtension = 0 == nGGEP;
               
               offsetBeg += ggep.Write(buf, offset + offsetBeg);
            }
         }

         return offsetBeg;
      }

      public override bool Validate()
      {
         try
         {
            // Rejects an overlong length claim, a set reserved bit or a total under 2 bytes.
            if ((ClaimedSizeGreaterThanAvailableBuffer)
               || (this.flags & Flags.ReservedMask) != 0
               || this.TotalLength < Vs.MinExtensionHeaderAndDataSize)
            {
               return false;
            }

            // Reading boData runs decoding and decompression, so a payload that fails either makes
            // this method return false through the catch.
            var
               bo = this.boData;

            return true;
         }
         catch (Exception)
         {
         }

         return false;
      }
	}
}
