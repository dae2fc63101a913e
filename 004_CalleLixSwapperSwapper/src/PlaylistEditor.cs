/*
 * When the form loads, each of the playlist's items goes into a ListBox inside an Entry, which
 * shows a name but keeps the original object. Up, Down and Remove change only the list box. OK
 * rebuilds p.Items from the list in its current order and saves. SetButtons runs after every
 * change.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Dialog that edits a playlist's order: the entries can be moved up or down and removed. OK
	/// writes the playlist back through the file system, Cancel leaves it as it was. Set fs and p
	/// before showing it.
	/// </summary>
	public class PlaylistEditor : SimpleDialogForm
	{
		public P2PStack.FileSystem fs;
		public Playlist p;

		private System.Windows.Forms.ListBox listBoxItems;
		private System.Windows.Forms.Panel panelRight;
		private System.Windows.Forms.Panel panelBottom;
		private System.Windows.Forms.Button buttonUp;
		private System.Windows.Forms.Button buttonDown;
		private System.Windows.Forms.Button buttonRemove;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.Container components = null;

		public PlaylistEditor()
		{
			InitializeComponent();
		}

		/// <summary>
		/// One entry of the list box, shown by its file name.
		/// </summary>
		class Entry
		{
			public readonly IFieldApplicator ifa;
			public Entry(IFieldApplicator ifa)
			{
				this.ifa=ifa;
			}
			/// <summary>
			/// Uses the FileInfo.Name field if it is set and otherwise M.Internal.FilePath, with an
			/// empty string passed as the final default.
			/// </summary>
			public override string ToString()
			{
				object name=FieldApplicator.FieldGet(ifa,"FileInfo.Name",null);
				if (name==null)
					name=FieldApplicator.FieldGet(ifa,"M.Internal.FilePath","");
				return Stuff.Object2String(name);
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// p must already be set here. The title uses only the bare file name, so a playlist
			// file mix.m3u in any folder gives "Edit Playlist - mix".
			Text=string.Format("Edit Playlist - {0}",System.IO.Path.GetFileNameWithoutExtension(p.Filename));
			listBoxItems.BeginUpdate();
			foreach (IFieldApplicator ifa in p.Items)
				listBoxItems.Items.Add(new Entry(ifa));
			listBoxItems.EndUpdate();
			SetButtons();
		}

		void SetButtons()
		{
			int i=listBoxItems.SelectedIndex;
			buttonUp.Enabled=i>0;
			buttonDown.Enabled=i>=0 && i<listBoxItems.Items.Count-1;
			buttonRemove.Enabled=i>=0;
		}

		/// <summary>
		/// Removes the entry and reinserts it at the neighbour's index, then reselects it, so
		/// repeated clicks keep moving the same entry.
		/// </summary>
		void Move(int delta)
		{
			int i=listBoxItems.SelectedIndex;
			int j=i+delta;
			if (i<0 || j<0 || j>=listBoxItems.Items.Count)
				return;
			object o=listBoxItems.Items[i];
			listBoxItems.Items.RemoveAt(i);
			listBoxItems.Items.Insert(j,o);
			listBoxItems.SelectedIndex=j;
		}

		private void buttonUp_Click(object sender, System.EventArgs e)
		{
			Move(-1);
		}

		private void buttonDown_Click(object sender, System.EventArgs e)
		{
			Move(1);
		}

		/// <summary>
		/// The selection stays at the same index, or falls back to the new last entry; removing
		/// index 4 of 5 selects index 3. An emptied list has no selection, and SetButtons then
		/// disables all three buttons.
		/// </summary>
		private void buttonRemove_Click(object sender, System.EventArgs e)
		{
			int i=listBoxItems.SelectedIndex;
			if (i<0)
				return;
			listBoxItems.Items.RemoveAt(i);
			if (listBoxItems.Items.Count>0)
				listBoxItems.SelectedIndex=Math.Min(i,listBoxItems.Items.Count-1);
			SetButtons();
		}

		private void listBoxItems_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			SetButtons();
		}

		/// <summary>
		/// The new order replaces the playlist's items and the playlist is saved; a failure is
		/// published and the dialog stays open.
		/// </summary>
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The array follows the list box order, so the moves and removals made in the
				// dialog become the playlist's order.
				IFieldApplicator[] items=new IFieldApplicator[listBoxItems.Items.Count];
				for (int i=0;i<items.Length;i++)
					items[i]=((Entry)listBoxItems.Items[i]).ifa;
				p.Items=items;
				p.Save();
				// Setting DialogResult is what closes the modal dialog, so it comes after Save has
				// returned.
				DialogResult=DialogResult.OK;
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex);
				MessageBox.Show(this,ex.Message,"Playlist not saved",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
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

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.listBoxItems = new System.Windows.Forms.ListBox();
			this.panelRight = new System.Windows.Forms.Panel();
			this.buttonUp = new System.Windows.Forms.Button();
			this.buttonDown = new System.Windows.Forms.Button();
			this.buttonRemove = new System.Windows.Forms.Button();
			this.panelBottom = new System.Windows.Forms.Panel();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.panelRight.SuspendLayout();
			this.panelBottom.SuspendLayout();
			this.SuspendLayout();
			// 
			// listBoxItems
			// 
			this.listBoxItems.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listBoxItems.IntegralHeight = false;
			this.listBoxItems.Name = "listBoxItems";
			this.listBoxItems.TabIndex = 0;
			this.listBoxItems.SelectedIndexChanged += new System.EventHandler(this.listBoxItems_SelectedIndexChanged);
			// 
			// panelRight
			// 
			this.panelRight.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.buttonUp,
																					 this.buttonDown,
																					 this.buttonRemove});
			this.panelRight.Dock = System.Windows.Forms.DockStyle.Right;
			this.panelRight.Name = "panelRight";
			this.panelRight.Size = new System.Drawing.Size(104, 280);
			this.panelRight.TabIndex = 1;
			// 
			// buttonUp
			// 
			this.buttonUp.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonUp.Location = new System.Drawing.Point(8, 8);
			this.buttonUp.Name = "buttonUp";
			this.buttonUp.Size = new System.Drawing.Size(88, 24);
			this.buttonUp.TabIndex = 0;
			this.buttonUp.Text = "Move &Up";
			this.buttonUp.Click += new System.EventHandler(this.buttonUp_Click);
			// 
			// buttonDown
			// 
			this.buttonDown.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonDown.Location = new System.Drawing.Point(8, 40);
			this.buttonDown.Name = "buttonDown";
			this.buttonDown.Size = new System.Drawing.Size(88, 24);
			this.buttonDown.TabIndex = 1;
			this.buttonDown.Text = "Move &Down";
			this.buttonDown.Click += new System.EventHandler(this.buttonDown_Click);
			// 
			// buttonRemove
			// 
			this.buttonRemove.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonRemove.Location = new System.Drawing.Point(8, 72);
			this.buttonRemove.Name = "buttonRemove";
			this.buttonRemove.Size = new System.Drawing.Size(88, 24);
			this.buttonRemove.TabIndex = 2;
			this.buttonRemove.Text = "&Remove";
			this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
			// 
			// panelBottom
			// 
			this.panelBottom.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.buttonOK,
																					  this.buttonCancel});
			this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelBottom.Name = "panelBottom";
			this.panelBottom.Size = new System.Drawing.Size(392, 40);
			this.panelBottom.TabIndex = 2;
			// 
			// buttonOK
			// 
			this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOK.Location = new System.Drawing.Point(208, 8);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(80, 24);
			this.buttonOK.TabIndex = 0;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(304, 8);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(80, 24);
			this.buttonCancel.TabIndex = 1;
			this.buttonCancel.Text = "Cancel";
			// 
			// PlaylistEditor
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(392, 320);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.listBoxItems,
																		  this.panelRight,
																		  this.panelBottom});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
			this.Name = "PlaylistEditor";
			this.Text = "Edit Playlist";
			this.panelRight.ResumeLayout(false);
			this.panelBottom.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
