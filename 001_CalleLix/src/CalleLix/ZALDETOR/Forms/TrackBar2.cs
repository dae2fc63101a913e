namespace CalleLix.ZALDETOR.Forms
{
  using System;
  using System.Windows.Forms;
  using System.Drawing;
  using System.Runtime.CompilerServices;

  public class TrackBar2 : TrackBar
  {
    #region Display
    private const int TBM_GETCHANNELRECT = 1050;
    private sealed class TrackBarNotificationCodes
    {
      public const int TB_LINEUP = 0;
      public const int TB_LINEDOWN = 1;
      public const int TB_PAGEUP = 2;
      public const int TB_PAGEDOWN = 3;
      public const int TB_THUMBPOSITION = 4;
      public const int TB_THUMBTRACK = 5;
      public const int TB_TOP = 6;
      public const int TB_BOTTOM = 7;
      public const int TB_ENDTRACK = 8;
    }
    #endregion

    private EventHandler trackingEnded;
    private EventHandler trackingStarted;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;
    /// <summary>
    /// Indicates whether we are to peg the value to the next multipleof TickFrequency when the user clicks the control
    /// </summary>
    public bool PegValueToClickPosition = true;
    public TrackBar2()
    {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      //
      // TrackBar2
      //
      this.components = new System.ComponentModel.Container();
    }
    /// <summary>
    /// Moves the thumb to the clicked spot. For example, with a channel from 10 to 110, a click at
    /// x=60 and a range of 0..100, p is 0.5 and Value becomes 50.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);

      if (PegValueToClickPosition && (e.Button == MouseButtons.Left))
      {
        var r = new Win32.RECT();
        // Gets the channel rectangle, so the thumb lands on the click point itself rather than in
        // proportion to the whole control width.
        Win32.SendMessage(this.Handle, TBM_GETCHANNELRECT, 0, ref r);
        int n = e.X - r.left;
        var p = ((double)n / (double)(r.right - r.left));
        var v = ((Maximum - Minimum) * p) + Minimum;
        // Both bounds are capped; a click outside the channel gives Minimum or Maximum.
        n = Math.Max(Minimum, Math.Min(Convert.ToInt32(v), Maximum));
        Value = n;
        // Raises Scroll, so handlers see the click as if the user had dragged the thumb.
        OnScroll(EventArgs.Empty);
      }
    }

    protected override void WndProc(ref Message m)
    {
      WindowsMessages.WM wm = (WindowsMessages.WM)m.Msg;
      switch (wm)
      {
        case WindowsMessages.WM.LBUTTONUP:
          {
            // we don't get L button ups, we get notification codes instead
            Point p = new Point(
                          Raw.GetLoWord((uint)(int)m.LParam),
                          Raw.GetHiWord((uint)(int)m.LParam));
            break;
          }
        // Scroll notifications come back reflected to the control, and the low word of wParam
        // holds the trackbar notification code.
        case WindowsMessages.WM.REFLECT | WindowsMessages.WM.VSCROLL:
        case WindowsMessages.WM.REFLECT | WindowsMessages.WM.HSCROLL:
          {
            ushort n = Raw.GetLoWord((uint)(int)m.WParam);
            switch (n)
            {
              case TrackBarNotificationCodes.TB_ENDTRACK:
                Stuff.InvokeEvent(trackingEnded, this);
                break;

              // TB_THUMBTRACK is sent for every movement during a drag, so TrackingStarted is
              // raised repeatedly, not once per drag.
              case TrackBarNotificationCodes.TB_THUMBTRACK:
                Stuff.InvokeEvent(trackingStarted, this);
                break;
            }
            break;
          }
        case WindowsMessages.WM.NOTIFY:
        case WindowsMessages.WM.REFLECT | WindowsMessages.WM.NOTIFY:
          break;
      }
      // Always passed on, so the base trackbar behaviour is unchanged.
      base.WndProc(ref m);
    }

    /// <summary>
    /// The synchronized accessors lock on the instance while handlers are added or removed.
    /// </summary>
    public event EventHandler TrackingEnded
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
        trackingEnded += value;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
        trackingEnded -= value;
      }
    }

    public event EventHandler TrackingStarted
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
        trackingStarted += value;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
        trackingStarted -= value;
      }
    }
  }
}
