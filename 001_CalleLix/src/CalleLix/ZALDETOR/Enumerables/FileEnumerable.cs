using System.Collections;
using System.IO;
using CalleLix.ZALDETOR.Filters;

namespace CalleLix.ZALDETOR.Enumerables
{
	/// <summary>
	/// Enumerates the full paths of the files under a folder: first the files of a folder that
	/// fileFilter matches, then, depth first, each subfolder whose full path folderFilter
	/// matches. The starting folder itself is always read.
	/// </summary>
	public class FileEnumerable : IEnumerable
	{
		private readonly string path;
		private readonly IFilter folderFilter;
		private readonly IFilter fileFilter;

		public FileEnumerable(string path, IFilter folderFilter, IFilter fileFilter)
		{
			this.path = path;
			this.folderFilter = folderFilter;
			this.fileFilter = fileFilter;
		}

		public IEnumerator GetEnumerator()
		{
			Stack folders = new Stack();
			folders.Push(path);
			while (folders.Count > 0)
			{
				string folder = (string) folders.Pop();
				foreach (string file in Directory.GetFiles(folder))
				{
					if (fileFilter.IsMatch(file)) yield return file;
				}
				string[] subfolders = Directory.GetDirectories(folder);
				for (int i = subfolders.Length - 1; i >= 0; i--)
				{
					if (folderFilter.IsMatch(subfolders[i])) folders.Push(subfolders[i]);
				}
			}
		}
	}
}
