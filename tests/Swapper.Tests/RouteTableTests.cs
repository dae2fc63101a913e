/*
 * Tests query routing from end to end. A table is built from shared names and diffed against the
 * table sent before. Each route is turned into bytes, parsed back and applied to a peer's full
 * table. The test then checks which query words that table lets through. Shared, OverTheWire,
 * Apply and Matches are used in that order, and the last test checks that a corrupted patch fails.
 */
using System.Collections;
using CalleLix.Swapper.P2PStack;
using CalleLix.ZALDETOR;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// Query routing (003 RouteTable, Route): the table FileSystem builds from shared names, sent
	/// to a peer as ConnectionGnutellaGnet.SendRouteTable does (Diff against the table last sent)
	/// and applied there by ReceivedRoute (AddRoute), then asked with a query's words as
	/// ServentGnutella asks it (ShouldForwardXors).
	/// </summary>
	public class RouteTableTests
	{
		/// <summary>As FileSystem.CurrentRouteTable fills its table from the shared files.</summary>
		private static RouteTable Shared(params string[] names)
		{
			// The table is sized with RouteTable.Vs.TableLength, the same length the Reset route
			// is expected to carry on the wire.
			RouteTable rt = new RouteTable(RouteTable.Vs.Infinity, RouteTable.Vs.TableLength, new Stats());
			// Parts of words, bounded by FileSystem.Vs.MinSubstring, are added as well as whole
			// words, which is why "beat" matches below.
			foreach (string name in names)
				rt.AddPhrase(name, FileSystem.Vs.MinSubstring);
			// IsValid is set only after every name has been added.
			rt.IsValid = true;
			return rt;
		}

		private static bool Matches(RouteTable rt, string criteria)
		{
			Query q = new Query(criteria);
			// The query's words reach ShouldForwardXors through SendPacketInfo.XORWords; every
			// word must match, as the "beatles stones" case shows.
			return rt.ShouldForwardXors(new SendPacketInfo(q.GenerateHeader(), q).XORWords);
		}

		/// <summary>Each route crosses the wire as bytes and is parsed back before it is applied.</summary>
		private static Route[] OverTheWire(Route[] routes)
		{
			Route[] back = new Route[routes.Length];
			for (int i = 0; i < routes.Length; i++)
			{
				// The header bytes go first and the body follows, in the single buffer the parser
				// reads.
				byte[] h = routes[i].GenerateHeader(null, 1).GetRawData();
				byte[] b = routes[i].GetRawData();
				byte[] all = new byte[h.Length + b.Length];
				h.CopyTo(all, 0);
				b.CopyTo(all, h.Length);
				// Only the first parsed packet is taken, since each buffer holds one route.
				IList packets = GnutellaPacketProcessor.Parse(new BufferOffset(all));
				back[i] = (Route)((GnutellaPacketProcessor.Packet)packets[0]).p;
				Assert.True(back[i].Validate());
			}
			return back;
		}

		private static void Apply(RouteTable remote, Route[] routes)
		{
			foreach (Route r in routes)
				Assert.True(remote.AddRoute(r), remote.ErrorText);
		}

		[Fact]
		public void SharedNameMatchesItsWordsAndTheirParts()
		{
			RouteTable rt = Shared("The Beatles - Help.mp3");
			Assert.True(Matches(rt, "beatles"));
			Assert.True(Matches(rt, "Help BEATLES"));
			Assert.True(Matches(rt, "beat"));
			Assert.False(Matches(rt, "stones"));
			Assert.False(Matches(rt, "beatles stones"));
		}

		[Fact]
		public void FirstTableGoesAsResetAndCompressedPatchAndMatchesOnThePeer()
		{
			RouteTable local = Shared("The Beatles - Help.mp3", "bach cello suite.ogg");
			// Diffing against RouteTable.FullTableInstance gives the first send: a Reset route
			// followed by Deflate-compressed Patch routes.
			Route[] routes = OverTheWire(local.Diff(RouteTable.FullTableInstance));
			Assert.Equal(Route.Variant.Reset, routes[0].variant);
			Assert.Equal(RouteTable.Vs.TableLength, routes[0].TableLength);
			Assert.True(routes.Length > 1);
			for (int i = 1; i < routes.Length; i++)
			{
				Assert.Equal(Route.Variant.Patch, routes[i].variant);
				Assert.Equal(Route.Compressor.Deflate, routes[i].compressor);
			}

			// The peer starts from CreateFullTable, the same state the first diff was taken
			// against.
			RouteTable remote = RouteTable.CreateFullTable();
			Apply(remote, routes);
			Assert.True(remote.IsValid);
			Assert.True(Matches(remote, "beatles help"));
			Assert.True(Matches(remote, "cello"));
			Assert.False(Matches(remote, "stones"));
		}

		[Fact]
		public void LaterPatchWithoutResetSwapsTheSharedWords()
		{
			RouteTable first = Shared("The Beatles - Help.mp3");
			RouteTable second = Shared("Rolling Stones - Angie.mp3");
			RouteTable remote = RouteTable.CreateFullTable();
			Apply(remote, OverTheWire(first.Diff(RouteTable.FullTableInstance)));

			// Diffing against the table last sent yields only Patch routes, and applying them both
			// removes the old words and adds the new ones.
			Route[] update = OverTheWire(second.Diff(first));
			Assert.Equal(Route.Variant.Patch, update[0].variant);
			Apply(remote, update);
			Assert.True(Matches(remote, "stones angie"));
			Assert.False(Matches(remote, "beatles"));
		}

		[Fact]
		public void CorruptCompressedPatchIsRefused()
		{
			Route[] routes = Shared("The Beatles - Help.mp3").Diff(RouteTable.FullTableInstance);
			// A single name gives exactly two routes: the Reset and one Patch.
			Assert.Equal(2, routes.Length);
			byte[] raw = (byte[])routes[1].GetRawData().Clone();
			// Flipping every bit of the last byte corrupts the compressed body; this route is
			// rebuilt from raw bytes without the wire round trip.
			raw[raw.Length - 1] ^= 0xFF;
			RouteTable remote = RouteTable.CreateFullTable();
			Assert.True(remote.AddRoute(routes[0]));
			Assert.False(remote.AddRoute(new Route(raw)));
			// The failed patch sets Error and clears IsValid.
			Assert.True(remote.Error);
			Assert.False(remote.IsValid);
		}
	}
}
