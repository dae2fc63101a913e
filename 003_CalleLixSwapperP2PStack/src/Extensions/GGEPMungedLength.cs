/*
 * Encodes and decodes a length field of one to three bytes, each carrying six data bits, with the
 * most significant group first. Every byte before the last has 0x80 set, and the last byte has
 * 0x40 set. Read stops at the 0x40 bit, and Write picks the shortest form.
 */
using System;
using System.Diagnostics;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
	public sealed class GGEPMungedLength
	{
		private GGEPMungedLength() { }

		private sealed class Vs
		{
			private Vs() { }
			public static readonly int Bytes1=(int)Math.Pow(2, DataBits);
			public static readonly int Bytes2=(int)Math.Pow(2, 2*DataBits);
			public static readonly int Bytes3=(int)Math.Pow(2, 3*DataBits);

			public const byte Continue=0x80;
			public const byte Last=0x40;
			public const byte DataMask=0x3F;
			public const byte DataBits=6;
			public const int MaxBytes=3;
		}

		/// <summary>
		/// fieldlen returns the bytes consumed. Example: 0x81,0x40 gives 1&lt;&lt;6|0 = 64 in 2
		/// bytes. Read throws after three bytes without 0x40, or at the end of the buffer.
		/// </summary>
		public static uint Read(byte[] buffer, int offset, out ushort fieldlen)
		{
			ushort flen=0;
			uint rc=0;
			byte b;
			do
			{
				if (flen>=Vs.MaxBytes || offset+flen>=buffer.Length)
					throw new IndexOutOfRangeException("Invalid GGEP length field");
				b=buffer[offset+flen++];
				rc=rc<<Vs.DataBits|((uint)b&Vs.DataMask);
			}
			while (Vs.Last!=(b&Vs.Last));
			fieldlen=flen;
			return rc;
		}

		/// <summary>
		/// Only the low 18 bits are written. Example: 100 = 1*64+36 gives 0x81, 0x64.
		/// </summary>
		public static ushort Write(byte[] buffer, int offset, uint val)
		{
			if (val<Vs.Bytes1)
			{
				buffer[offset+0]=(byte)((val&Vs.DataMask)|Vs.Last);
				return 1;
			}
			if (val<Vs.Bytes2)
			{
				buffer[offset+1]=(byte)((val&Vs.DataMask)|Vs.Last);
				buffer[offset+0]=(byte)(((val>>Vs.DataBits)&Vs.DataMask)|Vs.Continue);
				return 2;
			}
			buffer[offset+2]=(byte)((val&Vs.DataMask)|Vs.Last);
			buffer[offset+1]=(byte)(((val>>Vs.DataBits)&Vs.DataMask)|Vs.Continue);
			buffer[offset+0]=(byte)(((val>>(2*Vs.DataBits))&Vs.DataMask)|Vs.Continue);
			return 3;
		}


		/// <summary>
		/// Compiled only in DEBUG builds. The calls after the loop check the boundary values 0, 63,
		/// 64, 4095, 4096 and 262143.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Test()
		{
			byte[] buf=new byte[10];
			for (int i=Vs.Bytes3-1; i>=0; i--) Write(buf, 0, (ushort)i);
			ushort len=Write(buf, 0, 0);
			CompareHelpers.Compare(new byte[]{Vs.Last}, buf, 1);
			len=Write(buf, 0, (uint)(Vs.Bytes1-1));
			CompareHelpers.Compare(new byte[]{(byte)(Vs.Last|Vs.DataMask)}, buf, 1);
			len=Write(buf, 0, (uint)Vs.Bytes1);
			CompareHelpers.Compare(new byte[]{Vs.Continue|1, 0|Vs.Last}, buf, 1);
			len=Write(buf, 0, (uint)(Vs.Bytes2-1));
			CompareHelpers.Compare(new byte[]{Vs.Continue|0x3F, 0x3F|Vs.Last}, buf, 1);
			len=Write(buf, 0, (uint)Vs.Bytes2);
			CompareHelpers.Compare(new byte[]{Vs.Continue|1, Vs.Continue|0, 0|Vs.Last}, buf, 1);
			len=Write(buf, 0, (uint)(Vs.Bytes3-1));
			CompareHelpers.Compare(new byte[]{Vs.Continue|0x3F, Vs.Continue|0x3F, Vs.Last|0x3F}, buf, 1);
		}
	}
}
