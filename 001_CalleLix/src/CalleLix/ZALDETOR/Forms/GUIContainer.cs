/*
 * Base for list-like controls that moves item insertions, removals and repopulation onto the
 * thread owning control c, and offers lookups over Items by UserData and by touch tick. Subclasses
 * supply Items, SelectedItemsCount and AddRemove2. Populate runs the optional pap callback through
 * a reentrance counter, so overlapping calls without Force are dropped. Setting Cols builds the
 * name-to-index table that ColNameToIndex reads.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms
{
	public abstract class GUIContainer
	{
		public bool AddRemove(ArrayList arInsert, ArrayList arRemove)
		{
			return this.AddRemove(arInsert, arRemove, null);
		}


		public bool AddRemove(ArrayList arInsert, ArrayList arRemove, object UserData)
		{
			// Null lists become the shared empty list; with nothing to insert or remove and no
			// UserData the call does nothing and returns false. Exceptions from AddRemove2 are
			// published and true is still returned.
			if (arInsert == null) arInsert = Stuff.Empty.alEmpty;
			if (arRemove == null) arRemove = Stuff.Empty.alEmpty;
			if (arInsert.Count + arRemove.Count == 0 && UserData ==null) return false;
		
			try
			{
				// Invoke blocks until AddRemove2 has run on the control's thread.
				if (c.InvokeRequired)
				{	Delegate d = new DAddRemoveEx(AddRemove2);
					object[] args = {arInsert, arRemove, UserData };
					this.c.Invoke(d,  args);
				}
				else
					this.AddRemove2(arInsert, arRemove, UserData);
			}
			catch (Exception x) { ExceptionManager.Publish(x);}
			return true;
		}


		public IDictionary ItemUserDataMap()
		{
			if (this.Items.Count == 0) return Stuff.Empty.htEmpty;

			IDictionary i = new System.Collections.Specialized.HybridDictionary();

			try
			{
				  // Maps each UserData to its item; a later item with equal UserData replaces the
				  // earlier one. If the collection changes during enumeration the exception is
				  // swallowed and the partial map is returned.
				  foreach(IItem item in this.Items)
					i[item.UserData] = item;
			}
			catch (IndexOutOfRangeException) {}
			catch (InvalidOperationException) {}
			catch (Exception x) { DebugMessages.WriteLine(x); }

			return i;
		}


		public IItem FindByUserData(object UserData)
		{
			try
			{
					foreach(IItem item in this.Items)
						if (item.UserData.Equals(UserData)) 
							return item;
			}
			catch		(Exception x) { ExceptionManager.Publish(x);}
			return null;
		}

		
		public ArrayList FindUntouchedItems(int tcTouch)
		{
			// Stays null when no item's tcTouch is below tcTouch, so callers get null rather than
			// an empty list.
			ArrayList al = null;

			foreach(IItem item in this.Items)
				if (item.tcTouch < tcTouch)
						Stuff.ArrayListAdd(ref al, item);

			return al;
		}


		public void Populate()
		{
			this.Populate(false, null);
		}

		public void Populate(object UserData)
		{
			this.Populate(false, UserData);
		}


		private delegate void DelegatePopulateEx(bool Force, object UserData);
		public void Populate(bool Force, object UserData)
		{
			if (this.SwitchToGuiThreadOnPopulate && c.InvokeRequired)
			{	
				Delegate d = new DelegatePopulateEx(this.PopulateEx);
				object[] args = {Force, UserData};
				c.Invoke(d, args);
			}
			else
				this.PopulateEx(Force, UserData);
		}


		private int populateEntrants=0;
		private void PopulateEx(bool Force, object UserData)
		{
			// Only the caller that raises the counter from 0 to 1 runs PopulateA, unless Force is
			// set; e.g. while one populate is running, a second non-forced call sees 2 and just
			// decrements. tcPopulateLast gets the tick count after each run.
			bool b = (1==System.Threading.Interlocked.Increment(ref populateEntrants));
			if (b || Force)
			{	
				try
				{
					PopulateA(Force, UserData);
				}
				catch (Exception x) { ExceptionManager.Publish(x);}
				finally
				{
					System.Threading.Interlocked.Decrement(ref populateEntrants);

					tcPopulateLast = Environment.TickCount;
				}
			}
			else
				System.Threading.Interlocked.Decrement(ref populateEntrants);
		}

		protected virtual void PopulateA(bool Force, object UserData)
		{
			if (this.pap == null) return;

			this.pap(this, UserData);
		}


		protected readonly Hashtable htColsNameIndex = new Hashtable();
		public int ColNameToIndex(string Name)
		{
			// An unknown name yields null from the Hashtable, and the int cast then throws.
			return (int)this.htColsNameIndex[Name];
		}


		public class TableColumn
		{
			public string Name;
			public string FriendlyName;
			public Type	DataType;
			public int Width;
			public HorizontalAlignment Align = HorizontalAlignment.Left;

			public TableColumn(string Name, Type DataType, int Width)
			{
				this.Name = Name;
				this.DataType = DataType;
				this.Width = Width;

				// Stuff.StringRight derives FriendlyName from Name and "."; the full Name is used
				// when that result has no data.
				this.FriendlyName = Stuff.StringRight(this.Name, ".", false);
				if (Stuff.StringHasNoData(this.FriendlyName))
					this.FriendlyName = this.Name;
			}
		}

		private TableColumn[] Cols_p=null;
		protected TableColumn [] Cols
		{
			get { return this.Cols_p; }
			set
			{
				this.Cols_p = value;
				// Each assignment rebuilds the name-to-position index from scratch, walking from
				// the last column to the first.
				htColsNameIndex.Clear();
				for (int i=Cols.Length-1; i>=0;i--)
				{
					TableColumn tc = Cols_p[i];
					Stuff.HashTableAdd(htColsNameIndex, tc.Name, i);
				}
			}
		}

    public abstract void SetColumns(TableColumn [] Cols, int IDColumn);

    public interface IItem
    {
      int tcTouch {get; set;}

      object UserData {get; set;}
    }
	
    public readonly DbgMutex m;

		public System.Windows.Forms.Control c;

    private delegate void DAddRemoveEx(ArrayList arInsert, ArrayList arRemove, object UserData);
		
    public GUIContainer(Control c) : 
			this(c, null)
		{
		}

		public delegate void PopulateAProc(
			GUIContainer lvc, object UserData);

		public PopulateAProc pap;
		
    public GUIContainer(Control c, PopulateAProc pap)
		{
			m = new DbgMutex(this);
			this.c = c;
			this.pap = pap;
		}

    protected int tcPopulateLast=0;
    public bool SwitchToGuiThreadOnPopulate=true;

		public abstract int SelectedItemsCount{get;}
    protected abstract void AddRemove2(ArrayList arInsert, ArrayList arRemove, object UserData);
    public abstract System.Collections.ICollection Items { get;}
	}
}
