/*
 * Offers metadata fields as selectable filters over an input item list and turns the user's value
 * choices into filters on an output list. A one-shot threading timer runs OnRecalcWorker in the
 * background. Each pass indexes field values of queued input items in batches of up to 300 and
 * decides which fields vary enough to list in the checked list box. Checking a field creates a
 * FilterControl panel, whose value list is counted over items passing the other panels' filters.
 * Selecting values there rebuilds FalgOut's filter set. Worker results reach the controls through
 * Invoke, and the queue is guarded by lock(this).
 */
namespace CalleLix.Swapper.Swapper
{
	using System;
	using System.Threading;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Runtime;
	using System.Data;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	public class Filterbar : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.CheckedListBox checkedListBox1;
		private ListviewishHeader listviewishHeader1;
		private System.Windows.Forms.Panel panelFilterSelect;
		private System.Windows.Forms.Label labelNoFilters;
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Entry in the checked list box. fc holds the field's panel while the entry is checked.
		/// Touched holds the worker tick that last confirmed the field still qualifies.
		/// </summary>
		protected class CheckedItem : IComparable
		{
			public readonly string Name;
			public readonly string Field;
			public int Touched=0;
			public FilterControl fc=null;

			public override string ToString()
			{
				return Name;
			}

			public int CompareTo(object that)
			{
				return CalleLix.ZALDETOR.Stuff.Compare(Name, ((CheckedItem) that).Name);
			}

			public CheckedItem(string Name, string Field)
			{
				this.Name = Name;
				this.Field = Field;
			}
		}

		private sealed class NullToken
		{
			/// <summary>
			/// Hashtable keys cannot be null, so null field values are counted and listed under
			/// this string. SelectionChanged maps it back to null by reference comparison.
			/// </summary>
			public static readonly string Instance="(null)";

			private NullToken()
			{
			}

			public override string ToString()
			{
				return Instance;
			}
		}

		/// <summary>
		/// Set by Clear and read by the worker, which abandons a batch that started before the
		/// clear.
		/// </summary>
		private volatile int LastClearTime = 0;
		protected readonly System.Threading.Timer timer;
		protected class FilterControl
		{
			public const int SplitterSize = 8;
			public readonly string Name;
			public readonly string Field;
			/// <summary>
			/// Null when nothing or [All] is selected, so the panel then adds no restriction.
			/// </summary>
			public CalleLix.ZALDETOR.Filters.IFilter filter=null;
			protected readonly CalleLix.ZALDETOR.Forms.ListView2 lv;
			public readonly Filterbar fb;
			protected readonly Control Host;
			public readonly Control TheControl;

			public FilterControl(Filterbar fb, string Name, string Field)
			{
				this.Host=fb;
				this.Name=Name;
				this.Field=Field;
				this.fb=fb;
				ListviewishHeader lh=new ListviewishHeader(Name, new System.EventHandler(ClosePressed));
				lh.Dock=DockStyle.Top;
				lv=new CalleLix.ZALDETOR.Forms.ListView2();
				lv.Dock=DockStyle.Fill;
				lv.View=System.Windows.Forms.View.Details;
				lv.MultiSelect=true;
				lv.FullRowSelect=true;
				lv.Sorting=SortOrder.Ascending;
				lv.HideSelection=false;
				lv.BorderStyle=BorderStyle.None;
				lv.HeaderStyle=ColumnHeaderStyle.None;
				lv.ListViewItemSorter=ComparerFilterControl.Instance;
				ColumnHeader ch=new ColumnHeader();
				ch.Text=Name;
				lv.Columns.Add(ch);
				// Rows are filled only once the list view has a handle, because worker results are
				// applied through lv.Invoke.
				lv.HandleCreated += new System.EventHandler(Subscribe);
				TheControl=new System.Windows.Forms.Panel();
				TheControl.Controls.AddRange(new System.Windows.Forms.Control[] { lv, lh});
			}

			protected class ComparerFilterControl : System.Collections.IComparer
			{
				public static IComparer Instance=new ComparerFilterControl();

				private ComparerFilterControl()
				{
				}

				public int Compare(object o1, object o2)
				{
					object t1=CalleLix.ZALDETOR.Forms.Adapter.GetTag(o1);
					object t2=CalleLix.ZALDETOR.Forms.Adapter.GetTag(o2);
					// A null tag (the [All] row) sorts before any value. When both tags are null,
					// the shared comparison below decides.
					if (t1==null || t2==null)
					{
						if (t1!=null || t2!=null)
						{
							if (t1==null)
							{
								return -1;
							}
							else
							{
								return 1;
							}
						}
					}
					return CalleLix.ZALDETOR.Stuff.Compare(t1, t2);
				}
			}

			private void Subscribe(object sender, System.EventArgs e)
			{
				// The [All] row has a null Tag, so the value diff in RecalcWorkerStarter never
				// indexes or removes it.
				lv.Items.Add(new ListViewItem2("[All]", null));
				lv.Items[0].Selected=true;
				lv.SelectedIndexChanged+=new EventHandler(this.SelectionChanged);

				fb.RecalcWorker += new System.EventHandler(this.RecalcWorkerStarter);
				this.RecalcWorkerStarter(this, System.EventArgs.Empty);
			}

			/// <summary>
			/// Completed in the background and will eventually flip.
			/// </summary>
			protected void RecalcWorkerStarter(object sender, System.EventArgs e)
			{
				ArrayList als=new ArrayList();
				// Counts cover items passing every other panel's filter but not this one's, so
				// values this panel currently excludes stay visible and selectable.
				foreach (FilterControl fc in fb.Items)
				{
					if (fc != this && fc.filter!=null)
					{
						als.Add(fc.filter);
					}
				}
				CalleLix.ZALDETOR.Filters.IFilter[] filters=(CalleLix.ZALDETOR.Filters.IFilter[]) als.ToArray(typeof(CalleLix.ZALDETOR.Filters.IFilter));
				
				CalleLix.ZALDETOR.IFieldApplicator[] fas=CalleLix.ZALDETOR.FieldApplicator.ApplyFilters(fb.FalgIn.Items, filters, true, true);

				CalleLix.ZALDETOR.Stats s=new CalleLix.ZALDETOR.Stats();
				int now=Environment.TickCount;
				object test;
				foreach (CalleLix.ZALDETOR.IFieldApplicator fa in fas)
				{
					if (fa.FieldGet(Field, out test))
					{
						s.Increment(test==null?NullToken.Instance:test, 1, now);
					}
				}

				Hashtable lvs=new Hashtable();
				foreach (ListViewItem2 lvi in lv.Items)
				{
					if (lvi.Tag!=null)
					{
						lvs[lvi.Tag]=lvi;
					}
				}
				
				als.Clear();
				// Values already listed get this pass's tick and new values become rows. Listed
				// rows left with an older tick match no items any more and are removed.
				foreach (object o in s.Keys)
				{
					if (lvs.Contains(o))
					{
						((ListViewItem2) lvs[o]).Touched=now;
					}
					else
					{
						als.Add(new ListViewItem2(o));
					}
				}
				ArrayList external_removed=new ArrayList();

				foreach (ListViewItem2 lvi in lvs.Values)
				{
					if (lvi.Touched < now)
					{
						external_removed.Add(lvi);
					}
				}

				// Nothing changed, so the UI thread is not invoked.
				if (als.Count==0 && external_removed.Count==0)
				{
					return;
				}

				lv.Invoke(new AddRemoveDelegate(AddRemove), new object[] { als, external_removed } );
			}

			private void AddRemove(ArrayList added, ArrayList removed)
			{
				CalleLix.ZALDETOR.Stuff.RemoveItems(lv.Items, removed);
				lv.Items.AddRange((System.Windows.Forms.ListViewItem[])added.ToArray(typeof(System.Windows.Forms.ListViewItem)));
			}

			private class ListViewItem2 : System.Windows.Forms.ListViewItem
			{
				public int Touched=0;

				public ListViewItem2(object Val) : this(Val.ToString(), Val)
				{
				}

				public ListViewItem2(string Text, object Val) : base(Text)
				{
					this.Tag=Val;
				}
			}

			protected void SelectionChanged(object sender, System.EventArgs e)
			{
				ArrayList als=new ArrayList();
				foreach (ListViewItem lvi in lv.SelectedItems)
				{
					// Selecting [All] together with other rows cancels the whole selection, which
					// leaves no filter.
					if (lvi.Tag==null)
					{
						als.Clear();
						break;
					}
					als.Add(lvi.Tag==(object)NullToken.Instance ? null : lvi.Tag);
				}
				if (als.Count==0)
				{
					filter=null;
				}
				else
				{
					// The new filter reaches the output only through UpdateFalgOutFilters below.
					filter=new CalleLix.ZALDETOR.FieldApplicatorFilter(Field, new CalleLix.ZALDETOR.Filters.EqualsFilter((object[]) als.ToArray(typeof(object))), false);
				}
				fb.UpdateFalgOutFilters();
				// Dirty schedules a worker pass, which raises RecalcWorker so the other panels
				// recount against the new filter.
				fb.Dirty=true;
			}

			protected void ClosePressed(object sender, System.EventArgs e)
			{
				// Unchecking the owning entry raises ItemCheck, and that handler calls Remove; the
				// panel is not removed here directly.
				foreach (int idx in fb.checkedListBox1.CheckedIndices)
				{
					CheckedItem ci=(CheckedItem) fb.checkedListBox1.Items[idx];
					if (ci.fc==this)
					{
						fb.checkedListBox1.SetItemChecked(idx, false);
						break;
					}
				}
			}

			public void Remove()
			{
				fb.Items_p.Remove(this);
				// A new delegate with the same target and method removes the earlier subscription.
				fb.RecalcWorker -= new System.EventHandler(this.RecalcWorkerStarter);
				// Only a panel that was filtering changes the output, so only then are filters
				// rebuilt and a pass requested.
				if (filter!=null)
				{
					fb.UpdateFalgOutFilters();
					fb.Dirty=true;
				}
				CalleLix.ZALDETOR.Forms.DockSplitterBar.Remove(Host, TheControl, SplitterSize);
			}

			public void Append()
			{
				fb.Items_p.Add(this);
				CalleLix.ZALDETOR.Forms.DockSplitterBar.Append(Host, TheControl, SplitterSize);
			}
		}

		public Filterbar()
		{
			this.SetStyle(ControlStyles.DoubleBuffer, true);
			InitializeComponent();
			// Created disarmed; Recalc arms it for a single callback each time.
			timer=new System.Threading.Timer(new System.Threading.TimerCallback(RecalcCb), null, Timeout.Infinite, Timeout.Infinite);
		}

		private readonly CalleLix.ZALDETOR.FilteredFieldApplicatorListGetter FalgOut_p=new CalleLix.ZALDETOR.FilteredFieldApplicatorListGetter();

		private CalleLix.ZALDETOR.IFieldApplicatorListGetter FalgIn_p;
		public CalleLix.ZALDETOR.IFieldApplicatorListGetter FalgIn
		{ get { return FalgIn_p; } 
			set 
			{
				if (FalgIn_p!=null)
				{
					// Detaches from the previous source before switching.
					FalgIn_p.ItemsAdded -= new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(FalgIn_ItemsAdded);
					FalgIn_p.ItemsRemoved -= new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(FalgIn_ItemsRemoved);
				}
				FalgIn_p=value;
				this.OnFalgInChanged(EventArgs.Empty);
			}
		}

		protected virtual void OnFalgInChanged(EventArgs e)
		{
			// Clear runs first, dropping all panels and requeueing the new source's items (none
			// when it is null).
			this.FalgIn_ItemsRemoved(this, null);
			if (FalgIn!=null)
			{
				FalgIn.ItemsAdded += new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(FalgIn_ItemsAdded);
				FalgIn.ItemsRemoved += new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(FalgIn_ItemsRemoved);
			}
			FalgOut_p.Falg=FalgIn;
		}

		private void FalgIn_ItemsAdded(object sender, CalleLix.ZALDETOR.Stuff.CollectionEventArgs e)
		{
			lock (this)
			{
				// Items are only queued here; indexing happens in the worker.
				RecalcNotIndexed.AddRange(e.Items);
			}
			Dirty=true;
		}

		private void FalgIn_ItemsRemoved(object sender, CalleLix.ZALDETOR.Stuff.CollectionEventArgs e)
		{
			this.Clear();
		}
		public void Clear()
		{
			if (this.Items.Length>0)
			{
				// Panels and list entries are controls, so Clear re-enters itself on the UI
				// thread.
				if (InvokeRequired)
				{
					this.Invoke(new CalleLix.ZALDETOR.Stuff.DelegateParams0(Clear));
					return;
				}
				// Unchecking goes through ItemCheck, which removes each panel and resets its fc.
				// The second loop removes any panels still left.
				for (int i=checkedListBox1.Items.Count-1; i>=0; i--)
				{
					if (((CheckedItem) checkedListBox1.Items[i]).fc!=null)
					{
						checkedListBox1.SetItemChecked(i, false);
					}
				}
				for (int i=Items.Length-1; i>=0; i--)
				{
					Items[i].Remove();
				}
			}
			this.LastClearTime=Environment.TickCount;
			this.SetIsFilterable(false);
			{
				this.RecalcHdi.Clear();
				this.ItemsRecalcedInSession=0;
				lock (this)
				{
					// Every input item is requeued so the worker rebuilds the field index from
					// scratch.
					this.RecalcNotIndexed.Clear();
					if (FalgIn!=null)
					{
						this.RecalcNotIndexed.AddRange(FalgIn.Items);
					}
				}
				
			}
			Dirty=true;
		}

		protected void UpdateFalgOutFilters()
		{
			ArrayList als=new ArrayList();
			foreach (FilterControl fc in Items)
			{
				if (fc.filter!=null)
				{
					als.Add(fc.filter);
				}
			}
			FalgOut_p.Filters=(CalleLix.ZALDETOR.Filters.IFilter[]) als.ToArray(typeof(CalleLix.ZALDETOR.Filters.IFilter));
			if (FiltersChanged!=null)
			{
				FiltersChanged(this, EventArgs.Empty);
			}
		}

		public event EventHandler FiltersChanged;

		public CalleLix.ZALDETOR.IFieldApplicatorListGetter FalgOut
		{ get { return this.FalgOut_p; } }
		public bool UseFilters
		{
			get
			{
				return FalgOut_p.UseFilters;
			}
			set
			{
				this.FalgOut_p.UseFilters=value;
				if (this.FiltersChanged!=null)
				{
					FiltersChanged(this, EventArgs.Empty);
				}
			}
		}
		private void Filterbar_VisibleChanged(object sender, System.EventArgs e)
		{
			if (this.Visible)
			{
				Recalc(true);
			}
		}

		/// <summary>
		/// Starts true so the first activation schedules a pass. Setting it true schedules another.
		/// </summary>
		private bool dirty=true;
		protected bool Dirty
		{
			get { return dirty; }
			set
			{
				dirty=value;
				if (value)
				{
					Recalc();
				}
			}
		}
		private bool active=false;
		public bool Active
		{
			get { return active; }
			set
			{
				if (active!=value)
				{
					active=value;
					if (active)
					{
						Recalc();
					}
				}
			}
		}

		bool Recalcing=false;
		protected void Recalc()
		{
			this.Recalc(false);
		}
		protected void Recalc(bool now)
		{
			if (Active)
			{
				if (Dirty || now)
				{
					// Recalcing stops a second request from rearming the timer while a pass is
					// pending. RecalcCb resets it.
					if (!Recalcing)
					{
						Recalcing=true;
						// Uses 1 ms when forced and 666 ms otherwise, so a burst of changes merges
						// into one pass.
						timer.Change(now ? 1 : 666, Timeout.Infinite);
					}
				}
			}
		}
		private void RecalcCb(object state)
		{
			try
			{
				if (!this.Dirty || !Active)
				{
					return;
				}
				if (!this.ShouldDoBackgroundWork)
				{
					return;
				}
				// Cleared before the work, so changes that arrive during the pass set it again and
				// cause another pass.
				Dirty=false;
				this.OnRecalcWorker();
			}
			catch (Exception ex)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
			}
			finally
			{
				Recalcing=false;
				// Items still queued beyond this pass's 300 re-dirty the bar, which schedules the
				// next batch. Otherwise a change made during the pass gets its own pass now.
				if (this.RecalcNotIndexed.Count>0 && ShouldDoBackgroundWork)
				{
					Dirty=true;
				}
				else if (Dirty && ShouldDoBackgroundWork)
				{
					Recalc();
				}
			}
		}
		private bool ShouldDoBackgroundWork
		{
			get
			{
				// Until some field qualifies, indexing runs even while hidden so IsFilterable can
				// be decided. After that, work waits until the bar is visible.
				return !IsFilterable || this.Visible;
			}
		}
		public string[] MetadataFieldNames
		{
			get
			{
				return CalleLix.ZALDETOR.Stuff.StringCollectionToStringArray(RecalcHdi.Keys);
			}
		}

		public event EventHandler RecalcWorker;
		private readonly ArrayList RecalcWorkerAdded=new ArrayList();
		private readonly ArrayList RecalcWorkerRemoved=new ArrayList();
		private int ItemsRecalcedInSession=0;
		/// <summary>
		/// Maps each field name to a list of the non-null values seen for it. The list length
		/// decides which fields are offered.
		/// </summary>
		private readonly CalleLix.ZALDETOR.HashtableDuplicateIndex RecalcHdi=new CalleLix.ZALDETOR.HashtableDuplicateIndex(0, false);
		private readonly ArrayList RecalcNotIndexed=new ArrayList();
		protected virtual void OnRecalcWorker()
		{
			int now=Environment.TickCount;
			object test;

			CalleLix.ZALDETOR.HashtableDuplicateIndex hdi=RecalcHdi;
			if (FalgIn!=null)
			{
				// At most 300 queued items per pass; the rest wait for later passes.
				int total=Math.Min(300, RecalcNotIndexed.Count);
				int i;
				for (i=0; i<total; i++)
				{
					CalleLix.ZALDETOR.IFieldApplicator fa=(CalleLix.ZALDETOR.IFieldApplicator) RecalcNotIndexed[i];
					// A Clear after this pass began has reset the queue and index, so the pass
					// stops without touching the queue.
					if (LastClearTime>now)
					{
						return;
					}
					try
					{
						foreach (string fieldName in fa.FieldNames)
						{
							if (fa.FieldGet(fieldName, out test))
							{
								if (test!=null)
								{
									hdi[fieldName]=test;
								}
							}
						}
						// Filterability test, e.g. after 100 items a field with 80 values gives
						// 80/100 = 0.8 and qualifies, while 81 does not. A field with one value
						// never qualifies.
						if (!IsFilterable && i>3)
						{
							foreach (string fieldName in hdi.Keys)
							{
								int cc=((IList) hdi[fieldName]).Count;
								if (cc>1 && (((float) cc)/((float)(ItemsRecalcedInSession+i)))<=.8)
								{
									SetIsFilterable(true);
									// When visible, the field scan stops and indexing continues.
									// When hidden, the pass ends here.
									if (this.Visible)
									{
										break;
									}
									return;
								}
							}
						}
					}
					catch (Exception ex)
					{
						CalleLix.ZALDETOR.DebugMessages.WriteLine(ex);
					}
					// When the tick count is a multiple of 20 and the bar is filterable, the
					// worker sleeps 100 ms.
					if ((Environment.TickCount%20)==0)
					{
						if (IsFilterable)
						{
							Thread.Sleep(100);
						}
					}
				}
				lock (this)
				{
					// Removes only the items this batch processed. Items queued meanwhile stay
					// behind.
					RecalcNotIndexed.RemoveRange(0, i);
				}
				this.ItemsRecalcedInSession+=i;
			}
			// The field list and panels are refreshed only while visible. The index keeps its data
			// either way.
			if (!this.Visible)
			{
				return;
			}
			{
				IDictionary exist=new System.Collections.Specialized.HybridDictionary(checkedListBox1.Items.Count);
				RecalcWorkerAdded.Clear();
				RecalcWorkerRemoved.Clear();
				foreach (CheckedItem checkedItem in checkedListBox1.Items)
				{
					exist[checkedItem.Field]=checkedItem;
				}
				foreach (string fieldName in hdi.Keys)
				{
					int cc=((IList) hdi[fieldName]).Count;
					// Same 0.8 rule as above, measured over all items indexed so far this session.
					if (cc>1 && (((float) cc)/((float) this.ItemsRecalcedInSession))<=.8)
					{
						CheckedItem checkedItem=(CheckedItem) CalleLix.ZALDETOR.Stuff.DictionaryFind(exist, fieldName, null);
						if (checkedItem==null)
						{
							RecalcWorkerAdded.Add(new CheckedItem(fieldName, fieldName));
						}
						else
						{ 
							checkedItem.Touched=now; 
						}
					}
				}

				// Entries not confirmed in this pass become removal candidates. AddRemove keeps
				// any entry that still has an open panel.
				foreach (CheckedItem checkedItem in checkedListBox1.Items)
				{
					if (checkedItem.Touched!=now)
					{
						RecalcWorkerRemoved.Add(checkedItem);
					}
				}
				CalleLix.ZALDETOR.Stats.Vs.statsDebug.Increment("FILTERBAR TICKS",Environment.TickCount-now);
				CalleLix.ZALDETOR.Stats.Vs.statsDebug.Increment(String.Format("Filterbar visible={0}", Visible), 1);
				if (RecalcWorkerAdded.Count+RecalcWorkerRemoved.Count>0)
				{
					// Invoke runs AddRemove on the UI thread and waits, so the lists are not
					// cleared before they are used.
					base.Invoke(new AddRemoveDelegate(AddRemove), RecalcWorkerAdded, RecalcWorkerRemoved);
					RecalcWorkerAdded.Clear();
					RecalcWorkerRemoved.Clear();
				}
				// Each open panel recounts its values in response.
				CalleLix.ZALDETOR.Stuff.InvokeEvent(RecalcWorker, this, EventArgs.Empty, false);
			}
		}

		private delegate void AddRemoveDelegate(ArrayList added, ArrayList removed);
		private void AddRemove(ArrayList added, ArrayList removed)
		{
			ArrayList stale=new ArrayList();
			foreach (CheckedItem ci in removed)
			{
				if (ci.fc==null)
				{
					stale.Add(ci);
				}
			}
			CalleLix.ZALDETOR.Stuff.RemoveItems(checkedListBox1.Items, stale);
			checkedListBox1.Items.AddRange(CalleLix.ZALDETOR.Stuff.ObjectCollectionToObjectArray(added));
			// The hint label shows only while the list is empty.
			this.labelNoFilters.Visible=(checkedListBox1.Items.Count==0);
		}

		private bool isFilterable=false;
		public bool IsFilterable
		{
			get 
			{ 
				return isFilterable; 
			}
		}
		protected void SetIsFilterable(bool isFilterable)
		{
			if (isFilterable!=this.isFilterable)
			{
				this.isFilterable=isFilterable;
				if (IsFilterableChanged!=null)
				{
					IsFilterableChanged(this, EventArgs.Empty);
				}
			}
		}
		public event EventHandler IsFilterableChanged;

		public virtual CalleLix.ZALDETOR.Filters.IFilter[] AllFilters
		{
			get
			{
				ArrayList filters=new ArrayList();
				foreach (FilterControl fc in this.Items)
				{
					// Panels with no selection contribute a null entry here, unlike
					// UpdateFalgOutFilters.
					filters.Add(fc.filter);
				}
				return (CalleLix.ZALDETOR.Filters.IFilter[]) filters.ToArray(typeof(CalleLix.ZALDETOR.Filters.IFilter));
			}
		}

		private void checkedListBox1_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			CheckedItem ci=(CheckedItem) checkedListBox1.Items[e.Index];
			// Checking creates and docks a panel for the field. Unchecking removes the panel and
			// clears fc, so AddRemove may later drop the entry.
			switch (e.NewValue)
			{
				case CheckState.Unchecked:
					ci.fc.Remove();
					ci.fc=null;
					break;
				case CheckState.Checked:
					ci.fc=new FilterControl(this, ci.Name, ci.Field);
					ci.fc.Append();
					break;
				case CheckState.Indeterminate:
					break;
			}
		}

		private readonly ArrayList Items_p=new ArrayList();
		protected FilterControl[] Items
		{
			// Returns a snapshot array, so loops such as Clear's can call Remove, which edits
			// Items_p, while iterating.
			get { return (FilterControl[]) Items_p.ToArray(typeof(FilterControl)); }
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Filterbar));
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.panelFilterSelect = new System.Windows.Forms.Panel();
			this.listviewishHeader1 = new CalleLix.Swapper.Swapper.ListviewishHeader();
			this.labelNoFilters = new System.Windows.Forms.Label();
			this.panelFilterSelect.SuspendLayout();
			this.SuspendLayout();
			// 
			// checkedListBox1
			// 
			this.checkedListBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.checkedListBox1.CheckOnClick = true;
			this.checkedListBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.checkedListBox1.IntegralHeight = false;
			this.checkedListBox1.Location = new System.Drawing.Point(0, 20);
			this.checkedListBox1.Name = "checkedListBox1";
			this.checkedListBox1.Size = new System.Drawing.Size(760, 468);
			this.checkedListBox1.Sorted = true;
			this.checkedListBox1.TabIndex = 0;
			this.checkedListBox1.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBox1_ItemCheck);
			// 
			// panelFilterSelect
			// 
			this.panelFilterSelect.Controls.AddRange(new System.Windows.Forms.Control[] {
																							this.labelNoFilters,
																							this.checkedListBox1,
																							this.listviewishHeader1});
			this.panelFilterSelect.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelFilterSelect.Name = "panelFilterSelect";
			this.panelFilterSelect.Size = new System.Drawing.Size(760, 488);
			this.panelFilterSelect.TabIndex = 1;
			// 
			// listviewishHeader1
			// 
			this.listviewishHeader1.BackColor = System.Drawing.SystemColors.Control;
			this.listviewishHeader1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("listviewishHeader1.BackgroundImage")));
			this.listviewishHeader1.CloseVisible = false;
			this.listviewishHeader1.Dock = System.Windows.Forms.DockStyle.Top;
			this.listviewishHeader1.Name = "listviewishHeader1";
			this.listviewishHeader1.Size = new System.Drawing.Size(760, 20);
			this.listviewishHeader1.TabIndex = 1;
			this.listviewishHeader1.Title = "Filters";
			// 
			// labelNoFilters
			// 
			this.labelNoFilters.BackColor = System.Drawing.SystemColors.Window;
			this.labelNoFilters.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelNoFilters.Location = new System.Drawing.Point(0, 20);
			this.labelNoFilters.Name = "labelNoFilters";
			this.labelNoFilters.Size = new System.Drawing.Size(760, 468);
			this.labelNoFilters.TabIndex = 2;
			this.labelNoFilters.Text = "The system is either determining which filters are applicable for your data, or di" +
				"d not find any.";
			// 
			// Filterbar
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.panelFilterSelect});
			this.Name = "Filterbar";
			this.Size = new System.Drawing.Size(760, 488);
			this.VisibleChanged += new System.EventHandler(this.Filterbar_VisibleChanged);
			this.panelFilterSelect.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
