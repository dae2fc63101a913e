/*
 * Holds a Route payload as a raw byte buffer whose first byte selects the variant. A Reset carries
 * a table length and an infinity byte. A Patch carries sequence fields, a compressor id, an entry
 * width and trailing data. Every property reads or writes bRaw in place, so a Route wrapped around
 * received bytes and one built field by field share the same layout. DataPlain joins the data of
 * several Patch routes and passes it through Compression.Deflate when their shared compressor is
 * Deflate. Validate2 checks the ranges for each variant.
 */
namespace CalleLix.Swapper.P2PStack
{
	using System;
	using System.Text;
	using System.Collections;
	using System.Security.Cryptography;

	using CalleLix.ZALDETOR;
	using CalleLix.ZALDETOR.Streams;

	using Microsoft.ApplicationBlocks.ExceptionManagement;
	using System.Threading;


	/// <summary>
	/// This class defines the 'Route' payload.
	/// </summary>
	public class Route : Payload
	{
		[Serializable]
		public class RouteException : P2PStackException
		{
			public RouteException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// Byte positions within bRaw. The two variants reuse positions, so offset 1 is TableLength
		/// (bytes 1-4) or SeqNo, and offset 5 is Infinity or the start of Data, depending on
		/// Variant.
		/// </summary>
		protected sealed class Offsets
		{
			public const int Variant = 0;
			public const int TableLength = 1;
			public const int Infinity = 5;

			public const int SeqNo = 1;
			public const int SeqSize = 2;
			public const int Compressor = 3;
			public const int EntryBits = 4;
			public const int Data = 5;

			private Offsets() { }
		}

		public enum Variant : int
		{
			Reset = 0x00,
			Patch = 0x01
		}

		public enum Compressor : int
		{
			None = 0x00,
			Deflate = 0x01
		}

		/// <summary>
		/// Upper bound for a Reset table length, also passed to Compression.Deflate in DataPlain.
		/// </summary>
		public const int UncompressedMaxLen = 147456;

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("<Route Variant=\"{0}\"", this.variant);
			switch (this.variant)
			{
				case Variant.Reset:
					sb.AppendFormat(" TableLength=\"{0}\" Infinity=\"{1}\" />", this.TableLength, this.Infinity);
					break;
				case Variant.Patch:
					sb.AppendFormat(" SeqNo=\"{0}\" SeqSize=\"{1}\"", this.SeqNo, this.SeqSize);
					sb.AppendFormat(" EntryBits=\"{0}\" Compressor=\"{1}\"", this.EntryBits, this.compressor);
					// Reports the data length; a hex dump of the data then follows on its own
					// line.
					sb.AppendFormat(" DataRaw=\"{0}\">", this.DataRaw.size);
					BufferOffset data = this.DataRaw;
					sb.AppendFormat("\n\t{0}", CalleLix.ZALDETOR.Raw.Buf2HexString(data.buffer, data.offset, data.size, false, false));
					sb.Append("\n</Route>");
					break;
				default:
					sb.Append("/>");
					break;
			}
			return sb.ToString();
		}

		public override DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return DescriptorHeader.PayloadDescriptor.Route;
		}
		public static long TotalCreated;

		/// <summary>
		/// Wraps the given array as is; its contents are neither copied nor checked here.
		/// </summary>
		public Route(byte[] bRaw)
		{
			Interlocked.Increment(ref Route.TotalCreated);
			this.bRaw = bRaw;
		}

		public Route(byte Infinity, int TableLength)
		{
			Interlocked.Increment(ref Route.TotalCreated);
			// Six bytes: the variant, a four-byte TableLength at offsets 1-4, and Infinity at 5.
			this.bRaw = new byte[6];
			this.variant = Variant.Reset;
			this.TableLength = TableLength;
			this.Infinity = Infinity;
		}
		
		public Route(byte SeqNo, byte SeqSize, Compressor compressor, byte EntryBits, byte[] DataRaw, int offset, int Length)
		{
			Interlocked.Increment(ref Route.TotalCreated);
			// Five header bytes followed by Length data bytes; for example, Length 10 gives a
			// 15-byte buffer.
			this.bRaw = new byte[Offsets.Data + Length];
			this.variant = Variant.Patch;
			this.SeqNo = SeqNo;
			this.SeqSize = SeqSize;
			this.compressor = compressor;
			this.EntryBits = EntryBits;
			this.DataRaw_set(DataRaw, offset, Length);
		}

		#region Properties
		public Variant variant
		{
			get
			{
				return (Variant)this.bRaw[Offsets.Variant];
			}
			set
			{
				this.bRaw[Offsets.Variant] = (byte)value;
			}
		}

		public int TableLength
		{
			get
			{
				return CalleLix.ZALDETOR.Raw.ReadInt32FromBuf(this.bRaw, Offsets.TableLength);
			}
			set
			{
				CalleLix.ZALDETOR.Raw.WriteInt32ToBuf(this.bRaw, Offsets.TableLength, value);
			}
		}

		public byte Infinity
		{
			get
			{
				return this.bRaw[Offsets.Infinity];
			}
			set
			{
				this.bRaw[Offsets.Infinity] = value;
			}
		}

		public byte SeqNo
		{
			get
			{
				return this.bRaw[Offsets.SeqNo];
			}
			set
			{
				this.bRaw[Offsets.SeqNo] = value;
			}
		}

		public byte SeqSize
		{
			get
			{
				return this.bRaw[Offsets.SeqSize];
			}
			set
			{
				this.bRaw[Offsets.SeqSize] = value;
			}
		}

		public byte EntryBits
		{
			get
			{
				return this.bRaw[Offsets.EntryBits];
			}
			set
			{
				this.bRaw[Offsets.EntryBits] = value;
			}
		}

		public Compressor compressor
		{
			get
			{
				return (Compressor)this.bRaw[Offsets.Compressor];
			}
			set
			{
				this.bRaw[Offsets.Compressor] = (byte)value;
			}
		}

		protected void DataRaw_set(byte[] buf, int offset, int length)
		{
			Array.Copy(buf, offset, this.bRaw, Offsets.Data, length);
		}

		/// <summary>
		/// Everything from offset 5 to the end of bRaw, as a view over the same array.
		/// </summary>
		private BufferOffset DataRaw
		{
			get
			{
				return new BufferOffset(this.bRaw, Offsets.Data, this.bRaw.Length - Offsets.Data);
			}
		}

		/// <summary>
		/// Concatenates the data of the given Patch routes in list order, after checking that they
		/// all use one compressor. Example: sizes 3 and 5 give a total of 8, which differs from the
		/// last size of 5, so an 8-byte array is filled with the first patch at 0 and the second at
		/// 3. When the total equals the last route's size, as with a single patch, that slice is
		/// used without copying.
		/// </summary>
		public static BufferOffset DataPlain(IList Patches)
		{
			int nTotalLength = 0;
			BufferOffset boLast = null;
			Route rLast = null;
			foreach (Route r in Patches)
			{
				if (rLast!=null && rLast.compressor!=r.compressor) {
					throw new RouteException("Mismatched compressors");
				}
				boLast = r.DataRaw;
				nTotalLength += boLast.size;
				rLast = r;
			}
			if (nTotalLength!=boLast.size)
			{
				byte[] bNew = new byte[nTotalLength];
				nTotalLength = 0;
				foreach (Route r in Patches)
				{
					r.DataRaw.CopyTo(bNew, nTotalLength);
					nTotalLength += r.DataRaw.size;
				}
				boLast = new BufferOffset(bNew);
			}
			// Uses the last route's compressor, which the loop above has matched against every
			// route.
			switch (rLast.compressor)
			{
				case Compressor.None:
					return boLast;
				case Compressor.Deflate:
					byte[] d = Compression.Deflate(boLast.buffer, boLast.offset, boLast.size, UncompressedMaxLen);
					return new BufferOffset(d);
			}
			throw new RouteException("Unknown compressor");
		}
		#endregion


		/// <summary>
		/// A Patch needs non-empty data and EntryBits of 4 or 8 before the base checks run. A Reset
		/// needs TableLength from 16384 to UncompressedMaxLen inclusive. Any other variant byte
		/// throws instead of returning false.
		/// </summary>
		protected override bool Validate2()
		{
			switch (this.variant)
			{
				case Route.Variant.Patch:
					if (this.DataRaw.size==0) return false;
					if (4==this.EntryBits || 8==this.EntryBits) return base.Validate2();
					return false;
				case Route.Variant.Reset:
					if (this.TableLength>UncompressedMaxLen) return false;
					if (this.TableLength<16384) return false;
					return true;
				default:
					throw new P2PStackException(String.Format("Unhandled Variant {0}", variant));
			}
		}
	}
}
