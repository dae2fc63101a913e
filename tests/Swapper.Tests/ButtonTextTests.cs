using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalleLix.Swapper.Swapper;
using CalleLix.ZALDETOR.Forms;
using Xunit;

namespace Swapper.Tests
{
	public sealed partial class ScreensApp
	{
		private const int WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202;

		/// <summary>
		/// The first and last column with dark pixels of the button painted on white, leaving out
		/// the two-pixel border a focused button gets, then the button's width. Text clipped at the
		/// right padding ends in the last column looked at.
		/// </summary>
		private static int[] Ink(XButton b)
		{
			using (Bitmap bmp = new Bitmap(b.Width, b.Height))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.Clear(Color.White);
				typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(b, new object[] { new PaintEventArgs(g, new Rectangle(Point.Empty, b.Size)) });
				int first = -1, last = -1;
				for (int x = 2; x < b.Width - 2; x++)
				{
					for (int y = 2; y < b.Height - 2; y++)
					{
						if (bmp.GetPixel(x, y).GetBrightness() < 0.5f)
						{
							if (first < 0) first = x;
							last = x;
						}
					}
				}
				return new int[] { first, last, b.Width };
			}
		}

		/// <summary>
		/// The ink of the Debug page's "&amp;Go" button, then that of a button like it whose text is
		/// "Go".
		/// </summary>
		public int[][] DebugGoButtonInk()
		{
			XButton go = (XButton)Page<DebugTabPage>().Controls.Find("buttonGo", true).Single();
			using (XButton plain = new XButton())
			{
				plain.Font = go.Font;
				plain.Image = go.Image;
				plain.Text = "Go";
				plain.Size = go.Size;
				return new int[][] { Ink(go), Ink(plain) };
			}
		}

		/// <summary>
		/// Shows each named page as the user selects its node in the page tree and answers the
		/// width and the ideal width (text and image) of the title button, then of the page's own
		/// buttons, once they have settled.
		/// </summary>
		public int[] ButtonWidthsOnPages(params string[] titles)
		{
			XButton title = (XButton)Field(typeof(TitleControl), app.titleControl, "buttonTitle");
			TreeView tree = (TreeView)Field(typeof(App), app, "treeViewPages");
			List<int> widths = new List<int>();
			foreach (string t in titles)
			{
				tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(n => t == n.Text);
				XButton[] buttons = new XButton[] { title }.Concat(AllControls(app.ActivePage.Page).OfType<XButton>()).ToArray();
				Until(() => t == title.Text && buttons.All(b => b.Width == b.GetIdealSize().Width), 5000);
				foreach (XButton b in buttons)
				{
					widths.Add(b.Width);
					widths.Add(b.GetIdealSize().Width);
				}
			}
			return widths.ToArray();
		}

		private static IEnumerable<Control> AllControls(Control c)
		{
			return c.Controls.Cast<Control>().SelectMany(o => new Control[] { o }.Concat(AllControls(o)));
		}

		/// <summary>
		/// Types invalid hex into the Debug page and clicks Go with the mouse; the FormatException
		/// that the click raises is what the program's thread-exception handler gets. Answers the
		/// exception and whether Go still holds the mouse afterwards.
		/// </summary>
		public object[] ClickGoOnInvalidHex()
		{
			DebugTabPage page = Page<DebugTabPage>();
			page.Controls.Find("textBoxInput", true).Single().Text = "ZZ12";
			XButton go = (XButton)page.Controls.Find("buttonGo", true).Single();
			IntPtr at = new IntPtr((go.Height / 2 << 16) | go.Width / 2);
			Message down = Message.Create(go.Handle, WM_LBUTTONDOWN, new IntPtr(1), at);
			Message up = Message.Create(go.Handle, WM_LBUTTONUP, IntPtr.Zero, at);
			go.WindowTarget.OnMessage(ref down);
			string thrown = null;
			try
			{
				go.WindowTarget.OnMessage(ref up);
			}
			catch (Exception e)
			{
				thrown = e.GetType().Name;
			}
			return new object[] { thrown, go.Capture };
		}
	}

	/// <summary>
	/// XButton text and clicks on the started program's pages and title bar: mnemonics, widths
	/// and the mouse after an exception in Click.
	/// </summary>
	[Collection("App current folder")]
	public class ButtonTextTests : IClassFixture<ScreensTests.Started>
	{
		private readonly ScreensTests.Started started;

		public ButtonTextTests(ScreensTests.Started started)
		{
			this.started = started;
		}

		[Fact]
		public void AmpersandMarksTheMnemonicAndIsNotDrawn()
		{
			int[][] ink = started.App.DebugGoButtonInk();
			Assert.Equal(ink[1][1] - ink[1][0], ink[0][1] - ink[0][0]);
			Assert.True(ink[0][1] < ink[0][2] - 3, "the text runs into the right padding, past the room measured for it");
		}

		[Fact]
		public void TitleAndPageButtonsTakeTheWidthOfTheirTextAndImage()
		{
			int[] widths = started.App.ButtonWidthsOnPages("Debug", "Monitor", "Trace");
			for (int i = 0; i < widths.Length; i += 2)
			{
				Assert.Equal(widths[i + 1], widths[i]);
			}
		}

		[Fact]
		public void AClickThatThrowsLetsTheMouseGo()
		{
			object[] clicked = started.App.ClickGoOnInvalidHex();
			Assert.Equal("FormatException", clicked[0]);
			Assert.False((bool)clicked[1], "Go keeps the mouse, so every later click runs it again");
		}
	}
}
