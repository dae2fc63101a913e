/*
 * Binds a GUIContainer to a ListBox2. Items is the list box's item collection, and AddRemove2
 * applies field updates, removals and insertions. Each AddRemove2 call advances the static drawrun
 * counter that ListBox2.OnDrawItem uses to decide which rows to repaint. Item carries the row's
 * cell list dr plus the draw bookkeeping that ListBox2 writes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms
{
	public class ListBoxContainer : GUIContainer
	{
		public ListBox2 lb;
		public ListBoxContainer(ListBox2 lb) : this(lb, null)
		{
		}

		public ListBoxContainer(ListBox2 lb, GUIContainer.PopulateAProc pap) : base(lb, pap)
		{
			this.lb = lb;
			this.lb.KeyPress+= new KeyPressEventHandler(this.KeyPressHandler);
		}

		protected virtual void KeyPressHandler(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			KeyPress(sender, e);
		}

		public static void KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			ListBox o = (ListBox)sender;
			// On key character code 1, every index is assigned to SelectedIndex from last to first
			// and the key is marked handled; errors are ignored.
			if (((char) 1) == e.KeyChar)
			{
				try 
				{
					for(int i=o.Items.Count-1;i>=0;i--)
						o.SelectedIndex = i;
					e.Handled = true;
				}	catch {}
			}
		}

		public override void SetColumns(GUIContainer.TableColumn[] Cols, int IDColumn)
		{
			throw new NotImplementedException();
		}

		public override int SelectedItemsCount {get {return this.lb.SelectedItems.Count;}}
    /// <summary>
    /// Starting above zero keeps drawrun-1 from matching the 0 that ChangeCell writes to force a
    /// repaint.
    /// </summary>
    internal static int drawrun=10;// guarantee a nonzero
    private static int run=0;
		protected override void AddRemove2(ArrayList arInsert, ArrayList arRemove, object UserData)
		{drawrun++;
      bool switchall = false;
      run++;
      if (4<arRemove.Count+arInsert.Count) switchall = true;

			try
			{
				// UserData is cast to a collection of Item, and each item's ChangeFields refreshes
				// its cells. This happens before the list changes, and removals are applied before
				// insertions.
				if (UserData != null)
				{

					foreach(Item ei in (ICollection)UserData)
						ei.ChangeFields();
				}
				if (0<arRemove.Count)
          CalleLix.ZALDETOR.Stuff.RemoveItems(this.lb.Items, arRemove);
				if (0<arInsert.Count)
          this.lb.Items.AddRange((object[])arInsert.ToArray(typeof(object)));
			}
			catch (Exception x) { ExceptionManager.Publish(x);}
		}

		public override ICollection Items
		{
			get {return this.lb.Items;}
		}

		public class Item : MarshalByRefObject, GUIContainer.IItem
		{
      internal int lastdrawrun;
      internal Rectangle lastdrawrect; 
      private int tcTouch_p=0;
			public int tcTouch
			{
				get { return tcTouch_p; }
				set { tcTouch_p = value; }
			}

			private object UserData_p;
			public object UserData
			{
				get { return UserData_p;}
				set { UserData_p = value;}
			}

			public System.Collections.IList dr;
			
			public Item(System.Collections.IList dr, object UserData)
			{
				this.dr = dr;
				this.UserData = UserData;
			}

			protected void ChangeCell(int cell, object val)
			{
				// Only a differing value is stored; resetting lastdrawrun to 0 makes the next
				// OnDrawItem paint this row. val must not be null, since Equals is called on it.
				if (!val.Equals(this.dr[cell]))
				{
					this.dr[cell] = val;
					lastdrawrun = 0;
				}
			}

			public virtual void ChangeFields() {}
		}
	}
}
