using System.Collections;
using System.IO;

namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// Matches a file name, path or bare extension (".mp3") whose extension is in its list,
	/// without regard to case. Entries may be given with or without the dot; empty entries are
	/// ignored, so a ';'-separated list can be split straight into the constructor.
	/// </summary>
	public class FileExtensionFilter : IFilter
	{
		public sealed class Vs
		{
			private Vs() {}
			/// <summary>
			/// Extensions of media and document files that are worth sharing and searching for
			/// and do not run code, separated by ';'.
			/// </summary>
			public static string SafeInterestingFiles =
				".mp3;.ogg;.wma;.wav;.flac;.aac;.m4a;.mid;.midi"
				+ ";.avi;.mpg;.mpeg;.mp4;.wmv;.mov;.asf;.mkv;.ogm"
				+ ";.jpg;.jpeg;.gif;.png;.bmp;.tif;.tiff"
				+ ";.txt;.pdf;.htm;.html;.rtf";
		}

		private readonly Hashtable extensions = new Hashtable();

		public FileExtensionFilter(string[] extensions)
		{
			AddExtensions(extensions);
		}

		public void AddExtensions(string[] extensions)
		{
			foreach (string e in extensions)
			{
				string ext = e.Trim().ToLowerInvariant();
				if (0 == ext.Length) continue;
				if (!ext.StartsWith(".")) ext = "." + ext;
				this.extensions[ext] = true;
			}
		}

		public bool IsMatch(object Test)
		{
			string s = Test as string;
			if (null == s) return false;
			int dot = s.LastIndexOf('.');
			if (dot < 0 || dot < s.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })) return false;
			return extensions.Contains(s.Substring(dot).ToLowerInvariant());
		}
	}
}
