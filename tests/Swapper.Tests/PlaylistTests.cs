using System;
using System.IO;
using System.Linq;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.Swapper;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Storage.CompoundFile;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// Playlists (004 Playlist, PlaylistM3u) as the file library uses them: Playlist.Load picks the
	/// loader by extension, "Add to playlist" appends file-listing items and calls Save, which
	/// rewrites the file and has the file system index it again. The file system is a running
	/// ServentManager's, its shared folder in a temporary folder.
	/// </summary>
	public class PlaylistTests : IDisposable
	{
		private readonly string root = Path.Combine(Path.GetTempPath(), "swapper-pl-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			try
			{
				Directory.Delete(root, true);
			}
			catch (Exception)
			{
			}
		}

		private string Shared
		{
			get { return Path.Combine(root, "Shared"); }
		}

		private FileSystem Files()
		{
			FileSystem fs = new ServentManager(new DirectoryCompoundFile(Path.Combine(root, "store")), null, new Stats()).fs;
			fs.PathComplete = Shared;
			fs.PathPartials = Path.Combine(root, "Partials");
			fs.PathTinfo = Path.Combine(root, "Tinfos");
			fs.Run();
			Assert.True(fs.WalkInitialRun.WaitOne(30000), "the file system walker did not finish its first run");
			string clip = Path.Combine(Shared, "clip.avi");
			File.WriteAllText(clip, "not really a video");
			fs.AddFile(clip);
			Assert.NotNull(fs.WaitForFileToBeIndexed(clip));
			return fs;
		}

		/// <summary>An .m3u as another player writes it: a relative entry with its EXTINF, a comment, an absolute entry. Neither listed file exists.</summary>
		private string ForeignM3u()
		{
			string path = Path.Combine(Shared, "mix.m3u");
			File.WriteAllText(path, "#EXTM3U\n#EXTINF:215,Ann - Song\nmusic/song.mp3\n# a comment\n\n/elsewhere/talk.ogg\n");
			return path;
		}

		/// <summary>The shared file listing's item for a file, or null.</summary>
		private static IFieldApplicator Listed(FileSystem fs, string fullName)
		{
			return fs.FileSourceGetter.Items.SingleOrDefault(i => fullName == (string)Field(i, "M.Internal.FilePath"));
		}

		private static object Field(IFieldApplicator ifa, string name)
		{
			return FieldApplicator.FieldGet(ifa, name, null);
		}

		private static void AssertEntry(IFieldApplicator ifa, string path, object seconds)
		{
			Assert.Equal(path, Field(ifa, "M.Internal.FilePath"));
			Assert.Equal(Path.GetFileName(path), Field(ifa, "FileInfo.Name"));
			Assert.Equal(seconds, Field(ifa, "Audio.Duration"));
		}

		[Fact]
		public void ForeignM3uLoadsAndAddedFilesSaveAndLoadBack()
		{
			FileSystem fs = Files();
			string path = ForeignM3u();
			string song = Path.Combine(Shared, "music", "song.mp3");

			Playlist p = Playlist.Load(fs, path);
			Assert.IsType<PlaylistM3u>(p);
			Assert.Equal(path, p.Filename);
			Assert.Equal(2, p.Items.Length);
			AssertEntry(p.Items[0], song, 215);
			AssertEntry(p.Items[1], "/elsewhere/talk.ogg", null);

			// "Add to playlist" hands over items of the shared file listing.
			IFieldApplicator clip = Listed(fs, Path.Combine(Shared, "clip.avi"));
			p.AppendItems(clip);
			p.Save();
			Assert.NotNull(Listed(fs, path));

			Playlist again = Playlist.Load(fs, path);
			Assert.Equal(3, again.Items.Length);
			AssertEntry(again.Items[0], song, 215);
			AssertEntry(again.Items[1], "/elsewhere/talk.ogg", null);
			AssertEntry(again.Items[2], Path.Combine(Shared, "clip.avi"), null);

			Assert.Null(Playlist.Load(fs, Path.ChangeExtension(path, ".pls")));
		}

		[Fact]
		public void MissingPlaylistFileLoadsAsNoneAndIsWrittenBackOnSave()
		{
			FileSystem fs = Files();
			string path = ForeignM3u();
			string foreign = File.ReadAllText(path);

			Assert.Null(Playlist.Load(fs, Path.Combine(Shared, "gone.m3u")));

			Playlist p = Playlist.Load(fs, path);
			p.Save();
			Assert.Equal(foreign, File.ReadAllText(path));

			File.Delete(path);
			p.Save();
			Playlist again = Playlist.Load(fs, path);
			Assert.Equal(2, again.Items.Length);
			AssertEntry(again.Items[0], Path.Combine(Shared, "music", "song.mp3"), 215);
		}
	}
}
