/*
 * Builds Windows Forms editing controls stacked down a parent control, one row per value. Each
 * Create method makes a control, sizes it, sets a side label where needed, and passes it to
 * FinishingTouches. That method places the control at (x, y), adds it to the parent and moves y
 * down by the control's height, so callers thread one ref y cursor through a sequence of calls.
 * CreateWhatever picks the right kind of control from the options, the declared type and the
 * value.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Xml.Schema;

using System.Windows.Forms;
using System.Drawing;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// Static helper holder; the private constructor blocks instances.
	/// </summary>
	public sealed class FormStuff
	{
		/// <summary>
		/// Layout values for content placed inside a group box; they are public and not readonly,
		/// so callers can change them at run time.
		/// </summary>
		public class GroupBox
		{
			public static int xStart=10;
			public static int yStart=25;
			public static int HeightMin=20;
			public static int Width=440;
		}
      public sealed class Vs
      {
         private Vs() {}
         /// <summary>
         /// Evaluated once at type initialisation: Window colour when Stuff.IsXp is true, otherwise
         /// Control colour. Labels and check boxes use it as their background.
         /// </summary>
         public static Color BackColor=Stuff.IsXp?SystemColors.Window:SystemColors.Control;
      }
      public static int VertSpace=15;
      public static int HorizSpace=20;
      /// <summary>
      /// Horizontal gap in pixels between a control's right edge and the label drawn beside it.
      /// </summary>
      public static int LabelControlSpacer=10;
      public static int xStart=10;
      public static int yStart=10;

      private FormStuff() {}

      /// <summary>
      /// Same signature as CreateWhatever, so a caller can pass in another factory; y is by ref so
      /// any factory can advance the shared layout cursor.
      /// </summary>
      public delegate Control DCreateWhatever(
         Control cParent, string ID, string name, System.Type t, object options, 
         object val, bool Enabled, int x, ref int y);

      /// <summary>
      /// Order decides the control: an ICollection of options beats the type, so even a bool with
      /// options gets a drop-down. Then come bool, numeric types, IPAddress and, last, a text box.
      /// Example: t=int with options=null gives CreateNumeric.
      /// </summary>
      public static Control CreateWhatever(
         Control cParent, string ID, string name, System.Type t, object options, 
         object val, bool Enabled, int x, ref int y)
      {
         if ( options is System.Collections.ICollection ) return CreateListBox(cParent, ID, name, t, (ICollection) options, val, Enabled, x, ref y);
         if ( t == typeof(bool) ) return CreateCheckBox(cParent, ID, name, t, (bool) val, Enabled, x, ref y);
         if ( Stuff.IsTypeNumber(t) ) return CreateNumeric(cParent, ID, name, t, val, Enabled, x, ref y);
         if ( t == typeof(System.Net.IPAddress) ) return CreateAddressBox(cParent, ID, name, t, val.ToString(), Enabled, x, ref y);
         // Null is turned into an empty string only on the text-box path, so the ToString call
         // below has a value.
         if ( val==null ) val="";
         return CreateTextBox(cParent, ID, name, t, val.ToString(), Enabled, x, ref y);
      }

	   public static Control CreateGroupBox(Control cParent, string ID, string name, int x, ref int y)
	   {
         System.Windows.Forms.GroupBox c=new System.Windows.Forms.GroupBox();
		   c.Text=name;
         c.FlatStyle=FlatStyle.System;
		   // Always passes true for Enabled; the box's default height is what moves y.
		   return FinishingTouches(cParent, c, ID, true, x, ref y);
	   }
	
      /// <summary>
      /// DropDownList style allows only the listed items; the options are copied into an object
      /// array for AddRange. The width is 200 for string types and 100 otherwise.
      /// </summary>
      public static Control CreateListBox(Control cParent, string ID, string name, Type t, ICollection options, object val, bool Enabled, int x, ref int y)
	   {
		   System.Windows.Forms.ComboBox c=new System.Windows.Forms.ComboBox();
         c.DropDownStyle=ComboBoxStyle.DropDownList;
         c.Items.AddRange((object[]) new ArrayList(options).ToArray(typeof(object)));
		   c.Size=new Size((t==typeof(string))?200:100, 24);
		   c.IntegralHeight=true;
         c.Sorted=true;
         // The selection is matched by comparing ToString text. If several options match, the last
         // one stays selected; if none match, nothing is selected.
         if ( val!=null )
         {
            string sval=val.ToString();
            foreach ( object o in options )
            {
               if ( o.ToString()==sval )
               {
                  c.SelectedItem = o;
               }
            }
         }
         // Unlike CreateLabelOnSide, this label sits at the control's top y and is not centred
         // vertically.
         Label lbl=CreateLabelControl(name);
         lbl.Location=new Point(x+c.Width+LabelControlSpacer, y);
         cParent.Controls.Add(lbl);
         return FinishingTouches(cParent, c, ID, Enabled, x, ref y);
	   }

      private static System.Windows.Forms.Label CreateLabelControl(string text)
      {
         System.Windows.Forms.Label lbl=new System.Windows.Forms.Label();
         lbl.FlatStyle=FlatStyle.System;
         lbl.AutoSize=true;
		   lbl.Text=text;
         lbl.BackColor=Vs.BackColor;
         return lbl;
      }

      public static void CreateLabelOnSide(Control cParent, System.Windows.Forms.Control Main, string Text, int x, int y)
      {
         System.Windows.Forms.Label lbl = CreateLabelControl(Text);
         // Centres the label against the main control, using integer division. Example: height 24
         // and label height 13 give dy=(24-13)/2=5. A taller label clamps dy to 0. The caller's y
         // is not changed.
         int dy = (Main.Height - lbl.Height)/2;
         if ( dy<0 ) dy=0;
         lbl.Location=new Point(x+Main.Width+LabelControlSpacer,y+dy);
         cParent.Controls.Add(lbl);
      }

      public static Control CreateNumeric(Control cParent, string ID, string name, Type t, object val, bool Enabled, int x, ref int y)
      {
         Control c;
         // A spin box is used only for enabled whole-number types; disabled or fractional types
         // show the value's text in a text box.
         if ( Enabled && Stuff.IsTypeNumberWhole(t) )
         {
            decimal max, min;
            Stuff.NumericMaxMin(t, out max, out min);
            NumericUpDown nud=new NumericUpDown();
            // The bounds are set before Value, so the value is checked against the type's range
            // rather than the default limits. An empty string maps to 0.
            nud.Maximum=max;
            nud.Minimum=min;
            decimal n = ("".Equals(val))?0:Convert.ToDecimal(val);
            nud.Value=n;
            c=nud;
         }
         else
         {
            c=new System.Windows.Forms.TextBox();
            ((TextBox) c).Text=val.ToString();
         }
         // The size must be set before CreateLabelOnSide, because the label's position reads Width
         // and Height.
         c.Size=new Size(80, 24);
         CreateLabelOnSide(cParent, c, name, x, y);
         return FinishingTouches(cParent, c, ID, Enabled, x, ref y);
      }

	   public static Control CreateAddressBox(Control cParent, string ID, string name, System.Type t, string val, bool enabled, int x, ref int y)
	   {
		   // IPAddressBox is used through its TextBox base. When disabled, grey colours are set as
		   // well as Enabled=false.
		   System.Windows.Forms.TextBox tb=new IPAddressBox();
		   tb.Text=val.ToString();
		   tb.Size=new Size((t==typeof(string))?200:100, 24);
		   tb.AcceptsReturn=false;
         tb.AcceptsTab=false;
         if ( !enabled )
         {
            tb.ForeColor=SystemColors.GrayText;
            tb.BackColor=SystemColors.ControlLight;
         }
         CreateLabelOnSide(cParent, tb, name, x, y);
		   return FinishingTouches(cParent, tb, ID, enabled, x, ref y);
	   }

      public static Control CreateTextBox(Control cParent, string ID, string name, Type t, string val, bool Enabled, int x, ref int y)
      {
		   System.Windows.Forms.TextBox tb=new System.Windows.Forms.TextBox();
         tb.Text=val.ToString();
		   tb.Size=new Size((t==typeof(string))?200:100, 24);
         tb.AcceptsReturn=false;
         tb.AcceptsTab=false;
         CreateLabelOnSide(cParent, tb, name, x, y);
         return FinishingTouches(cParent, tb, ID, Enabled, x, ref y);
      }

      public static Control CreateCheckBox(Control cParent, string ID, string name, Type t, bool val, bool Enabled, int x, ref int y)
      {
         System.Windows.Forms.CheckBox cb=new System.Windows.Forms.CheckBox();
		   cb.Checked=val;
         // The check box carries its own caption, so no side label is added.
         cb.Size=new Size(300,24);
         cb.Text=name;
         cb.FlatStyle=FlatStyle.System;
         cb.BackColor=Vs.BackColor;
         return FinishingTouches(cParent, cb, ID, Enabled, x, ref y);
      }

      private static readonly Font HeadingFont;
      /// <summary>
      /// The heading font copies the family and size of a new Label's default font, in bold.
      /// </summary>
      static FormStuff()
      {
         Label l=new Label();
         HeadingFont=new Font(l.Font.FontFamily, l.Font.Size, System.Drawing.FontStyle.Bold);
      }

      public static Control CreateHeading(Control cParent, string name, int x, ref int y)
      {
         System.Windows.Forms.Label lbl=CreateLabelControl(name);
         lbl.Font=HeadingFont;
         lbl.AutoSize=false;
         // AutoSize is switched off after the font is set and the width is doubled from the
         // preferred width. The heading skips FinishingTouches, so it gets no Name and is always
         // enabled.
         lbl.Size=new Size(lbl.PreferredWidth*2, lbl.PreferredHeight);
         lbl.Location=new Point(x,y);
         y += lbl.Height;
         cParent.Controls.Add(lbl);
         return lbl;
      }

      /// <summary>
      /// Shared last step. Example: y=10 with a 24-pixel control places it at y=10 and leaves y=34,
      /// with no extra spacing added.
      /// </summary>
      public static Control FinishingTouches(Control cParent, Control c, string ID, bool Enabled, int x, ref int y)
      {
         c.Enabled=Enabled;
         c.Name=ID;
		   c.Location=new Point(x, y);
		   y += c.Height;
		   cParent.Controls.Add(c);
         return c;
      }
	}
}
