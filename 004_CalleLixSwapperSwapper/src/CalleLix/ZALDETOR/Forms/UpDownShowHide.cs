/*
 * Keeps Item objects in a CheckedListBox, where each check box stands for its item's Shown flag.
 * The flag itself is written back only when GetList reads the boxes. SetList fills the box, the
 * buttons and clicks change order and checks, and every selection or check change ends in
 * SetButtons. SetButtons enables a button only when its action would change something.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// An ordered list of named items, each shown or hidden, that the user reorders with Move Up /
	/// Move Down and shows or hides with the check boxes or the Show / Hide buttons.
	/// </summary>
	public class UpDownShowHide : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// One entry of the list. FN0 is the caller's value that travels with the entry (a listing
		/// keeps the column width there).
		/// </summary>
		public class Item
		{
			public string Name;
			public object FN0;
			public bool Shown;

			public Item(string Name, object FN0, bool Shown)
			{
				this.Name=Name;
				this.FN0=FN0;
				this.Shown=Shown;
			}

			public override string ToString()
			{
				return Name;
			}
		}

		private System.Windows.Forms.CheckedListBox checkedListBox;
		private System.Windows.Forms.Panel panelButtons;
		private System.Windows.Forms.Button buttonUp;
		private System.Windows.Forms.Button buttonDown;
		private System.Windows.Forms.Button buttonShow;
		private System.Windows.Forms.Button buttonHide;
		private System.ComponentModel.Container components = null;

		public UpDownShowHide()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Replaces the list; the items' Shown flags set the check boxes.
		/// </summary>
		public void SetList(ICollection items)
		{
			checkedListBox.BeginUpdate();
			checkedListBox.Items.Clear();
			// Each element must be an Item; any other type makes the foreach cast throw.
			foreach (Item it in items)
				checkedListBox.Items.Add(it,it.Shown);
			checkedListBox.EndUpdate();
			SetButtons();
		}

		/// <summary>
		/// Every item, shown or not, in list order.
		/// </summary>
		public Item[] GetList()
		{
			return GetList(false);
		}

		/// <summary>
		/// The items in list order, only the shown ones when shownOnly. Each item's Shown flag is
		/// brought up to date with its check box first.
		/// </summary>
		public Item[] GetList(bool shownOnly)
		{
			ArrayList al=new ArrayList();
			for (int i=0;i<checkedListBox.Items.Count;i++)
			{
				Item it=(Item)checkedListBox.Items[i];
				// This writes into the caller's own Item objects, so arrays returned by earlier
				// calls see the new flags too.
				it.Shown=checkedListBox.GetItemChecked(i);
				if (it.Shown || !shownOnly)
					al.Add(it);
			}
			return (Item[])al.ToArray(typeof(Item));
		}

		/// <summary>
		/// Moves the selected entry by delta places and keeps it selected. For example, with five
		/// entries and index 2 selected, delta -1 removes it from 2 and inserts it at 1. With no
		/// selection, or a target outside 0..Count-1, it does nothing.
		/// </summary>
		void Move(int delta)
		{
			int i=checkedListBox.SelectedIndex;
			int j=i+delta;
			if (i<0 || j<0 || j>=checkedListBox.Items.Count)
				return;
			object it=checkedListBox.Items[i];
			// The check is read before RemoveAt, because Insert puts the entry back unchecked.
			bool shown=checkedListBox.GetItemChecked(i);
			checkedListBox.Items.RemoveAt(i);
			checkedListBox.Items.Insert(j,it);
			checkedListBox.SetItemChecked(j,shown);
			checkedListBox.SelectedIndex=j;
		}

		/// <summary>
		/// With no selection (index -1) every button is off. Up is also off on the first entry,
		/// Down on the last, Show on checked entries and Hide on unchecked ones.
		/// </summary>
		void SetButtons()
		{
			int i=checkedListBox.SelectedIndex;
			buttonUp.Enabled=i>0;
			buttonDown.Enabled=i>=0 && i<checkedListBox.Items.Count-1;
			buttonShow.Enabled=i>=0 && !checkedListBox.GetItemChecked(i);
			buttonHide.Enabled=i>=0 && checkedListBox.GetItemChecked(i);
		}

		private void buttonUp_Click(object sender, System.EventArgs e)
		{
			Move(-1);
		}

		private void buttonDown_Click(object sender, System.EventArgs e)
		{
			Move(1);
		}

		private void buttonShow_Click(object sender, System.EventArgs e)
		{
			if (checkedListBox.SelectedIndex>=0)
				checkedListBox.SetItemChecked(checkedListBox.SelectedIndex,true);
			SetButtons();
		}

		private void buttonHide_Click(object sender, System.EventArgs e)
		{
			if (checkedListBox.SelectedIndex>=0)
				checkedListBox.SetItemChecked(checkedListBox.SelectedIndex,false);
			SetButtons();
		}

		private void checkedListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			SetButtons();
		}

		/// <summary>
		/// The check state changes only after ItemCheck returns, so the buttons are set afterwards.
		/// </summary>
		private void checkedListBox_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			// Without a window handle BeginInvoke would throw, so checks made before the control
			// exists skip this; SetList sets the buttons itself.
			if (IsHandleCreated)
				BeginInvoke(new MethodInvoker(SetButtons));
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.checkedListBox = new System.Windows.Forms.CheckedListBox();
			this.panelButtons = new System.Windows.Forms.Panel();
			this.buttonUp = new System.Windows.Forms.Button();
			this.buttonDown = new System.Windows.Forms.Button();
			this.buttonShow = new System.Windows.Forms.Button();
			this.buttonHide = new System.Windows.Forms.Button();
			this.panelButtons.SuspendLayout();
			this.SuspendLayout();
			// 
			// checkedListBox
			// 
			this.checkedListBox.CheckOnClick = true;
			this.checkedListBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.checkedListBox.IntegralHeight = false;
			this.checkedListBox.Name = "checkedListBox";
			this.checkedListBox.TabIndex = 0;
			this.checkedListBox.SelectedIndexChanged += new System.EventHandler(this.checkedListBox_SelectedIndexChanged);
			this.checkedListBox.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBox_ItemCheck);
			// 
			// panelButtons
			// 
			this.panelButtons.Controls.AddRange(new System.Windows.Forms.Control[] {
																						 this.buttonUp,
																						 this.buttonDown,
																						 this.buttonShow,
																						 this.buttonHide});
			this.panelButtons.Dock = System.Windows.Forms.DockStyle.Right;
			this.panelButtons.Name = "panelButtons";
			this.panelButtons.Size = new System.Drawing.Size(96, 240);
			this.panelButtons.TabIndex = 1;
			// 
			// buttonUp
			// 
			this.buttonUp.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonUp.Location = new System.Drawing.Point(8, 0);
			this.buttonUp.Name = "buttonUp";
			this.buttonUp.Size = new System.Drawing.Size(88, 24);
			this.buttonUp.TabIndex = 0;
			this.buttonUp.Text = "Move &Up";
			this.buttonUp.Click += new System.EventHandler(this.buttonUp_Click);
			// 
			// buttonDown
			// 
			this.buttonDown.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonDown.Location = new System.Drawing.Point(8, 32);
			this.buttonDown.Name = "buttonDown";
			this.buttonDown.Size = new System.Drawing.Size(88, 24);
			this.buttonDown.TabIndex = 1;
			this.buttonDown.Text = "Move &Down";
			this.buttonDown.Click += new System.EventHandler(this.buttonDown_Click);
			// 
			// buttonShow
			// 
			this.buttonShow.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonShow.Location = new System.Drawing.Point(8, 64);
			this.buttonShow.Name = "buttonShow";
			this.buttonShow.Size = new System.Drawing.Size(88, 24);
			this.buttonShow.TabIndex = 2;
			this.buttonShow.Text = "&Show";
			this.buttonShow.Click += new System.EventHandler(this.buttonShow_Click);
			// 
			// buttonHide
			// 
			this.buttonHide.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonHide.Location = new System.Drawing.Point(8, 96);
			this.buttonHide.Name = "buttonHide";
			this.buttonHide.Size = new System.Drawing.Size(88, 24);
			this.buttonHide.TabIndex = 3;
			this.buttonHide.Text = "&Hide";
			this.buttonHide.Click += new System.EventHandler(this.buttonHide_Click);
			// 
			// UpDownShowHide
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.checkedListBox,
																		  this.panelButtons});
			this.Name = "UpDownShowHide";
			this.Size = new System.Drawing.Size(320, 240);
			this.panelButtons.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
