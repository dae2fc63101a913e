using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// A Splitter with a grip in its middle: a click on the grip hides ControlToHide (the control
	/// docked on the splitter's side) and a second click shows it again. Outside the grip it drags
	/// like any Splitter, except while the control is hidden. With ExpandParentForm, ParentForm
	/// shrinks and grows by the control's size, so the other controls keep theirs.
	/// </summary>
	public class CollapsibleSplitter : Splitter
	{
		/// <summary>
		/// How the grip is drawn: XP as a row of raised dots between two arrows, Enhanced the same
		/// and lit up while the mouse is over it.
		/// </summary>
		public enum VisualStyles
		{
			XP,
			Enhanced
		}

		private const int GripLength = 115;
		private const int ArrowSpace = 12;

		private Control ControlToHide_p;
		private bool ExpandParentForm_p;
		private Form ParentForm_p;
		private VisualStyles VisualStyle_p = VisualStyles.XP;
		private bool hot;
		private bool pressedOnGrip;

		public Control ControlToHide
		{
			get { return ControlToHide_p; }
			set
			{
				ControlToHide_p = value;
				Invalidate();
			}
		}

		public bool ExpandParentForm
		{
			get { return ExpandParentForm_p; }
			set { ExpandParentForm_p = value; }
		}

		/// <summary>
		/// The form resized when ExpandParentForm is set; null resizes nothing.
		/// </summary>
		public Form ParentForm
		{
			get { return ParentForm_p; }
			set { ParentForm_p = value; }
		}

		public VisualStyles VisualStyle
		{
			get { return VisualStyle_p; }
			set
			{
				VisualStyle_p = value;
				Invalidate();
			}
		}

		private bool IsVertical
		{
			get { return DockStyle.Left == Dock || DockStyle.Right == Dock; }
		}

		private bool IsCollapsed
		{
			get { return null != ControlToHide_p && !ControlToHide_p.Visible; }
		}

		private Rectangle GripBounds
		{
			get
			{
				if (IsVertical)
				{
					int h = Math.Min(GripLength, Height);
					return new Rectangle(0, (Height - h) / 2, Width, h);
				}
				int w = Math.Min(GripLength, Width);
				return new Rectangle((Width - w) / 2, 0, w, Height);
			}
		}

		/// <summary>
		/// Hides ControlToHide when it shows and shows it when hidden.
		/// </summary>
		private void ToggleState()
		{
			if (null == ControlToHide_p) return;
			bool hide = ControlToHide_p.Visible;
			if (ExpandParentForm_p && null != ParentForm_p)
			{
				if (IsVertical)
				{
					ParentForm_p.Width += hide ? -ControlToHide_p.Width : ControlToHide_p.Width;
				}
				else
				{
					ParentForm_p.Height += hide ? -ControlToHide_p.Height : ControlToHide_p.Height;
				}
			}
			ControlToHide_p.Visible = !hide;
			Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			pressedOnGrip = null != ControlToHide_p && GripBounds.Contains(e.X, e.Y);
			// No dragging from the grip, nor while the control is hidden.
			if (pressedOnGrip || IsCollapsed) return;
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (pressedOnGrip)
			{
				pressedOnGrip = false;
				if (GripBounds.Contains(e.X, e.Y)) ToggleState();
				return;
			}
			base.OnMouseUp(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			bool h = null != ControlToHide_p && GripBounds.Contains(e.X, e.Y);
			if (h != hot)
			{
				hot = h;
				Invalidate();
			}
			if (hot) Cursor = Cursors.Hand;
			else if (IsCollapsed) Cursor = Cursors.Default;
			else Cursor = IsVertical ? Cursors.VSplit : Cursors.HSplit;
			base.OnMouseMove(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			hot = false;
			Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (null == ControlToHide_p) return;
			Graphics g = e.Graphics;
			Rectangle grip = GripBounds;
			if (VisualStyles.Enhanced == VisualStyle_p && hot)
			{
				g.FillRectangle(SystemBrushes.ControlLightLight, grip);
			}
			int thickness = IsVertical ? grip.Width : grip.Height;
			int middle = thickness / 2;
			if (IsVertical)
			{
				DrawArrow(g, grip.Left + middle, grip.Top + ArrowSpace / 2);
				DrawArrow(g, grip.Left + middle, grip.Bottom - ArrowSpace / 2);
				for (int y = grip.Top + ArrowSpace; y < grip.Bottom - ArrowSpace; y += 3)
				{
					DrawDot(g, grip.Left + middle - 1, y);
				}
			}
			else
			{
				DrawArrow(g, grip.Left + ArrowSpace / 2, grip.Top + middle);
				DrawArrow(g, grip.Right - ArrowSpace / 2, grip.Top + middle);
				for (int x = grip.Left + ArrowSpace; x < grip.Right - ArrowSpace; x += 3)
				{
					DrawDot(g, x, grip.Top + middle - 1);
				}
			}
		}

		/// <summary>
		/// A small triangle centred on (x, y), pointing where the splitter goes on a click: to the
		/// docked side to hide the control, away from it while the control is hidden.
		/// </summary>
		private void DrawArrow(Graphics g, int x, int y)
		{
			int sign = (DockStyle.Left == Dock || DockStyle.Top == Dock) ? -1 : 1;
			if (IsCollapsed) sign = -sign;
			Point[] p;
			if (IsVertical)
			{
				p = new Point[] { new Point(x + 2 * sign, y), new Point(x - 2 * sign, y - 4), new Point(x - 2 * sign, y + 4) };
			}
			else
			{
				p = new Point[] { new Point(x, y + 2 * sign), new Point(x - 4, y - 2 * sign), new Point(x + 4, y - 2 * sign) };
			}
			g.FillPolygon(SystemBrushes.ControlDarkDark, p);
		}

		/// <summary>
		/// A raised dot: a light pixel pair with its shadow below right.
		/// </summary>
		private static void DrawDot(Graphics g, int x, int y)
		{
			g.FillRectangle(SystemBrushes.ControlDark, x + 1, y + 1, 2, 2);
			g.FillRectangle(SystemBrushes.ControlLightLight, x, y, 2, 2);
		}
	}
}
