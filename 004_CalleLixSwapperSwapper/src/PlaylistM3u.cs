using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// A playlist in the M3U form: one file path per line, "#" lines being comments, with the
	/// extended "#EXTM3U" header and "#EXTINF:seconds,title" before an entry. Each entry becomes an
	/// item with the fields M.Internal.FilePath (full path; a relative path is taken from the
	/// playlist's folder), FileInfo.Name and, when the entry gives it, Audio.Duration in seconds.
	/// </summary>
	public class PlaylistM3u : Playlist
	{
		public PlaylistM3u(P2PStack.FileSystem fs) : base(fs)
		{
		}

		/// <summary>
		/// The loader registered for ".m3u" in Playlist.ExtensionCreationMap.
		/// </summary>
		public static Playlist Loader(P2PStack.FileSystem fs, string Filename)
		{
			PlaylistM3u p=new PlaylistM3u(fs);
			p.Load(Filename);
			return p;
		}

		public override string Format
		{
			get { return "m3u"; }
		}

		protected override void Load2(Stream s)
		{
			// Playlist.Load and Save open the file, so the stream knows the playlist's path.
			FileStream fst=s as FileStream;
			string folder=fst==null ? Environment.CurrentDirectory : Path.GetDirectoryName(Path.GetFullPath(fst.Name));
			StreamReader sr=new StreamReader(s,Encoding.UTF8,true);
			ArrayList items=new ArrayList();
			object duration=null;
			for (string line=sr.ReadLine();line!=null;line=sr.ReadLine())
			{
				line=line.Trim();
				if (line.Length==0)
					continue;
				if (line.StartsWith("#"))
				{
					if (line.StartsWith("#EXTINF:"))
					{
						string secs=line.Substring(8).Split(',')[0].Trim();
						int d;
						duration=int.TryParse(secs,NumberStyles.Integer,CultureInfo.InvariantCulture,out d) && d>=0 ? (object)d : null;
					}
					continue;
				}
				string path=Path.IsPathRooted(line) ? line : Path.Combine(folder,line);
				FieldApplicator fa=new FieldApplicator();
				fa.FieldSet("M.Internal.FilePath",Path.GetFullPath(path));
				fa.FieldSet("FileInfo.Name",Path.GetFileName(path));
				if (duration!=null)
					fa.FieldSet("Audio.Duration",duration);
				duration=null;
				items.Add(fa);
			}
			Items=FieldApplicator.CollectionToArray(items);
		}

		/// <summary>
		/// Writes the extended form with full paths. Items without a file path cannot be listed and
		/// are left out.
		/// </summary>
		protected override void Save2(Stream s)
		{
			StreamWriter sw=new StreamWriter(s,new UTF8Encoding(false));
			sw.WriteLine("#EXTM3U");
			foreach (IFieldApplicator ifa in Items)
			{
				string path=(string)FieldApplicator.FieldGet(ifa,"M.Internal.FilePath",null);
				if (path==null)
					continue;
				object duration=FieldApplicator.FieldGet(ifa,"Audio.Duration",null);
				string name=Stuff.Object2String(FieldApplicator.FieldGet(ifa,"FileInfo.Name",Path.GetFileName(path)));
				sw.WriteLine("#EXTINF:{0},{1}",duration==null ? -1 : Convert.ToInt32(duration,CultureInfo.InvariantCulture),name);
				sw.WriteLine(path);
			}
			sw.Flush();
		}
	}
}
