using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// The program's art: button and menu images, the page icons of the page tree and the
	/// application icon. No artwork ships with the program, so each one is a blank (fully
	/// transparent) placeholder of the right size, made here in code.
	/// </summary>
	public sealed class Images
	{
		private Images()
		{
		}

		private const int ButtonSide = 16;

		public static readonly Image Browse = Blank(ButtonSide);
		public static readonly Image Clear = Blank(ButtonSide);
		public static readonly Image Delete = Blank(ButtonSide);
		public static readonly Image Details = Blank(ButtonSide);
		public static readonly Image Edit = Blank(ButtonSide);
		public static readonly Image Forward = Blank(ButtonSide);
		public static readonly Image Icons = Blank(ButtonSide);
		public static readonly Image Info = Blank(ButtonSide);
		public static readonly Image List = Blank(ButtonSide);
		public static readonly Image New = Blank(ButtonSide);
		public static readonly Image Open = Blank(ButtonSide);
		public static readonly Image Pause = Blank(ButtonSide);
		public static readonly Image Play = Blank(ButtonSide);
		public static readonly Image Redo = Blank(ButtonSide);
		public static readonly Image Refresh = Blank(ButtonSide);

		/// <summary>
		/// Stands in for the application icon when App.resx holds none.
		/// </summary>
		public static readonly System.Drawing.Icon BlankIcon = CreateBlankIcon(ButtonSide);

		/// <summary>
		/// Icons of the pages, by the index the page tree nodes use as ImageIndex.
		/// </summary>
		public sealed class PageIcons
		{
			private PageIcons()
			{
			}

			public enum Icon
			{
				Home = 0,
				Searches = 1,
				Downloads = 2,
				Connections = 3,
				Files = 4,
				Monitor = 5,
				Debug = 6,
				Stats = 7,
				Trace = 8,
				Hosts = 9,
				Theater = 10,
				FileLibrary = 11,
				Music = 12,
				Pictures = 13,
				Videos = 14,
				Servers = 16
			}

			/// <summary>
			/// Holds an image for every index up to the highest Icon value.
			/// </summary>
			public static readonly ImageList LargeImageList = CreateLargeImageList();

			private static ImageList CreateLargeImageList()
			{
				ImageList il = new ImageList();
				il.ColorDepth = ColorDepth.Depth32Bit;
				il.ImageSize = new Size(32, 32);
				for (int i = 0; i <= (int)Icon.Servers; i++)
				{
					il.Images.Add(Blank(32));
				}
				return il;
			}
		}

		/// <summary>
		/// A new 32-bit bitmap starts with every pixel zero, which is fully transparent.
		/// </summary>
		private static Bitmap Blank(int side)
		{
			return new Bitmap(side, side, PixelFormat.Format32bppArgb);
		}

		/// <summary>
		/// Writes an .ico with one 32-bit image in memory and loads it: the file header, one
		/// directory entry, then the image as a BITMAPINFOHEADER (height doubled to cover the mask),
		/// the colour pixels (all transparent) and the AND mask (all bits set: transparent).
		/// </summary>
		private static System.Drawing.Icon CreateBlankIcon(int side)
		{
			int maskStride = ((side + 31) / 32) * 4;
			int pixelBytes = side * side * 4;
			int maskBytes = maskStride * side;
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			// ICONDIR: reserved, type 1 (icon), one image.
			w.Write((short)0);
			w.Write((short)1);
			w.Write((short)1);
			// ICONDIRENTRY: width, height, colour count, reserved, planes, bit count, size, offset.
			w.Write((byte)side);
			w.Write((byte)side);
			w.Write((byte)0);
			w.Write((byte)0);
			w.Write((short)1);
			w.Write((short)32);
			w.Write(40 + pixelBytes + maskBytes);
			w.Write(6 + 16);
			// BITMAPINFOHEADER.
			w.Write(40);
			w.Write(side);
			w.Write(side * 2);
			w.Write((short)1);
			w.Write((short)32);
			w.Write(0);
			w.Write(pixelBytes + maskBytes);
			w.Write(0);
			w.Write(0);
			w.Write(0);
			w.Write(0);
			w.Write(new byte[pixelBytes]);
			byte[] mask = new byte[maskBytes];
			for (int i = 0; i < mask.Length; i++)
			{
				mask[i] = 0xFF;
			}
			w.Write(mask);
			w.Flush();
			ms.Position = 0;
			return new System.Drawing.Icon(ms);
		}
	}
}
