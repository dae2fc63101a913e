using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Extensions;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.Swapper;
using CalleLix.ZALDETOR;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>Searchbar.Init reads SearchTypes.csv from the current folder, so these run alone.</summary>
	[CollectionDefinition("SearchTypes current folder", DisableParallelization = true)]
	public class SearchTypesCollection
	{
	}

	/// <summary>
	/// The shipped SearchTypes.csv (004 resource) as the search bar reads it: Searchbar.Init loads
	/// it into its type list, and a search of the chosen type hands that type's MIME expression to
	/// the search's QueryFilter (SearchFrameTabPage.Search2), which keeps only results of that type.
	/// </summary>
	[Collection("SearchTypes current folder")]
	public class SearchTypesTests
	{
		private class Bar : Searchbar
		{
			public Hashtable Types
			{
				get { return htCategoryMimeExpressions; }
			}
		}

		private static Hashtable ShippedTypes()
		{
			string saved = Environment.CurrentDirectory;
			string folder = Path.Combine(Path.GetTempPath(), "swapper-st-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Environment.CurrentDirectory = folder;
			try
			{
				Bar bar = new Bar();
				bar.Init(null);
				return bar.Types;
			}
			finally
			{
				Environment.CurrentDirectory = saved;
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void EachShippedTypeKeepsOnlyResultsOfThatType()
		{
			// What the Windows registry answers for these extensions (no registry under Mono).
			string[][] registered =
			{
				new[] { ".mp3", "audio/mpeg" }, new[] { ".avi", "video/x-msvideo" }, new[] { ".jpg", "image/jpeg" },
				new[] { ".pdf", "application/pdf" }, new[] { ".txt", "text/plain" }, new[] { ".exe", "application/x-msdownload" },
				new[] { ".zip", "application/zip" },
			};
			foreach (string[] r in registered)
				ContentTypeStuff.RegisterExtension(r[0], r[1]);
			string[] all = registered.Select(r => "trip" + r[0]).ToArray();
			var expected = new Dictionary<string, string[]>
			{
				{ "Any Type", all },
				{ "Audio", new[] { "trip.mp3" } },
				{ "Video", new[] { "trip.avi" } },
				{ "Images", new[] { "trip.jpg" } },
				{ "Documents", new[] { "trip.pdf", "trip.txt" } },
				{ "Programs", new[] { "trip.exe", "trip.zip" } },
			};

			Hashtable types = ShippedTypes();
			Assert.Equal(expected.Keys.OrderBy(k => k), types.Keys.Cast<string>().OrderBy(k => k));
			foreach (var type in expected)
			{
				QueryFilterList qfl = new QueryFilterList();
				QueryFilter qf = new QueryFilter(qfl, new Query("trip"));
				qf.MimeExpressions = (string)types[type.Key];
				List<string> kept = new List<string>();
				qf.NewHit += delegate(object sender, QueryFilter.NewHitEventArgs e) { kept.AddRange(e.FileSources.Select(f => f.Name)); };
				qf.Pause = false;
				QueryHit qh = QueryFilterTests.Hit(all.SelectMany(n => new object[] { n, 1000 }).ToArray());
				qfl.FindMatches(SearchEngineHelpers.QuickFilter(qh.FileSourceGetter.Items, null, null), Guid.NewGuid());
				Assert.True(type.Value.OrderBy(n => n).SequenceEqual(kept.OrderBy(n => n)), type.Key + " kept " + string.Join(", ", kept));
			}
		}

		[Fact]
		public void SearchTypeReadsTheSameRowsWithTheirMediaTypes()
		{
			var media = SearchType.SearchTypes.ToDictionary(t => t.Name, t => t.MediaType);
			Assert.Equal(ShippedTypes().Keys.Cast<string>().OrderBy(k => k), media.Keys.OrderBy(k => k));
			Assert.Equal(ExtensionDataMediaType.MediaTypes.None, media["Any Type"]);
			Assert.Equal(ExtensionDataMediaType.MediaTypes.Audio, media["Audio"]);
			Assert.Equal(ExtensionDataMediaType.MediaTypes.Video, media["Video"]);
			Assert.Equal(ExtensionDataMediaType.MediaTypes.Images, media["Images"]);
			Assert.Equal(ExtensionDataMediaType.MediaTypes.Documents, media["Documents"]);
			Assert.Equal(ExtensionDataMediaType.MediaTypes.WindowsPrograms, media["Programs"]);
		}

		[Fact]
		public void AQueryForAudioOrVideoFindsAnAudioFileAndNoDocument()
		{
			// The media types block of another client's query may name several types; a file of any
			// of them answers it.
			ContentTypeStuff.RegisterExtension(".mp3", "audio/mpeg");
			ContentTypeStuff.RegisterExtension(".pdf", "application/pdf");
			CalleLix.ZALDETOR.Filters.IFilter audioOrVideo = new ExtensionDataMediaType(ExtensionDataMediaType.MediaTypes.Audio | ExtensionDataMediaType.MediaTypes.Video);
			Assert.True(audioOrVideo.IsMatch(new SerializableFileSource { Name = "trip.mp3" }));
			Assert.False(audioOrVideo.IsMatch(new SerializableFileSource { Name = "trip.pdf" }));
		}
	}
}
