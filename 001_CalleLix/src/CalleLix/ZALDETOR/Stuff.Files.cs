using System;
using System.IO;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Path and file helpers.
	/// </summary>
	public static partial class Stuff
	{
		/// <summary>
		/// The callers write the second part the Windows way, e.g. @"Transfers\Datafiles", so its
		/// backslashes become this system's separator.
		/// </summary>
		public static string ConcatPaths(string path1, string path2)
		{
			return Path.Combine(path1, path2.Replace('\\', Path.DirectorySeparatorChar));
		}

		public static string GetDirectoryName(string path)
		{
			return Path.GetDirectoryName(path);
		}

		/// <summary>
		/// Deletes the file if it exists, read-only or not.
		/// </summary>
		public static void FileDelete(string path)
		{
			if (!File.Exists(path)) return;
			File.SetAttributes(path, FileAttributes.Normal);
			File.Delete(path);
		}

		/// <summary>
		/// Moves source to dest, replacing any file there. Moving a file onto itself does nothing.
		/// </summary>
		public static void FileMoveOverwrite(string source, string dest)
		{
			if (Path.GetFullPath(source) == Path.GetFullPath(dest)) return;
			FileDelete(dest);
			File.Move(source, dest);
		}

		/// <summary>
		/// path when nothing exists there yet, otherwise the first free name of the form
		/// "name (n).ext" in the same folder.
		/// </summary>
		public static string FindOrigFileName(string path)
		{
			if (!File.Exists(path) && !Directory.Exists(path)) return path;
			string dir = Path.GetDirectoryName(path);
			string name = Path.GetFileNameWithoutExtension(path);
			string ext = Path.GetExtension(path);
			for (int n = 1; ; n++)
			{
				string candidate = Path.Combine(dir, string.Format("{0} ({1}){2}", name, n, ext));
				if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
			}
		}

		/// <summary>
		/// The file's bytes when it exists. Otherwise def, which is first written to the file when
		/// create is true, so the user can edit it later.
		/// </summary>
		public static byte[] FileReadOrCreate(string path, bool create, byte[] def)
		{
			if (File.Exists(path)) return File.ReadAllBytes(path);
			if (create) File.WriteAllBytes(path, def);
			return def;
		}

		public static string GetFileAsText(string path)
		{
			return File.ReadAllText(path);
		}

		/// <summary>
		/// The files in folder matching the wildcard pattern, with subfolders when recurse is
		/// true; an empty pattern matches every file; none when the folder does not exist.
		/// </summary>
		public static string[] GetMatchingFiles(string folder, string pattern, bool recurse)
		{
			if (!Directory.Exists(folder)) return Empty.StringArray;
			return Directory.GetFiles(folder, pattern.Length == 0 ? "*" : pattern, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
		}
	}
}
