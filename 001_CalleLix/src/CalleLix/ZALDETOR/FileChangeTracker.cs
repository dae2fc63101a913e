using System.Collections;
using System.IO;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Watches a set of files, one FileSystemWatcher per folder, and raises Changed, Deleted and
	/// Renamed only for files in the set. A deleted file, and the old name of a renamed one,
	/// leave the set. Changed is raised only when the file's length or last write time differs
	/// from when it was added, so a late notice of the writes that made the file as it was added
	/// is no change. Events come on the watchers' threads.
	/// </summary>
	public class FileChangeTracker
	{
		public event FileSystemEventHandler Changed;
		public event FileSystemEventHandler Deleted;
		public event RenamedEventHandler Renamed;

		private readonly Hashtable files = new Hashtable();
		private readonly Hashtable watchersByFolder = new Hashtable();

		/// <summary>
		/// Adds a file by its full path. A file in a folder that does not exist is kept in the
		/// set but not watched.
		/// </summary>
		public void Add(string fullName)
		{
			string folder = Path.GetDirectoryName(fullName);
			lock (files)
			{
				files[fullName] = State(fullName);
				if (null == folder || watchersByFolder.Contains(folder) || !Directory.Exists(folder)) return;
				FileSystemWatcher w = new FileSystemWatcher(folder);
				w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
				w.Changed += new FileSystemEventHandler(w_Changed);
				w.Deleted += new FileSystemEventHandler(w_Deleted);
				w.Renamed += new RenamedEventHandler(w_Renamed);
				w.EnableRaisingEvents = true;
				watchersByFolder[folder] = w;
			}
		}

		public void Remove(string fullName)
		{
			lock (files)
			{
				files.Remove(fullName);
			}
		}

		public bool Contains(string fullName)
		{
			lock (files)
			{
				return files.Contains(fullName);
			}
		}

		private static string State(string fullName)
		{
			FileInfo fi = new FileInfo(fullName);
			return fi.Exists ? fi.Length + "/" + fi.LastWriteTimeUtc.Ticks : "";
		}

		private void w_Changed(object sender, FileSystemEventArgs e)
		{
			object added;
			lock (files)
			{
				added = files[e.FullPath];
			}
			if (null != added && (string) added != State(e.FullPath) && null != Changed) Changed(this, e);
		}

		private void w_Deleted(object sender, FileSystemEventArgs e)
		{
			if (!Contains(e.FullPath)) return;
			Remove(e.FullPath);
			if (null != Deleted) Deleted(this, e);
		}

		private void w_Renamed(object sender, RenamedEventArgs e)
		{
			if (!Contains(e.OldFullPath)) return;
			Remove(e.OldFullPath);
			if (null != Renamed) Renamed(this, e);
		}
	}
}
