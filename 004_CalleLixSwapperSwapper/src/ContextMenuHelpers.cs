/*
 * Builds context menu items, either with a plain click handler and an enabled flag, or as check
 * items bound through VarInfo to a named bool member of an object. A bound item takes its check
 * mark from the member's current value; a click stores the opposite of the check mark and saves
 * the application, and any exception is published instead of thrown. MenuClick and
 * MenuClickCMHelper do the same toggle through an object that carries its own handler and user
 * data.
 */
using System;
using System.Windows.Forms;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.Swapper.Swapper
{
  public class ContextMenuHelpers
  {
    public class MenuClick
    {
      public readonly EventHandler ehClick;
      protected void cm_Click(object sender, System.EventArgs e)
      {
        try
        {
          // Every click goes through this wrapper, so a failure in Clicked is published rather
          // than reaching the menu.
          Clicked(sender,e);
        }
        catch (Exception ex) { ExceptionManager.Publish(ex); }
      }

      protected virtual void Clicked(object sender, System.EventArgs e)
      {
      }

      protected readonly object UserData;
      public MenuClick(object UserData)
      {
        this.ehClick = new EventHandler(cm_Click);
        this.UserData = UserData;
      }
    }

    protected class MenuClickCMHelper : MenuClick
    {
      public MenuClickCMHelper(object UserData) : base(UserData) { }
      protected override void Clicked(object sender, EventArgs e)
      {
        base.Clicked(sender, e);
        MenuItem mi = (MenuItem)sender;
        VarInfo vi = (VarInfo)UserData;
        vi.Val = !((bool)mi.Checked);
        App.Instance.Save();
      }
    }

    protected static void cm_Click(object sender, System.EventArgs e)
    {
      try
      {
        MenuItem2 mi = (MenuItem2)sender;
        VarInfo vi = (VarInfo)mi.Tag;
        vi.Val = !mi.Checked;
        App.Instance.Save();
      }
      catch (Exception ex) { ExceptionManager.Publish(ex); }
    }
    /// <summary>
    /// One static handler serves every bound item, because each item carries its own VarInfo in
    /// Tag.
    /// </summary>
    protected static EventHandler ehClick = new EventHandler(ContextMenuHelpers.cm_Click);
    public static MenuItem2 CreateItem(string name, object baseVar, string ItemName)
    {
      return CreateItem(name, baseVar, ItemName, null);
    }
    public static MenuItem2 CreateItem(string name, object baseVar, string ItemName, System.Drawing.Image image)
    {
      VarInfo vi = VarInfo.Create("a.a", baseVar, ItemName);
      MenuItem2 cmi = new MenuItem2();
      cmi.Click += ContextMenuHelpers.ehClick;
      cmi.Text = name;
      cmi.Image = image;
      cmi.Tag = vi;
      // The cast requires the named member to be a bool.
      cmi.Checked = (bool)vi.Val;
      return cmi;
    }
    public static MenuItem2 CreateItem(string name, EventHandler eh, System.Drawing.Image image, bool Enabled)
    {
      MenuItem2 cmi = new MenuItem2();
      cmi.Click += eh;
      cmi.Text = name;
      cmi.Image = image;
      cmi.Enabled = Enabled;
      return cmi;
    }
  }
}
