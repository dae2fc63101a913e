using System.Text;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// Bye payload (descriptor 0x02): a 2-byte little-endian code, then the message text ending
	/// with a zero byte. Sent with TTL 1 just before the sender closes the link.
	/// </summary>
	public class Bye : Payload
	{
		public static long TotalCreated;
		protected sealed class Offsets
		{
			public const int Code = 0;
			public const int Message = 2;
			private Offsets() { }
		}
		public static readonly int SpecLength = 2;

		/// <summary>
		/// Codes as in HTTP: 2xx a normal close, 4xx the peer did something wrong, 5xx a local
		/// problem. The numbers are those of the Gnutella 0.6 Bye message where it names the same
		/// reason (200 shutdown, 405 activity timeout, 406 no reply to alive pings, 500 internal
		/// error, 502 send queue full); 412 is a security violation, as ConnectionGnutellaGnet
		/// counts it.
		/// </summary>
		public enum Codes
		{
			NormalShutdown = 200,
			AppShutdown = 200,
			RequestSatisfied = 201,
			StatusChange = 202,
			InvalidPayload = 400,
			AccessForbidden = 403,
			InactivityTimeout = 405,
			NoPingResponse = 406,
			ExcessiveMessages = 409,
			SecurityViolation = 412,
			PayloadSize = 413,
			UnknownMessages = 415,
			InternalServerError = 500,
			SendQueueFull = 502,
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append("<Bye");
			sb.AppendFormat(" Code=\"{0}\"", Code);
			sb.AppendFormat(" Message=\"{0}\"", Message);
			sb.Append(" />");
			return sb.ToString();
		}

		/// <summary>
		/// Takes the received buffer as given.
		/// </summary>
		public Bye(byte[] bRaw)
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			this.bRaw = bRaw;
		}

		public Bye(Codes code, string message)
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			byte[] text = Raw.String2Buf(null == message ? "" : message);
			// The last byte stays 0 as the terminator.
			this.bRaw = new byte[SpecLength + text.Length + 1];
			Raw.WriteUInt16ToBuf(bRaw, Offsets.Code, (ushort)code);
			text.CopyTo(bRaw, Offsets.Message);
		}

		public int Code
		{
			get { return Raw.ReadUInt16FromBuf(bRaw, Offsets.Code); }
		}

		/// <summary>
		/// The text up to the first zero byte; a peer that leaves the terminator out still gets
		/// its whole text read.
		/// </summary>
		public string Message
		{
			get
			{
				int end = System.Array.IndexOf(bRaw, (byte)0, Offsets.Message);
				if (end < 0) end = bRaw.Length;
				return Raw.Buf2String(bRaw, Offsets.Message, end - Offsets.Message);
			}
		}

		protected override bool Validate2()
		{
			return bRaw.Length >= SpecLength && base.Validate2();
		}

		public override DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return DescriptorHeader.PayloadDescriptor.Bye;
		}
	}
}
