/*
 * Holds the colors, font, image and border used to draw one item. Init copies the font and colors
 * from DrawItemEventArgs, and the delegate lets a handler replace them by reference.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	public class DrawEffects
	{
		public Color ForeColor;
		public Color BackColor;
		public Font Font;
		public Image Image;
		public Brush ForeBrush => GUIStuff.Brushes.SolidFromColor(ForeColor);

		public Brush BackBrush => GUIStuff.Brushes.SolidFromColor(BackColor);

		public Border3DStyle BorderStyle = 0;

		public void Init(DrawItemEventArgs e)
		{
			Font = e.Font;
			ForeColor = e.ForeColor;
			BackColor = e.BackColor;
		}

		public delegate void GetDrawEffectsHandler(object sender, DrawItemEventArgs e, ref DrawEffects de);
	}
}
