using System;
using System.IO;
using System.Text;

namespace CalleLix.ZALDETOR.Storage.CompoundFile
{
	/// <summary>
	/// A storage kept as a folder: each stream is a file in it and each nested storage a
	/// subfolder. The folder is created when missing.
	/// </summary>
	public class DirectoryCompoundFile : ICompoundFile
	{
		public readonly string Path;

		public DirectoryCompoundFile(string path)
		{
			if (path == null) throw new ArgumentNullException("path");
			Path = System.IO.Path.GetFullPath(path);
			Directory.CreateDirectory(Path);
		}

		private string Full(string name)
		{
			return System.IO.Path.Combine(Path, name);
		}

		/// <summary>
		/// Opens an existing stream for reading; throws FileNotFoundException when there is none.
		/// </summary>
		public Stream OpenStream(string name)
		{
			return new FileStream(Full(name), FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		/// <summary>
		/// Creates the stream, replacing one of the same name.
		/// </summary>
		public Stream CreateStream(string name)
		{
			return new FileStream(Full(name), FileMode.Create, FileAccess.ReadWrite, FileShare.None);
		}

		public void DestroyElement(string name)
		{
			string full = Full(name);
			if (Directory.Exists(full))
			{
				Directory.Delete(full, true);
			}
			else if (File.Exists(full))
			{
				File.Delete(full);
			}
			else
			{
				throw new FileNotFoundException("No such element", name);
			}
		}

		public string[] ElementNames
		{
			get
			{
				string[] entries = Directory.GetFileSystemEntries(Path);
				for (int i = 0; i < entries.Length; i++)
				{
					entries[i] = System.IO.Path.GetFileName(entries[i]);
				}
				return entries;
			}
		}

		/// <summary>
		/// Creates the nested storage; one that already exists is opened as it is.
		/// </summary>
		public ICompoundFile CreateFile(string name)
		{
			return new DirectoryCompoundFile(Full(name));
		}

		/// <summary>
		/// Opens an existing nested storage; throws DirectoryNotFoundException when there is none.
		/// </summary>
		public ICompoundFile OpenFile(string name)
		{
			string full = Full(name);
			if (!Directory.Exists(full)) throw new DirectoryNotFoundException(full);
			return new DirectoryCompoundFile(full);
		}

		/// <summary>
		/// Replaces what a file name may not hold on Windows or Linux (separators, control
		/// characters, : * ? " &lt; &gt; |) with '_', e.g. "urn:sha1:ABC" gives "urn_sha1_ABC".
		/// </summary>
		public string CreateSafeName(string name)
		{
			if (name == null) throw new ArgumentNullException("name");
			StringBuilder sb = new StringBuilder(name.Length);
			foreach (char c in name)
			{
				sb.Append(c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c);
			}
			string rc = sb.ToString();
			return rc.Trim('.').Length == 0 ? rc.Replace('.', '_') + "_" : rc;
		}

		/// <summary>
		/// A folder holds no open handle, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
