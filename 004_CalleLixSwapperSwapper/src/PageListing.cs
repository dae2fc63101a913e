/*
 * Shows a collection of objects as rows in a details list view and keeps those rows current on
 * each periodic update. PeriodicUpdate calls Populate, which lets one caller through at a time and
 * hands off to the overridable PopulateListing. Derived pages usually answer by calling
 * PopulateGenericListing, which builds rows through GenericListingItemCreator and assigns groups
 * through SetItemGroup. GenericListingDirty is the shared switch: derived code sets it, and each
 * generic pass clears it and sets it again if work is left over. The column layout is kept as XML,
 * can be set before activation, and is applied at first activation; sorting, column picking and
 * click-to-edit of boolean and rating cells work on that same column set.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.Threading;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using System.Xml;
using Microsoft.ApplicationBlocks.ExceptionManagement;


namespace CalleLix.Swapper.Swapper
{
	public class PageListing : PageBase
	{
        /// <summary>
        /// Wraps a column header so the column picker can show it. IsChecked starts as the column's
        /// visibility, and ToString supplies the header text the picker lists.
        /// </summary>
        private class ColumnHeaderPickerItem : ColumnPicker.Item
        {
            public readonly ColumnHeader ch;

            public ColumnHeaderPickerItem(ColumnHeader ch, bool visible)
            {
                this.ch = ch;
                this.IsChecked = visible;
            }

            public override string ToString()
            {
                return this.ch.Text;
            }
        }

        protected ListViewIfa lv;
        private Label labelEmptyListing;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// foreign code is responsible for turning VisibleToPopulate to false as needed
        /// </summary>
        protected bool VisibleToPopulate = true;


        /// <summary>
        /// Counter changed only through Interlocked; only the caller that raises it from 0 to 1
        /// goes on to populate.
        /// </summary>
        private int PopulateLock;
        /// <summary>
        /// True while the empty-listing text has no data, which keeps the empty-listing label
        /// hidden.
        /// </summary>
        private bool IsEmptyListingMessageEmpty = true;
        /// <summary>
        /// Maps each group name to its group object, so a name adds a group to the list view only
        /// once and later rows reuse it.
        /// </summary>
        private readonly IDictionary GroupsByName = new Hashtable();
        /// <summary>
        /// PopulateGenericListing does nothing unless this is true. It is cleared at the start of
        /// each pass and set again when the caps below leave objects without rows.
        /// </summary>
        protected bool GenericListingDirty;
        /// <summary>
        /// The caps are checked before each creation with '&gt;', so with 1000 up to 1001 rows can
        /// be created in one pass. The time cap allows the pass that crosses 500 ms to finish.
        /// </summary>
        protected int PopulateGenericListingMaxNewItemsCountPerCall = 1000;
        protected int PopulateGenericListingMaxNewItemsTicksPerCall = 500;
        /// <summary>
        /// Reused buffer for newly created rows; cleared before and after each pass so it holds no
        /// items between calls.
        /// </summary>
        private readonly ArrayList PopulateListingHelper = new ArrayList();
        protected bool LearnAboutNewColumnsFromItemFields = true;
        protected string ColumnHeaderResourceName;
        /// <summary>
        /// Layout assigned through ColumnLayout; the getter returns it unchanged until the page has
        /// been activated.
        /// </summary>
        private XmlElement ColumnLayout_p;


        public PageListing()
            : this(null, null)
        {
        }

        /// <summary>
        /// The empty-listing label sits in front of the list but starts hidden. The sorter is
        /// attached here so column clicks can toggle it.
        /// </summary>
        public PageListing(string title, Image i)
            : base(title, i)
		{
            InitializeComponent();

            this.labelEmptyListing.BringToFront();
            this.labelEmptyListing.Visible = false;

            sorter = new ListViewIfaSorter();
            lv.ListViewItemSorter = sorter;
            this.lv.ColumnClick += new ColumnClickEventHandler(lv_ColumnClick);

            base.PeriodicUpdateMustBeCalledFromGuiThread_p = false;
        }

        /// <summary>
        /// Setting true turns on owner drawing of sub-items. Setting false leaves owner drawing as
        /// it is, and lv_DrawSubItem then returns early without custom painting.
        /// </summary>
        protected bool PaintBoolsAsCheckboxes
        {
            get
            {
                return this.PaintBoolsAsCheckboxes_p;
            }
            set
            {
                this.PaintBoolsAsCheckboxes_p = value;
                if (value)
                {
                    lv.OwnerDrawSubItem = true;
                }
            }
        }
        private bool PaintBoolsAsCheckboxes_p = true;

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
        private void InitializeComponent()
        {
            this.lv = new CalleLix.ZALDETOR.Forms.ListViewIfa();
            this.labelEmptyListing = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lv
            // 
            this.lv.BackColor = System.Drawing.SystemColors.Window;
            this.lv.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lv.FullRowSelect = true;
            this.lv.ShowGroups = false;
            this.lv.HideSelection = false;
            this.lv.Location = new System.Drawing.Point(0, 0);
            this.lv.Name = "lv";
            this.lv.OwnerDrawItem = false;
            this.lv.OwnerDrawSubItem = false;
            this.lv.Size = new System.Drawing.Size(416, 328);
            this.lv.TabIndex = 0;
            this.lv.View = System.Windows.Forms.View.Details;
            this.lv.View2 = CalleLix.ZALDETOR.Forms.View2.Details;
            this.lv.DoubleClick += new System.EventHandler(this.Renderer_DoubleClick);
            this.lv.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Renderer_KeyUp);
            this.lv.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lv_MouseMove);
            // 
            // labelEmptyListing
            // 
            this.labelEmptyListing.BackColor = System.Drawing.SystemColors.Window;
            this.labelEmptyListing.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelEmptyListing.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.labelEmptyListing.Location = new System.Drawing.Point(0, 0);
            this.labelEmptyListing.Name = "labelEmptyListing";
            this.labelEmptyListing.Size = new System.Drawing.Size(416, 328);
            this.labelEmptyListing.TabIndex = 1;
            this.labelEmptyListing.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // PageListing
            // 
            this.Controls.Add(this.lv);
            this.Controls.Add(this.labelEmptyListing);
            this.Name = "PageListing";
            this.Size = new System.Drawing.Size(416, 328);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Each early return still runs the finally block, so the counter goes back down on every
        /// path.
        /// </summary>
        public virtual void Populate()
        {
            try
            {
                // A nested or concurrent call sees a count above 1 and leaves without populating.
                if (1 != Interlocked.Increment(ref this.PopulateLock))
                {
                    return;
                }

                // With VisibleToPopulate true, a page that was never activated or is not active is
                // skipped. Derived code can clear the flag so the page populates while hidden.
                if (this.VisibleToPopulate && (Activate_Count == 0 || !this.IsActive))
                {
                    return;
                }

                if (this.GUIPaused)
                {
                    return;
                }

                // Skips while a mouse button is held, so rows do not change under a click or a
                // drag.
                if (Feedback.IsKeyDown(Keys.LButton) || Feedback.IsKeyDown(Keys.RButton))
                {
                    return;
                }

                this.PopulateListing();
            }
            finally
            {
                Interlocked.Decrement(ref this.PopulateLock);
            }
        }

        protected virtual void PopulateListing()
        {
        }

        /// <summary>
        /// Marks every row dirty with one shared tick token and calls Update with no new rows. It
        /// is used after the columns change or a task runs, so existing rows are brought up to
        /// date.
        /// </summary>
        protected virtual void RePopulateListing()
        {
            int token = Environment.TickCount;
            foreach (ListViewIfaItem item in this.lv.Items)
            {
                item.Dirty = true;
                item.TouchToken = token;
            }
            this.lv.Update(null, null, token);
        }


        public override void PeriodicUpdate()
        {
            base.PeriodicUpdate();
            // Nothing is populated until the base has counted at least one periodic call; a paused
            // page is also skipped.
            if (this.PeriodicUpdateCalls > 0)
            {
                if (!GUIPaused)
                {
                    this.Populate();
                    this.ShowEmptyListingMessageAsNeeded();
                }
            }
        }

        protected string EmptyListingMessage
        {
			
            // Throws NotNowException once the page has been activated, so this message has to be
            // set beforehand, for example in a derived constructor.
            set
            {
                if (this.Activate_Count > 0)
                {
                    throw new NotNowException("Must do this before the page is activated");
                }
                GUIStuff.SetText(this.labelEmptyListing, value);
                this.IsEmptyListingMessageEmpty = Stuff.StringHasNoData(value);
            }
			get { return labelEmptyListing.Text; }
		}




        protected void ShowEmptyListingMessageAsNeeded()
        {
            // The label shows only when a message with data exists and the list has zero rows.
            GUIStuff.SetVisible(this.labelEmptyListing, !this.IsEmptyListingMessageEmpty && this.lv.Items.Count == 0);
        }


        /// <summary>
        /// Pages that call PopulateGenericListing must override this; the default throws
        /// NotSupportedException.
        /// </summary>
        protected virtual ListViewIfaItem GenericListingItemCreator(object o, ListView lv)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// A null group name means the row is placed in no group.
        /// </summary>
        protected virtual string GenericListingItemGroupNameGetter(ListViewIfaItem i)
        {
            return null;
        }

        /// <summary>
        /// Recomputes the group of every row, then sorts the groups. Call it when group names may
        /// have changed.
        /// </summary>
        protected void ReGroup()
        {
            foreach (ListViewIfaItem i in this.lv.Items)
            {
                this.SetItemGroup(i);
            }
            this.lv.SortGroups();
        }

        /// <summary>
        /// Does nothing when the list view lacks group support. If the name getter throws, the
        /// exception is published and the row gets no group. For example, names "A", "B", "A"
        /// create two groups, and the third row joins the first group.
        /// </summary>
        private void SetItemGroup(ListViewIfaItem i)
        {
            if (!this.lv.GroupsSupport)
            {
                return;
            }
            string gn = null;
            try
            {
                gn = this.GenericListingItemGroupNameGetter(i);
            }
            catch (Exception e)
            {
                ExceptionManager.Publish(e);
            }
            CalleLix.ZALDETOR.Forms.ListViewGroup g = null;
            if (gn != null)
            {
                if (this.GroupsByName.Contains(gn))
                {
                    g = (CalleLix.ZALDETOR.Forms.ListViewGroup)this.GroupsByName[gn];
                }
                else
                {
                    this.GroupsByName[gn] = g = new CalleLix.ZALDETOR.Forms.ListViewGroup(gn);
                    this.lv.Groups.Add(g);
                }
            }
            i.Group = g;
            
        }

        /// <summary>
        /// For each source object, the existing row is looked up by tag; missing rows are created
        /// within the caps; every row met is stamped with this pass's token; only the new rows are
        /// passed to Update.
        /// </summary>
        protected void PopulateGenericListing(ICollection items)
        {
            if (!GenericListingDirty)
            {
                return;
            }
            GenericListingDirty = false;

            ArrayList realized = this.PopulateListingHelper;
            realized.Clear();
            int token = Environment.TickCount;
            int realizationMillis = 0;
            int notRealizedCount = 0;
            IDictionary tags = this.lv.ItemsByTag;
            ListViewIfaItem item;
            int got;
            foreach (object o in items)
            {
                // Uses the source object as the key and yields null when no row exists for it yet.
                item = (ListViewIfaItem)Stuff.DictionaryFind(tags, o, null);
                if (item == null)
                {
                    if (realizationMillis > this.PopulateGenericListingMaxNewItemsTicksPerCall ||
                        realized.Count > this.PopulateGenericListingMaxNewItemsCountPerCall)
                    {
                        // Leaves the dirty flag set so a later call carries on with the objects
                        // skipped here.
                        GenericListingDirty = true;
                        ++notRealizedCount;
                        continue;
                    }
                    got = Environment.TickCount;
                    item = this.GenericListingItemCreator(o, this.lv);
                    // Tag holds the source object, the same key used for the ItemsByTag lookup
                    // above.
                    item.Tag = o;
                    this.SetItemGroup(item);
                    realized.Add(item);
                    // The TickCount difference measures only the time spent creating and grouping
                    // this row.
                    realizationMillis += Environment.TickCount - got;
                }
                // Existing rows and new rows alike receive the same token for this pass.
                item.TouchToken = token;
            }
            this.lv.Update(realized, null, token);
            if (notRealizedCount > 0)
            {
                DebugMessages.WriteLine("PopulateGenericListing excess.  Create Count={0} Not Create Count={1}", realized.Count, notRealizedCount);
            }
            realized.Clear();
        }

        public bool AreItemsSelected
        {
            get
            {
                return this.lv.SelectedItems.Count > 0;
            }
        }

        public bool AreItemsInList
        {
            get
            {
                return this.lv.Items.Count > 0;
            }
        }


        /// <summary>
        /// Assigning ColumnLayout to itself runs its setter, which builds the columns from the
        /// stored layout or the embedded resource and repopulates. These handlers are attached
        /// here, at first activation, rather than in the constructor.
        /// </summary>
        protected override void ActivateFirstTime()
        {
            base.ActivateFirstTime();

            this.ColumnLayout = this.ColumnLayout;

            this.lv.SelectedIndexChanged += this.TaskPaneGuts.EnablementTriggerHandler;
            this.lv.DrawSubItem += new CalleLix.ZALDETOR.Forms.DrawListViewSubItemEventHandler(lv_DrawSubItem);
            this.lv.ItemClick += new ListViewItemClickEventHandler(lv_ItemClick);
            // Self-assignment runs the setter so owner drawing is enabled when the flag is true.
            this.PaintBoolsAsCheckboxes = this.PaintBoolsAsCheckboxes;

            this.TaskPaneGuts.TaskHappened += new EventHandler(TaskPaneGuts_TaskHappened);
        }

        /// <summary>
        /// Populates at once on activation instead of waiting for the next periodic tick.
        /// </summary>
        protected override void Activate2()
        {
            base.Activate2();
            this.Populate();
        }

        protected virtual void OnDeleteDesired()
        {
        }

        protected virtual void OnOpenDesired()
        {
        }

        /// <summary>
        /// Acts only while the list has focus and has a selection: Delete calls OnDeleteDesired and
        /// Enter calls OnOpenDesired.
        /// </summary>
        void Renderer_KeyUp(object sender, KeyEventArgs e)
        {
            if (!this.lv.Focused)
            {
                return;
            }
            ICollection selection = this.lv.SelectedItems;
            if (selection.Count > 0)
            {
                if (e.KeyCode == Keys.Delete)
                {
                    OnDeleteDesired();
                }
                else if (e.KeyCode == Keys.Enter)
                {
                    OnOpenDesired();
                }
            }
        }

        /// <summary>
        /// A double-click over an updateable column is ignored, because a click there already
        /// toggles the value in lv_ItemClick. Anywhere else it opens the selection.
        /// </summary>
        void Renderer_DoubleClick(object sender, EventArgs e)
        {
            Point pt = lv.PointToClient(Cursor.Position);
            int coli = lv.GetColumnIndexAt(pt.X);
            if (coli > -1)
            {
                ColumnHeader ch = lv.Columns[coli];
                string fieldName = ColumnHeaderIfa.GetFieldName(ch);
                if (this.IsFieldUpdateable(fieldName))
                {
                    return;
                }
            }
            OnOpenDesired();
        }

        /// <summary>
        /// Shows a hand cursor over updateable columns and the default cursor elsewhere. Any
        /// exception is swallowed, so a mouse move never throws.
        /// </summary>
        private void lv_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                Cursor c = Cursors.Default;
                int coli = lv.GetColumnIndexAt(e.X);
                if (coli > -1)
                {
                    ColumnHeader ch = lv.Columns[coli];
                    string fieldName = ColumnHeaderIfa.GetFieldName(ch);
                    if (this.IsFieldUpdateable(fieldName))
                    {
                        c = Cursors.Hand;
                    }
                }
                if (Cursor.Current != c)
                {
                    Cursor.Current = c;
                }
            }
            catch (Exception)
            {
            }
        }

        public int VisibleItemCount
        {
            get
            {
                return lv.Items.Count;
            }
        }

        [Task("Page Tasks", "Pause", null)]
        public override bool GUIPaused
        {
            get
            {
                return base.GUIPaused;
            }
            set
            {
                base.GUIPaused = value;
            }
        }


        /// <summary>
        /// Before activation this returns the stored element. After activation it clears the stored
        /// element and serializes copies of the columns, giving each copy the current width read
        /// from the control.
        /// </summary>
        public XmlElement ColumnLayout
        {
            get
            {
                if (this.Activate_Count == 0)
                {
                    return this.ColumnLayout_p;
                }
                this.ColumnLayout_p = null;

                ColumnHeader[] chs = ColumnHeaderIfa.List2Array(this.lv.Columns);
                int[] cws = ListView2.GetColumnWidths(this.lv);
                // The loop runs over the width array's length; each header is copied before its
                // width is set, so the live headers are not altered.
                for (int i = 0; i < cws.Length; i++)
                {
                    chs[i] = new ColumnHeaderIfa(chs[i]);
                    chs[i].Width = cws[i];
                }
                return Stuff.XmlString2XmlElement(ColumnHeaderIfa.Save(chs));
            }
            set
            {
                this.ColumnLayout_p = value;
                ColumnHeader[] chs = null;
                // A null element, an empty string, or a load that yields no columns all fall back
                // to the embedded resource named by ColumnHeaderResourceName.
                string layout = (value == null) ? "" : value.OuterXml;
                chs = Stuff.StringHasData(layout) ? ColumnHeaderIfa.Load(layout) : chs;
                if (chs == null || chs.Length == 0)
                {
                    chs = ColumnHeaderIfa.Load(App.GetEmbeddedResourceAsString(ColumnHeaderResourceName));
                }
                for (int i = 0; i < chs.Length; i++)
                {
                    // A width of -2, the WinForms value for sizing a column to its header, is
                    // replaced by a fixed 80 pixels.
                    if (chs[i].Width == -2)
                    {
                        chs[i].Width = 80;
                    }
                }
                this.lv.Columns.Clear();
                this.lv.Columns.AddRange(chs);
                this.RePopulateListing();
            }
        }

        /// <summary>
        /// Candidates are the current columns first and then the resource columns, deduplicated by
        /// field name with the first occurrence kept. For example, current [Name, Size] and
        /// resource [Name, Date, Size] yield Name and Size checked and Date unchecked.
        /// </summary>
        [Task("Page Tasks", "Choose Details...", null)]
        public void PickColumns()
        {
            ColumnPicker cp = new ColumnPicker();

            cp.Icon = CalleLix.Swapper.Swapper.App.Instance.Icon;
            ArrayList l = new ArrayList();
            IDictionary added = new Hashtable();
            ArrayList allColumns = new ArrayList();
            allColumns.AddRange(this.lv.Columns);
            allColumns.AddRange(ColumnHeaderIfa.Load(App.GetEmbeddedResourceAsString(ColumnHeaderResourceName)));
            for (int i = 0; i < allColumns.Count; i++)
            {
                ColumnHeader ch = (ColumnHeader)allColumns[i];
                string fieldName = ColumnHeaderIfa.GetFieldName(ch);
                if (!added.Contains(fieldName))
                {
                    added[fieldName] = true;
                    // A column is checked if it is one of the current columns. When the list has
                    // no columns, resource columns with a positive width are checked instead.
                    bool add = i < this.lv.Columns.Count || (this.lv.Columns.Count == 0 && ch.Width > 0);
                    l.Add(new ColumnHeaderPickerItem(ch, add));
                    ch.Width = Math.Abs(ch.Width);
                }
            }
            // Field names found on rows that match no column become unchecked candidates, except
            // names starting with '['. Any exception here is swallowed, so the picker still opens.
            if (this.LearnAboutNewColumnsFromItemFields)
            {
                try
                {
                    foreach (ListViewIfaItem lvi in this.lv.Items)
                    {
                        foreach (string fieldName in lvi.FieldNames)
                        {
                            if (!added.Contains(fieldName))
                            {
                                if (fieldName[0] != '[')    //Goofy hack: skip internal fieldNames
                                {
                                    ColumnHeaderIfa ch = new ColumnHeaderIfa(fieldName, fieldName);
                                    if (fieldName.IndexOf(".") > -1)
                                    {
                                        ch.Text = Stuff.StringRight(fieldName, ".", false);
                                    }
                                    added[fieldName] = true;
                                    l.Add(new ColumnHeaderPickerItem(ch, false));
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            cp.Items = (ColumnPicker.Item[])l.ToArray(typeof(ColumnPicker.Item));
            // Cancelling leaves the columns unchanged.
            if (DialogResult.OK != cp.ShowDialog(App.Instance))
            {
                return;
            }
            // The new columns follow the picker's item order and keep only the checked items. The
            // list is then repopulated and the application state saved.
            l.Clear();
            foreach (ColumnPicker.Item p1 in cp.Items)
            {
                ColumnHeaderPickerItem p = (ColumnHeaderPickerItem)p1;
                if (p1.IsChecked)
                {
                    l.Add(p.ch);
                }
            }
            this.lv.Columns.Clear();
            this.lv.Columns.AddRange((ColumnHeader[])l.ToArray(typeof(ColumnHeader)));
            this.RePopulateListing();
            App.Instance.Save();
        }

        /// <summary>
        /// Toggles sorting on the clicked column's field, then passes every row back through Update
        /// with a fresh token.
        /// </summary>
        private void lv_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            string fieldName = ColumnHeaderIfa.GetFieldName(this.lv.Columns[e.Column]);
            sorter.ToggleField(fieldName);
            this.lv.Update(new ArrayList(this.lv.Items), null, Environment.TickCount);
            
        }

        public string SortExpression
        {
            set
            {
                this.sorter.SortExpression = value;
            }
            get
            {
                return this.sorter.SortExpression;
            }
        }
        private readonly ListViewIfaSorter sorter;

        /// <summary>
        /// Custom painting happens only in Details view and with PaintBoolsAsCheckboxes on. If no
        /// renderer is found for the field, default drawing stays on.
        /// </summary>
        private void lv_DrawSubItem(object sender, CalleLix.ZALDETOR.Forms.DrawListViewSubItemEventArgs e)
        {
            if (this.lv.View2 != View2.Details)
            {
                return;
            }
            if (!this.PaintBoolsAsCheckboxes)
            {
                return;
            }
            ColumnHeader ch = this.lv.Columns[e.ColumnIndex];
            string fieldName = ColumnHeaderIfa.GetFieldName(ch);
            ListViewIfaItem i = e.Item as ListViewIfaItem;
            if (i == null)
            {
                return;
            }
            object fieldVal;
            i.FieldGet(fieldName, out fieldVal);
            IFieldRenderer r = this.GetFieldRenderer(fieldName, fieldVal);
            if (r == null)
            {
                return;
            }
            e.DrawDefault = false;
            r.Render(this, e, fieldName, fieldVal, this.IsFieldUpdateable(fieldName));

        }

        /// <summary>
        /// "Usage.Rating" always gets the star renderer, even when its value is null. Values of
        /// type bool get the checkbox renderer; every other value gets null, which means default
        /// drawing.
        /// </summary>
        protected virtual IFieldRenderer GetFieldRenderer(string fieldName, object fieldVal)
        {
            switch (fieldName)
            {
                case "Usage.Rating":
                    return ImageRepeaterRenderer.StarRepeaterInstance;
            }
            if (fieldVal == null)
            {
                return null;
            }
            if (fieldVal.GetType() == typeof(bool))
            {
                return CheckboxFieldRenderer.Instance;
            }
            return null;
        }

        protected virtual bool IsFieldUpdateable(string fieldName)
        {
            return false;
        }

        /// <summary>
        /// Only updateable fields react to a click. A rating cycles 0 to 5: 5 becomes 6, which
        /// wraps to 0, and a value that cannot be converted counts as 0 and becomes 1.
        /// </summary>
        private void lv_ItemClick(object sender, LiewViewItemClickEventArgs e)
        {
            ColumnHeader ch = this.lv.Columns[e.SubItemIndex];
            string fieldName = ColumnHeaderIfa.GetFieldName(ch);
            if (!this.IsFieldUpdateable(fieldName))
            {
                return;
            }
            ListViewIfaItem i = (ListViewIfaItem)this.lv.Items[e.ItemIndex];
            object oldVal;
            bool wasReallySet = i.FieldGet(fieldName, out oldVal);
            switch (fieldName)
            {
                case "Usage.Rating":
                    int val = 0;
                    try
                    {
                        val = Convert.ToInt32(oldVal);
                    }
                    catch (Exception)
                    {
                    }
                    ++val;
                    if (val > 5)
                    {
                        val = 0;
                    }
                    i.FieldSet(fieldName, val);
                    i.Invalidate();
                    return;
            }
            // Unset fields and non-bool values are left alone; bool values are flipped and the row
            // is repainted.
            if (!wasReallySet || oldVal.GetType() != typeof(bool))
            {
                return;
            }
            bool old = (bool)oldVal;
            i.FieldSet(fieldName, !old);
            i.Invalidate();
        }

        private void TaskPaneGuts_TaskHappened(object sender, EventArgs e)
        {
            this.RePopulateListing();
        }

        /// <summary>
        /// The format arguments are swapped on purpose: {1} is the selected count and {0} the
        /// total. With 10 rows and 3 selected, this gives "3 Items Selected. 10 Items Total."
        /// </summary>
        public override string Message
        {
            get
            {
                return String.Format("{1} Items Selected. {0} Items Total.", this.lv.Items.Count, this.lv.SelectedItems.Count);
            }
        }

        protected class DrawSubItemProgressBarOptions
        {
            public bool DrawBorder = true;
            public bool DisplayPercentage = true;
            public Color BarColor = SystemColors.ActiveBorder;
            public string Size0Text = "???";
        }

        /// <summary>
        /// Shared defaults used when DrawSubItemProgressBar is called with null options.
        /// </summary>
        private static DrawSubItemProgressBarOptions MyDrawSubItemProgressBarOptions = new DrawSubItemProgressBarOptions();
        /// <summary>
        /// A negative size is clamped to 0 and null regions become an empty region list. With a
        /// border, a 100x20 cell at (0,0) gets its frame at (2,2) sized 95x15 and its bar at (4,4)
        /// sized 93x12.
        /// </summary>
        protected static void DrawSubItemProgressBar(ListView lv, CalleLix.ZALDETOR.Forms.DrawListViewSubItemEventArgs e, IList regionsDone, long size, DrawSubItemProgressBarOptions options)
        {
            if (lv == null)
            {
                throw new ArgumentNullException("lv");
            }
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }
            if (options == null)
            {
                options = MyDrawSubItemProgressBarOptions;
            }
            if (size < 0)
            {
                size = 0;
            }
            if (regionsDone == null)
            {
                regionsDone = Region1D.NoRegions;
            }

            e.DrawDefault = false;
            Rectangle r = e.Bounds;
            Graphics g = e.Graphics;
            // The cell counts as selected only while the list also has focus, which picks the
            // highlight colors.
            bool isSelected = Stuff.FlagAny(e.ItemState, DrawItemState.Selected) && lv.Focused;
            if (options.DrawBorder)
            {
                g.FillRectangle(isSelected ? SystemBrushes.Highlight : SystemBrushes.Window, r);
                r.Offset(2, 2);
                r.Width -= 5;
                r.Height -= 5;
                g.DrawRectangle(isSelected ? SystemPens.HighlightText : SystemPens.ControlText, r);
                r.Offset(2, 2);
                r.Width -= 2;
                r.Height -= 3;
            }
            IList colors = new object[] { options.BarColor };
            Region1D.Draw(regionsDone, new Region1D(0, size), colors, g, r.X, r.Y, r.Width, r.Height, isSelected ? SystemBrushes.Highlight : SystemBrushes.Window);
            if (options.DisplayPercentage)
            {
                long sizeDone = Region1D.AggregateLengths(regionsDone);
                // The percentage is the finished length divided by size: 250 of 1000 prints "25%".
                // When size is 0, Size0Text is shown and no division is made.
                string txt = size == 0 ? options.Size0Text : String.Format("{0:0.#%}", ((double)sizeDone) / size);
                Font font = lv.Font;
                SizeF sz = g.MeasureString(txt, font);
                g.DrawString(txt, font, isSelected ? SystemBrushes.HighlightText : GUIStuff.Brushes.SolidFromColor(lv.ForeColor), r.X + (r.Width - sz.Width) / 2, r.Y + (r.Height - sz.Height) / 2);
            }
        }
    }
}
