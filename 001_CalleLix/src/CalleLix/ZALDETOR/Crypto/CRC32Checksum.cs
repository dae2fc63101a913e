/*
 * Keeps a running CRC-32 that each Update extends over more bytes, with Checksum readable at any
 * point. The table is built once per process from the reflected polynomial and then shared by
 * every instance.
 */
using System;

namespace CalleLix.ZALDETOR.Crypto
{
	/// <summary>
	/// Running CRC-32 (IEEE 802.3, the one of zip and PNG); "123456789" gives 0xCBF43926.
	/// </summary>
	public class CRC32Checksum : IChecksum
	{
		private static readonly uint[] Table = CreateTable();

		private static uint[] CreateTable()
		{
			uint[] t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
				}
				t[n] = c;
			}
			return t;
		}

		private uint crc = 0;

		public CRC32Checksum()
		{
		}

		public long Checksum
		{
			get { return crc; }
		}

		public void Update(byte[] buf, int offset, int length)
		{
			// Inverting on entry and again on exit lets calls chain, so two Updates over the
			// halves of a buffer give the same result as one Update over the whole.
			uint c = ~crc;
			for (int i = offset; i < offset + length; i++)
			{
				c = Table[(c ^ buf[i]) & 0xFF] ^ (c >> 8);
			}
			crc = ~c;
		}
	}
}
