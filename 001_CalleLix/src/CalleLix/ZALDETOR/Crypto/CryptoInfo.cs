/*
 * Holds a symmetric algorithm name, key and IV, and fills a missing key or IV with fresh random
 * bytes. It round-trips itself as XML through one shared XmlSerializer: Save and GetRawData write
 * it, and Create(byte[]) reads it back. CreateTransform builds an encryptor or decryptor from the
 * stored fields. Vs supplies the default algorithm name and key size used by the constructor.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace CalleLix.ZALDETOR.Crypto
{
	public class CryptoInfo
	{
		#region State
		public sealed class Vs
		{
			private Vs()
			{
			}

			public static string AlgName = "Rijndael";
			/// <summary>
			/// A value of 0 makes the constructor pick the largest legal key size of the algorithm.
			/// </summary>
			public static int KeySize = 0;
		}

		public string AlgName;
		public byte[] Key;
		public byte[] IV;

		static private System.Xml.Serialization.XmlSerializer
			Serializer_p = null;

		/// <summary>
		/// The serializer is built on first use and then reused for every instance.
		/// </summary>
		static internal XmlSerializer Serializer
		{
			get
			{
				if (Serializer_p == null)
				{
					Serializer_p = new XmlSerializer(typeof(CryptoInfo));
				}

				return Serializer_p;
			}
		}
		#endregion

		#region Construction
		public CryptoInfo()
		{
		}


		public CryptoInfo(string AlgName) : this (AlgName, null, null)
		{
		}		
		public CryptoInfo(string AlgName, byte[] Key, byte[] IV)
		{
			// A null name falls back to Vs.AlgName for both the stored field and key/IV
			// generation.
			if (AlgName == null) AlgName = Vs.AlgName;
			this.AlgName = AlgName;
			this.Key = Key;
			this.IV = IV;

			if (Key == null)
			{
				SymmetricAlgorithm 
					sa = SymmetricAlgorithm.Create(AlgName);

				int
					Len = Vs.KeySize;

				if (Len == 0)
				{
					// For Rijndael the legal sizes top out at 256 bits, so Len becomes 256.
					foreach (KeySizes ks in sa.LegalKeySizes)
					{
						Len = Math.Max(Len, ks.MaxSize);
					}
				}

				// Len is in bits: 256 bits gives a 32-byte key.
				this.Key = new byte[Len / 8];
				Salt.Vs.rng.GetBytes(this.Key);
			}

			if (IV == null)
			{
				SymmetricAlgorithm 
					sa = SymmetricAlgorithm.Create(AlgName);

				// The IV comes from the algorithm's own generator, so its length matches that
				// algorithm's block size.
				sa.GenerateIV();
				this.IV = sa.IV;
			}
		}
		#endregion

		#region XmlSerialization / Serialization

		public void Save(Stream st)
		{
			Serializer.Serialize(st, this);
		}

		public byte[] GetRawData()
		{
			MemoryStream
				st = new MemoryStream();
			
			this.Save(st);
			// Rewinds past the serialized XML so the whole document is copied out.
			st.Seek(0, SeekOrigin.Begin);
			return CalleLix.ZALDETOR.Streams.StreamStuff.ToArray(st);
		}


		public static CryptoInfo Create(byte[] buf)
		{
			return (CryptoInfo)CryptoInfo.Serializer.Deserialize(CalleLix.ZALDETOR.Streams.StreamStuff.Create(buf, false));
		}
		#endregion

		#region Crypto Functions

		/// <summary>
		/// Each call creates a fresh algorithm instance. Encryptor and decryptor must come from the
		/// same Key and IV to round-trip.
		/// </summary>
		public ICryptoTransform CreateTransform(bool Enc)
		{
			SymmetricAlgorithm 
				sa = SymmetricAlgorithm.Create(AlgName);

			ICryptoTransform
				ict = Enc ?
					sa.CreateEncryptor(Key, IV) :
					sa.CreateDecryptor(Key, IV);
			
			return ict;
		}
		#endregion
	}
}
