/*
 * Lays out a panel's child controls in one row or column, ordered by their positions, with Spacing
 * pixels between them and each child aligned across the bar against the largest one. Adding or
 * removing a child clears the cached order in mrelativeorder. Adding, removing, resizing or
 * showing a child all rerun the layout through Realize, which uses the mRealize lock and the
 * mrealizing flag to keep to one pass at a time. Realize2 then places each visible child and, when
 * AutoSize is on, resizes the bar. WrapChildren and Assimilate move existing children into a bar,
 * and AppendRange adds more after those already there.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using CalleLix.ZALDETOR;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms
{
  public class ControlBar : Panel
  {

    public enum ControlAlignment { TopOrLeft = 0, Middle = 1, BottomOrRight = 2 };
    public enum ControlBarOrientation { Horizontal = 0, Vertical = 1 };

    public class SpacerVert : Control
    {
      public SpacerVert(int space) : base()
      {
        Size = new Size(1, space);
      }
    }

    public class SpacerHoriz : Control
    {
      public SpacerHoriz(int space) : base()
      {
        Size = new Size(space, 1);
      }
    }

    /// <summary>
    /// Orders children along the bar's axis: by X when horizontal, by Y when vertical, and by
    /// TabIndex when positions tie. For example, two controls both at X 10 with TabIndex 2 and 1
    /// sort with the TabIndex 1 control first.
    /// </summary>
    private class ComparerControl : System.Collections.IComparer
    {
      private ControlBarOrientation Orientation;

      public ComparerControl(ControlBarOrientation Orientation)
      {
        this.Orientation = Orientation;
      }

      public int Compare(object o1, object o2)
      {
        Control c1 = (Control)o1;
        Control c2 = (Control)o2;
        int rc = Orientation == ControlBarOrientation.Horizontal ? c1.Location.X - c2.Location.X : c1.Location.Y - c2.Location.Y;

        if (0 == rc)
        {
          rc = c1.TabIndex - c2.TabIndex;
        }
        return rc;
      }
    }

    private static ComparerControl icHoriz = new ComparerControl(ControlBarOrientation.Horizontal);
    private static ComparerControl icVert = new ComparerControl(ControlBarOrientation.Vertical);

    /// <summary>
    /// Kept as fields so the same delegate instances hooked in OnControlAdded can be unhooked in
    /// OnControlRemoved and Stabilize.
    /// </summary>
    private readonly EventHandler ehVisibleChanged;
    private readonly EventHandler ehResize;
    private readonly EventHandler ehFocusChanged;

    private ControlBarOrientation Orientation_p = ControlBarOrientation.Horizontal;
    private ControlAlignment Alignment_p = ControlAlignment.Middle;
    public int Spacing = 5;

    /// <summary>
    /// Last seen visibility of each child, so EVisibleChanged relays out only when a child's
    /// visibility really changes.
    /// </summary>
    private System.Collections.IDictionary htVisibility = new Hashtable();

    private bool AutoSize_p = true;

    /// <summary>
    /// mRealize guards layout passes and edits to mrelativeorder. mrelativeorder holds the children
    /// sorted by the comparer; it is set to null whenever the child set changes, and the next
    /// Realize2 rebuilds it.
    /// </summary>
    private DbgMutex mRealize = new DbgMutex();
    private ArrayList mrelativeorder = null;

    public ControlBar() : base()
    {
      SetStyle(ControlStyles.ContainerControl, true);
      SetStyle(ControlStyles.DoubleBuffer, true);
      SetStyle(ControlStyles.ResizeRedraw, true);
      Size = new Size(10, 10);

      ehVisibleChanged = new EventHandler(EVisibleChanged);
      ehFocusChanged = new EventHandler(EFocusChanged);
      ehResize = new EventHandler(EResize);
    }

    /// <summary>
    /// Assimilate runs while the new bar is undocked and has no parent, so the height copied to
    /// cParent is the content height, not a stretched one. Dock Fill is set only afterwards.
    /// Stabilize then stops visibility and size changes of the moved children from triggering
    /// layout.
    /// </summary>
    public static ControlBar WrapChildren(Control cParent, ControlBarOrientation Orientation, ControlAlignment Alignment)
    {
      ControlBar cb = new ControlBar();
      cb.Orientation = Orientation;
      cb.Alignment = Alignment;
      cb.Assimilate(cParent.Controls);
      cParent.Height = cb.Height;
      cb.Dock = DockStyle.Fill;
      cParent.Controls.Add(cb);
      cb.Stabilize();
      return cb;
    }

    public static ControlBar WrapChildren(Control cParent)
    {
      return WrapChildren(cParent, ControlBarOrientation.Horizontal, ControlAlignment.Middle);
    }

    [DefaultValue(ControlBarOrientation.Horizontal), Browsable(true), Category("Layout")]
    public ControlBarOrientation Orientation
    {
      get
      {
        return Orientation_p;
      }
      set
      {
        if (Orientation_p != value)
        {
          Orientation_p = value;
          Realize();
        }
      }
    }

    [DefaultValue(ControlAlignment.Middle), Browsable(true), Category("Layout")]
    public ControlAlignment Alignment
    {
      get
      {
        return Alignment_p;
      }
      set
      {
        Alignment_p = value;
      }
    }

    private void EFocusChanged(object sender, EventArgs e)
    {
      Control c = (Control)sender;

      if (c.Focused)
      {
        ScrollControlIntoView(c);
      }
    }

    private void EVisibleChanged(object sender, EventArgs e)
    {
      Control c = (Control)sender;
      // Ternary.Invalid is passed as the value for a child not yet recorded. It differs from both
      // True and False, so the child's first visibility event records a state and relays out.
      Ternary tOld=(Ternary)Stuff.DictionaryFind(htVisibility,
c,
Ternary.Invalid);
      Ternary tNew = c.Visible ? Ternary.True : Ternary.False;

      if (tOld != tNew)
      {
        htVisibility[c] = tNew;
        Realize();
      }
    }

    private void EResize(object sender, EventArgs e)
    {
      Realize();
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
      base.OnControlAdded(e);
      mRealize.WaitOne();
      mrelativeorder = null;
      mRealize.ReleaseMutex();
      e.Control.VisibleChanged += ehVisibleChanged;
      e.Control.LostFocus += ehFocusChanged;
      e.Control.GotFocus += ehFocusChanged;
      e.Control.Resize += ehResize;
      Realize();
    }

    protected override void OnControlRemoved(ControlEventArgs e)
    {
      base.OnControlRemoved(e);
      mRealize.WaitOne();
      mrelativeorder = null;
      mRealize.ReleaseMutex();
      e.Control.VisibleChanged -= ehVisibleChanged;
      e.Control.LostFocus -= ehFocusChanged;
      e.Control.GotFocus -= ehFocusChanged;
      e.Control.Resize -= ehResize;
      Realize();
    }

    /// <summary>
    /// Unhooks visibility and resize tracking from the current children only. Focus tracking stays,
    /// and children added later are hooked again by OnControlAdded.
    /// </summary>
    public void Stabilize()
    {
      foreach (Control c in Controls)
      {
        c.VisibleChanged -= ehVisibleChanged;
        c.Resize -= ehResize;
      }
    }

    [DefaultValue(true), Browsable(true), Category("Layout")]
    public bool AutoSize
    {
      get
      {
        return AutoSize_p;
      }
      set
      {
        AutoSize_p = value;

        if (value)
        {
          Realize();
        }
      }
    }

    private bool mrealizing = false;
    /// <summary>
    /// The early flag check returns at once on re-entry from the same thread, such as a child's
    /// Resize raised while Realize2 sets sizes. The lock is tried without waiting, so a pass
    /// already holding it makes this call do nothing. The flag is checked again once the lock is
    /// held.
    /// </summary>
    private void Realize()
    {
      if (mrealizing) return;
      if (mRealize.WaitOne(0,false))
      {
        if (!mrealizing)
        {
          mrealizing = true;
          try
          {
            Realize2();
          }
          catch (Exception rf)
          {
            // Layout errors are published and swallowed so they don't escape into the event
            // handler that triggered the pass.
            ExceptionManager.Publish(rf);
          }
          mrealizing = false;
        }
        mRealize.ReleaseMutex();
      }
    }

    /// <summary>
    /// First finds the largest visible child, then places children in cached order along the axis.
    /// Example, horizontal and Middle with Spacing 5 and children 40x20 then 50x30: the tallest is
    /// 30, so the first goes to (0,5) because (30-20)/2 is 5. Width becomes 40 plus the gap, 45, so
    /// the second goes to (45,0). The content ends 95 wide and 30 tall.
    /// </summary>
    private void Realize2()
    {
      if (DesignMode) return;
      bool changed = false;

      if (null == mrelativeorder)
      {
        mrelativeorder = new ArrayList(Controls);
        mrelativeorder.Sort(Orientation == ControlBarOrientation.Horizontal ? icHoriz : icVert);
      }

      Point ptBigDisplay = new Point(0, 0);
      ArrayList dControlBarSpacers = null;
      foreach (Control c in Controls)
      {
        if (c.Visible)
        {
          XButton xb = c as XButton;
          // Separator buttons are left out of the largest-size measure and then made 3 pixels wide
          // and as tall as the tallest other child.
          if (xb!=null && xb.Style==XButton.ButtonStyle.Separator) Stuff.ArrayListAdd(ref dControlBarSpacers, c);
          else
          {
            ptBigDisplay.X = Math.Max(ptBigDisplay.X, c.Width);
            ptBigDisplay.Y = Math.Max(ptBigDisplay.Y, c.Height);
          }
        }
      }
      if (null != dControlBarSpacers)
      {
        foreach (Control c in dControlBarSpacers)
        {
          c.Width = 3;
          c.Height = ptBigDisplay.Y;
        }
      }

      Size sCurrent = new Size(0, 0);
      for (int i = 0; i < mrelativeorder.Count; i++)
      {
        Control c = (Control)mrelativeorder[i];
        int ydisplace = 0;
        if (c.Visible)
        {
          Point ptor = c.Location;

          if (Orientation == ControlBarOrientation.Horizontal)
          {
            if (i > 0)
            {
              sCurrent.Width += Spacing;
            }
            switch (Alignment)
            {
              case ControlAlignment.BottomOrRight:
                ydisplace = ptBigDisplay.Y - c.Height;
                break;
              case ControlAlignment.Middle:
                ydisplace = (ptBigDisplay.Y - c.Height) / 2;
                break;
              case ControlAlignment.TopOrLeft:
                ydisplace = 0;
                break;
            }
            Point ptNew = new Point(sCurrent.Width, ydisplace);
            if (ptor != ptNew)
            {
              c.Location = ptNew;
              changed = true;
            }
            sCurrent.Width += c.Width;
            sCurrent.Height = Math.Max(sCurrent.Height, c.Height);
          }
          else
          {
            if (i > 0)
            {
              sCurrent.Height += Spacing;
            }
            switch (Alignment)
            {
              case ControlAlignment.BottomOrRight:
                ydisplace = ptBigDisplay.X - c.Width;
                break;
              case ControlAlignment.Middle:
                ydisplace = (ptBigDisplay.X - c.Width) / 2;
                break;
              case ControlAlignment.TopOrLeft:
                ydisplace = 0;
                break;
            }
            Point ptNew = new Point(ydisplace, sCurrent.Height);
            if (ptor != ptNew)
            {
              c.Location = ptNew;
              changed = true;
            }
            sCurrent.Height += c.Height;
            sCurrent.Width = Math.Max(sCurrent.Width, c.Width);
          }
        }
      }
      if (!AutoSize) return;
      Height = sCurrent.Height;
      Width = sCurrent.Width;

      // The cross-axis size comes from the largest child. When the bar is docked to a parent, the
      // docked sides take the parent's size, so Fill takes the parent's full width and height.
      if (Orientation == ControlBarOrientation.Horizontal)
      {
        sCurrent = new Size(Width, ptBigDisplay.Y);
      }
      else
      {
        sCurrent = new Size(ptBigDisplay.X, Height);
      }
      if ((null != base.Parent) && (Dock!=DockStyle.None))
      {
        if (Dock == DockStyle.Top || Dock == DockStyle.Bottom || Dock == DockStyle.Fill)
        {
          sCurrent = new Size(base.Parent.Width, sCurrent.Height);
        }
        if (Dock == DockStyle.Left || Dock == DockStyle.Right || Dock == DockStyle.Fill)
        {
          sCurrent = new Size(sCurrent.Width, base.Parent.Height);
        }
      }
      Size = sCurrent;
      if (changed) Invalidate(true);
    }

    /// <summary>
    /// Walks backwards so each RemoveAt leaves the indices still to visit valid, and skips the bar
    /// itself. The removed controls are sorted by position before being appended, so they keep
    /// their on-screen order.
    /// </summary>
    public void Assimilate(Control.ControlCollection controls)
    {
      ArrayList tempStorage = new ArrayList(controls.Count);
      for (int i = controls.Count - 1; i >= 0; i--)
      {
        Control c = controls[i];
        if (c != this)
        {
          controls.RemoveAt(i);
          tempStorage.Add(c);
        }
      }
      tempStorage.Sort(Orientation == ControlBarOrientation.Horizontal ? icHoriz : icVert);
      AppendRange2((Control[])tempStorage.ToArray(typeof(Control)));
    }

    public void AppendRange(params Control[] cs)
    {
      AppendRange2(cs);
    }

    /// <summary>
    /// New controls are placed diagonally past the highest X and Y already used, so the position
    /// sort puts them after existing children and in array order. For example, with the highest
    /// point at (100,0), the first two go to (101,1) and (102,2). Dock is cleared so docking can't
    /// override the positions Realize2 sets.
    /// </summary>
    protected void AppendRange2(Control[] cs)
    {
      Point ptHighestSeen = new Point(0, 0);
      foreach (Control c in Controls)
      {
        ptHighestSeen.X = Math.Max(ptHighestSeen.X, c.Location.X);
        ptHighestSeen.Y = Math.Max(ptHighestSeen.Y, c.Location.Y);
      }
      for (int i = 0; i < cs.Length; i++)
      {
        Control c = cs[i];
        c.Dock = DockStyle.None;
        c.Location = new Point(ptHighestSeen.X + i + 1, ptHighestSeen.Y + i + 1);
      }
      mRealize.WaitOne();
      // mrealizing stays raised while AddRange fires OnControlAdded for each control, so those
      // calls skip layout and the single Realize after the add places everything.
      mrealizing = true;
      mrelativeorder = null;
      Controls.AddRange(cs);
      mrealizing = false;
      mRealize.ReleaseMutex();
      Realize();
    }
  }
}
