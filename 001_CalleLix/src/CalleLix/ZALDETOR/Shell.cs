using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// What the desktop shell does for the program: open a file or folder, and give the icons and
	/// thumbnails of files.
	/// </summary>
	public sealed class Shell
	{
		private Shell()
		{
		}

		/// <summary>
		/// Flags of ExtractImage, with the values of the shell's SIIGBF flags.
		/// </summary>
		[Flags]
		public enum ExtractImageCriterionEnum : uint
		{
			/// <summary>
			/// Only a thumbnail the desktop already holds in its thumbnail cache is returned; the
			/// file itself is not read.
			/// </summary>
			SIIGBF_INCACHEONLY = 0x10
		}

		/// <summary>
		/// Opens the file or folder with the program the desktop associates with it, as a double
		/// click does. Throws if there is none or the path does not exist. Outside Windows the
		/// desktop's opener, xdg-open, is given the path (Mono's shell execute would run the file
		/// itself).
		/// </summary>
		public static void Execute(string path)
		{
			ProcessStartInfo psi = new ProcessStartInfo(path);
			psi.UseShellExecute = true;
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				if (!File.Exists(path) && !Directory.Exists(path)) throw new FileNotFoundException("Nothing to open", path);
				psi = new ProcessStartInfo("xdg-open", "\"" + path.Replace("\"", "\\\"") + "\"");
				psi.UseShellExecute = false;
			}
			Process p = Process.Start(psi);
			if (null != p) p.Dispose();
		}

		/// <summary>
		/// iconPath is an icon location as the registry's DefaultIcon holds it: a file, optionally
		/// quoted and with environment variables, then ",index". An .ico file gives its images
		/// at the system's large and small icon sizes; another file gives the icon it shows for
		/// itself, which is its icon 0, so a location with another index gives no icons. Both
		/// icons are null when nothing is found.
		/// </summary>
		public static void ExtractIcon(string iconPath, out Icon small, out Icon large)
		{
			small = large = null;
			string file = iconPath.Trim();
			int index = 0;
			int comma = file.LastIndexOf(',');
			if (comma >= 0 && int.TryParse(file.Substring(comma + 1).Trim(), out index))
			{
				file = file.Substring(0, comma);
			}
			file = Environment.ExpandEnvironmentVariables(file.Trim().Trim('"'));
			if (!File.Exists(file)) return;
			if (0 == string.Compare(Path.GetExtension(file), ".ico", true))
			{
				large = new Icon(file, SystemInformation.IconSize);
				small = new Icon(file, SystemInformation.SmallIconSize);
			}
			else if (0 == index)
			{
				large = Icon.ExtractAssociatedIcon(file);
				small = new Icon(large, SystemInformation.SmallIconSize);
			}
		}

		/// <summary>
		/// A thumbnail of the file, shrunk to fit size with its proportions kept. It comes from the
		/// desktop's thumbnail cache when that holds a current one; otherwise, unless flags has
		/// SIIGBF_INCACHEONLY (then the result is null), the file is read as a picture, which
		/// throws for a file that is none.
		/// </summary>
		public static Image ExtractImage(string path, Size size, uint flags)
		{
			Image i = FromThumbnailCache(path, size);
			if (null == i)
			{
				if (0 != (flags & (uint)ExtractImageCriterionEnum.SIIGBF_INCACHEONLY)) return null;
				i = Image.FromFile(path);
			}
			return Fit(i, size);
		}

		/// <summary>
		/// The desktop's thumbnail cache as the freedesktop.org thumbnail specification lays it
		/// out: PNG files named by the MD5 (hex) of the file's URI, in "normal" (128 pixels) and
		/// "large" (256 pixels) folders of $XDG_CACHE_HOME/thumbnails (default ~/.cache). The
		/// folder nearer the wanted size is tried first. A thumbnail older than the file is stale
		/// and not taken.
		/// </summary>
		private static Image FromThumbnailCache(string path, Size size)
		{
			string cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
			if (null == cache || 0 == cache.Length)
			{
				cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
			}
			string uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
			string name;
			using (MD5 md5 = MD5.Create())
			{
				name = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(uri))).Replace("-", "").ToLowerInvariant() + ".png";
			}
			string[] folders = (Math.Max(size.Width, size.Height) > 128) ? new string[] { "large", "normal" } : new string[] { "normal", "large" };
			foreach (string folder in folders)
			{
				string t = Path.Combine(Path.Combine(Path.Combine(cache, "thumbnails"), folder), name);
				if (File.Exists(t) && File.GetLastWriteTimeUtc(t) >= File.GetLastWriteTimeUtc(path))
				{
					using (FileStream fs = File.OpenRead(t))
					using (Image i = Image.FromStream(fs))
					{
						return new Bitmap(i);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Shrinks (never enlarges) to fit size, keeping the proportions, e.g. 400x300 into
		/// 100x100 gives 100x75. The image passed in is disposed.
		/// </summary>
		private static Image Fit(Image i, Size size)
		{
			try
			{
				double scale = Math.Min(1.0, Math.Min((double)size.Width / i.Width, (double)size.Height / i.Height));
				int w = Math.Max(1, (int)Math.Round(i.Width * scale));
				int h = Math.Max(1, (int)Math.Round(i.Height * scale));
				Bitmap b = new Bitmap(w, h);
				using (Graphics g = Graphics.FromImage(b))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.DrawImage(i, 0, 0, w, h);
				}
				return b;
			}
			finally
			{
				i.Dispose();
			}
		}
	}
}
