/*
 * Provides fixed color palettes, repeats a palette to any length, and turns color lists into solid
 * brushes, caching a limited number of brush arrays.
 */
namespace CalleLix.ZALDETOR.Drawing
{
  using System;
  using System.Drawing;
  using System.Collections;

  public sealed class ColorWheel
  {
    public static readonly Color[] WheelRGB = new Color[3] { Color.Red, Color.Green, Color.Blue };
    public static readonly Color[] WheelPrimary = new Color[] { Color.Red, Color.Yellow, Color.Blue };
    public static readonly Color[] WheelPrimarySecondary = new Color[] { Color.Red, Color.Yellow, Color.Blue, Color.Orange, Color.Green, Color.Violet };
    
    private ColorWheel()
    {
    }

    /// <summary>
    /// Cycles through the wheel: a wheel of 3 with num 5 gives Red, Green, Blue, Red, Green. An
    /// empty wheel throws DivideByZeroException once num is above 0.
    /// </summary>
    public static Color[] ColorsFromWheel(IList ColorWheel, int num)
    {
      Color[] colors = new Color[num];
      for (int i = 0; i < num; i++)
      {
        colors[i] = (Color)ColorWheel[i % ColorWheel.Count];
      }
      return colors;
    }

    static Hashtable htColorBrushTrans = new Hashtable();
    public static Brush[] BrushesFromColors(IList colors)
    {
      // Cached brush arrays are shared between callers. Only lists of fewer than 33 colors are
      // cached, and at most 32 of them, so the cache stays bounded.
      Brush[] brushes=(Brush[])Stuff.DictionaryFind(htColorBrushTrans, colors, null);
      if (brushes == null)
      {
        brushes = new Brush[colors.Count];
        for (int i = colors.Count - 1; i >= 0; i--)
          brushes[i] = new SolidBrush((Color)colors[i]);
        if (colors.Count < 33 && htColorBrushTrans.Count < 32)
          Stuff.HashTableAdd(htColorBrushTrans, colors, brushes);
      }
      return brushes;
    }
  }
}
