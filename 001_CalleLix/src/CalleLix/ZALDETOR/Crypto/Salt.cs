using System;
using System.Security.Cryptography;

namespace CalleLix.ZALDETOR.Crypto
{
	/// <summary>
	/// Random bytes from a cryptographic generator.
	/// </summary>
	public sealed class Salt
	{
		private Salt()
		{
		}

		public sealed class Vs
		{
			private Vs()
			{
			}

			public static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
			/// <summary>
			/// Length of RandomBuf.
			/// </summary>
			public static int RandomBufLength = 16;
		}

		/// <summary>
		/// A fresh random buffer of Vs.RandomBufLength bytes on every read.
		/// </summary>
		public static byte[] RandomBuf
		{
			get { return CreateRandomBuf(Vs.RandomBufLength); }
		}

		public static byte[] CreateRandomBuf(int len)
		{
			byte[] b = new byte[len];
			Vs.rng.GetBytes(b);
			return b;
		}

		public static byte[] CreateRandomBuf(uint len)
		{
			return CreateRandomBuf((int)len);
		}

		public static Guid CreateGuid()
		{
			return new Guid(CreateRandomBuf(16));
		}
	}
}
