/*
 * Checks AddressMask and Region1D with small hand-worked cases. For AddressMask it covers masked
 * matching, the NonRouteable list, which entry IsHit returns, and row parsing in Item.Load. For
 * Region1D it covers point and span containment, overlap, summed lengths and the gaps Undone
 * leaves.
 */
using System.Linq;
using System.Net;
using CalleLix.ZALDETOR;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// Address matching under a mask (001 AddressMask.cs).
	/// </summary>
	public class AddressMaskTests
	{
		[Theory]
		[InlineData("10.0.0.0", "255.0.0.0", "10.200.3.4", true)]
		[InlineData("10.0.0.0", "255.0.0.0", "11.0.0.1", false)]
		public void ItemMatchesOnlyTheMaskedBits(string addr, string mask, string test, bool hit)
		{
			Assert.Equal(hit, new AddressMask.Item(addr, mask).Test(IPAddress.Parse(test)));
		}

		[Theory]
		[InlineData("127.0.0.1", true)]
		[InlineData("8.8.8.8", false)]
		public void NonRouteableCoversPrivateLoopbackAndSpecialAddresses(string test, bool hit)
		{
			AddressMask am = new AddressMask();
			am.Masks.AddRange(AddressMask.NonRouteable);
			// IsHit gives null on a miss, so a non-null result counts as a hit.
			Assert.Equal(hit, am.IsHit(IPAddress.Parse(test)) != null);
		}

		[Fact]
		public void IsHitGivesTheLastAddedMatchingEntryOrNull()
		{
			AddressMask am = new AddressMask();
			am.Masks.Add(new AddressMask.Item("10.0.0.0", "255.0.0.0"));
			am.Masks.Add(new AddressMask.Item("10.1.0.0", "255.255.0.0"));
			Assert.Equal(IPAddress.Parse("10.1.0.0"), am.IsHit(IPAddress.Parse("10.1.2.3")));
			Assert.Equal(IPAddress.Parse("10.0.0.0"), am.IsHit(IPAddress.Parse("10.2.2.3")));
			Assert.Null(am.IsHit(IPAddress.Parse("9.1.2.3")));
		}

		[Fact]
		public void LoadSkipsShortAndUnparsableRows()
		{
			// "onlyone" has a single field and "not.an.ip" fails to parse, so only the first and
			// last rows become items, in input order.
			object[] items = AddressMask.Item.Load("10.0.0.0,255.0.0.0\nonlyone\nnot.an.ip,255.0.0.0\n1.2.3.4,255.255.255.255\n").Cast<object>().ToArray();
			Assert.Equal(2, items.Length);
			Assert.Equal(IPAddress.Parse("10.0.0.0"), ((AddressMask.Item)items[0]).addr);
			Assert.Equal(IPAddress.Parse("1.2.3.4"), ((AddressMask.Item)items[1]).addr);
		}
	}

	/// <summary>
	/// Arithmetic on one-dimensional spans [start, start + len) (001 Region1D.cs).
	/// </summary>
	public class Region1DTests
	{
		private static string Spans(Region1D[] regions)
		{
			// Sorting by start keeps the expected text independent of the order Undone returns
			// spans in.
			return string.Join(" ", regions.OrderBy(r => r.start).Select(r => r.start + "+" + r.len));
		}

		[Theory]
		[InlineData(20, true)]
		[InlineData(21, false)]
		public void ContainsPointIncludesBothEnds(long z, bool inside)
		{
			Assert.Equal(inside, new Region1D(10, 10).Contains(z));
		}

		[Theory]
		[InlineData(10, 10, true)]
		[InlineData(9, 5, false)]
		public void ContainsRegionNeedsBothEndsInside(long start, long len, bool inside)
		{
			Assert.Equal(inside, new Region1D(10, 10).Contains(new Region1D(start, len)));
		}

		[Theory]
		[InlineData(0, 12, "10+2")]
		[InlineData(0, 10, "")]
		public void IntersectGivesTheOverlapOrNullWhenSpansOnlyTouch(long start, long len, string overlap)
		{
			// Against 10+10, span 0+12 overlaps on 10 and 11 and gives 10+2. Span 0+10 ends
			// exactly where 10+10 begins, so the result is null.
			Region1D r = new Region1D(10, 10).Intersect(new Region1D(start, len));
			Assert.Equal(overlap, r == null ? "" : r.start + "+" + r.len);
		}

		[Fact]
		public void AggregateLengthsSumsLengthsAndTreatsNullAsZero()
		{
			Assert.Equal(17, Region1D.AggregateLengths(new Region1D[] { new Region1D(0, 5), new Region1D(50, 12) }));
			Assert.Equal(0, Region1D.AggregateLengths(null));
		}

		[Theory]
		[InlineData("", "0+100")]
		[InlineData("10+10 50+10", "0+10 20+30 60+40")]
		[InlineData("20+10 25+10", "0+20 35+65")]
		public void UndoneCutsDoneSpansOutOfTheWhole(string done, string undone)
		{
			Region1D[] doneRegions = done.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
				.Select(s => s.Split('+'))
				.Select(p => new Region1D(long.Parse(p[0]), long.Parse(p[1])))
				.ToArray();
			// Done spans 20+10 and 25+10 overlap to cover 20..35, so out of 0..100 what stays
			// undone is 0+20 and 35+65.
			Assert.Equal(undone, Spans(Region1D.Undone(doneRegions, 100)));
		}
	}
}
