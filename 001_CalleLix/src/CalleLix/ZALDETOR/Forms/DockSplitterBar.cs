/*
 * Rebuilds a host control's children as a row of left-docked panels separated by Splitters, adding
 * or removing one panel and rescaling widths so the row keeps about the same total. Existing
 * children are ordered by their Left position. DockerLeft rescales them and puts splitters between
 * them. The list is then reversed before being re-added, so WinForms docking lays the leftmost
 * control out first.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace CalleLix.ZALDETOR.Forms
{
	public class DockSplitterBar
	{
		public static void Append(Control Host, Control cAppend, int SplitterSize)
		{
			SortedList sl = new SortedList();

			// Left is the sort key, so two non-splitter children with the same Left make
			// SortedList.Add throw.
			foreach(Control c in Host.Controls)
				if (!(c is Splitter))
					sl.Add(c.Left, c);

			// With n existing panels each shrinks to n/(n+1) of its width, e.g. 2 panels of 300
			// become 200 each, freeing room for the new one.
			double ratio = (double)sl.Count/((double)(sl.Count+1));

			Host.SuspendLayout();
			{
				Host.Controls.Clear();
				ArrayList al;
				int l = DockerLeft(sl, SplitterSize, out al, ratio);
				DockerSplitterAdd(al, SplitterSize, ref l);
				cAppend.Location = new System.Drawing.Point(l, 0);
				// Docked Right and first in the collection after the reverse, so it takes whatever
				// width the left-docked panels leave.
				cAppend.Dock = DockStyle.Right;
				al.Add(cAppend);

				al.Reverse();
				Host.Controls.AddRange((Control[])al.ToArray(typeof(Control)));
				Host.ResumeLayout(true);
			}
		}

		static void DockerSplitterAdd(ArrayList a, int SplitterSize, ref int l)
		{
			Splitter s = new Splitter();
			s.Dock = DockStyle.Left;
			s.Width = SplitterSize;
			s.Location = new System.Drawing.Point(l, 0);
			a.Add(s);
			l+= s.Width;
		}

		static int DockerLeft(SortedList sl, int SplitterSize, out ArrayList a, double ratio)
		{
			int l = 0;
			a = new ArrayList();
			for(int i=0; i<sl.Count; i++)
			{
				if (i>0)
					DockerSplitterAdd(a, SplitterSize, ref l);
				Control c = ((Control)sl.GetByIndex(i));
				int w = c.Width;
				c.Dock = DockStyle.Left;
				c.Width = (int)(w*ratio);
				a.Add(c);
				l+= c.Width;
			}
			return l;
		}

		public static void Remove(Control Host, Control cRemove, int SplitterSize)
		{
			SortedList sl = new SortedList();

			foreach(Control c in Host.Controls)
				if (!(c is Splitter) && c!=cRemove)
					sl.Add(c.Left, c);

			// The inverse of Append's ratio: with 2 panels left each grows by 3/2, e.g. 200
			// becomes 300.
			double ratio = (double)(sl.Count+1)/((double)(sl.Count));

			Host.SuspendLayout();
			{
				Host.Controls.Clear();

				ArrayList al;
				DockerLeft(sl, SplitterSize, out al, ratio);
				al.Reverse();

				// The rightmost remaining panel is docked Right so it fills the space the others
				// leave.
				if (al.Count > 0)
					((Control)al[0]).Dock = DockStyle.Right;

				Host.Controls.AddRange((Control[])al.ToArray(typeof(Control)));
				Host.ResumeLayout(true);
			}
		}
	}
}
