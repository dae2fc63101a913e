/*
 * Models spans of a long axis as start plus len, with stop = start + len. Helpers sum, intersect
 * and test containment, and Undone subtracts a set of done spans from [0, len) to give the gaps
 * left. Draw turns a list of spans into a horizontal strip: each pixel column records which span
 * covers most of it and how much it is covered in total, then runs of columns sharing a brush are
 * filled as one rectangle. When Vs.DoubleBuffer is set, drawing goes through one static bitmap
 * shared by every call, rebuilt only when the requested size changes, and is then copied onto the
 * target.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections;
using CalleLix.ZALDETOR.Drawing;
using System.Collections.Generic;

namespace CalleLix.ZALDETOR
{
	public class Region1D
	{
        public static readonly Region1D[] NoRegions = new Region1D[0];
        
        public static Region1D[] ToArray(ICollection col)
        {
            // An ArrayList is used as is; any other collection is copied first. ToArray(Type)
            // throws InvalidCastException if an element is not a Region1D.
            ArrayList lst = (col is ArrayList) ? (ArrayList)col : new ArrayList(col);
            return (Region1D[])lst.ToArray(typeof(Region1D));
        }

        public sealed class Vs
        {
            private Vs()
            {
            }

            /// <summary>
            /// Buffer shared by all Draw calls; replaced whenever width or height differ from the
            /// previous call.
            /// </summary>
            internal static Image iDoubleBuffer = null;
            internal static System.Drawing.Graphics gDoubleBuffer = null;
            public static bool DoubleBuffer = true;
        }

		public long start;
		public long len;

        public static long AggregateLengths(ICollection regions)
        {
            // Null gives 0. Overlapping spans are each counted, so the total can exceed the length
            // actually covered.
            long l = 0;
            if (regions != null)
            {
                foreach (Region1D r in regions)
                {
                    l += r.len;
                }
            }
            return l;
        }

        protected long stop
        {
            [DebuggerHidden]
            get { return start + len; }
        }

        public Region1D()
		{
		}

        public Region1D(long start, long len)
        {
            this.start = start;
            this.len = len;
        }

        public override string ToString()
		{
			// end is reported as -1 when len is zero or negative.
			return string.Format("<Region1D start=\"{0}\" len=\"{1}\" end=\"{2}\"/>", start, len, (len > 0) ? start + len : -1);
		}

        public bool Contains(Region1D that)
        {
            return (that.start >= this.start) && (that.stop <= stop);
        }

        public bool Contains(long z)
        {
            // Unlike Intersect, this counts stop itself as inside.
            return (this.start <= z) && (this.stop >= z);
        }

        public Region1D Intersect(Region1D r)
        {
            long a = Math.Max(r.start, start);
            long b = Math.Min(r.stop, stop);
            // Spans that only touch (a == b) give null, not an empty region.
            if (a < b)
            {
                return new Region1D(a, b - a);
            }
            return null;
        }

        public static Region1D[] Undone(ICollection done, long len)
        {
            // Example: len 10 and done [3,5) take the fourth branch, so u becomes [0,3) and [5,10)
            // is queued.
            ArrayList regions = new ArrayList();
            regions.Add(new Region1D(0, len));
            ArrayList splitRegions = new ArrayList();
            foreach (Region1D r in done)
            {
                if (r.len < 1) continue;
                foreach (Region1D u in regions)
                {
                    if (u.len < 1) continue;
                    // Trims the front of u; a done span running past u's end leaves len zero or
                    // negative, which the final pass drops.
                    if ((r.start <= u.start) && (r.stop > u.start))
                    {
                        long trimmed = r.stop - u.start;
                        u.len -= trimmed;
                        u.start += trimmed;
                    }
                    else if ((r.start <= u.start) && (r.stop >= u.stop))
                    {
                        u.len = 0;
                    }
                    else if ((r.start < u.stop) && (r.stop >= u.stop))
                    {
                        u.len = r.start - u.start;
                    }
                    else if ((r.start > u.start) && (r.stop < u.stop))
                    {
                        // The tail is queued because an ArrayList can't be changed while it is
                        // enumerated. It joins regions before the next done span, so later spans
                        // are subtracted from it too, and the result is not sorted.
                        splitRegions.Add(new Region1D(r.stop, u.stop - r.stop));
                        u.len = r.start - u.start;
                    }
                }
                if (splitRegions.Count > 0)
                {
                    regions.AddRange(splitRegions);
                    splitRegions.Clear();
                }
            }
            foreach (Region1D u in regions)
            {
                if (u.len < 1)
                {
                    // splitRegions is empty here and is reused to collect spans with len below 1,
                    // which are passed with regions to Stuff.RemoveItems.
                    splitRegions.Add(u);
                }
            }
            Stuff.RemoveItems(regions, splitRegions);
            return (Region1D[])regions.ToArray(typeof(Region1D));
        }

        private struct BitmapEntry
        {
            public int LargestIndex;
            public float LargestIndexPct;
            public float TotalPct;
        }

        public static System.Drawing.Image Draw(IList filled, Region1D bounds, IList colors, int width, int height, Brush brushBackground)
        {
            // With double buffering on, the nested call renders into the shared static buffer and
            // then copies it onto this new bitmap at 0,0.
            Bitmap iDoubleBuffer = new Bitmap(width, height);
            System.Drawing.Graphics gDoubleBuffer = System.Drawing.Graphics.FromImage(iDoubleBuffer);
            Draw(filled, bounds, colors, gDoubleBuffer, 0, 0, width, height, brushBackground);
            return iDoubleBuffer;
        }
        
		public static void Draw(IList filled, Region1D bounds, IList colors, System.Drawing.Graphics dc, int offsetx, int offsety, int width, int height, Brush brushBackground)
		{
            System.Drawing.Graphics g = dc;
            int dcOffsetX=offsetx;
            int dcOffsetY=offsety;
            if (Vs.DoubleBuffer)
            {
                if ((Vs.gDoubleBuffer == null) || (Vs.iDoubleBuffer.Width != width) || (Vs.iDoubleBuffer.Height != height))
                {
                    Vs.iDoubleBuffer = new Bitmap(width, height);
                    Vs.gDoubleBuffer = System.Drawing.Graphics.FromImage(Vs.iDoubleBuffer);
                }
                g = Vs.gDoubleBuffer;
                // Drawing goes to the buffer origin; the saved dcOffsetX and dcOffsetY place the
                // buffer on dc at the end.
                offsetx = offsety = 0;
            }
			if (colors == null || colors.Count == 0)
			{
				colors = ColorWheel.WheelPrimarySecondary;
			}
			Brush[] brushes = ColorWheel.BrushesFromColors(colors);
			if (brushBackground != null)
			{
                g.FillRectangle(brushBackground, offsetx, offsety, width, height);
			}
            BitmapEntry[] entries = new BitmapEntry[width];
            // scalefactor is pixels per unit, invscale units per pixel. Example: bounds len 100
            // and width 50 give 0.5 and 2, and span [10,15) maps to columns 5 to 7 with coverage
            // 1, 1 and 0.5.
            float scalefactor = ((float)width) / bounds.len;
            float invscale = bounds.len / ((float)width);
            for (int i = 0; i < filled.Count; i++)
            {
                Region1D r = (Region1D)filled[i];
                int firsti = Math.Max(0, (int)Math.Floor((r.start - bounds.start) * scalefactor));
                int lasti = Math.Min(width - 1, (int)Math.Ceiling((r.stop - bounds.start) * scalefactor));
                for (int k = firsti; k < lasti; k++)
                {
                    float s = Math.Max(r.start - bounds.start, k * invscale);
                    float e = Math.Min(r.stop - bounds.start, (k + 1) * invscale);
                    float pct = (e - s) / invscale;
                    // Slivers under 1% of a column are ignored.
                    if (pct < 0.01) continue;
                    if (pct > entries[k].LargestIndexPct)
                    {
                        // Stored as i + 1 so that 0 means no span has claimed the column.
                        entries[k].LargestIndex = i + 1;
                        entries[k].LargestIndexPct = pct;
                    }
                    entries[k].TotalPct += pct;
                }
            }
            int numBrushes = brushes.Length;
            for(int i=0; i<entries.Length; i++)
            {
                // Columns less than half covered keep the background.
                if (entries[i].TotalPct >= 0.5)
                {
                    int j = i;
                    // Extends the run while the next column is over half covered and maps to the
                    // same brush, so one rectangle covers the run.
                    while ((j+1 < entries.Length) && (entries[j+1].TotalPct > 0.5) && ((entries[j+1].LargestIndex%numBrushes) == (entries[j].LargestIndex%numBrushes)))
                    {
                        ++j;
                        continue;
                    }
                    // Span index i + 1 picks brush (i + 1) mod count, so the first span uses
                    // brushes[1] when there is more than one brush.
                    g.FillRectangle(brushes[entries[i].LargestIndex%numBrushes], offsetx + i, offsety, j - i + 1, height);
                    i = j;
                }
            }
            if (Vs.DoubleBuffer)
            {
                dc.DrawImageUnscaled(Vs.iDoubleBuffer, dcOffsetX, dcOffsetY);
            }
		}
	}
}
