/*
 * Provides a read-only DataGrid column whose cells are drawn by a caller-supplied DPaint delegate,
 * with the minimum height and preferred height and width fixed at construction. The paint
 * overloads without brushes fall through to the brush overload with the system control colours.
 * That overload reads the row's value and hands it, with UserData, to DPaint. ImageString is a
 * cell value pairing an optional image with text. Its static Paint matches DelegatePaint so it can
 * serve as DPaint, and GetPreferredSize measures it when it is the cell value.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using static CalleLix.ZALDETOR.Forms.Win32;
using CalleLix.ZALDETOR;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms
{
  public class DataGridOwnerDrawColumn : DataGridColumnStyle
  {
    /// <summary>
    /// Static, so it counts GetMinimumHeight calls across every instance.
    /// </summary>
    public static int mhcalls = 0;
    public delegate void DelegatePaint(DataGridOwnerDrawColumn col, Graphics g, Rectangle Bounds, object cellValue, object UserData, Brush BackBrush, Brush ForeBrush, bool AlignToRight);

    public object UserData = null;
    protected int MinimumHeight;
    public int PreferredHeight;
    public int PreferredWidth;
    public DelegatePaint DPaint = null;

    public DataGridOwnerDrawColumn(DelegatePaint DPaint, int MinimumHeight, int PreferredHeight, int PreferredWidth, object UserData)
    {
      this.DPaint = DPaint;
      this.MinimumHeight = MinimumHeight;
      this.PreferredHeight = PreferredHeight;
      this.PreferredWidth = PreferredWidth;
      this.UserData = UserData;
      // Editing is off: Abort and Edit do nothing, and Commit reports success.
      ReadOnly = true;
    }

    protected override void Abort(int abtype)
    {
    }

    protected override void Edit(System.Windows.Forms.CurrencyManager Source, int Rownum, Rectangle Bounds, bool ReadOnly, string InstantText, bool CellIsVisible)
    {
    }
    protected override bool Commit(CurrencyManager DataSource, int RowNum)
    {
      return true;
    }

    protected override int GetMinimumHeight()
    {
      mhcalls++;
      return MinimumHeight;
    }

    protected override int GetPreferredHeight(Graphics g, object Value)
    {
      return PreferredHeight;
    }
    protected override System.Drawing.Size GetPreferredSize(Graphics g, object Value)
    {
      if (Value is ImageString)
      {
        return ((ImageString)Value).GetPreferredSize(this,g);
      }
      Size rcs = new Size(PreferredWidth, PreferredHeight);
      return rcs;
    }

    protected override void Paint(Graphics g, Rectangle Bounds, CurrencyManager Source, int RowNum)
    {
      Paint(g, Bounds, Source, RowNum, false);
    }

    protected override void Paint(Graphics g, Rectangle Bounds, CurrencyManager Source, int RowNum, bool AlignToRight)
    {
      this.Paint(g, Bounds, Source, RowNum, SystemBrushes.Control, SystemBrushes.ControlText, AlignToRight);
    }

    protected override void Paint(Graphics g, Rectangle Bounds, CurrencyManager Source, int RowNum, Brush BackBrush, Brush ForeBrush, bool AlignToRight)
    {
      // With no delegate the cell is left unpainted. Errors from reading the value or from DPaint
      // are published and swallowed, so one bad cell doesn't stop the grid painting.
      if (null != this.DPaint)
      {
        try
        {
          Object o = this.GetColumnValueAtRow(Source, RowNum);
          this.DPaint(this, g, Bounds, o, UserData, BackBrush, ForeBrush, AlignToRight);
        }
        catch (Exception rf)
        {
          ExceptionManager.Publish(rf);
        }
      }
    }

    public struct ImageString : IComparable
    {
      public static readonly Image iTransparent1616;
      public string val;
      public Image i;

      /// <summary>
      /// Width is a 4-pixel margin, plus the image width and another 4 when there is an image, plus
      /// the measured text width; height is the text height alone. A 16-wide image with text
      /// measuring 50.3 by 13.2 gives ceil(74.3)=75 by 14.
      /// </summary>
      public System.Drawing.Size GetPreferredSize(DataGridOwnerDrawColumn col, System.Drawing.Graphics g)
      {
        const int iSpacing = 4;
        int xOffset = (iSpacing);
        if (null != this.i)
        {
          xOffset += this.i.Width + iSpacing;
        }
        System.Drawing.Font f = col.DataGridTableStyle.DataGrid.Font;
        System.Drawing.SizeF sf = g.MeasureString(val, f);
        return new System.Drawing.Size((int)Math.Ceiling(sf.Width+xOffset), (int)Math.Ceiling(sf.Height));
      }

      public static void Paint(
DataGridOwnerDrawColumn col,
Graphics g,
Rectangle Bounds,
object cellValue,
object UserData,
Brush BackBrush,
Brush ForeBrush,
bool AlignToRight)
      {
        try
        {
          g.FillRectangle(BackBrush, Bounds);
          // The cast throws for a value that isn't an ImageString, and that exception is published
          // below.
          ImageString istr = (ImageString)cellValue;
          // Uses the same 4-pixel margins as GetPreferredSize, with the image and the text each
          // centred vertically in Bounds.
          int xOffset = 4;
          if (null != istr.i)
          {
            Point p = new Point(Bounds.X + xOffset, Bounds.Y + (Bounds.Height - istr.i.Height) / 2);
            ImageHelper.DrawImage(g, istr.i, p, false);
            xOffset += istr.i.Width + 4;
          }
          String s = istr.val;
          if (Stuff.StringHasData(s))
          {
            Font f = col.DataGridTableStyle.DataGrid.Font;
            float ySpan = f.GetHeight(g);
            PointF p = new PointF(Bounds.X + xOffset, Bounds.Y + (Bounds.Height - ySpan) / 2);
            g.DrawString(s, f, ForeBrush, p);
          }
        }
        catch (Exception rf)
        {
          ExceptionManager.Publish(rf);
        }
      }

      /// <summary>
      /// Builds the shared 16x16 fallback image once, with the colour of its top-left pixel made
      /// transparent.
      /// </summary>
      static ImageString()
      {
        Bitmap b = new Bitmap(16, 16);
        b.MakeTransparent(b.GetPixel(0, 0));
        ImageString.iTransparent1616 = b;
      }

      /// <summary>
      /// Falls back to the blank 16x16 image when no icon is found for the content type, so rows
      /// with and without an icon keep their text at the same offset.
      /// </summary>
      public static ImageString CreateMimeImageFilename(string Filename)
      {
        string sContentType = ContentTypeStuff.ContentTypeFromFileName(Filename);
        Image i = GUIStuff.GetMimeImageSmall(sContentType);
        if (null == i)
        {
          i = iTransparent1616;
        }
        ImageString itr = new ImageString(i, Filename);
        return itr;
      }

      public ImageString(Image i, string val)
      {
        this.val = val;
        this.i = i;
      }

      public override string ToString()
      {
        return val;
      }

      /// <summary>
      /// Ordering, equality and hashing use only the text, so two values with different images but
      /// the same text are equal. Comparing with anything that isn't an ImageString throws
      /// InvalidCastException.
      /// </summary>
      public int CompareTo(Object that)
      {
        return val.CompareTo(((ImageString)that).val);
      }

      public override int GetHashCode()
      {
        return val.GetHashCode();
      }

      public static bool operator ==(ImageString x, ImageString y)
      {
        return x.val == y.val;
      }
      public static bool operator !=(ImageString x, ImageString y)
      {
        return !(x == y);
      }
      public override bool Equals(object that)
      {
        return (that is ImageString) && this == ((ImageString)that);
      }
    }
  }
}
