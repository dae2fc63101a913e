using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// The user32 calls the forms use, answered by WinForms itself (SystemInformation,
	/// TextRenderer, ControlPaint, the control's own message handling), so they give the same
	/// values wherever WinForms runs.
	/// </summary>
	public sealed class Win32
	{
		private Win32()
		{
		}

		/// <summary>
		/// A window rectangle in pixels; right and bottom lie just outside it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		/// <summary>
		/// The SM_ ids of GetSystemMetrics.
		/// </summary>
		public enum SystemMetricsEnum
		{
			CXSCREEN = 0,
			CYSCREEN = 1,
			CXICON = 11,
			CYICON = 12,
			CXSMICON = 49,
			CYSMICON = 50
		}

		public static int GetSystemMetrics(SystemMetricsEnum sm)
		{
			switch (sm)
			{
				case SystemMetricsEnum.CXSCREEN: return SystemInformation.PrimaryMonitorSize.Width;
				case SystemMetricsEnum.CYSCREEN: return SystemInformation.PrimaryMonitorSize.Height;
				case SystemMetricsEnum.CXICON: return SystemInformation.IconSize.Width;
				case SystemMetricsEnum.CYICON: return SystemInformation.IconSize.Height;
				case SystemMetricsEnum.CXSMICON: return SystemInformation.SmallIconSize.Width;
				case SystemMetricsEnum.CYSMICON: return SystemInformation.SmallIconSize.Height;
			}
			throw new ArgumentOutOfRangeException("sm", sm, "Unknown system metric");
		}

		private static Control locked = null;

		/// <summary>
		/// One window at a time can be locked; locking a second one fails, and IntPtr.Zero
		/// unlocks. Between the two calls the UI thread runs no paint messages, so what a lock
		/// must add is the repaint of the whole window, children included, at unlock.
		/// </summary>
		public static bool LockWindowUpdate(IntPtr hWndLock)
		{
			if (IntPtr.Zero == hWndLock)
			{
				if (null == locked) return false;
				Control c = locked;
				locked = null;
				c.Invalidate(true);
				return true;
			}
			if (null != locked) return false;
			locked = Control.FromHandle(hWndLock);
			return null != locked;
		}

		/// <summary>
		/// Delivers the message to the control's own window procedure, with lParam pointing at a
		/// copy of the RECT that is read back afterwards. Must be called on the control's
		/// thread. A handle that is no WinForms control gets nothing and the result is 0.
		/// </summary>
		public static IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, ref RECT lParam)
		{
			Control c = Control.FromHandle(hWnd);
			if (null == c) return IntPtr.Zero;
			IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RECT)));
			try
			{
				Marshal.StructureToPtr(lParam, p, false);
				Message m = Message.Create(hWnd, msg, new IntPtr(wParam), p);
				c.WindowTarget.OnMessage(ref m);
				lParam = (RECT)Marshal.PtrToStructure(p, typeof(RECT));
				return m.Result;
			}
			finally
			{
				Marshal.FreeHGlobal(p);
			}
		}

		/// <summary>
		/// GDI text (TextRenderer) without the extra padding, so a measured size is exactly the
		/// room that DrawText fills. As in DrawText, '&' marks the next letter as the mnemonic and
		/// is not drawn; "&&" draws one '&'.
		/// </summary>
		public sealed class TextHelper
		{
			private TextHelper()
			{
			}

			private const TextFormatFlags Flags = TextFormatFlags.NoPadding;

			public static Size GetTextSize(Graphics g, string text, Font font)
			{
				return TextRenderer.MeasureText(g, text, font, Size.Empty, Flags);
			}

			/// <summary>
			/// p is the top left corner of the text.
			/// </summary>
			public static void DrawText(Graphics g, string text, Point p, Font font, Color color)
			{
				TextRenderer.DrawText(g, text, font, p, color, Flags);
			}
		}

		public sealed class ImageHelper
		{
			private ImageHelper()
			{
			}

			/// <summary>
			/// Draws the image at its pixel size with its top left corner at p; disabled draws it
			/// greyed the way disabled controls show their images.
			/// </summary>
			public static void DrawImage(Graphics g, Image image, Point p, bool disabled)
			{
				if (disabled)
				{
					ControlPaint.DrawImageDisabled(g, image, p.X, p.Y, SystemColors.Control);
				}
				else
				{
					g.DrawImage(image, new Rectangle(p, image.Size));
				}
			}
		}
	}
}
