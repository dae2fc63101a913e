using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.ZALDETOR;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// QueryFilter (003) as the search page drives it: SearchFrameTabPage makes the filter with a
	/// size range, SearchTabPage2 unpauses it and listens to NewHit, and the results of a received
	/// QueryHit reach it through ServentManager's QueryFilterList.FindMatches.
	/// </summary>
	public class QueryFilterTests
	{
		/// <summary>A QueryHit from 5.6.7.8:6346 holding the given results, with a plain trailer.</summary>
		internal static QueryHit Hit(params object[] nameSizePairs)
		{
			MemoryStream results = new MemoryStream();
			for (int i = 0; i < nameSizePairs.Length; i += 2)
			{
				byte[] r = new byte[8];
				Raw.WriteInt32ToBuf(r, 0, i / 2);
				Raw.WriteInt32ToBuf(r, 4, (int)nameSizePairs[i + 1]);
				results.Write(r, 0, r.Length);
				byte[] name = Encoding.ASCII.GetBytes((string)nameSizePairs[i]);
				results.Write(name, 0, name.Length);
				results.Write(new byte[2], 0, 2);
			}
			QHDTrailer t = new QHDTrailer(Stuff.Empty.bufferOffsetEmpty, null);
			byte[] b = new byte[11 + results.Length + t.Length + 16];
			b[0] = (byte)(nameSizePairs.Length / 2);
			ServentGnutella.WriteGnutellaFormattedIPEndPoint(new IPEndPoint(IPAddress.Parse("5.6.7.8"), 6346), b, 3, 1);
			results.ToArray().CopyTo(b, 11);
			t.CopyTo(b, 11 + (int)results.Length);
			QueryHit qh = new QueryHit(b);
			qh.Trailer.VendorCode = "SWAP";
			return qh;
		}

		[Fact]
		public void SizeRangeKeepsOnlyResultsWithinIt()
		{
			QueryFilterList qfl = new QueryFilterList();
			QueryFilter qf = new QueryFilter(qfl, new Query("song"));
			qf.FilterFileSize = true;
			qf.FileSizeMin = 1000;
			qf.FileSizeMax = 1000000;
			ArrayList got = new ArrayList();
			qf.NewHit += delegate(object sender, QueryFilter.NewHitEventArgs e) { got.AddRange(e.FileSources); };
			qf.Pause = false;

			QueryHit qh = Hit("song.mp3", 12345, "song live.mp3", 5000000, "song intro.mp3", 10);
			qfl.FindMatches(SearchEngineHelpers.QuickFilter(qh.FileSourceGetter.Items, null, null), Guid.NewGuid());

			IFileSource kept = (IFileSource)Assert.Single(got);
			Assert.Equal("song.mp3", kept.Name);
		}
	}
}
