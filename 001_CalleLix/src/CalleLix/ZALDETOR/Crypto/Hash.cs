using System;
using System.IO;
using System.Security.Cryptography;

namespace CalleLix.ZALDETOR.Crypto
{
	/// <summary>
	/// A hash value with the name of its algorithm, written as a URN: "urn:sha1:" followed by the
	/// value in Base32. Names are those HashAlgorithm.Create knows ("sha1", "md5", ...); "tree:X"
	/// is the THEX root over X (MerkleHashTree). Offset and Length say which bytes of the data
	/// the value covers (Length -1: all of it).
	/// </summary>
	public class Hash
	{
		public delegate HashAlgorithm HashAlgorithmCreationDelegate(string hashName);

		private const string DefaultHashName = "sha1";

		public readonly string Name;
		public readonly long Offset;
		public readonly int Length;
		public readonly byte[] Data;

		public Hash(string name, long offset, int length, byte[] data)
		{
			this.Name = name;
			this.Offset = offset;
			this.Length = length;
			this.Data = data;
		}

		/// <summary>
		/// Hashes the rest of the stream with sha1.
		/// </summary>
		public Hash(Stream st)
			: this(st, -1, DefaultHashName)
		{
		}

		/// <summary>
		/// Hashes the rest of the stream with the named algorithm.
		/// </summary>
		public Hash(Stream st, string hashName)
			: this(st, -1, hashName)
		{
		}

		/// <summary>
		/// Hashes the next len bytes of the stream with sha1; a shorter stream throws
		/// EndOfStreamException.
		/// </summary>
		public Hash(Stream st, long len)
			: this(st, len, DefaultHashName)
		{
		}

		private Hash(Stream st, long len, string hashName)
			: this(hashName, 0, -1, Compute(st, len, hashName))
		{
		}

		private static byte[] Compute(Stream st, long len, string hashName)
		{
			HashAlgorithm ha = CreateAlgorithm(hashName);
			byte[] buf = new byte[65536];
			for (;;)
			{
				int want = (len < 0) ? buf.Length : (int)Math.Min(len, buf.Length);
				int n = (want > 0) ? st.Read(buf, 0, want) : 0;
				if (n <= 0)
				{
					if (len > 0) throw new EndOfStreamException("The stream ended before the bytes to hash");
					break;
				}
				ha.TransformBlock(buf, 0, n, null, 0);
				if (len > 0) len -= n;
			}
			ha.TransformFinalBlock(buf, 0, 0);
			return ha.Hash;
		}

		private static HashAlgorithm CreateAlgorithm(string hashName)
		{
			if (hashName.StartsWith("tree:"))
			{
				return new MerkleHashTree(new HashAlgorithmCreationDelegate(CreateAlgorithm), hashName.Substring(5));
			}
			HashAlgorithm ha = HashAlgorithm.Create(hashName);
			if (ha == null) throw new ArgumentException(string.Format("Unknown hash algorithm \"{0}\"", hashName), "hashName");
			return ha;
		}

		public string urn
		{
			get { return "urn:" + Name + ":" + Base32.Encode(Data); }
		}

		/// <summary>
		/// The urn as bytes; Create reads it back.
		/// </summary>
		public byte[] GetRawData()
		{
			return Raw.String2Buf(urn);
		}

		public static Hash Create(byte[] raw)
		{
			return Parse(Raw.Buf2String(raw));
		}

		/// <summary>
		/// The algorithm name of a urn: "urn:sha1:ABC" and "urn:sha1:" give "sha1",
		/// "urn:tree:tiger:ABC" gives "tree:tiger". Text that is no urn with a name gives null.
		/// </summary>
		public static string GetUrnType(string urn)
		{
			int last = (urn == null) ? -1 : urn.LastIndexOf(':');
			if (last <= 4 || !urn.StartsWith("urn:", StringComparison.OrdinalIgnoreCase)) return null;
			return urn.Substring(4, last - 4).ToLowerInvariant();
		}

		/// <summary>
		/// Reads a urn written by the urn property (the value in either case). Text that is no
		/// urn throws FormatException.
		/// </summary>
		public static Hash Parse(string urn)
		{
			string name = GetUrnType(urn);
			if (name == null) throw new FormatException(string.Format("\"{0}\" is not a hash urn", urn));
			return new Hash(name, 0, -1, Base32.Decode(urn.Substring(urn.LastIndexOf(':') + 1)));
		}

		/// <summary>
		/// Equal when name and value are equal; Offset and Length are not compared.
		/// </summary>
		public override bool Equals(object o)
		{
			Hash h = o as Hash;
			if (h == null || h.Name != Name || h.Data.Length != Data.Length) return false;
			for (int i = 0; i < Data.Length; i++)
			{
				if (h.Data[i] != Data[i]) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode() ^ HashCodes.GetHashCode(Data);
		}
	}
}
