// Stand-in for ComponentOne C1Zip (outside code): C1.C1Zip.ZLib.ZStream, the zlib stream (RFC 1950) that
// 003 Compression.cs drives for Gnutella "Content-Encoding: deflate" links and QRP tables, and C1ZipFile, the
// zip writer 003 ReportErrors.cs uses and the zip reader 004 SwapperService.cs unpacks upgrades with. The zlib work is handed on to SharpZipLib's Deflater and Inflater
// (System.IO.Compression.DeflateStream.Flush does no sync flush under Mono). Zip files are handed on to
// System.IO.Compression.ZipArchive.
using System;
using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace C1.C1Zip.ZLib
{
	/// <summary>
	/// zlib-style stream state: the caller sets the input window (next_in, next_in_index, avail_in) and the
	/// output window (next_out, next_out_index, avail_out), then calls deflate or inflate, which move the
	/// windows on. deflate returns Z_OK while it hands out output and Z_STREAM_END once all input is taken and
	/// everything asked for (a sync flush, or with Z_FINISH the whole stream) is out. inflate returns Z_OK,
	/// or Z_STREAM_END once the stream's end and its Adler-32 check have been read.
	/// </summary>
	public class ZStream
	{
		public const int Z_OK = 0;
		public const int Z_STREAM_END = 1;
		public const int Z_NEED_DICT = 2;
		public const int Z_DATA_ERROR = -3;
		public const int Z_BUF_ERROR = -5;
		public const int Z_NO_FLUSH = 0;
		public const int Z_SYNC_FLUSH = 2;
		public const int Z_FINISH = 4;
		public const int Z_DEFAULT_COMPRESSION = -1;

		public byte[] next_in;
		public int next_in_index;
		public int avail_in;
		public long total_in;
		public byte[] next_out;
		public int next_out_index;
		public int avail_out;
		public long total_out;
		public string msg;

		private Deflater deflater;
		private Inflater inflater;
		// Input was given to the deflater since its last flush.
		private bool dirty;

		public int deflateInit(int level)
		{
			deflater = new Deflater(level);
			return Z_OK;
		}

		public int deflate(int flush)
		{
			if (avail_out == 0)
				return Fail(Z_BUF_ERROR, "no room for output");
			if (avail_in > 0 && deflater.IsNeedingInput)
			{
				deflater.SetInput(next_in, next_in_index, avail_in);
				dirty = true;
			}
			if (flush == Z_FINISH)
				deflater.Finish();
			else if (flush == Z_SYNC_FLUSH && dirty)
			{
				deflater.Flush();
				dirty = false;
			}
			long taken = deflater.TotalIn;
			int size = deflater.Deflate(next_out, next_out_index, avail_out);
			Moved((int)(deflater.TotalIn - taken), size);
			if (flush == Z_FINISH)
				return deflater.IsFinished ? Z_STREAM_END : Z_OK;
			return size > 0 ? Z_OK : Z_STREAM_END;
		}

		public int deflateEnd()
		{
			deflater = null;
			return Z_OK;
		}

		public int inflateInit()
		{
			inflater = new Inflater();
			return Z_OK;
		}

		/// <summary>
		/// Inflates what it can now; every flush value behaves as Z_SYNC_FLUSH. avail_in stays above 0 while
		/// the inflater still holds unread bytes of next_in, so the caller must not refill next_in until then.
		/// </summary>
		public int inflate(int flush)
		{
			if (avail_in > 0 && inflater.IsNeedingInput)
				inflater.SetInput(next_in, next_in_index, avail_in);
			int size;
			try
			{
				size = inflater.Inflate(next_out, next_out_index, avail_out);
			}
			catch (SharpZipBaseException ex)
			{
				return Fail(Z_DATA_ERROR, ex.Message);
			}
			int left = inflater.IsNeedingInput && !inflater.IsFinished ? 0 : Math.Min(inflater.RemainingInput, avail_in);
			Moved(avail_in - left, size);
			if (inflater.IsNeedingDictionary)
				return Fail(Z_NEED_DICT, "need dictionary");
			return inflater.IsFinished ? Z_STREAM_END : Z_OK;
		}

		public int inflateEnd()
		{
			inflater = null;
			return Z_OK;
		}

		private void Moved(int taken, int given)
		{
			next_in_index += taken;
			avail_in -= taken;
			total_in += taken;
			next_out_index += given;
			avail_out -= given;
			total_out += given;
		}

		private int Fail(int rc, string message)
		{
			msg = message;
			return rc;
		}
	}
}

namespace C1.C1Zip
{
	public enum CompressionLevelEnum
	{
		DefaultCompression,
		BestCompression
	}

	/// <summary>A zip file being written (Create, add files through Entries, Close) or read (Open, enumerate Entries, Close).</summary>
	public class C1ZipFile
	{
		private ZipArchive archive;
		public CompressionLevelEnum CompressionLevel = CompressionLevelEnum.DefaultCompression;
		public readonly C1ZipEntryCollection Entries;

		public C1ZipFile()
		{
			Entries = new C1ZipEntryCollection(this);
		}

		/// <summary>Creates (or empties) the zip file at path.</summary>
		public void Create(string path)
		{
			Close();
			archive = new ZipArchive(new FileStream(path, FileMode.Create, FileAccess.ReadWrite), ZipArchiveMode.Create);
		}

		/// <summary>Opens an existing zip file for reading its entries.</summary>
		public void Open(string path)
		{
			Close();
			archive = new ZipArchive(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read);
		}

		/// <summary>Writes the zip's directory (when written) and closes the file.</summary>
		public void Close()
		{
			if (archive != null)
				archive.Dispose();
			archive = null;
		}

		/// <summary>Adds each file under its file name, reading files other programs still have open for writing.</summary>
		internal void Add(string[] files)
		{
			if (archive == null)
				throw new InvalidOperationException("No zip file is open.");
			System.IO.Compression.CompressionLevel level = CompressionLevel == CompressionLevelEnum.BestCompression
				? System.IO.Compression.CompressionLevel.Optimal : System.IO.Compression.CompressionLevel.Fastest;
			foreach (string file in files)
			{
				ZipArchiveEntry entry = archive.CreateEntry(Path.GetFileName(file), level);
				entry.LastWriteTime = File.GetLastWriteTime(file);
				using (Stream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (Stream target = entry.Open())
					source.CopyTo(target);
			}
		}

		/// <summary>Walks the entries of the zip file opened for reading.</summary>
		internal System.Collections.IEnumerator Read()
		{
			if (archive == null || archive.Mode != ZipArchiveMode.Read)
				throw new InvalidOperationException("No zip file is open for reading.");
			foreach (ZipArchiveEntry entry in archive.Entries)
				yield return new C1ZipEntry(entry);
		}
	}

	public class C1ZipEntryCollection : System.Collections.IEnumerable
	{
		private readonly C1ZipFile owner;

		internal C1ZipEntryCollection(C1ZipFile owner)
		{
			this.owner = owner;
		}

		public void Add(string[] files)
		{
			owner.Add(files);
		}

		/// <summary>The entries (C1ZipEntry) of the zip file opened for reading.</summary>
		public System.Collections.IEnumerator GetEnumerator()
		{
			return owner.Read();
		}
	}

	/// <summary>A file inside a zip file opened for reading.</summary>
	public class C1ZipEntry
	{
		// The DOS attribute bits zip tools keep in the low word of an entry's external attributes.
		private const FileAttributes Kept = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive;
		private readonly ZipArchiveEntry entry;

		internal C1ZipEntry(ZipArchiveEntry entry)
		{
			this.entry = entry;
		}

		/// <summary>The name inside the zip, with any folders ("/"-separated).</summary>
		public string FileName
		{
			get { return entry.FullName; }
		}

		/// <summary>The file's attributes as stored in the zip; Normal when none are.</summary>
		public FileAttributes Attributes
		{
			get
			{
				FileAttributes a = (FileAttributes)entry.ExternalAttributes & Kept;
				return a == 0 ? FileAttributes.Normal : a;
			}
		}

		/// <summary>A stream of the entry's uncompressed bytes.</summary>
		public Stream OpenReader()
		{
			return entry.Open();
		}
	}
}
