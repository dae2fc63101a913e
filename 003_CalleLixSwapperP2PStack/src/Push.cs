/*
 * Holds a Push payload laid out as a 16-byte servent ID, a 4-byte file index, a 4-byte IPv4
 * address and a 2-byte port, followed by optional extensions. Every property reads and writes at a
 * fixed offset in bRaw. Both constructors give the object its own buffer: one copies the input,
 * the other allocates a zeroed 26-byte block.
 */
using System.Collections;
using System.Text;
using System.Net;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Extensions;

namespace CalleLix.Swapper.P2PStack
{
	public class Push : Payload
	{
		public static long TotalCreated;
		/// <summary>
		/// The offsets add up to a 26-byte fixed block. Extensions start right after it, at
		/// SpecLength.
		/// </summary>
		protected sealed class Offsets
		{
			public const int ServentId = 0;
			public const int FileIndex = 16;
			public const int Addr = 20;
			public const int Port = 24;
			public const int Extensions = 26;
			private Offsets() { }
		}
		public static readonly int SpecLength = 26;
		
		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append("<Push");
			sb.AppendFormat(" EndPoint=\"{0}\"",Format.Host(IPEndPoint));
			sb.AppendFormat(" FileIndex=\"{0}\"",FileIndex);
			sb.AppendFormat(" ServentId=\"{0}\"",ZALDETOR.Base16.Encode(ServentId));
			if(Extensions.Count>0)
			{
				sb.Append(">\n");
				sb.Append(Format.Indent(ExtensionBase.PrintMany(Extensions)));
				sb.Append("\n</Push>");
			}
			else
			{
				sb.Append(" />");
			}
			return sb.ToString();
		}

		protected override ICollection ExtensionsGet()
		{
			if(bRaw.Length>SpecLength)
			{
				BufferOffset bo=new BufferOffset(bRaw);
				bo.Advance(SpecLength);
				return ExtensionBase.LoadMany(bo,"Push");
			}
			else return Stuff.Empty.listEmpty;
		}

		public Push(byte[] bRaw)
		{
            System.Threading.Interlocked.Increment(ref TotalCreated);
            // The input is copied, so later changes to the caller's array do not affect this
            // payload.
            this.bRaw = new byte[bRaw.Length];
            bRaw.CopyTo(this.bRaw, 0);
		}
		
		public Push()
		{
            System.Threading.Interlocked.Increment(ref TotalCreated);
            // All fields start as zero bytes, with no extensions, until the setters fill them.
            this.bRaw = new byte[SpecLength];
		}
		
		public byte[] ServentId
		{
            get
            {
                // Returns a fresh 16-byte copy. Changing the result leaves bRaw untouched.
                byte[] r = new byte[16];
                System.Array.Copy(bRaw, 0, r, 0, 16);
                return r;
            }
            set
            {
                // Anything other than exactly 16 bytes is rejected before bRaw is written.
                if (null==value || 16!=value.Length) throw new System.ArgumentException("ServentId MUST be 16 bytes");
                value.CopyTo(bRaw,0);
            }
		}
		
		public BufferOffset ServentIdBO
		{
            // Describes the ID as buffer, offset and size, the form PushRouteTable hashes to look
            // up routes.
            get{ return new BufferOffset(bRaw, 0, 16); }
		}


		public int FileIndex
		{
			get
			{
				return Raw.ReadInt32FromBuf(bRaw, Offsets.FileIndex);
			}
			set
			{
				Raw.WriteInt32ToBuf(bRaw,Offsets.FileIndex,value);
			}
		}

        private System.Net.IPEndPoint ipEndPoint = null;
		public System.Net.IPEndPoint IPEndPoint
		{
			get 
			{
				// The endpoint is decoded on first read only. The setter refreshes both the cache
				// and the buffer.
				if (null==ipEndPoint)
				{
					ipEndPoint = ServentGnutella.ReadGnutellaFormattedIPEndPoint(bRaw, Push.Offsets.Addr, Push.Offsets.Port);
				}
				return ipEndPoint;
			}
			set
			{
                ipEndPoint = value;
                ServentGnutella.WriteGnutellaFormattedIPEndPoint(value, bRaw, Push.Offsets.Addr, Push.Offsets.Port);
			}
		}

		public override DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return DescriptorHeader.PayloadDescriptor.Push;
		}
	}
}
