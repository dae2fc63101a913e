using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// A menu item that shows an Image left of its text. It draws itself (OwnerDraw): a column for
	/// the image or, without one, the check mark; the text with its mnemonic; the shortcut on the
	/// right; a line for "-". A checked item with an image gets a sunken frame round the image.
	/// In a menu bar (MainMenu) only the text is drawn.
	/// </summary>
	public class MenuItem2 : MenuItem
	{
		private const int ImageSize = 16;
		private const int ImageColumn = ImageSize + 8;
		private const int SeparatorHeight = 8;
		private const int ShortcutGap = 24;
		private static readonly Font MenuFont = SystemInformation.MenuFont;

		private Image Image_p;

		public MenuItem2()
		{
			OwnerDraw = true;
			MeasureItem += Measured;
		}

		public MenuItem2(string text) : this()
		{
			Text = text;
		}

		public MenuItem2(string text, EventHandler onClick) : this(text)
		{
			Click += onClick;
		}

		public MenuItem2(string text, EventHandler onClick, Image image, bool enabled) : this(text, onClick)
		{
			Image_p = image;
			Enabled = enabled;
		}

		/// <summary>
		/// The picture left of the text, drawn in 16x16; null for none.
		/// </summary>
		public Image Image
		{
			get { return Image_p; }
			set { Image_p = value; }
		}

		/// <summary>
		/// A copy with the Image and the Tag, which MenuItem's own copy leaves out. Merging a menu
		/// (Menu.MergeMenu) copies its items this way under Mono.
		/// </summary>
		public override MenuItem CloneMenu()
		{
			MenuItem2 m = new MenuItem2();
			m.CloneMenu(this);
			m.Image_p = Image_p;
			m.Tag = Tag;
			return m;
		}

		/// <summary>
		/// Merging under .NET makes an item of the same class that shares this one's data (Tag
		/// included); the Image is copied here.
		/// </summary>
		public override MenuItem MergeMenu()
		{
			MenuItem m = base.MergeMenu();
			MenuItem2 m2 = m as MenuItem2;
			if (null != m2)
			{
				m2.Image_p = Image_p;
			}
			return m;
		}

		private bool IsSeparator
		{
			get { return "-" == Text; }
		}

		private bool IsInMenuBar
		{
			get { return Parent is MainMenu; }
		}

		private string ShortcutText
		{
			get
			{
				if (!ShowShortcut || Shortcut.None == Shortcut) return "";
				return TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString((Keys)Shortcut);
			}
		}

		private static StringFormat CreateFormat(bool showPrefix)
		{
			StringFormat sf = new StringFormat();
			sf.HotkeyPrefix = showPrefix ? HotkeyPrefix.Show : HotkeyPrefix.Hide;
			sf.LineAlignment = StringAlignment.Center;
			sf.FormatFlags |= StringFormatFlags.NoWrap;
			return sf;
		}

		/// <summary>
		/// Mono measures an owner-drawn item, and so runs OnMeasureItem, only when its MeasureItem
		/// event has a handler; without one it sizes the item for its bare text.
		/// </summary>
		private static void Measured(object sender, MeasureItemEventArgs e)
		{
		}

		protected override void OnMeasureItem(MeasureItemEventArgs e)
		{
			base.OnMeasureItem(e);
			if (IsSeparator)
			{
				e.ItemWidth = ImageColumn;
				e.ItemHeight = SeparatorHeight;
				return;
			}
			using (StringFormat sf = CreateFormat(true))
			{
				SizeF text = e.Graphics.MeasureString(Text, MenuFont, PointF.Empty, sf);
				if (IsInMenuBar)
				{
					e.ItemWidth = (int)Math.Ceiling(text.Width);
					e.ItemHeight = SystemInformation.MenuHeight;
					return;
				}
				int width = ImageColumn + (int)Math.Ceiling(text.Width) + 8;
				string shortcut = ShortcutText;
				if (0 < shortcut.Length)
				{
					width += ShortcutGap + (int)Math.Ceiling(e.Graphics.MeasureString(shortcut, MenuFont, PointF.Empty, sf).Width);
				}
				e.ItemWidth = width;
				e.ItemHeight = Math.Max(MenuFont.Height + 6, ImageSize + 6);
			}
		}

		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			base.OnDrawItem(e);
			Graphics g = e.Graphics;
			Rectangle r = e.Bounds;
			bool selected = 0 != (e.State & (DrawItemState.Selected | DrawItemState.HotLight));
			g.FillRectangle(selected ? SystemBrushes.Highlight : SystemBrushes.Menu, r);
			if (IsSeparator)
			{
				int y = r.Top + r.Height / 2;
				g.DrawLine(SystemPens.ControlDark, r.Left + 2, y, r.Right - 3, y);
				g.DrawLine(SystemPens.ControlLightLight, r.Left + 2, y + 1, r.Right - 3, y + 1);
				return;
			}
			Color fore = !Enabled ? SystemColors.GrayText : (selected ? SystemColors.HighlightText : SystemColors.MenuText);
			Rectangle textBounds = r;
			if (!IsInMenuBar)
			{
				Rectangle ir = new Rectangle(r.Left + (ImageColumn - ImageSize) / 2, r.Top + (r.Height - ImageSize) / 2, ImageSize, ImageSize);
				if (null != Image_p)
				{
					if (Enabled)
					{
						g.DrawImage(Image_p, ir);
					}
					else
					{
						using (Image small = new Bitmap(Image_p, ImageSize, ImageSize))
						{
							ControlPaint.DrawImageDisabled(g, small, ir.X, ir.Y, SystemColors.Menu);
						}
					}
					if (Checked)
					{
						ControlPaint.DrawBorder3D(g, Rectangle.Inflate(ir, 2, 2), Border3DStyle.SunkenOuter);
					}
				}
				else if (Checked)
				{
					ControlPaint.DrawMenuGlyph(g, ir, RadioCheck ? MenuGlyph.Bullet : MenuGlyph.Checkmark, fore, selected ? SystemColors.Highlight : SystemColors.Menu);
				}
				textBounds = new Rectangle(r.Left + ImageColumn, r.Top, r.Width - ImageColumn - 8, r.Height);
			}
			using (StringFormat sf = CreateFormat(0 == (e.State & DrawItemState.NoAccelerator)))
			using (Brush b = new SolidBrush(fore))
			{
				if (IsInMenuBar) sf.Alignment = StringAlignment.Center;
				g.DrawString(Text, MenuFont, b, textBounds, sf);
				string shortcut = ShortcutText;
				if (0 < shortcut.Length)
				{
					sf.Alignment = StringAlignment.Far;
					g.DrawString(shortcut, MenuFont, b, textBounds, sf);
				}
			}
		}
	}
}
