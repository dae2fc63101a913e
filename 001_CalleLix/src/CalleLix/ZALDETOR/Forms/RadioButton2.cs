/*
 * A radio button whose exclusivity comes from a Group object rather than its container. Checking
 * one unchecks every other RadioButton2 under the same Parent, at any nesting depth, whose Group
 * is the same reference.
 */
using System;
using System.Windows.Forms;
namespace CalleLix.ZALDETOR.Forms
{
	public class RadioButton2 : RadioButton
	{
		private object Group_p = null;
		public RadioButton2()
		{
		}
		public RadioButton2(object group)
		{
			Group = group;
		}
		public object Group
		{
			get
			{
				return Group_p;
			}
			set
			{
				Group_p = value;
				// With a group set, automatic checking is off and OnClick checks the button
				// itself.
				AutoCheck = (value == null);
			}
		}
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			if (Group != null)
			{
				Checked = true;
			}
			base.OnCheckedChanged(e);
		}
		protected override void OnCheckedChanged(EventArgs e)
		{
			base.OnCheckedChanged (e);
			if (Checked && Group!=null)
			{
				foreach (Control c in GUIStuff.FlattenHierarchy(Parent))
				{
					if (c != this)
					{
						RadioButton2 rb = c as RadioButton2;
						if (rb != null && rb.Group == Group)
						{
							rb.Checked = false;
						}
					}
				}
			}
		}
	}
}
