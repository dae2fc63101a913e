using System;
using System.IO;
using System.Linq;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Storage.CompoundFile;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// Downloads kept across a restart (003 TransferStuff: TransferDatabase writes each Transfer
	/// with TransferDatastore, FileSystem's walker loads them back on Run). Each session is a
	/// ServentManager over a DirectoryCompoundFile store, as the program makes it, with the
	/// file system's folders in a temporary folder.
	/// </summary>
	public class TransferDatabaseTests : IDisposable
	{
		private const string Sha1 = "urn:sha1:PLSTHIPQGSSZTS5FJUPAKUZWUGYQYPFB";
		private readonly string root = Path.Combine(Path.GetTempPath(), "swapper-tdb-" + Guid.NewGuid().ToString("N"));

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

		private string Tinfos
		{
			get { return Path.Combine(root, "Tinfos"); }
		}

		private int sessions;

		/// <summary>
		/// One run of the program. Each run gets its own store folder, since an earlier
		/// ServentManager in this process keeps its thumbnail index open; the transfer state
		/// lives in the Tinfos folder, which every run shares.
		/// </summary>
		private FileSystem Session()
		{
			ServentManager sm = new ServentManager(new DirectoryCompoundFile(Path.Combine(root, "store" + ++sessions)), null, new Stats());
			FileSystem fs = sm.fs;
			fs.PathComplete = Path.Combine(root, "Datafiles");
			fs.PathPartials = Path.Combine(root, "Partials");
			fs.PathTinfo = Tinfos;
			fs.Run();
			Assert.True(fs.WalkInitialRun.WaitOne(30000), "the file system walker did not finish its first run");
			return fs;
		}

		private static Transfer Download(FileSystem fs, string name, long size, string urn, string artist)
		{
			SerializableFileSource src = new SerializableFileSource();
			src.Name = name;
			src.Size = size;
			if (urn != null)
				src.Urns = new string[] { urn };
			src.Urls = new string[] { "http://127.0.0.1:9/get/1/" + name };
			src.FieldSet("Audio.Artist", artist);
			DownloadRequestResult r = fs.Download(src, DownloadAttributes.None);
			Assert.True(r.NewlyCreated);
			return (Transfer)r.FileSource;
		}

		private static Transfer Pending(FileSystem fs, string name)
		{
			return fs.PendingItems.Cast<Transfer>().Single(t => t.Name == name);
		}

		private static void AssertSameDownload(Transfer before, Transfer after, string artist)
		{
			Assert.Equal(FileSourceState.Incomplete, after.State);
			Assert.Equal(before.Size, after.Size);
			Assert.Equal(before.Urns, after.Urns);
			Assert.Equal(before.FullName, after.FullName);
			Assert.True(File.Exists(after.FullName), "the partial file of a reloaded download was deleted");
			object field;
			Assert.True(after.FieldGet("Audio.Artist", out field));
			Assert.Equal(artist, field);
		}

		[Fact]
		public void DownloadComesBackAfterRestartFromItsOwnStateFile()
		{
			Transfer before = Download(Session(), "song.mp3", 5000, Sha1, "Ann");
			before.SimpleTag = "music";
			before.Save();
			Assert.True(File.Exists(before.SaveFilename));

			Transfer after = Pending(Session(), "song.mp3");
			AssertSameDownload(before, after, "Ann");
			Assert.Equal("music", after.SimpleTag);
		}

		[Fact]
		public void SaveAllFoldsEveryDownloadIntoOneStoreThatLoads()
		{
			FileSystem fs = Session();
			Transfer a = Download(fs, "song.mp3", 5000, Sha1, "Ann");
			// A size not known yet, as a download from a url has.
			Transfer b = Download(fs, "talk.ogg", FileSourceHelpers.UnknownSize, null, "Bob");
			fs.Save();
			Assert.Equal(new string[] { "data.tdb" }, Directory.GetFiles(Tinfos).Select(Path.GetFileName).ToArray());

			FileSystem next = Session();
			AssertSameDownload(a, Pending(next, "song.mp3"), "Ann");
			AssertSameDownload(b, Pending(next, "talk.ogg"), "Bob");
		}
	}
}
