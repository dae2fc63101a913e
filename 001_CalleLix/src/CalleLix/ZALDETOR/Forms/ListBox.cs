/*
 * Owner-drawn multi-select list box whose rows are ListBoxContainer.Item objects, painted cell by
 * cell. Each Column gives a width and an IColumnStyle painter, which receives the matching entry
 * of the item's dr list. Selection is cached in a hashtable for drawing, and row colours come from
 * a DataGridTableStyle. OnDrawItem skips some repaints using a run counter shared with
 * ListBoxContainer. ImageString and the ColumnStyle classes draw icon-plus-text, plain text or
 * check boxes, or hand painting to a callback.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	public class ListBox2 : System.Windows.Forms.ListBox
	{
		public ArrayList Columns = new ArrayList();
		public DataGridTableStyle style;
		/// <summary>
		/// Counts of rows skipped and rows actually painted by OnDrawItem.
		/// </summary>
		public int notdraws=0;
		public int itemdraws=0;

    public delegate void DOutsourcedWndProc(object sender, ref Message m);

    public DOutsourcedWndProc dOutsourcedWndProc;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;
    /// <summary>
    /// Indices selected as of the last selection change, looked up per row while drawing.
    /// </summary>
    protected System.Collections.Hashtable htSelectedIndices = new System.Collections.Hashtable();

    public void AdjustScrollBars()
    {
      int w = 0;
      foreach (Column c in this.Columns)
        w += c.Width;


      // The horizontal scroll width is the sum of the column widths, e.g. 120 and 80 give 200.
      this.HorizontalExtent = w;
    }

    /// <summary>
    /// Sized to the column count, since OnDrawItem reads one dr entry per column.
    /// </summary>
    public object [] NewRow()
    {return new object[this.Columns.Count];}

    public ListBox2()
    {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();
      this.DrawMode = DrawMode.OwnerDrawFixed;
      this.SelectionMode = SelectionMode.MultiExtended;
      this.MultiColumn = false;
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
      htSelectedIndices.Clear();
      foreach(int i in this.SelectedIndices)
        htSelectedIndices[i] = true;
      base.OnSelectedIndexChanged (e);
      // The whole control is invalidated so rows whose selection changed are repainted in the new
      // colours.
      this.Invalidate();
    }

    protected override void OnMeasureItem(MeasureItemEventArgs e)
    {
      base.OnMeasureItem (e);
    }
 
    /// <summary>
    /// Left empty because every row fills its own rectangle in PaintRowBackground.
    /// </summary>
    protected  override void OnPaintBackground(PaintEventArgs e)
    {
    }
 
		protected virtual void PaintRowBackground(ListBoxContainer.Item i, int index, Graphics g, Rectangle r)
		{
  		bool IsSelected = htSelectedIndices.Contains(index);
			// Selected rows use SelectionBackColor; otherwise even indices use BackColor and odd
			// ones AlternatingBackColor, so style must be assigned before the first draw.
			Color b = IsSelected ? this.style.SelectionBackColor : (index%2 == 0 ? this.style.BackColor : this.style.AlternatingBackColor);
			Brush brush = new SolidBrush(b);
			g.FillRectangle(brush, r);
		}

		public class ImageString
		{
			public string val;
			public Image i;

			public static readonly Image iTransparent1616;

			static ImageString()
			{
				Bitmap bmp = new Bitmap(16, 16);
				// The blank 16x16 bitmap is made transparent on its own pixel colour. This gives a
				// fallback icon that keeps text aligned with rows that have a real icon.
				bmp.MakeTransparent(bmp.GetPixel(0, 0));
				iTransparent1616 = bmp;
			}

			public ImageString(Image i, string val)
			{
				this.val = val;
				this.i = i;
			}

			public static ImageString CreateMimeImageFilename(string Filename)
			{
				string ct = CalleLix.ZALDETOR.ContentTypeStuff.ContentTypeFromFileName(Filename);
				Image i = GUIStuff.GetMimeImageSmall(ct);
				if (i==null) i = ImageString.iTransparent1616;
				ImageString imgstr = new ImageString(i, Filename);
				return imgstr;
			}

			public void Paint(Graphics g, Rectangle Bounds, Font font, Brush ForeBrush, bool AlignToRight)
			{
				// Layout is 4 pixels of padding, the icon, 4 more pixels, then the text, both
				// centred vertically. A 16-pixel icon puts the text at Bounds.X+24; with no icon
				// it starts at Bounds.X+4.
				int l = 4;
				if (this.i!=null)
				{
					Point i = new Point(Bounds.X+l, Bounds.Y + (Bounds.Height - this.i.Height)/2);
					Win32.ImageHelper.DrawImage(g, this.i, i, false);
					l += this.i.Width + 4;
				}
				SizeF size = g.MeasureString(val, font);
				PointF p = new PointF(Bounds.X+l, Bounds.Y+ (Bounds.Height - size.Height) /2f);
				g.DrawString(val, font, ForeBrush, p);
			}
		}


		public class Column
		{
			public string Name;
			public int Width;
			public Type t;
			public IColumnStyle cs;

			public Column() {}
			public Column(string Name, Type t, int Width, IColumnStyle cs)
			{
				this.Name = Name;
				this.Width = Width;
				this.t = t;
				this.cs = cs;
			}
		}


		public interface IColumnStyle
		{
			void Paint(Graphics g,  Rectangle Bounds, object Value,  Brush ForeBrush, bool AlignToRight);
		}


		public class ColumnStyleOwnerDraw : IColumnStyle
		{
      public object UserData;
      public int PreferredHeight;
      public int PreferredWidth;
      public int MinimumHeight;
			public readonly Control c;
			public string NullText = "";
			public delegate void DelegatePaint(IColumnStyle col, Graphics g,  Rectangle Bounds, object Value,  Brush ForeBrush, bool AlignToRight);
			public DelegatePaint DPaint;
			public ColumnStyleOwnerDraw(Control c, DelegatePaint DPaint, int MinimumHeight, int PreferredHeight, int PreferredWidth, object UserData)
			{
				this.c = c;
				this.DPaint = DPaint;

				this.MinimumHeight = MinimumHeight;
				this.PreferredHeight = PreferredHeight;
				this.PreferredWidth = PreferredWidth;
				this.UserData = UserData;
			}

			public virtual void Paint(Graphics g,  Rectangle Bounds, object Value,  Brush ForeBrush, bool AlignToRight)
			{
				if (this.DPaint != null)
				{
					// Exceptions from the callback are published instead of reaching the paint
					// loop.
					try { this.DPaint(this, g, Bounds, Value, ForeBrush, AlignToRight); }
					catch (Exception x) {Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(x);}
				}
			}
		}

	
		public class ColumnStyleString : ColumnStyleOwnerDraw
		{
			/// <summary>
			/// One ImageString with no image is reused for every cell; only its text is replaced on
			/// each paint.
			/// </summary>
			private ListBox2.ImageString imgstr = new ImageString(null, null);
			public ColumnStyleString(Control c, int Width, int Height, object UserData) : base(c,
				null, Height, Height, Width, UserData)
			{
			}

			public override void Paint(Graphics g,  Rectangle Bounds, object Value,  Brush ForeBrush, bool AlignToRight)
			{
				imgstr.val = Value == null ? this.NullText : Value.ToString();
				this.imgstr.Paint(g, Bounds, this.c.Font, ForeBrush, AlignToRight);
			}
		}
 
    public class ColumnStyleBool: ColumnStyleOwnerDraw
		{
			public ColumnStyleBool(Control c, int Width, int Height, object UserData) : base(c,
				null, Height, Height, Width, UserData)
			{
			}

			public override void Paint(Graphics g,  Rectangle Bounds, object Value,  Brush ForeBrush, bool AlignToRight)
			{
				// Value must be a bool; anything else throws, and OnDrawItem catches and logs it.
				bool ck = (bool)Value;
				ControlPaint.DrawCheckBox(g, Bounds, ck ? ButtonState.Checked | ButtonState.Flat: ButtonState.Flat);
			}
		}
 
    public class ColumnStyleImageString : ColumnStyleOwnerDraw
		{
			public ColumnStyleImageString(Control c, int Width, int Height, object UserData) : base(c,
				null, Height, Height, Width, UserData)
			{
			}

			public override void Paint(Graphics g,  Rectangle Bounds, object Value,  Brush ForeBrush, bool AlignToRight)
			{
				// Value must be an ImageString, or the cast throws.
				ListBox2.ImageString istr = (ListBox2.ImageString) Value;
				istr.Paint(g, Bounds, c.Font, ForeBrush, AlignToRight);
			}
		}
		
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
      if (0<this.Items.Count)
      {
        Graphics g = e.Graphics;

        Rectangle r = e.Bounds;
        int index = e.Index;
			
        ListBoxContainer.Item itm = (ListBoxContainer.Item)this.Items[e.Index];

        // A row is skipped when it was last drawn in the run just before the current drawrun.
        // Trace: it is drawn at run 11, AddRemove2 raises drawrun to 12, and the next draw sees 11
        // == 12-1, skips and records 12. The draw after that paints again. ChangeCell writes 0 to
        // force a paint.
        if (itm.lastdrawrun != ListBoxContainer.drawrun -1)
        {
          bool IsSelected = htSelectedIndices.Contains(index);
          this.PaintRowBackground(itm, index, g, r);

          Color fgc = IsSelected ? this.style.SelectionForeColor : this.style.ForeColor;
          Brush fgb = new SolidBrush(fgc);

          for (int k=Columns.Count, i=0; i<k;i++)
          {
            try
            {
              Column c = (Column)this.Columns[i];
              Rectangle r2 = new Rectangle(r.X, r.Y, c.Width, r.Height);
              // r shrinks by each column's width so the next column starts where this one ends;
              // the clip keeps each painter inside its cell.
              r.X += c.Width;
              r.Width -= c.Width;
              Region reg = new Region(r2);
              g.Clip = reg;
              c.cs.Paint(g, r2, itm.dr[i], fgb, this.RightToLeft == RightToLeft.Yes);
            }
            catch (Exception x)
            {
              // A failing cell is logged, and the remaining columns are still painted.
              DebugMessages.WriteException(x, string.Format("Problem painting ({0},{1})", i, index));
            }
          }
          itemdraws++;
        }
        else notdraws++;
        // Recorded for skipped rows too, which is what lets the next draw paint again.
        itm.lastdrawrun = ListBoxContainer.drawrun;
        itm.lastdrawrect = e.Bounds;
      }
      base.OnDrawItem (e);
    }

		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }
		#endregion


    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }

		protected override void WndProc(ref Message m)
		{
			// The delegate sees each message first and may change it through the ref before the
			// base handler runs.
			if (this.dOutsourcedWndProc != null) this.dOutsourcedWndProc(this, ref m);
			base.WndProc (ref m);
		}
	}
}
