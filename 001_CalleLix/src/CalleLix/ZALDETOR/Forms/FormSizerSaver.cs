/*
 * Stores a form's size, position and window state under the given subkey plus \Sizing in the
 * current user's registry, and restores them with Load. While Track is true, each move or resize
 * schedules one Save 1500 ms later through TimerThread. SaveQueued folds further changes into that
 * pending save. If the key can't be opened, key stays null and Save and Load do nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms
{
  public class FormSizerSaver
  {
    public readonly Form f;
    protected readonly Microsoft.Win32.RegistryKey key;
    public bool Track = false;
    private bool SaveQueued = false;
    private int SaveCalls = 0;
    private bool loading = false;

    public FormSizerSaver(string RegistrySubKey, Form f)
    {
      if (Stuff.StringHasNoData(RegistrySubKey)) throw new ArgumentException("RegistrySubKey");
      if (null == f) throw new ArgumentNullException("f");

      RegistrySubKey += @"\Sizing";
      this.f=f;
      this.f.SizeChanged += new EventHandler(f_SizeLocChanged);
      this.f.LocationChanged += new EventHandler(f_SizeLocChanged);

      try
      {
        this.key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistrySubKey);
      }
      catch (Exception e)
      {
        ExceptionManager.Publish(e);
      }
    }

    public sealed class Vs
    {
      private Vs()
      {
      }
      public const string Width = "Width";
      public const string Height = "Height";
      public const string X = "X";
      public const string Y = "Y";
      public const string WindowState = "WindowState";
    }

    private void f_SizeLocChanged(object sender, EventArgs e)
    {
      // Only the first change in a burst queues a save; Save(object) clears SaveQueued when the
      // timer fires.
      if (!Track || SaveQueued) return;
      SaveQueued=true;
      ZALDETOR.TimerThread.BasicTimerThread.Add(new System.Threading.TimerCallback(Save), 1500);
    }
    
    private void Save(object state)
    {
      SaveQueued = false;
      Save();
    }

    public void Save()
    {
      // Skipped while Load runs, so the moves Load makes aren't written back.
      if (null == key || loading) return;
      try
      {
        SaveCalls++;
        key.SetValue(Vs.Width, f.Width);
        key.SetValue(Vs.Height, f.Height);
        key.SetValue(Vs.X, f.Location.X);
        key.SetValue(Vs.Y, f.Location.Y);
        key.SetValue(Vs.WindowState, f.WindowState.ToString());
      }
      catch (Exception e)
      {
        ExceptionManager.Publish(e);
      }
    }

    public void Load()
    {
      if (null == key) return;
      // Re-invokes itself on the form's own thread, since form properties are set below.
      if (f.InvokeRequired)
      {
        f.Invoke(new Stuff.DelegateParams0(Load));
        return;
      }
      try
      {
          loading = true;
        int width = (int)key.GetValue(Vs.Width);
        int height = (int)key.GetValue(Vs.Height);
        Size s = new Size(width, height);
        int x = (int)key.GetValue(Vs.X);
        int y = (int)key.GetValue(Vs.Y);
        Point p = new Point(x, y);
        // All values are read before any is applied, so a missing or mistyped value fails a cast,
        // is published, and leaves the form unchanged. The state is stored as its name and parsed
        // ignoring case.
        FormWindowState state = (FormWindowState)Enum.Parse(typeof(FormWindowState),(string)key.GetValue(Vs.WindowState),true);
        // Size and position are restored only for a Normal window; for any other state only the
        // state is set.
        switch (state)
        {
          case FormWindowState.Normal:
            f.Size = s;
            f.Location = p;
            break;
          default:
            f.WindowState = state;
            break;
        }
      }
      catch (Exception e)
      {
        ExceptionManager.Publish(e);
      }
      finally
      {
        loading = false;
      }
    }
  }
}
