using System;
using System.Collections;
using System.Net;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Hash codes over content (FNV-1a), for byte arrays and endpoints used as keys.
	/// </summary>
	public sealed class HashCodes
	{
		private HashCodes()
		{
		}

		/// <summary>
		/// Hashes every byte; null gives 0.
		/// </summary>
		public static int GetHashCode(byte[] buf)
		{
			return (buf == null) ? 0 : GetHashCode(buf, 0, buf.Length, true);
		}

		public static int GetHashCode(byte[] buf, bool everyByte)
		{
			return GetHashCode(buf, 0, buf.Length, everyByte);
		}

		/// <summary>
		/// With everyByte false, a long section is sampled at no more than 32 evenly spaced bytes
		/// (plus its length), which is quicker but lets more sections collide.
		/// </summary>
		public static int GetHashCode(byte[] buf, int offset, int size, bool everyByte)
		{
			int step = (everyByte || size <= 32) ? 1 : size / 32;
			uint h = 2166136261;
			for (int i = 0; i < size; i += step)
			{
				h = (h ^ buf[offset + i]) * 16777619;
			}
			if (step > 1)
			{
				h = (h ^ (uint)size) * 16777619;
			}
			return (int)h;
		}

		/// <summary>
		/// Endpoints with equal address and port give equal codes.
		/// </summary>
		public static int GetHashCode(IPEndPoint ipep)
		{
			byte[] a = ipep.Address.GetAddressBytes();
			return GetHashCode(a) ^ (ipep.Port * 16777619);
		}

		/// <summary>
		/// For Hashtables keyed by byte[] (with Comparers.ComparerArray). A length other than -1
		/// hashes only the first ArrLen bytes, as ComparerArray(ArrLen) compares only those.
		/// </summary>
		public sealed class ProviderArray : IHashCodeProvider
		{
			private readonly int ArrLen;

			public ProviderArray()
				: this(-1)
			{
			}

			public ProviderArray(int ArrLen)
			{
				this.ArrLen = ArrLen;
			}

			public int GetHashCode(object obj)
			{
				byte[] b = (byte[])obj;
				return HashCodes.GetHashCode(b, 0, (-1 == ArrLen) ? b.Length : ArrLen, true);
			}
		}

		/// <summary>
		/// For Hashtables keyed by IPEndPoint (with Comparers.ComparerIpEndpoint).
		/// </summary>
		public sealed class ProviderIpEndPoint : IHashCodeProvider
		{
			public int GetHashCode(object obj)
			{
				return HashCodes.GetHashCode((IPEndPoint)obj);
			}
		}
	}
}
