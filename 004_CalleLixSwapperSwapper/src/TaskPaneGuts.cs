/*
 * Builds a scrolling panel of task controls from sorted TaskAttributes and keeps them in step with
 * the bound object. Each new group name gets a bold heading. Methods become link labels plus
 * toolbar buttons, bool members become check boxes, and enum members become one radio button per
 * name. Members that hold a Control are shown as that control under a caption. Clicking or
 * choosing writes through the attribute, saves the app, raises TaskHappened, and then re-reads
 * enablement and radio states.
 */
using System;
using TD.SandBar;
using System.Drawing;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.Swapper.P2PStack.Interfaces;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.CompilerServices;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Manages a taskpane style list of tasks/properties
	/// </summary>
	public class TaskPaneGuts
	{
    public readonly System.Windows.Forms.Control TheControl = new Panel();

    public readonly object ContainerObject;
    public readonly TaskAttribute[] TaskAttributes;
    /// <summary>
    /// Set only when at least one attribute is passed; otherwise the panel stays empty.
    /// </summary>
    public readonly bool AreTasksAvailable = false;
    public readonly ArrayList TaskBarControls = new ArrayList();
    private readonly ArrayList LinkedLabelControls = new ArrayList();
    private readonly ArrayList RadioControls = new ArrayList();
		/// <summary>
		/// Create one of theses
		/// </summary>
    public TaskPaneGuts(object containerObject, TaskAttribute[] taskAttributes)
    {
      this.EnablementTriggerHandler = new System.EventHandler(this.ll_EnablementTrigger);
      if (containerObject == null)
      {
        throw new ArgumentNullException("containerObject");
      }
      this.ContainerObject = containerObject;
      
      ((Panel)TheControl).AutoScroll = true;
      TheControl.BackColor = Color.Transparent;
      TaskAttributes = taskAttributes;

      if (taskAttributes == null || taskAttributes.Length == 0) return;

      System.Windows.Forms.Control c;
      LinkLabel ll;
      CheckBox cb;
      this.AreTasksAvailable = true;
      ArrayList al = new ArrayList();
      string LastGroupName = "";
      int tabIndex = 1;

      foreach (TaskAttribute ta in TaskAttributes)
      {
        // Compares against the previous heading, so groups must be contiguous, which Gather's sort
        // provides.
        if (ta.GroupName!=LastGroupName)
        {
          LastGroupName = ta.GroupName;
          Label gl = new Label();
          gl.TextAlign = ContentAlignment.MiddleCenter;
          gl.Text = ta.GroupName;
          gl.Font = GUIStuff.DefaultBoldFont;
          al.Add(gl);
        }
        if (ta.vi==null)
        {
          ButtonItem bi = new ButtonItem();
          bi.Text = ta.Text;
          // Enabled unless a condition member exists and is false.
          bi.Enabled = (ta.ConditionVarInfo == null || ((bool)ta.ConditionVarInfo.Val));
          this.TaskBarControls.Add(bi);
          c=ll = new LinkLabel();
          ll.Click+=new EventHandler(ll_Click);
          ll.Enabled = (ta.ConditionVarInfo == null || ((bool)ta.ConditionVarInfo.Val));
          LinkedLabelControls.Add(ll);
        }
        else
        {
          // Builds a checked menu item only when the value casts to bool. For enums and controls
          // the cast throws, and no menu item is added.
          try
          {
            MenuBarItem mbi = new MenuBarItem(ta.Text);
            mbi.Checked = (bool)ta.vi.Val;
            this.TaskBarControls.Add(mbi);
          }
          catch(Exception) {}

          Type t = ta.vi.VarType();
          // A member holding a Control is shown as that very control, preceded by a caption label.
          if (typeof(Control).IsAssignableFrom(t))
          {
            Label gl = new Label();
            gl.Text = ta.Text+":";
            al.Add(gl);
            al.Add(ta.vi.Val);
            ((Control)ta.vi.Val).TabIndex=tabIndex++;
            continue;
          }
          else if (t.IsEnum)
          { 
            Enum e = (Enum)ta.vi.Val;
            string[] items = Enum.GetNames(t);
            foreach (string s in items)
            {
              // All radios for one member get the same ta as group and Tag. CheckMeIfYouCan runs
              // before the handler is attached, so setting the initial state does not write back.
              RadioButtonTA rbta = new RadioButtonTA(ta,s,ta);
              rbta.Text = Format.SpaceBetweenLowerUpperTransition(s);
              rbta.TabIndex = tabIndex++;
              rbta.CheckMeIfYouCan();
              rbta.CheckedChanged +=new EventHandler(rb_CheckedChanged);
              rbta.Tag = ta;
              al.Add(rbta);
              this.RadioControls.Add(rbta);
            }
            continue;
          }
          else
          {
            c=cb = new CheckBox();
            cb.Checked = (bool)ta.vi.Val;
            cb.Click+=new EventHandler(cb_Click);
          }
        }
        c.Text = ta.Text;
        c.Tag = ta;
        c.TabIndex = tabIndex++;
        al.Add(c);
      }
      // Each control is given a transparent background. Controls that reject a transparent
      // BackColor throw ArgumentException and keep their colour.
      foreach (Control cc in al)
      {
        cc.Dock=DockStyle.Top;
        try
        {
          cc.BackColor = Color.Transparent;
        }
        catch(ArgumentException) {}
      }
      // With every control docked Top, the last one in the collection sits highest, so reversing
      // the list puts the first control built at the top.
      al.Reverse();
      this.TheControl.Controls.AddRange((Control[])al.ToArray(typeof(Control)));
    }

    /// <summary>
    /// Toggles the bound bool, then saves the app and notifies subscribers.
    /// </summary>
    private void cb_Click(object sender, EventArgs e)
    {
      CheckBox cb = (CheckBox)sender;
      TaskAttribute ta = (TaskAttribute)cb.Tag;
      ta.Toggle();
      App.Instance.Save();
      FireTaskHappened();
    }

    /// <summary>
    /// Ignores the button that lost its check. The newly checked one parses its EnumText into the
    /// member's enum type, writes it, saves and notifies.
    /// </summary>
    private void rb_CheckedChanged(object sender, EventArgs e)
    {
      RadioButtonTA rb = (RadioButtonTA)sender;
      if (!rb.Checked) return;
      TaskAttribute ta = (TaskAttribute)rb.Tag;
      ta.vi.Val = Stuff.ParseEnum(ta.vi.VarType(),rb.EnumText,true,EnumZero.Zero);
      App.Instance.Save();
      FireTaskHappened();
    }

    /// <summary>
    /// Refreshes link label enablement from the condition members and re-syncs the radios without
    /// firing their CheckedChanged.
    /// </summary>
    private void ll_EnablementTrigger(object sender, EventArgs e)
    {
      foreach (LinkLabel l in LinkedLabelControls)
      {
        TaskAttribute ta = (TaskAttribute)l.Tag;
        l.Enabled = ta.ConditionVarInfo==null || ((bool)ta.ConditionVarInfo.Val);
      }
      foreach (RadioButtonTA r in RadioControls)
      {
        r.CheckMeIfYouCan();
      }
    }

    #region Events
    [method: MethodImplAttribute(MethodImplOptions.Synchronized)]
    public event EventHandler TaskHappened;
    /// <summary>
    /// Subscribers run first and enablement is refreshed afterwards, so a task that changes a
    /// condition member shows its effect in the pane.
    /// </summary>
    protected void FireTaskHappened()
    {
      if (TaskHappened!=null)
      {
        TaskHappened(this,EventArgs.Empty);
      }
      this.FireEnablementTrigger();
    }
    /// <summary>
    /// Exposed so that outside code can hook the enablement refresh to its own events; it calls
    /// ll_EnablementTrigger.
    /// </summary>
    public readonly EventHandler EnablementTriggerHandler;
    
    public void FireEnablementTrigger()
    {
      this.ll_EnablementTrigger(this,EventArgs.Empty);
    }
    #endregion

    private void ll_Click(object sender, EventArgs e)
    {
      LinkLabel ll = (LinkLabel)sender;
      TaskAttribute ta = (TaskAttribute)ll.Tag;
      ta.Invoke();
      this.FireTaskHappened();
    }

    private enum EnumZero {Zero=0};
  }
}
