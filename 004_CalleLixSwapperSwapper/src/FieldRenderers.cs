/*
 * Draws list view subitems for two kinds of field. The checkbox renderer paints a flat checkbox
 * centred in the cell, checked only for a boxed true. The image repeater paints its image once per
 * unit of value, capped at MaxValue, clipped to the cell and stopping when no full image fits.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;


namespace CalleLix.Swapper.Swapper
{
  #region IFieldRenderers

  public class CheckboxFieldRenderer : IFieldRenderer
  {
    public static readonly CheckboxFieldRenderer Instance = new CheckboxFieldRenderer();

    private CheckboxFieldRenderer()
    {
    }

    public void Render(object sender, CalleLix.ZALDETOR.Forms.DrawListViewSubItemEventArgs e, string fieldName, object fieldVal, bool updateable)
    {
      // Only a boxed true counts; null and other values draw unchecked.
      bool bVal = true.Equals(fieldVal);
      e.DrawDefault = false;
      e.DrawBackground();
  		ButtonState state = ButtonState.Flat | (bVal ? ButtonState.Checked : ButtonState.Normal);
      if(updateable) state &= ~ButtonState.Inactive;
      // The square's side is the cell height, centred horizontally: left 10, width 60, height 16
      // gives x = 10+30-8 = 32.
      ControlPaint.DrawCheckBox(
          e.Graphics, 
          e.Bounds.Left+e.Bounds.Width/2-e.Bounds.Height/2, 
          e.Bounds.Y,
          e.Bounds.Height, 
          e.Bounds.Height, 
          state);
    }
  }

  public class ImageRepeaterRenderer : IFieldRenderer
  {
    public static readonly IFieldRenderer StarRepeaterInstance = new ImageRepeaterRenderer(Images.Favorites, 2, 5);

    public readonly System.Drawing.Image Image;
    public readonly int Spacing;
    public readonly int MaxValue;

    public ImageRepeaterRenderer(System.Drawing.Image image, int spacing, int maxValue)
    {
      if (image == null) throw new ArgumentNullException("image");
      if (spacing < 0) throw new ArgumentException("spacing");
      Image = image;
      Spacing = spacing;
      MaxValue = maxValue;
    }

    public void Render(object sender, CalleLix.ZALDETOR.Forms.DrawListViewSubItemEventArgs e, string fieldName, object fieldVal, bool updateable)
    {
      e.DrawBackground();
      // The clip is saved here and restored with Replace in the finally block.
      System.Drawing.Region r= e.Graphics.Clip;
      try
      {
        Rectangle rect = e.Bounds;
        e.Graphics.SetClip(rect, System.Drawing.Drawing2D.CombineMode.Intersect);
        e.Graphics.SetClip(rect, System.Drawing.Drawing2D.CombineMode.Intersect);
        // Throws for values that are not numeric. A value of 7 with max 5, a 16-pixel image and
        // spacing 2 draws at x, x+18 and so on, up to 5 images while the remaining width still
        // fits one.
        long val = System.Convert.ToInt64(fieldVal);
        val=Math.Min(val,MaxValue);
        int maxImages = (int)Math.Min(int.MaxValue,val);
        int w = Image.Width;
        int skip = w + Spacing;

        while (val-->0)
        {
          if ((rect.Width - Image.Width) < 0) break;
          e.Graphics.DrawImage(Image, rect.X, rect.Y);
          rect.X += skip;
          rect.Width -= skip;
        }
      }
      finally { e.Graphics.SetClip(r, System.Drawing.Drawing2D.CombineMode.Replace); }
    }
  }
  #endregion

}
