/*
 * A listing tab page built on a ListViewContainer whose columns come from the ChooseDetails choice
 * and are rebuilt by InitListing. Its context menu offers view modes and column selection.
 * PeriodicUpdate and column changes call Populate, which blocks re-entry, skips while a mouse
 * button is held and can skip one call when the last pass touched few rows. Otherwise it delegates
 * to lvc.Populate, which was given PopulateAProc in the constructor. Key presses, double clicks
 * and selection changes route to the overridable OnDeleteDesired, OnOpenDesired and
 * OnSelectionChanged hooks. DetailedViewItem fills row cells from an IFieldApplicator and formats
 * sizes, durations and byte arrays.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Web;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using static CalleLix.ZALDETOR.Comparers;

namespace CalleLix.Swapper.Swapper
{
	public class TabPageListing : TabPageBase
	{
		/// <summary>
		/// guicontainer below returns this same object typed as its base class.
		/// </summary>
		protected CalleLix.ZALDETOR.Forms.ListViewContainer lvc;
		protected CalleLix.ZALDETOR.Forms.GUIContainer guicontainer
		{
			get { return this.lvc; }
		}

		bool listDirty=true;
		/// <summary>
		/// Setting the flag either way also drops the cached ItemUserDataMap, so the next read
		/// fetches a new one from guicontainer.
		/// </summary>
		public bool ListDirty
		{
			[System.Diagnostics.DebuggerStepThrough]
			get { return listDirty; }
			set
			{
				listDirty=value;
				ItemUserDataMap=null;
			}
		}

		/// <summary>
		/// The label and the list view always swap visibility, so only one of them shows.
		/// </summary>
		protected virtual bool LabelNoListingShown
		{
			get { return this.labelNoListing.Visible; }
			set
			{
				this.labelNoListing.Visible=value;
				this.listView.Visible=!value;
			}
		}

		/// <summary>
		/// When false, Populate runs whether or not the page is active; when true, only once
		/// activated and IsActive.
		/// </summary>
		protected bool VisibleToPopulate=true;
		bool Populating=false;
		/// <summary>
		/// Set to 1 by a skip and reset by the next pass, so at most one call in a row is skipped.
		/// </summary>
		int ConsequtivePopulateCallsIgnoredDueToStats=0;
		/// <summary>
		/// -1 turns the few-rows skip heuristic off.
		/// </summary>
		protected int PopulateAProcRowsTouched=-1;


		public virtual void Populate()
		{

			// Only the flag check-and-set is locked; a second caller during a pass returns at once
			// instead of waiting.
			lock (this)
			{
				if(Populating) return;
				Populating=true;
			}
			try
			{
				if ((!VisibleToPopulate) || (Activate_Count>0 && IsActive))
				{
					// A held left or right mouse button cancels this pass; a later call tries
					// again.
					if ((Control.MouseButtons & (MouseButtons.Left | MouseButtons.Right)) != MouseButtons.None)
						return;
					// Example: 3 rows touched of 100 gives 0.03 < 0.05 with the counter at 0, so
					// this call is skipped and the counter becomes 1; the next call sees 1, falls
					// through and resets it.
					if (PopulateAProcRowsTouched>-1 && this.listView.Items.Count>0 && ((float)this.PopulateAProcRowsTouched/(float)this.listView.Items.Count)<.05 && ConsequtivePopulateCallsIgnoredDueToStats==0)
					{
						ConsequtivePopulateCallsIgnoredDueToStats++;
						return;
					}
					ConsequtivePopulateCallsIgnoredDueToStats=0;
					this.lvc.Populate();
				}
			}
			finally
			{
				Populating=false;
			}
		}

		private IDictionary itemUserDataMap=null;
		/// <summary>
		/// Fetched lazily from guicontainer and cached until ListDirty is assigned.
		/// </summary>
		protected IDictionary ItemUserDataMap
		{
			get 
			{
				IDictionary map=this.itemUserDataMap;
				if (map==null)
					this.itemUserDataMap=map=this.guicontainer.ItemUserDataMap();
				return map;
			}
			set { this.itemUserDataMap=value; }
		}

		public override void PeriodicUpdate()
		{
			base.PeriodicUpdate ();
			// Populate only runs once PeriodicUpdateCalls is above zero.
			if (PeriodicUpdateCalls>0) Populate();
		}

		#region ContextMenu Stuff
		private readonly EventHandler ehContextViewMenuItemClick;

		/// <summary>
		/// Template method to create the listing's context menu.
		/// </summary>
		/// <returns></returns>
		protected virtual ContextMenu CreateContextMenu()
		{
			return null;

		}

		/// <summary>
		/// The menu is rebuilt each time it opens: cleared, then merged with CreateContextMenu's
		/// result; a null result leaves it empty.
		/// </summary>
		protected virtual void contextMenu_Popup(object sender, System.EventArgs e)
		{
			this.listView.ContextMenu.MenuItems.Clear();
			ContextMenu cm=CreateContextMenu();
			if (cm!=null) this.listView.ContextMenu.MergeMenu(cm);
		}

		/// <summary>
		/// The chosen View was stored in the item's Tag by CreateContextViewMenuItem; the config is
		/// saved right after switching.
		/// </summary>
		void ContextViewMenuItemClick(object sender, EventArgs e)
		{
			CalleLix.ZALDETOR.Forms.MenuItem2 mi=(CalleLix.ZALDETOR.Forms.MenuItem2)sender;
			this.listView.View=(View)mi.Tag;
			App.Instance.config.Save();
		}

		public View View
		{
			get { return this.listView.View; }
			set { this.listView.View=value; }
		}

		MenuItem CreateContextViewMenuItem(string Name, View v, Image image)
		{
			CalleLix.ZALDETOR.Forms.MenuItem2 mi=new CalleLix.ZALDETOR.Forms.MenuItem2();
			// All view items share the one handler built in the constructor; Checked marks the
			// current view.
			mi.Click += ehContextViewMenuItemClick;
			mi.Text=Name;
			mi.Checked=this.listView.View==v;
			mi.Tag=v;
			mi.Image=image;
			return mi;
		}

		protected MenuItem CreateContextViewMenu()
		{
			CalleLix.ZALDETOR.Forms.MenuItem2 mi=new CalleLix.ZALDETOR.Forms.MenuItem2();
			mi.Text="View";
			mi.MenuItems.Add(CreateContextViewMenuItem("Details",View.Details,Images.Details));
			mi.MenuItems.Add(CreateContextViewMenuItem("Large Icons",View.LargeIcon,Images.Icons));
			mi.MenuItems.Add(CreateContextViewMenuItem("List",View.List,Images.List));
			return mi;
		}

		protected MenuItem CreateContextChooseDetails()
		{
			CalleLix.ZALDETOR.Forms.MenuItem2 mi=new CalleLix.ZALDETOR.Forms.MenuItem2();
			mi.Text="Choose Column Details...";
			mi.Click += new System.EventHandler(this.ChooseColumnDetails);
			return mi;
		}

		protected void ChooseColumnDetails( object sender, System.EventArgs e)
		{
			// A null result from ChooseDetails.Go leaves the columns as they are.
			UpDownShowHide ud=ChooseDetails.Go(this.ListingName,this.ListingExtraFieldNames(),ChooseDetails.Vs.DefaultWidth,true);
			if (ud==null) return;
			UpDownShowHide.Item[] items=ud.GetList(true);
			this.InitListing(items);
			this.ChooseColumnDetailsChange(e);
		}

		protected virtual void ChooseColumnDetailsChange(EventArgs e)
		{
			// Marking every row dirty first makes the next pass rewrite all cells, so newly chosen
			// columns get filled.
			this.MakeExistingRowsDirty();
			this.Populate();
		}
		#endregion

		#region Column Visability handling
		/// <summary>
		/// Only remembers, doesn't set them to invisible or visible
		/// </summary>
		IDictionary ColumnVisibilityByName=new System.Collections.Specialized.ListDictionary();
		/// <summary>
		/// Remembers the width of columns
		/// </summary>
		IDictionary ColumnSizeByName=new System.Collections.Specialized.ListDictionary();
		protected void ColumnVisibility(int ColNum, bool Show)
		{
			ColumnHeader ch=this.listView.Columns[ColNum];
			this.ColumnVisibility(ch,Show);
		}

		protected void ColumnVisibility(string ColName, bool Show)
		{
			ColumnHeader ch=this.listView.Columns[guicontainer.ColNameToIndex(ColName)];
			this.ColumnVisibility(ch,Show);
		}

		/// <summary>
		/// Columns are hidden by setting width 0, with the old width kept in ColumnSizeByName for
		/// restoring. A column missing from the map counts as visible, so asking to show a
		/// never-hidden column does nothing.
		/// </summary>
		void ColumnVisibility(ColumnHeader s, bool Show)
		{
			bool curvis=(bool)Stuff.DictionaryFind(ColumnVisibilityByName,s,true);
			if (!curvis && Show)
			{
				ColumnVisibilityByName[s]=true;
				s.Width=(int)this.ColumnSizeByName[s];
			}
			else if (curvis && !Show)
			{
				ColumnVisibilityByName[s]=false;
				this.ColumnSizeByName[s]=s.Width;
				s.Width=0;
			}
		}

		#endregion


		public string DefaultSort="";
		protected UpDownShowHide.Item[] ListingItems=null;
		/// <summary>
		/// Loads the saved column choice (last ChooseDetails argument false), rebuilds columns and
		/// sorter, clears rows and marks the list dirty.
		/// </summary>
		public void InitListing(string ListingName, string DefaultSort)
		{
			this.ListingName=ListingName;
			this.DefaultSort=DefaultSort;
			UpDownShowHide items=ChooseDetails.Go(ListingName,this.ListingExtraFieldNamesInitial(),ChooseDetails.Vs.DefaultWidth,false);
			this.listView.Items.Clear();
			this.InitListing(items.GetList(true));
			this.listView.Items.Clear();
			this.ListDirty=true;
		}
		protected virtual ICollection ListingExtraFieldNamesInitial()
		{
			return this.ListingExtraFieldNames();
		}

		protected virtual ICollection ListingExtraFieldNames()
		{
			return null;
		}

		protected void InitListing(UpDownShowHide.Item[] items)
		{
			// An empty item array leaves the existing columns, sort and ListingItems untouched.
			if (items.Length==0) return;
			GUIContainer.TableColumn[] cols=new GUIContainer.TableColumn[items.Length];
			for (int i=0;i<cols.Length;i++)
			{
				UpDownShowHide.Item it=(UpDownShowHide.Item)items[i];
				// Every column is typed IComparable; the item's FN0 is cast to int for the third
				// argument.
				GUIContainer.TableColumn col=new GUIContainer.TableColumn(it.Name,typeof(IComparable),(int)it.FN0);
				cols[i]=col;
			}
			// Column 0 is the ID column; the sorter is set after the columns because it is built
			// on lvc.
			this.SetColumns(cols,0);
			this.SetDefaultSort(DefaultSort);
			ListingItems=items;
		}

		public void SetColumns(GUIContainer.TableColumn[] Cols, int IDColumn)
		{
			this.guicontainer.SetColumns(Cols,IDColumn);
		}
		
		public void SetDefaultSort(string SortString)
		{
			this.lvc.lv.ListViewItemSorter = new ListViewContainer.ListViewItemSorter(this.lvc,SortString);
		}

		public TabPageListing()
		{
			InitializeComponent();
			// lvc wraps listView and receives PopulateAProc as its populate callback; its m is
			// shared with this page.
			lvc=new ListViewContainer(listView,new GUIContainer.PopulateAProc(PopulateAProc));
			lvc.SwitchToGuiThreadOnPopulate=false;
			this.m=lvc.m;
			this.listView.ContextMenu=new ContextMenu();
			this.listView.ContextMenu.Popup += new EventHandler(contextMenu_Popup);

			ehContextViewMenuItemClick = new EventHandler(this.ContextViewMenuItemClick);

			LabelNoListingShown=false;
			this.SetDefaultSort("");
		}

		/// <summary>
		/// The base version only clears ListDirty, which also drops the cached ItemUserDataMap;
		/// overrides can add to it.
		/// </summary>
		protected virtual void PopulateAProc(CalleLix.ZALDETOR.Forms.GUIContainer gc, object UserData)
		{
			this.ListDirty=false;
		}

		protected System.Windows.Forms.Label labelNoListing;
		protected CalleLix.ZALDETOR.Forms.ListView2 listView;

		protected string ListingName;

		public class DetailedViewItem : ListViewContainer.Item
		{
			public IFieldApplicator ifa;
			public DetailedViewItem(ListViewContainer lvc, object[] dr, IFieldApplicator ifa, object UserData) : base(lvc,dr,UserData)
			{
				this.ifa=ifa;
			}

			public virtual void SetRow(UpDownShowHide.Item[] ListingItems)
			{
				int colcount=ListingItems.Length;
				// A row shorter than the column count is grown first, so each index below has a
				// cell.
				if (base.dr.Length<colcount) base.ReallocRow(colcount);
				for (int i=0;i<colcount;i++)
				{
					UpDownShowHide.Item it=ListingItems[i];
					object newVal=GetField(it.Name);
					newVal=FormatField(it.Name,newVal);
					// The != compares object references. A cell is replaced and the item marked
					// dirty when it was already dirty or the reference differs.
					if (this.Dirty || base.dr[i]!=newVal) 
					{
						base.dr[i]=newVal;
						this.Dirty=true;
					}
				}
			}

			public virtual object FormatField(string FieldName, object Val)
			{
				try
				{
					switch (FieldName)
					{
						// Size fields become a NamedNum with formatted text and the raw long.
						// Audio.Duration is taken as seconds, so 125 becomes a TimeSpan of 2
						// minutes 5 seconds.
						case "Size":
						case "FileInfo.Size":
							long size=Convert.ToInt64(Val);
							return new NamedNum(Format.FileSize(size),size);

						case "Audio.Duration":
							int dur=Convert.ToInt32(Val);
							return new NamedNum(Format.TimeSpan(new TimeSpan(0,0,dur),true),dur);
					}

					// Byte arrays are shown as Base16 text; any conversion failure is logged and
					// the unformatted value returned.
					if (Val is byte[]) Val=Base16.Encode((byte[])Val);
					return Val;
				}
				catch (Exception ex)
				{
					DebugMessages.WriteException(ex,string.Format("Problem formatting {0}={1}",FieldName,Val));
					return Val;
				}
			}

			public virtual object GetField(string FieldName)
			{
				return FieldApplicator.FieldGet(ifa,FieldName,null);
			}
		}

		#region Windows Form Designer generated code
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.labelNoListing = new System.Windows.Forms.Label();
			this.listView = new CalleLix.ZALDETOR.Forms.ListView2();
			this.SuspendLayout();
			// 
			// labelNoListing
			// 
			this.labelNoListing.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelNoListing.Name = "labelNoListing";
			this.labelNoListing.Size = new System.Drawing.Size(576, 448);
			this.labelNoListing.TabIndex = 101;
			this.labelNoListing.Text = "label1";
			this.labelNoListing.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.labelNoListing.Visible = false;
			// 
			// listView
			// 
			this.listView.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView.FullRowSelect = true;
			this.listView.HideSelection = false;
			this.listView.Name = "listView";
			this.listView.Size = new System.Drawing.Size(576, 448);
			this.listView.TabIndex = 102;
			this.listView.View = System.Windows.Forms.View.Details;
			this.listView.DoubleClick += new System.EventHandler(this.listView_DoubleClick);
			this.listView.SelectedIndexChanged += new System.EventHandler(this.listView_SelectedIndexChanged);
			this.listView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.listView_KeyUp);
			// 
			// TabPageListing
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                     this.listView,
                                                                     this.labelNoListing});
		    this.Name = "TabPageListing";
			this.Size = new System.Drawing.Size(576, 448);
			this.ResumeLayout(false);

		}
		#endregion

		protected override void Activate2()
		{
			base.Activate2 ();
			// On activation the current selection is reported again, so the hook sees it without a
			// new click.
			this.OnSelectionChanged(this.listView.SelectedItems);
		}
		
		/// <summary>
		/// Can be overridden to handle deletion
		/// </summary>
		/// <param name="colSelected">A subset of the Listings current ListViewItems</param>
		protected virtual void OnDeleteDesired(ICollection colSelected)
		{
		}

		/// <summary>
		/// Can be overridden to handle user intiated object open
		/// </summary>
		/// <param name="colSelected">A subset of the Listings current ListViewItems</param>
		protected virtual void OnOpenDesired(ICollection colSelected)
		{
		}

		/// <summary>
		/// Overridden to handle changes in item selection
		/// </summary>
		/// <param name="colSelected">A subset of the Listings current ListViewItems</param>
		protected virtual void OnSelectionChanged(ICollection colSelected)
		{
		}

		private void listView_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			try
			{
				// Keys count only while the list has focus, and Delete or Enter need at least one
				// selected item; exceptions are published, not rethrown.
				if (!this.listView.Focused) return;
				if (e.KeyCode==Keys.Delete)
				{
					ICollection col=this.listView.SelectedItems;
					if (col.Count>0) this.OnDeleteDesired(col);
				}
				else if (e.KeyCode==Keys.Enter)
				{
					ICollection col=this.listView.SelectedItems;
					if (col.Count>0) this.OnOpenDesired(col);
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex);
			}
		}

		private void listView_DoubleClick(object sender, System.EventArgs e)
		{
			// Unlike Enter, a double click calls the hook even when nothing is selected.
			this.OnOpenDesired(this.listView.SelectedItems);
		}

		private void listView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.OnSelectionChanged(this.listView.SelectedItems);
		}

		public System.Collections.ICollection MetaFieldNames
		{
			get
			{
				// In design mode no names are given; otherwise the names come from the saved
				// ChooseDetails list, sorted, and are computed once and cached.
				if (this.DesignMode)
					return null;
				if (metaFieldNames==null)
				{
					CalleLix.ZALDETOR.Forms.UpDownShowHide upDownShowHide=CalleLix.Swapper.Swapper.ChooseDetails.Go(this.ListingName,this.ListingExtraFieldNamesInitial(),CalleLix.Swapper.Swapper.ChooseDetails.Vs.DefaultWidth,false);
					CalleLix.ZALDETOR.Forms.UpDownShowHide.Item[] items=upDownShowHide.GetList();
					System.Collections.ArrayList fieldNames=new System.Collections.ArrayList();
					foreach (CalleLix.ZALDETOR.Forms.UpDownShowHide.Item item in items)
						fieldNames.Add(item.Name);
					fieldNames.Sort();
					metaFieldNames=fieldNames;
				}
				return this.metaFieldNames;
			}
		}
		private System.Collections.ICollection metaFieldNames=null;
		/// <summary>
		/// Every ListViewContainer.Item becomes dirty, so the next SetRow rewrites all its cells,
		/// and the list is flagged dirty.
		/// </summary>
		protected void MakeExistingRowsDirty()
		{
			foreach (object o in this.listView.Items)
			{
				ListViewContainer.Item li=o as ListViewContainer.Item;
				if (li!=null) li.Dirty=true;
			}
			this.ListDirty=true;
		}
	}
}
