/*
 * Slides a form in from the edge of the primary screen's work area that holds the taskbar, keeps
 * it shown, then slides it back out and hides it. A System.Threading.Timer drives the animation;
 * each tick is marshalled onto the form's thread with Invoke and moves the popup one step through
 * the States cycle. Each step changes DimensionCurr, which clips the form's Region and repositions
 * it so that only the exposed strip shows. InitDimensions must run before DimensionCurr is set,
 * because the setter relies on TaskbarPosition.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CalleLix.ZALDETOR.Forms
{
    public sealed partial class TaskbarPopup
    {
        /// <summary>
        /// Default durations used by Show(Form) and Show(string, string). The fields are static and
        /// writable, so changing one affects every later call that uses the defaults.
        /// </summary>
        public class Vs
        {
            public static TimeSpan DefaultTimeToShow = TimeSpan.FromMilliseconds(500);
            public static TimeSpan DefaultTimeToStay = TimeSpan.FromSeconds(5);
            public static TimeSpan DefaultTimeToHide = TimeSpan.FromMilliseconds(500);
        }

        /// <summary>
        /// Order of the animation cycle: Hidden, Appearing, Visible, Disappearing, then back to
        /// Hidden. Moving the mouse over the form while it is Disappearing sends it back to
        /// Appearing.
        /// </summary>
        public enum States
        {
            Hidden,
            Appearing,
            Visible,
            Disappearing
        }

        public interface IPopupWindow
        {
            void AboutToShow(int showCount);
        }

        public States State
        {
            [System.Diagnostics.DebuggerStepThroughAttribute()]
            get { return state; }
        }
        private States state = States.Hidden;

        public readonly Form f;

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static void Show(Form f, TimeSpan timeToShow, TimeSpan timeToStay, TimeSpan timeToHide)
        {
            TaskbarPopup tp = new TaskbarPopup(f);
            tp.Show(timeToShow, timeToStay, timeToHide);
        }

        public static void Show(Form f)
        {
            Show(f, Vs.DefaultTimeToShow, Vs.DefaultTimeToStay, Vs.DefaultTimeToHide);
        }

        public static void Show(string title, string body)
        {
            MsnStyleWindow w = new MsnStyleWindow(title, body);
            Show(w);
        }


        private delegate void ShowDelegate(TimeSpan timeToShow, TimeSpan timeToStay, TimeSpan timeToHide);

        private TimeSpan periodShow, periodStay, periodHide;
        /// <summary>
        /// Timeout.Infinite as a TimeSpan. Passing it as the due time or period to Timer.Change
        /// stops that part of the timer.
        /// </summary>
        private static readonly TimeSpan periodDisabled = TimeSpan.FromMilliseconds(Timeout.Infinite);
        private readonly Rectangle WorkingArea = Screen.PrimaryScreen.WorkingArea;
        private int ShowPixelIncrement, HidePixelIncrement;
        public readonly Size FullSize;
        private readonly System.Threading.Timer timer;
        public bool KeepVisibleWhileMouseOver = true;
        private int showCount;

        /// <summary>
        /// Reading f.Handle gives the form a window handle, which the Invoke call in timer_Tick
        /// needs.
        /// </summary>
        public TaskbarPopup(Form f)
        {
            this.f = f;
            FullSize = f.Size;
            if (IntPtr.Zero.Equals(f.Handle))
            {
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.Manual;
                f.WindowState = FormWindowState.Minimized;
                f.Show();
                f.Hide();
            }
            // The timer is created stopped; nothing fires until Change gives it a due time.
            timer = new System.Threading.Timer(timer_Tick, null, periodDisabled, periodDisabled);
        }

        private DirectionalPositions TaskbarPosition;
        private int DimensionMax;
        private int DimensionCurr_p;
        /// <summary>
        /// If the work area is as wide as the screen, the taskbar lies along the top or bottom, so
        /// the animation works on height. Otherwise it works on width. A work area that starts at 0
        /// on that axis means the taskbar is on the far side.
        /// </summary>
        private void InitDimensions()
        {
            if (Screen.PrimaryScreen.Bounds.Width == WorkingArea.Width)
            {
                DimensionMax = FullSize.Height;
                if (WorkingArea.Y == 0)
                {
                    TaskbarPosition = DirectionalPositions.Bottom;
                }
                else
                {
                    TaskbarPosition = DirectionalPositions.Top;
                }
            }
            else
            {
                DimensionMax = FullSize.Width;
                if (WorkingArea.X == 0)
                {
                    TaskbarPosition = DirectionalPositions.Right;
                }
                else
                {
                    TaskbarPosition = DirectionalPositions.Left;
                }
            }
        }

        private int DimensionCurr
        {
            get
            {
                return DimensionCurr_p;
            }

            // Example with the taskbar at the bottom, a 1920x1040 work area, FullSize 300x100 and
            // a value of 40: the Region keeps the form's top 300x40. The bounds become x =
            // 1920-300-17 = 1603, y = 1040-40-1 = 999, with a height of 40.
            set
            {
                DimensionCurr_p = value;
                Boolean vertical = Stuff.FlagAny(TaskbarPosition, DirectionalPositions.Top | DirectionalPositions.Bottom);
                f.Region = new Region(new Rectangle(0, 0, vertical ? f.Width : DimensionCurr, vertical ? DimensionCurr : f.Height));
                Rectangle r = new Rectangle(0, 0, 0, 0);
                const int MacOsTaskbarWidth = 17;
                switch (TaskbarPosition)
                {
                    case DirectionalPositions.Bottom:
                        r = new Rectangle(WorkingArea.Width - FullSize.Width-MacOsTaskbarWidth, WorkingArea.Height - DimensionCurr_p-1, FullSize.Width, DimensionCurr_p);
                        break;
                    case DirectionalPositions.Top:
                        r = new Rectangle(WorkingArea.Width - FullSize.Width - MacOsTaskbarWidth, WorkingArea.Y, FullSize.Width, DimensionCurr_p);
                        break;
                    case DirectionalPositions.Right:
                        r = new Rectangle(WorkingArea.Width - DimensionCurr_p, WorkingArea.Height - FullSize.Height - MacOsTaskbarWidth, DimensionCurr_p, FullSize.Height);
                        break;
                    case DirectionalPositions.Left:
                        r = new Rectangle(WorkingArea.X, WorkingArea.Height - FullSize.Height - MacOsTaskbarWidth, DimensionCurr_p, FullSize.Height);
                        break;
                }
                f.SetBounds(r.X, r.Y, r.Width, r.Height);
            }
        }

        public void Hide()
        {
            if (State != States.Hidden)
            {
                // Stops both the due time and the period, so no tick runs on a hidden form.
                timer.Change(periodDisabled, periodDisabled);
                state = States.Hidden;
                f.Hide();
            }
        }

        private void timer_Tick(object state)
        {
            // Runs on a thread-pool thread. Invoke waits until timer_Tick2 has run on the form's
            // thread, because Region and SetBounds must be changed there.
            f.Invoke(new Stuff.DelegateParams0(timer_Tick2));
        }
        private void timer_Tick2()
        {
            switch (State)
            {
                case States.Appearing:
                    // The last step may go past DimensionMax; the next tick clamps it back to the
                    // maximum.
                    if (DimensionCurr < DimensionMax)
                    {
                        DimensionCurr += ShowPixelIncrement;
                        // Each animation step is one-shot and schedules the next, so ticks never
                        // overlap.
                        timer.Change(periodShow, periodDisabled);
                    }
                    else
                    {
                        DimensionCurr = DimensionMax;
                        this.state = States.Visible;
                        // Periodic at periodStay, so the mouse check repeats until the pointer
                        // leaves.
                        timer.Change(periodStay, periodStay);
                    }
                    break;
                case States.Visible:
                    if ((!KeepVisibleWhileMouseOver) || (!MouseInside))
                    {
                        this.state = States.Disappearing;
                        timer.Change(periodHide, periodDisabled);
                    }
                    break;
                case States.Disappearing:
                    if (KeepVisibleWhileMouseOver && MouseInside)
                    {
                        this.state = States.Appearing;
                        // Runs one Appearing step at once, so the form starts growing again
                        // without waiting a tick.
                        timer_Tick2();
                        break;
                    }
                    // The size may drop below zero on the last step; the tick after that hides the
                    // form.
                    if (DimensionCurr > 0)
                    {
                        DimensionCurr -= HidePixelIncrement;
                        timer.Change(periodHide, periodDisabled);
                    }
                    else
                    {
                        this.Hide();
                    }
                    break;
            }
        }
        private Boolean MouseInside
        {
            get
            {
                // Shifts the form's desktop bounds by the work area's origin so they can be
                // compared with the screen coordinates from Control.MousePosition.
                Rectangle r = f.DesktopBounds;
                r.Offset(WorkingArea.Location);
                return r.Contains(Control.MousePosition);
            }
        }
    }
}
