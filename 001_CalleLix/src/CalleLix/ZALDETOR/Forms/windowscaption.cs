/*
 * Subclasses an existing window's handle to draw a logo and a row of extra buttons in the middle
 * of its caption bar. On a non-client paint it lets the default handler draw everything but the
 * logo area, then draws that area itself. It first draws a cached strip of the blank caption as
 * background, then the logo, then the buttons through PaintButtons. Blank strips are cached per
 * activation state in htBlank and cleared when system colors or settings change. Caption clicks
 * are matched against XButtonLocations, which must list one rectangle per entry of XButtons.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// Summary description for WindowsCaption.
	/// </summary>
	public partial class WindowsCaption : NativeWindow
	{
		const int HTCAPTION = 2;
		const int WS_VISIBLE = 268435456;
		const int GWL_STYLE = -16;
		/// <summary>
		/// Width in pixels of the captured background strip, and the gap kept after the small
		/// window icon.
		/// </summary>
		const int capwidth=2;

		/// <summary>
		/// Maps an activation state to its captured blank caption strip.
		/// </summary>
		protected Hashtable htBlank = new Hashtable();
		public Image iLogo=null;
		IntPtr hwnd;

		public WindowsCaption(IWin32Window w, Image iLogo)
		{
			this.iLogo = iLogo;
			this.hwnd = w.Handle;
			this.AssignHandle(hwnd);
		}

		public IList XButtons;
		public int XButtonHSpace=2;
		protected System.Drawing.Rectangle[] XButtonLocations = new System.Drawing.Rectangle[0];

		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			// Exceptions from any branch are published rather than rethrown.
			try
			{
				switch (m.Msg)
				{
					case (int)WindowsMessages.WM.SYSCOLORCHANGE:
					case (int)WindowsMessages.WM.WININICHANGE:
						base.WndProc(ref m);
						htBlank.Clear();
						Win32.SendMessage(hwnd, 0x85, 0,0);
						break;
					case (int)WindowsMessages.WM.SETTEXT:
					case (int)WindowsMessages.WM.SHOWWINDOW:
					case (int)WindowsMessages.WM.SYSCOMMAND:
						base.WndProc(ref m);
						Win32.SendMessage(hwnd, 0x85, 0,0);
						break;
					case (int)WindowsMessages.WM.NCPAINT:
						IntPtr dc = new IntPtr(0);
						try
						{
							System.Drawing.Rectangle r = GetWindowRect(false);
							Region regTotal = new Region(r);
							System.Drawing.Rectangle iLogoRect = GetCaptionMiddleRect(false);
							dc = Win32.GetWindowDC(hwnd);
							Graphics g = Graphics.FromHdc(dc);
							// A WParam above 1 carries an update region; when the window rectangle
							// does not meet the logo area, default painting is used alone.
							if (1<m.WParam.ToInt32())
							{
								if (!regTotal.GetBounds(g).IntersectsWith(iLogoRect))
								{
									base.WndProc(ref m);
									return;
								}
							}

							// The strip is captured once per Active state, so an active and an
							// inactive caption each get their own background.
							Image iBlank = (Image)Stuff.DictionaryFind(htBlank, Active, null);
							if (null==iBlank)
							{
								iBlank = CaptureBlank(g);
								Stuff.HashTableAdd(htBlank, Active, iBlank);
							}
							if (1 < m.WParam.ToInt32())
								regTotal = Region.FromHrgn(m.WParam);
							if (CanShowLogo)
							{
								regTotal.Exclude(iLogoRect);
							}
							// The default handler paints with a region that leaves out the logo
							// area; the original WParam is put back afterwards and the temporary
							// region handle freed.
							IntPtr origClipping = m.WParam;
							IntPtr hrgn = regTotal.GetHrgn(g);
							m.WParam = hrgn;
							base.WndProc(ref m);
							regTotal.ReleaseHrgn(hrgn);
							m.WParam = origClipping;
							Paint(g, iBlank);
						}
						finally
						{
							if (dc.ToInt32() != 0)
							{
								Win32.ReleaseDC(hwnd, dc);
							}
						}
						return;
					case (int)WindowsMessages.WM.NCACTIVATE:
						// Stored before the default handling so the button colors follow the new
						// state.
						Active = (0!=((IntPtr)m.WParam).ToInt32())?Ternary.True:Ternary.False;
						base.WndProc(ref m);
						Win32.SendMessage(this.hwnd, 0x85,0,0);
						return;
					case ((int)WindowsMessages.WM.NCLBUTTONDOWN):
						if (HTCAPTION == ((IntPtr)m.WParam).ToInt32())
						{
							// The low and high words of LParam are the screen x and y, cast to
							// short to keep negative values; 0x00640032 gives (50, 100).
							Point pt = new Point((short)(((IntPtr)m.LParam).ToInt32() & 0xffff), (short)(((IntPtr)m.LParam).ToInt32() >> 16));
							Rectangle wr = GetWindowRect(false);
							// Moved into window-relative coordinates for hit-testing.
							pt.Offset(-wr.X, -wr.Y);
							if (Click(pt))
							{
								// A click that hits a button is consumed and never reaches the
								// default caption handling.
								return;
							}
						}
						base.WndProc(ref m);
						break;
					default:
						base.WndProc(ref m);
						break;
				}
			}
			catch (Exception e)
			{
				ExceptionManager.Publish(e);
			}
		}

		Ternary Active_p=Ternary.Invalid;
		/// <summary>
		/// While XButtons is null the setter stores the value but updates no button colors.
		/// </summary>
		protected Ternary Active
		{
			get
			{
				return Active_p;
			}
			set
			{
				if (value==this.Active)
					return;
				Active_p = value;
				if (null==XButtons)
					return;
				Color fc = this.Active==Ternary.True?SystemColors.ActiveCaptionText:SystemColors.InactiveCaptionText;
				foreach (XButton x in XButtons)
				{
					x.ForeColor = fc;
				}
			}
		}

		/// <summary>
		/// Renders the window frame into an offscreen bitmap through a print message, then copies a
		/// capwidth-wide column strip from the left edge of the caption middle area.
		/// </summary>
		protected Image CaptureBlank(Graphics gq)
		{
			const string DebugMask = "CaptureBlank {0}";
			Rectangle r = GetWindowRect(true);
			Rectangle cr = GetCaptionMiddleRect(true);
			DebugMessages.WriteLine(DebugMask, Active);

			Bitmap b = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			Graphics g = Graphics.FromImage(b);
			IntPtr dc = g.GetHdc();
			Win32.SendMessage(hwnd, (int)WindowsMessages.WM.PRINT, dc.ToInt32(), (int)Win32.WindowsPrintFlags.PRF_NONCLIENT);
			g.ReleaseHdc(dc);

			Bitmap iLogo = new Bitmap(capwidth, cr.Height, g);
			for (int x=iLogo.Width-1; x>=0; x--)
			{
				for (int y=iLogo.Height-1; y>=0; y--)
				{
					iLogo.SetPixel(x, y, b.GetPixel(x+cr.X, y+cr.Y));
				}
			}
			return iLogo;

		}

		/// <summary>
		/// Gives the window's screen rectangle, or the same size at (0,0) for drawing in
		/// window-relative coordinates.
		/// </summary>
		protected System.Drawing.Rectangle GetWindowRect(bool ZeroOrigin)
		{
			Win32.RECT r;
			r.bottom = r.left= r.right = r.top= 0;
			Win32.GetWindowRect(hwnd, ref r);
			System.Drawing.Rectangle ret = new System.Drawing.Rectangle(r.left, r.top, r.right-r.left, r.bottom-r.top);
			if (ZeroOrigin)
			{
				ret.Location = new Point(0,0);
			}
			return ret;
		}

		/// <summary>
		/// Insets the window rectangle by the frame size on the left, right and top and sets the
		/// caption height; a 400-wide window with a 4-pixel frame gives x 4 and width 392.
		/// </summary>
		protected System.Drawing.Rectangle GetCaptionRect(bool ZeroOrigin)
		{
			System.Drawing.Rectangle wr = GetWindowRect(ZeroOrigin);
			Point fsize = new Point(Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXFRAME),
				Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYFRAME));
			int xsBtnSize = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSIZE);
			wr.X += fsize.X;
			wr.Width -= 2 * fsize.X;
			wr.Y += fsize.Y;
			wr.Height = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYCAPTION)-Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYBORDER);
			return wr;
		}

		/// <summary>
		/// Skips the small icon plus capwidth and drops three caption-button widths; with a
		/// 16-pixel icon and 18-pixel buttons a 392-wide caption starts 18 pixels in and becomes
		/// 320 wide.
		/// </summary>
		protected System.Drawing.Rectangle GetCaptionMiddleRect(bool ZeroOrigin)
		{
			System.Drawing.Rectangle ret = GetCaptionRect(ZeroOrigin);
			int iBtnXOff = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSMICON)+capwidth;
			int xsBtnSize = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSIZE);
			ret.Offset(iBtnXOff, 0);
			ret.Width -= 3*xsBtnSize+iBtnXOff;
			return ret;
		}

		protected virtual void Paint(Graphics g, Image iBackground)
		{
			try
			{
				Region origClip = g.Clip;
				System.Drawing.Rectangle r = GetCaptionMiddleRect(true);
				g.Clip = new Region(r);

				if ((null!=iBackground)&&CanShowLogo)
				{
					System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes();
						ia.ClearOutputChannel();
					// Stretches the first column of the captured strip across the whole area as
					// background.
					g.DrawImage(iBackground, r, 0, 0, 1, r.Height, GraphicsUnit.Pixel, ia);
				}

				// Calc Open area
				int nOpenWid = PaintOpenArea(g, r);
				// The buttons get only what is left right of the logo.
				r.Offset(nOpenWid, 0);	r.Width -= nOpenWid;

				PaintButtons(g, r);

				g.Clip = origClip;
			}
			catch (Exception e)
			{
				ExceptionManager.Publish(e);
			}
		}

		/// <summary>
		/// Whether the logo fits in the caption
		/// </summary>
		public virtual bool CanShowLogo
		{
			get
			{
				Rectangle cr = GetCaptionMiddleRect(true);
				// A logo taller than the caption middle area is neither drawn nor cut out of the
				// default painting.
				return (null!=iLogo)&&(iLogo.Height<=cr.Height);
			}
		}

		/// <summary>
		/// Returns amount of space consumed on left by open area;
		/// </summary>
		protected virtual int PaintOpenArea(Graphics g, Rectangle r)
		{
			if (CanShowLogo)
			{
				// Centred vertically: an 18-pixel area and a 14-pixel logo put it 2 pixels down.
				g.DrawImageUnscaled(iLogo, r.X, r.Y+((r.Height-iLogo.Height)/2));
				return iLogo.Width;
			}
			return 0;
		}

		protected bool Click(Point p)
		{
			// Nothing is dispatched unless there is one location per button.
			if ((null==this.XButtons)||(0==this.XButtons.Count)||(this.XButtons.Count!=XButtonLocations.Length))
				return false;
			// Searched from last to first, so where rectangles overlap the later button wins.
			for (int x=this.XButtonLocations.Length-1; x>=0; x--)
			{
				Rectangle r = XButtonLocations[x];
				if (r.Contains(p))
				{
					XButton xb = (XButton)XButtons[x];
					xb.PerformClick();
					return true;
				}
			}
			return false;
		}
	}
}
