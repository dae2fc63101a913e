/*
 * A radio button tied to one name of an enum-typed task member, which sets its own checked state
 * from that member's current value.
 */
using System.Windows.Forms;
using System;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;

namespace CalleLix.Swapper.Swapper
{
  class RadioButtonTA : CalleLix.ZALDETOR.Forms.RadioButton2
	{
    public readonly TaskAttribute ta;
    public string EnumText;

    public RadioButtonTA(object group, string enumText, TaskAttribute ta) : base(group)
    {
      this.ta = ta; 
      this.EnumText = enumText;
    }
    private bool SuspendChecks = false;
    protected override void OnCheckedChanged(EventArgs e)
    {
      if (SuspendChecks) return;
      base.OnCheckedChanged(e);
    }

    /// <summary>
    /// Parses EnumText against the member's type. For a Flags enum the button is checked when
    /// Stuff.FlagAny holds for the two values; for any other enum only when the values are equal.
    /// SuspendChecks keeps CheckedChanged handlers from writing the value back, and finally clears
    /// it even if parsing throws.
    /// </summary>
    public void CheckMeIfYouCan()
    {
      this.SuspendChecks = true;
      try
      {
        Enum e1 = (Enum)ta.vi.Val;
        bool check = false;
        Type t = ta.vi.VarType();
        Enum e2 = (Enum)Enum.Parse(t,this.EnumText,true);
        object[] atts = t.GetCustomAttributes(typeof(FlagsAttribute),true);
        if (atts.Length > 0)
        {
          if (Stuff.FlagAny(e1,e2))
          {
            check = true;
          }
        }
        else if (e1.Equals(e2))
        {
          check = true;
        }
        Checked = check;
      }
      finally
      {
        this.SuspendChecks = false;
      }
    }
	}
}
