/*
 * Wraps data in an encrypted envelope and unwraps it again. Create joins a salt length, the salt,
 * a hash meta, a length meta and the data into one ChunkyStream, and reads it through a
 * CryptoStream, so encryption happens only as the caller reads. Load decrypts, skips the salt,
 * reads the two metas in that order and returns a stream limited to the stored length. The
 * out-Stream overload also buffers the data and checks it against the stored hash. Encrypt and
 * Decrypt apply this to a CryptoInfo's transforms and to byte arrays.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;


namespace CalleLix.ZALDETOR.Crypto
{
	public sealed class DataEnvelope
	{
		public sealed class Vs
		{
			/// <summary>
			/// Create writes these meta names and Load checks them, so both must stay identical.
			/// </summary>
			public const string
				MetaNameDataLen = "_LEN",
				MetaNameDataHash = "_HASH";

			private Vs()
			{
			}
		}

		[Serializable]
		public class DataEnvelopeException : ZaldetorException
		{
			public class Strings
			{
				public static string
					HashValidationProblem = "There was a hash validation problem.",
					DataHashNotFound = "Meta of type DataHash was expected but not found",
					DataLenNotFound = "Meta of type DataLen was expected but not found";
			}

			public DataEnvelopeException(string message) : base(message)
			{
			}
		}

		private DataEnvelope()
		{
		}

		#region Envelope Manipulation Functions
		static public Stream Create(Stream data, long datalen, ICryptoTransform ct)
		{
			return Create(data, datalen, ct, null, Salt.RandomBuf);
		}

		static public Stream Create(string Filename, ICryptoTransform ct)
		{
			Stream
				st = File.OpenRead(Filename);

			// On success the open file becomes the tail of the returned stream, so it is closed
			// here only when Create throws.
			try
			{
				return Create(st, new FileInfo(Filename).Length, ct);
			}
			catch (Exception)
			{
				if (st != null) st.Close();
				throw;
			}
		}


		/******
		* Format
		* [salt length][salt]
		* [_HASH][hash]
		* [_LEN][len]
		* [rest of data]
		* 
		* ****/
		static public Stream Create(Stream data, long datalen, ICryptoTransform ct, Hash h, byte[] salt)
		{
			// With no hash given, datalen bytes are hashed from the current position. Seeking back
			// makes the envelope read the same bytes, so the stream must be seekable.
			if (h == null)
			{
				long
					offset = data.Position;
				
				h = new Hash(data, datalen);
				data.Seek(offset, SeekOrigin.Begin);
			}

			// This chunk order is the format Load expects: salt length, salt, hash meta, length
			// meta, data.
			data = new CalleLix.ZALDETOR.Streams.ChunkyStream(
				new object[]
					{
						Raw.Num2Buf(salt.Length),
						salt,
						new Meta(Vs.MetaNameDataHash, h.GetRawData()).GetRawData(),
						new Meta(Vs.MetaNameDataLen, Raw.Num2Buf(datalen)).GetRawData(),
						new CalleLix.ZALDETOR.Streams.ChunkyStream.ChunkStream(data, datalen)
					}
			);

			// Read mode means nothing is encrypted yet; the caller pulls ciphertext by reading
			// this stream.
			return new CryptoStream(data, ct, CryptoStreamMode.Read);
		}


		static public void Load(Stream env, ICryptoTransform ct, out Stream data)
		{
			Hash
				h;

			long
				datalen;

			env = Load(env, ct, out h, out datalen);

			MemoryStream
				stmem = new MemoryStream();
			
			// Copies exactly datalen decrypted bytes into memory so they can be hashed and then
			// reread.
			CalleLix.ZALDETOR.Streams.StreamStuff.Write(stmem, env, datalen);

			stmem.Seek(0, SeekOrigin.Begin);
			Hash
				h2 = new Hash(stmem, datalen);

			// A mismatch with the stored hash throws, so this overload never hands out unverified
			// data.
			if (!h2.Equals(h))
			{
				throw new DataEnvelopeException(DataEnvelopeException.Strings.HashValidationProblem);
			}

			// Rewinds so the caller reads the verified data from the start.
			stmem.Seek(0, SeekOrigin.Begin);
			data = stmem;
		}

		static public Stream Load(Stream env, ICryptoTransform ct)
		{
			Hash
				h;
			
			long
				datalen;

			return Load(env, ct, out h, out datalen);
		}

		static public Stream Load(Stream env, ICryptoTransform ct, out Hash h, out long datalen)
		{

			// Stays -1 if decryption or parsing fails before the length meta is read.
			datalen = -1;

			env = new CryptoStream(env, ct, CryptoStreamMode.Read);
			Meta mDataHash, mDataLen;
			
			byte[]
				bstemp = CalleLix.ZALDETOR.Streams.StreamStuff.Read(env, 4);

			int
				ilenSalt = Raw.ReadInt32FromBuf(bstemp, 0);

			// The salt is skipped, not returned; it only varies the ciphertext.
			CalleLix.ZALDETOR.Streams.StreamStuff.Advance(env, ilenSalt);


			mDataHash = Meta.Load(env);
			h = Hash.Create(mDataHash.Data);

			// A missing or reordered hash meta is rejected here, before the length is read.
			if (mDataHash.Name != DataEnvelope.Vs.MetaNameDataHash)
			{
				throw new DataEnvelopeException(DataEnvelopeException.Strings.DataHashNotFound);
			}


			mDataLen = Meta.Load(env);
			datalen = Raw.ReadInt64FromBuf(mDataLen.Data, 0);

			if (mDataLen.Name != DataEnvelope.Vs.MetaNameDataLen)
			{
				throw new DataEnvelopeException(DataEnvelopeException.Strings.DataLenNotFound);
			}

			// Wrapping limits further reads to datalen bytes of the decrypted payload.
			env = new CalleLix.ZALDETOR.Streams.ChunkyStream(
				new CalleLix.ZALDETOR.Streams.ChunkyStream.IChunk[]
					{
						new CalleLix.ZALDETOR.Streams.ChunkyStream.ChunkStream(env, datalen)
					}
			);
			((CalleLix.ZALDETOR.Streams.ChunkyStream)env).Lockdown = true;
			((CalleLix.ZALDETOR.Streams.ChunkyStream)env).SetLength(datalen);

			return env;
		}
		#endregion
		#region Debugging Functions
		/// <summary>
		/// Calls to this method exist only when DEBUG is defined.
		/// </summary>
		[Conditional("DEBUG")]
		static private void DebugStream(MemoryStream st, string Message, bool Reset)
		{
			if (Reset)
			{
				st.Seek(0, SeekOrigin.Begin);
			}

			// GetBuffer exposes the whole backing array, so st.Length bounds the dump to the bytes
			// written.
			DebugMessages.WriteBuf(Message, st.GetBuffer(), 0, st.Length);

			if (Reset)
			{
				st.Seek(0, SeekOrigin.Begin);
			}
		}
		#endregion
		#region Simple Encryption wrapper

		static public void Encrypt(CryptoInfo ci, Stream stIn, Stream stOut, uint SaltLen)
		{
			Stream 
				st = null;

			// Always rewinds, so the whole input is encrypted and stIn.Length matches the bytes
			// read.
			stIn.Seek(0, SeekOrigin.Begin);

			ICryptoTransform
				ict = ci.CreateTransform(true);
			
			// SaltLen 0 uses Salt.RandomBuf; any other value makes a new random buffer of that
			// length.
			byte[] 
				bsalt = (SaltLen == 0) ?
					Salt.RandomBuf :
					Salt.CreateRandomBuf(SaltLen);
			

			st = Create(stIn, stIn.Length, ict, null, bsalt);
			CalleLix.ZALDETOR.Streams.StreamStuff.Write(stOut, st);

		}

		static public byte[] Encrypt(CryptoInfo ci, BufferOffset bo, uint SaltLen)
		{
			MemoryStream
				mstIn = null,
				mstOut = null;

			try
			{
				mstIn = new MemoryStream();
				// Only bo.size bytes starting at bo.offset are encrypted.
				mstIn.Write(bo.buffer, bo.offset, bo.size);
				mstIn.Position = 0;

				mstOut = new MemoryStream();
				Encrypt(ci, mstIn, mstOut, SaltLen);

				mstOut.Position = 0;

				// ToArray returns a copy, so closing the streams in finally does not affect the
				// result.
				return mstOut.ToArray();
			}
			finally
			{
				if (mstOut != null) mstOut.Close();
				if (mstIn != null) mstIn.Close();
			}
		}

		static public Stream Decrypt(CryptoInfo ci, Stream stIn)
		{
			Stream 
				st = null;

			ICryptoTransform
				ict = ci.CreateTransform(false);

			// Uses the verifying overload, so the returned stream is in memory, hash-checked and
			// positioned at 0.
			Load(stIn, ict, out st);

			return st;
		}

		static public byte[] Decrypt(CryptoInfo ci, byte[] bufIn)
		{
			return CalleLix.ZALDETOR.Streams.StreamStuff.ToArray(Decrypt(ci, CalleLix.ZALDETOR.Streams.StreamStuff.Create(bufIn, false)));
		}

		#endregion
		#region Testing
		/// <summary>
		/// Round-trips a short string through Create and Load with a fresh CryptoInfo. Exceptions
		/// are published, not rethrown, and streams are closed afterwards.
		/// </summary>
		[Conditional("DEBUG")]
		static public void Test()
		{
			MemoryStream
				stIn = null,
				stOut = null,
				stEnv = null;

			Stream
				st = null;

			try
			{
				CryptoInfo
					ci = new CryptoInfo(CryptoInfo.Vs.AlgName);

				ICryptoTransform
					ictEnc = ci.CreateTransform(true),
					ictDec = ci.CreateTransform(false);

				stIn = new MemoryStream();

				byte[]
					buf = Raw.String2Buf("Hello World.  Sample data rocks!!!");

				stIn.Write(buf, 0, buf.Length);
				stIn.Seek(0, SeekOrigin.Begin);

				st = Create(stIn, stIn.Length, ictEnc);
				stEnv = new MemoryStream();
				CalleLix.ZALDETOR.Streams.StreamStuff.Write(stEnv, st);
				st.Close();
				st = null;

				Load(stEnv, ictDec, out st);
				stOut = new MemoryStream();
				CalleLix.ZALDETOR.Streams.StreamStuff.Write(stOut, st);
			}
			catch (Exception ex)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
			}

			if (stIn != null) stIn.Close();
			if (stEnv != null) stEnv.Close();
			if (stOut != null) stOut.Close();
			if (st != null) st.Close();
		}
		#endregion
	}
}
