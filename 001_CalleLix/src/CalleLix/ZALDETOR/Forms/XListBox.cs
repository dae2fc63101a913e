/*
 * A custom-drawn, single-selection list box control that keeps its entries in Items and draws them
 * itself, optionally in several columns. Layout comes from OnPaintInternal as a PaintResults
 * holding each index's rectangle, the visible indexes and the items per row. Mouse hit-testing,
 * keyboard moves, partial invalidation and scrollbar sizing each ask for a fresh layout when they
 * need one, and OnPaint keeps the latest in prLast for the vertical scrollbar. The selected, hot
 * and top indexes are the shared state: changing them repaints the affected item rectangles and
 * raises events, with optional sounds. Left, Right and Back can hand focus to sibling controls.
 */
namespace CalleLix.ZALDETOR.Forms
{
    using System;
    using System.Collections;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.ComponentModel;

	using Microsoft.ApplicationBlocks.ExceptionManagement;

    public partial class XListBox : UserControl
    {
        /// <summary>
        /// OnKeyDown answers this key with the error sound, and IsInputKey lists it so that the key
        /// reaches OnKeyDown.
        /// </summary>
        public const Keys KeyBeep = Keys.Attn;

        /// <summary>
        /// Designer container; Dispose releases it only when it has been created.
        /// </summary>
        private Container components = null;

        /// <summary>
        /// The list being shown; indexes used by iSelected, iHot and iTop all refer to positions in
        /// it.
        /// </summary>
        public readonly ArrayListWithEvents Items;

        /// <summary>
        /// The bottom panel holds the horizontal bar and a corner filler. The right panel holds the
        /// vertical bar. OnPaint shows or hides both panels.
        /// </summary>
        private Panel panelScrollBottom;
        private Panel panelScrollRight;
        private Panel panelScrollCorner;
        private System.Windows.Forms.HScrollBar hScrollBar;
        private System.Windows.Forms.VScrollBar vScrollBar;

        /// <summary>
        /// Repaints the whole control on any change to the list; its signature fits an EventHandler
        /// subscription.
        /// </summary>
        protected virtual void ItemListChanged(object sender, EventArgs e) { Invalidate(); }
        /// <summary>
        /// PaintBorder picks its colour and dash style from Focused, so a focus change needs a full
        /// repaint.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

        #region Keeping track of the Top single 
        /// <summary>
        /// Raw first-visible index; -1 until something scrolls. It is stored unclamped and clamped
        /// only when read.
        /// </summary>
        private int iTop_p = -1;

        protected int iTop
        {
            // Clamped to 0..Count-1 on each read. For example, with 5 items and a stored 9 the
            // getter gives 4, and with no items it gives 0.
            get { return Math.Max(0, Math.Min(iTop_p, Items.Count - 1)); }

            set
            {
                if (value == iTop_p) { return; }
                iTop_p = value;
                Invalidate();
            }
        }
        #endregion


        /// <summary>
        /// Moves the selection by Delta items, clamped to the list, then scrolls so that it shows.
        /// Returns false and plays the error sound when the clamped target equals the current
        /// selection. For example, with iSelected 3 and Delta -4 the target -1 becomes 0. The
        /// scrolling re-lays out up to Items.Count times, moving iTop one row per pass toward the
        /// selection until a layout lists it as visible or shows nothing at all. A Delta of 0 only
        /// applies the clamping and never scrolls.
        /// </summary>
        protected virtual bool ScrollTo(int Delta)
        {
            int NewValue = iSelected + Delta;
            if (NewValue < 0) { NewValue = 0; }
            else if (NewValue >= Items.Count) { NewValue = Items.Count - 1; }
            if (iSelected == NewValue) { PlaySound(SoundError); return false; }
            iSelected = NewValue;

            PaintEventArgs pe = new PaintEventArgs(GUIStuff.g, new Rectangle(0, 0, Width, Height));

            if (Delta != 0)
            {
                for (int loop = Items.Count - 1; loop >= 0; loop--)
                {
                    PaintResults pr = OnPaintInternal(pe, false);
                    if (pr.VisibleIndexes.Count == 0) { break; }
                    if (pr.VisibleIndexes.Contains(iSelected)) { break; }
                    // Steps a whole row at a time, down when the selection is at or below the top
                    // and up otherwise. With 3 items per row and iTop 6, this gives 9 or 3.
                    int iNewTop = iTop + (iSelected >= iTop ? pr.ItemsPerRow : -pr.ItemsPerRow);
                    iTop = iNewTop;
                }
            }

            return true;
        }

        #region SoundSelectedIndexChanged
        string SoundSelectedIndexChanged_p;
        [Browsable(true),DefaultValue(""),Category("Sound Effects")]
        public string SoundSelectedIndexChanged
        {
            get { return SoundSelectedIndexChanged_p; }
            set { SoundSelectedIndexChanged_p = value; }
        }
        #endregion
        #region SoundHotTrackItemChanged
        string SoundHotTrackItemChanged_p;
        [Browsable(true), DefaultValue(""), Category("Sound Effects")]
        public string SoundHotTrackItemChanged
        {
            get { return SoundHotTrackItemChanged_p; }
            set { SoundHotTrackItemChanged_p = value; }
        }
        #endregion

        #region SoundClick
        string SoundClick_p;
        [Browsable(true), DefaultValue(""), Category("Sound Effects")]
        public string SoundClick
        {
            get { return SoundClick_p; }
            set { SoundClick_p = value; }
        }
        #endregion
        #region SoundError
        string SoundError_p;
        [Browsable(true), DefaultValue(""), Category("Sound Effects")]
        public string SoundError
        {
            get { return SoundError_p; }
            set { SoundError_p = value; }
        }
        #endregion

        /// <summary>
        /// Does nothing when Stuff.StringHasData rejects the name. Otherwise it cancels any sound
        /// already playing and plays the file asynchronously, so the UI thread does not wait.
        /// </summary>
        protected virtual void PlaySound(string Filename)
        {
            if (Stuff.StringHasData(Filename))
            {
                Feedback.PlaySoundCancel();
                Feedback.PlaySound(Filename, Feedback.PlaySoundOptions.SND_ASYNC | Feedback.PlaySoundOptions.SND_FILENAME);
            }
        }

        #region HotTracking
        /// <summary>
        /// When set, hot-item changes repaint the old and new items and play
        /// SoundHotTrackItemChanged.
        /// </summary>
        bool HotTracking_p = true;

        [DefaultValue(true), Browsable(true), Category("Appearance")]
        public bool HotTracking
        {
            get { return HotTracking_p; }
            set { HotTracking_p = value; }
        }
        #endregion

        #region SelectWhenHot
        /// <summary>
        /// When set, the item under the mouse also becomes the selection.
        /// </summary>
        bool SelectWhenHot_p = true;

        [Browsable(true), Category("Appearance"), DefaultValue(true)]
        public bool SelectWhenHot
        {
            get { return SelectWhenHot_p; }
            set { SelectWhenHot_p = value; }
        }
        #endregion
        #region iHot
        private int iHot_p = -1;

        /// <summary>
        /// Index of the item under the mouse, or -1 for none. Setting it repaints both items when
        /// HotTracking is on, then raises HotIndexChanged. When SelectWhenHot is on it copies the
        /// value to iSelected, except that a hot value of -1 is ignored while
        /// AlwaysKeepAnItemSelected holds, so the selection does not jump to item 0.
        /// </summary>
        protected int iHot
        {
            get { return iHot_p; }
            set 
            {
                if (value == iHot_p) { return; }
                if (HotTracking) { InvalidateItems(iHot_p, value); }
                iHot_p = value;
                OnHotIndexChanged(EventArgs.Empty);
                if(SelectWhenHot) { if (iHot != -1 || !AlwaysKeepAnItemSelected) { iSelected = iHot; } }
            }
        }
        #endregion

        #region OnHotIndexChanged
        public event EventHandler HotIndexChanged;
        protected virtual void OnHotIndexChanged(EventArgs e)
        {
            if (HotTracking) { PlaySound(SoundHotTrackItemChanged); }
            if (HotIndexChanged != null) { HotIndexChanged(this, e); }
        }
        #endregion

        #region OnMouseLeave
        /// <summary>
        /// Leaving the control clears the hot item, which through SelectWhenHot can also clear the
        /// selection.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            iHot = -1;
            base.OnMouseLeave(e);
        }
        #endregion

        #region MouseTracking
        bool MouseTracking_p = true;

        [DefaultValue(true), Browsable(true), Category("Behavior")]
        public bool MouseTracking
        {
            get { return MouseTracking_p; }
            set { MouseTracking_p = value; }
        }
        #endregion
        #region OnMouseDown
        /// <summary>
        /// A left press over a hot item selects it and then fires ItemClick. SoundClick is cleared
        /// while the selection changes and restored before PerformItemClick, which then plays it
        /// through OnItemClick. When MouseTracking is off, base.OnMouseDown is skipped as well.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!MouseTracking) { return; }
            if (iHot > -1 && e.Button == MouseButtons.Left)
            {
                string temp = SoundClick;
                SoundClick_p = null;
                iSelected = iHot;
                SoundClick_p = temp;
                PerformItemClick();
            }
            base.OnMouseDown(e);
        }
        #endregion
        #region OnMouseMove
        /// <summary>
        /// Hit-tests the mouse against a fresh layout. The first rectangle found that contains the
        /// point becomes hot, and the hot index is -1 when none contains it. Hashtable enumeration
        /// order is unspecified, so with overlapping rectangles either one may win.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!MouseTracking) { return; }
            PaintEventArgs pe = new PaintEventArgs(GUIStuff.g, new Rectangle(0, 0, Width, Height));
            PaintResults pr = OnPaintInternal(pe, false);
            int NewiHot = -1;
            foreach (DictionaryEntry item in pr.RectanglesByIndex)
            {
                Rectangle r = (Rectangle)item.Value;
                if (r.Contains(e.X, e.Y)) { NewiHot = (int)item.Key; break; }
            }
            iHot = NewiHot;
            base.OnMouseMove(e);
        }
        #endregion


        #region MultiColumn
        /// <summary>
        /// In the code shown, MultiColumn changes only how Left and Right behave: they move within
        /// a row instead of leaving the control.
        /// </summary>
        bool MultiColumn_p;
        [DefaultValue(false), Browsable(true), Category("Layout")]
        public bool MultiColumn
        {
            get { return MultiColumn_p; }
            set { MultiColumn_p = value; Invalidate(); }
        }
        #endregion

        #region AlwaysKeepAnItemSelected
        /// <summary>
        /// When switched on with nothing selected, it selects item 0 at once. From then on
        /// iSelected turns -1 into 0.
        /// </summary>
        bool AlwaysKeepAnItemSelected_p;
        [DefaultValue(false), Browsable(true)]
        public bool AlwaysKeepAnItemSelected
        {
            get { return AlwaysKeepAnItemSelected_p; }
            set
            {
                AlwaysKeepAnItemSelected_p = value;
                if (value && iSelected == -1) { iSelected = 0; }
            }
        }
        #endregion


        #region Public API for selected index(s) and item(s)
        #region iSelected
        private int iSelected_p = -1;
        /// <summary>
        /// The setter checks only the -1 rule above, not the list length. A real change repaints
        /// the old and new item rectangles, then raises SelectedIndexChanged with its sound.
        /// </summary>
        public int iSelected
        {
            get { return iSelected_p; }
            set
            {
                int NewValue = value;
                if (AlwaysKeepAnItemSelected && NewValue == -1) { NewValue = 0; }
                if (NewValue != iSelected)
                {
                    InvalidateItems(iSelected_p, NewValue);
                    iSelected_p = NewValue;
                    OnSelectedIndexChanged(EventArgs.Empty);
                }
            }
        }
        #endregion

        /// <summary>
        /// At most one index is ever selected. The result is the shared empty list or a new
        /// one-element array.
        /// </summary>
        public IList SelectedIndices
        { 
            get 
            {
                if (iSelected < 0) { return Stuff.Empty.oaEmpty; }
                return new object[] { iSelected };
            }
        }
        public IList SelectedItems
        {
            get
            {
                try
                {
                    // This works because SelectedIndices returns a new array whenever it has an
                    // entry, so each index is overwritten in place by its item. A failure such as
                    // a stale index past the end of Items is published and gives an empty list.
                    IList l = (IList)SelectedIndices;
                    if (l.Count > 0)
                    {
                        for (int loop = l.Count - 1; loop >= 0; loop--)
                        {
                            l[loop] = Items[(int)l[loop]];
                        }
                    }
                    return l; 
                }
                catch(Exception exc)
                {
                    ExceptionManager.Publish(exc);
                    return Stuff.Empty.listEmpty;
                }
            }
        }
        #endregion

        #region OnSelectedIndexChanged
        public event EventHandler SelectedIndexChanged;
        protected virtual void OnSelectedIndexChanged(EventArgs e)
        {
            PlaySound(SoundSelectedIndexChanged);
            if (SelectedIndexChanged != null) { SelectedIndexChanged(this, e); }
        }
        #endregion
        #region WrapOnTabOut
        /// <summary>
        /// Passed as the wrap flag to SelectNextControl, so tabbing out past the last or first
        /// sibling wraps around.
        /// </summary>
        bool WrapOnTabOut_p = true;
        [Browsable(true), Category("Behavior"), DefaultValue(true)]
        public bool WrapOnTabOut
        {
            get { return WrapOnTabOut_p; }
            set { WrapOnTabOut_p = value; }
        }
        #endregion
        #region NavigatePrev/Next
        public event EventHandler NavigatePrev;
        /// <summary>
        /// Moves focus to the previous tab-stop sibling, or the next one in OnNavigateNext,
        /// searching only direct children of Parent. The event is raised afterwards whether or not
        /// a parent exists.
        /// </summary>
        protected virtual void OnNavigatePrev(EventArgs e)
        {
            if (Parent != null) { Parent.SelectNextControl(this, false, true, false, WrapOnTabOut); }
            if (NavigatePrev != null) { NavigatePrev(this, e); }
        }
        public event EventHandler NavigateNext;
        protected virtual void OnNavigateNext(EventArgs e)
        {
            if (Parent != null) { Parent.SelectNextControl(this, true, true, false, WrapOnTabOut); }
            if (NavigateNext != null) { NavigateNext(this, e); }
        }
        #endregion
        #region ItemClick and PerformItemClick
        [Browsable(true),Category("Action")]
        public event EventHandler ItemClick;
        /// <summary>
        /// Plays SoundClick and repaints before handlers run.
        /// </summary>
        protected virtual void OnItemClick(EventArgs e)
        {
            PlaySound(SoundClick);
            Invalidate();
            if (ItemClick != null) { ItemClick(this, e); }
        }
        /// <summary>
        /// Fires only when something is selected. When called from another thread it is marshalled
        /// to the control's thread with Invoke.
        /// </summary>
        public void PerformItemClick()
        {
            if (SelectedIndices.Count > 0)
            {
                EventArgs ea = EventArgs.Empty;
                if (InvokeRequired) { Invoke(new Stuff.DelegateEventArgs(OnItemClick),ea);  } else { OnItemClick(ea); }
            }
        }
        #endregion
        #region IsInputKey
        /// <summary>
        /// Keys listed here are delivered to OnKeyDown rather than being used for dialog
        /// navigation. In design mode the base behaviour applies.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (DesignMode) { return base.IsInputKey(keyData); }
            switch (keyData)
            {
                case Keys.Back:
                case Keys.Space:
                case Keys.Enter:
                case Keys.End:
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.PageUp:
                case Keys.PageDown:
                case KeyBeep:
                    return true;
            }
            return base.IsInputKey(keyData);
        }
        #endregion
        #region OnKeydown
        /// <summary>
        /// The rectangle of the current selection is taken from a fresh layout. With no valid
        /// selection it falls back to an empty rectangle at -1,-1. Every key is marked handled
        /// first, and only unlisted keys clear the flag again. The goto skips the fallback
        /// navigation but still reaches base.OnKeyDown.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!e.Handled)
            {
                PaintEventArgs pe = new PaintEventArgs(GUIStuff.g, new Rectangle(0, 0, Width, Height));
                PaintResults pr = OnPaintInternal(pe, false);
                Rectangle r = iSelected >= 0 && iSelected < Items.Count
                    ? (Rectangle)pr.RectanglesByIndex[iSelected]
                    : new Rectangle(-1, -1, 0, 0);
                e.Handled = true;
                switch (e.KeyData)
                {
                    case Keys.PageUp:
                    case Keys.PageDown:
                        break;
                    case Keys.Up:
                        // Up and Down move a whole row: one item in a single column, ItemsPerRow
                        // items in a grid.
                        ScrollTo(-1 * pr.ItemsPerRow);
                        break;
                    case Keys.Down:
                        ScrollTo(+1 * pr.ItemsPerRow);
                        break;
                    case Keys.Back:
                        OnNavigatePrev(e);
                        break;
                    case Keys.Left:
                        // Moves left when any laid-out item shares the selection's top edge and
                        // lies further left. When none does, focus leaves the control toward the
                        // previous sibling.
                        if (MultiColumn)
                        {
                            foreach(Rectangle rl in pr.RectanglesByIndex.Values)
                            {
                                if (rl.Top == r.Top && rl.Left < r.Left && rl.Left > int.MinValue)
                                {
                                    ScrollTo(-1);
                                    goto Done;
                                }
                            }
                        }
                        OnNavigatePrev(e);
                        break;
                    case Keys.Right:
                        // Mirrors the Left case: moves right when an item in the same row lies
                        // further right, otherwise focus goes to the next sibling.
                        if (MultiColumn)
                        {
                            foreach (Rectangle rl in pr.RectanglesByIndex.Values)
                            {
                                if (rl.Top == r.Top && rl.Right > r.Right)
                                {
                                    ScrollTo(+1);
                                    goto Done;
                                }
                            }
                        }
                        OnNavigateNext(e);
                        break;
                    case Keys.End:
                        // The delta overshoots on purpose and ScrollTo clamps it. With 10 items
                        // and iSelected 3, the delta is 7, the target is 10 and the result is 9.
                        ScrollTo(Items.Count - iSelected);
                        break;
                    case Keys.Home:
                        // Adding -iSelected always lands on index 0. From -1 this gives a delta of
                        // +1.
                        ScrollTo(-iSelected);
                        break;
                    case Keys.Enter:
                    case Keys.Space:
                        // Enter and Space act as a click, but unlike PerformItemClick this does
                        // not check for a selection.
                        OnItemClick(e);
                        break;
                    case KeyBeep:
                        PlaySound(SoundError);
                        break;
                    default:
                        e.Handled = false;
                        break;
                }
            }
            Done:
            base.OnKeyDown(e);
        }
        #endregion

        #region UseScrollBarsAsNeeded
        /// <summary>
        /// When false, OnPaint leaves both visibility flags false and so hides both scrollbar
        /// panels.
        /// </summary>
        private bool UseScrollBarsAsNeeded_p = true;
        [DefaultValue(true), Browsable(true), Category("Behavior")]
        public bool UseScrollBarsAsNeeded
        {
            get { return UseScrollBarsAsNeeded_p; }
            set
            {
                if (value == UseScrollBarsAsNeeded) { return; }
                UseScrollBarsAsNeeded_p = value;
                Invalidate();
            }
        }
        #endregion
        #region panelScroll_VisibleChanged
        /// <summary>
        /// The corner panel sits in the bottom panel. It mirrors the vertical bar's visibility so
        /// that the horizontal bar stops short of it.
        /// </summary>
        private void panelScroll_VisibleChanged(object sender, EventArgs e)
        {
            panelScrollCorner.Visible = panelScrollRight.Visible;
            Invalidate();
        }
        #endregion
        #region vScrollBar_Scroll
        /// <summary>
        /// The vertical bar counts rows, so its value becomes an item index. Value 2 with 3 items
        /// per row gives iTop 6. Until the first paint stores prLast, scrolling has no effect.
        /// </summary>
        private void vScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            if(prLast != null)
            {
                iTop = e.NewValue * prLast.ItemsPerRow;
            }
        }
        #endregion
        #region hScrollBar_Scroll
        private void hScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
        }
        #endregion
        #region ScrollBar_ValueChanged
        private void ScrollBar_ValueChanged(object sender, EventArgs e)
        {
            Invalidate();
        }
        #endregion
        #region panelScrollRight_SizeChanged
        /// <summary>
        /// Keeps the corner filler as wide as the vertical bar, so both bars line up.
        /// </summary>
        private void panelScrollRight_SizeChanged(object sender, EventArgs e)
        {
            if (panelScrollCorner.Width != panelScrollRight.Width)
            {
                panelScrollCorner.Width = panelScrollRight.Width;
            }
        }
        #endregion

        #region Painting Support
        #region PaintResults
        /// <summary>
        /// One layout pass: rectangles keyed by item index, the set of visible indexes, the items
        /// per row and the largest item size.
        /// </summary>
        protected class PaintResults
        {
            public readonly XListBox lb;
            public readonly Hashtable RectanglesByIndex;
            public readonly Hashtable VisibleIndexes;
            public int ItemsPerRow;
            public int ItemsDrawn;
            public Size ItemSizeMax;
            /// <summary>
            /// Width is columns times the widest item plus the gaps between them. For 3 per row,
            /// width 50 and PadInnerX 4, that is 150 + 8 = 158. Height is worked out the same way
            /// from rows and PadInnerY.
            /// </summary>
            public Size TotalSize
            {
                get
                {
                    int RowCount = RowsTotal;
                    return new Size(
                        ItemsPerRow * ItemSizeMax.Width + Math.Max(ItemsPerRow - 1, 0) * lb.PadInnerX,
                        RowCount * ItemSizeMax.Height + Math.Max(RowCount - 1, 0) * lb.PadInnerY);
                }
            }

            /// <summary>
            /// Counts laid-out items, meaning those that received a rectangle.
            /// </summary>
            public int Count
            {
                get { return RectanglesByIndex.Count; }
            }
            public int ApproxRowCount
            {
                // Ceiling division: 7 items at 3 per row give (7 + 2) / 3 = 3 rows.
                get { return (Count + (ItemsPerRow - 1)) / ItemsPerRow; }
            }

            public int ApproxTotalHeight
            {
                get { return ApproxRowCount * ItemSizeMax.Height + (ApproxRowCount - 1) * lb.PadInnerY; }
            }
            public int RowsTotal
            {
                get { return (Count + ItemsPerRow - 1) / ItemsPerRow; }
            }

            /// <summary>
            /// Counts rows that fit entirely within the control's height. With Height 100, item
            /// height 20 and PadInnerY 4, rows start at 0, 24, 48 and 72, and the next would end at
            /// 116, so the result is 4. A height below 1 returns int.MaxValue, because the loop
            /// might otherwise never advance.
            /// </summary>
            public int RowsPerPage
            {
                get 
                {
                    if (ItemSizeMax.Height < 1) { return int.MaxValue; }
                    int rpp = 0;
                    int h = 0;
                    while ((h + ItemSizeMax.Height) < lb.Height)
                    {
                        h += ItemSizeMax.Height + lb.PadInnerY;
                        rpp++;
                    }
                    return rpp;
                }
            }
            public PaintResults(XListBox lb)
            {
                this.lb = lb;
                this.RectanglesByIndex = new Hashtable(lb.Items.Count);
                this.VisibleIndexes = new Hashtable(lb.Items.Count);
            }
        }
        #endregion

        /// <summary>
        /// Client area minus whichever scrollbar panels are visible, since the panels are docked
        /// right and bottom.
        /// </summary>
        protected virtual Rectangle AreaForPaintingItems
        {
            get
            {
                return new Rectangle(0, 0, panelScrollRight.Visible ? panelScrollRight.Left : Width, panelScrollBottom.Visible ? panelScrollBottom.Top : Height);
            }
        }
        /// <summary>
        /// Repaints only the given items' rectangles, using a fresh layout. Negative indexes, such
        /// as -1 for none, are skipped. An index at or past the layout's rectangle count
        /// invalidates the whole control and stops there.
        /// </summary>
        protected void InvalidateItems(params int[] Indicees)
        {
            PaintEventArgs pe = new PaintEventArgs(GUIStuff.g, new Rectangle(0, 0, Width, Height));
            PaintResults pr = OnPaintInternal(pe, false);
            foreach (int Index in Indicees)
            {
                if (Index >= pr.RectanglesByIndex.Count) { Invalidate(); return; }
                if (Index >= 0) { Invalidate((Rectangle)pr.RectanglesByIndex[Index], false); }
            }
        }

        /// <summary>
        /// Draws through OnPaintInternal, then decides which scrollbar panels are needed. The
        /// bottom panel appears when the widest item is wider than the control, or when that item
        /// plus the vertical bar is too wide and the content is too tall. The right panel appears
        /// when the estimated height exceeds the control's height. The vertical maximum is the
        /// number of rows beyond one page, so 20 rows at 8 per page give 12. Errors are published
        /// instead of escaping the paint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try 
            {
                base.OnPaint(e);
                PaintResults pr = OnPaintInternal(e, true);
                bool bPanelScroll = false, bPanelScroll_Corner = false;
                if (UseScrollBarsAsNeeded)
                {
                    bPanelScroll |= pr.ItemSizeMax.Width > Width;
                    bPanelScroll |= pr.ItemSizeMax.Width + panelScrollRight.Width > Width && pr.ApproxTotalHeight > Height;
                    bPanelScroll_Corner |= pr.ApproxTotalHeight > Height;
                    bPanelScroll_Corner |= bPanelScroll_Corner && pr.ApproxTotalHeight + panelScrollBottom.Height > Height;
                    hScrollBar.Maximum = pr.ItemSizeMax.Width;
                    vScrollBar.Maximum = Math.Max(0, pr.RowsTotal - pr.RowsPerPage);
                    vScrollBar.LargeChange = 1;
                    vScrollBar.SmallChange = 1;
                }
                if (bPanelScroll != panelScrollBottom.Visible) { panelScrollBottom.Visible = bPanelScroll; }
                if (bPanelScroll_Corner != panelScrollRight.Visible) { panelScrollRight.Visible = bPanelScroll_Corner; }
                // Keeps the bar's thumb on the row that holds iTop whenever the right panel is
                // shown.
                if (bPanelScroll_Corner && vScrollBar.Value != iTop / pr.ItemsPerRow)
                {
                    vScrollBar.Value = iTop / pr.ItemsPerRow;
                }
                prLast = pr;
            }
            catch(Exception exc)
            {
                ExceptionManager.Publish(exc);
            }
        }
        /// <summary>
        /// Most recent layout from OnPaint, read by vScrollBar_Scroll; null before the first
        /// successful paint.
        /// </summary>
        PaintResults prLast;
        #endregion
        #region BorderFocusColor
        /// <summary>
        /// These are plain fields, so changing them does not repaint until something else
        /// invalidates the control.
        /// </summary>
        public Color BorderFocusColor = Stuff.BorderSelectedColor;
        #endregion
        #region BorderNoFocusColor
        public Color BorderNoFocusColor = Color.Transparent;
        #endregion
        #region BorderBox
        bool BorderBox_p = true;
        [Browsable(true), Category("Appearance"), DefaultValue(true)]
        public bool BorderBox
        {
            get { return BorderBox_p; }
            set { BorderBox_p = value; Invalidate(); }
        }
        #endregion
        
        /// <summary>
        /// Draws the border only when Paint and BorderBox are both true: solid in the focus colour,
        /// otherwise dashed in the no-focus colour. It then shrinks b by one pixel on every side
        /// through ref, so the caller lays items out inside the border.
        /// </summary>
        protected virtual void PaintBorder(PaintEventArgs e, bool Paint, ref Rectangle b)
        {
            if (Paint)
            {
                if (BorderBox)
                {
                    if (Focused) { ControlPaint.DrawBorder(e.Graphics, b, BorderFocusColor, ButtonBorderStyle.Solid); }
                    else { ControlPaint.DrawBorder(e.Graphics, b, BorderNoFocusColor, ButtonBorderStyle.Dashed); }
                    b.Offset(1, 1);
                    b.Size = new System.Drawing.Size(b.Width - 2, b.Height - 2);
                }
            }
        }

        #region Get Item's image and text
        /// <summary>
        /// Text and image for an item come from Adapter; override this to map items differently.
        /// </summary>
        protected virtual void GetItemBasicStuff(object o, out string Text, out Image i)
        {
            i = Adapter.GetImage(o);
            Text = Adapter.GetText(o);
        }
        #endregion

        #region OnGetDrawEffects
        public event DrawEffects.GetDrawEffectsHandler GetDrawEffects;
        /// <summary>
        /// Init fills in the effects from the draw arguments before any handlers run, so a handler
        /// only needs to change what differs.
        /// </summary>
        protected virtual void OnGetDrawEffects(DrawItemEventArgs e, ref DrawEffects de)
        {
            de.Init(e);
            if (GetDrawEffects != null) { GetDrawEffects(this, e, ref de); }
        }
        #endregion
        #region DrawItemBackground
        public delegate void DrawItemHelperEventHandler(object sender, DrawItemEventArgs e, DrawEffects de, ref Rectangle bounds);
        public event DrawItemHelperEventHandler DrawItemBackground;
        /// <summary>
        /// Fills only when the effect's back colour differs from the control's, since the control
        /// background is already painted. The bounds are then narrowed by PadItemField on both
        /// sides, and handlers may narrow or move them further through ref.
        /// </summary>
        protected virtual void OnDrawItemBackground(DrawItemEventArgs e, DrawEffects de, ref Rectangle r)
        {
            Graphics g = e.Graphics;
            if (de.BackColor != BackColor) { g.FillRectangle(de.BackBrush, r); }
            r.X += PadItemField;
            r.Width -= (PadItemField * 2);
            if (DrawItemBackground != null) { DrawItemBackground(this, e, de, ref r); }
        }
        #endregion
        #region OnDrawItem
        public event DrawItemEventHandler DrawItem;
        /// <summary>
        /// Builds the item's draw effects, letting handlers adjust them, then draws the background,
        /// image and text. DrawItem runs last so a handler can draw over the result.
        /// </summary>
        protected virtual void OnDrawItem(DrawItemEventArgs e)
        {
            Image i;
            string Text;
            GetItemBasicStuff(Items[e.Index], out Text, out i);
            DrawEffects de = new DrawEffects();
            de.Image = i;
            OnGetDrawEffects(e, ref de);
            Graphics g = e.Graphics;
            Rectangle r = e.Bounds;
            OnDrawItemBackground(e, de, ref r);
            // A zero ImageDimensions width means no image column. Otherwise the column is reserved
            // even for items without an image, so text stays aligned. The image is centred
            // vertically: a row 24 high with a 16-high image starts 4 pixels down.
            if (ImageDimensions.Width > 0)
            {
                if (i != null)
                {
                    g.DrawImage(i, new Rectangle(new Point(r.X, r.Y + (r.Height - ImageDimensions.Height) / 2), ImageDimensions), 0, 0, i.Width, i.Height, GraphicsUnit.Pixel);
                }
                r.X += (ImageDimensions.Width + PadItemField);
                r.Width -= (ImageDimensions.Width + PadItemField);
            }
            // Clipping to the text area keeps long text from spilling into neighbouring items.
            g.Clip = new Region(r);
            if (DrawEllipsesOnTextClip)
            {
                // Binary search for the longest prefix that fits with EllipsesText appended. For a
                // 20-character string it tries 10 characters first, then 5 or 15, and so on,
                // stopping when the bounds meet or a prefix fits exactly. The last pivot tried is
                // used.
                Size s = Size.Ceiling(g.MeasureString(Text, de.Font));
                if (s.Width > r.Width)
                {
                    int Left = 0;
                    int Right = Text.Length;
                    int Pivot = 0;
                    while (true)
                    {
                        Pivot = (Right - Left) / 2 + Left;
                        if (Pivot == Right || Pivot == Left) { break; }
                        s = Size.Ceiling(g.MeasureString(Text.Substring(0, Pivot) + EllipsesText, de.Font));
                        if (s.Width > r.Width) { Right = Pivot; }
                        else if (s.Width < r.Width) { Left = Pivot; }
                        else { break; }
                    }
                    Text = Text.Substring(0, Pivot) + EllipsesText;
                }
            }
            g.DrawString(Text, de.Font, de.ForeBrush, new Point(r.X, r.Y + (r.Height - de.Font.Height) / 2));
            if (DrawItem != null) { DrawItem(this, e); }
        }
        #endregion

        #region DrawEllipsesOnTextClip
        bool DrawEllipsesOnTextClip_p;
        [DefaultValue(true), Browsable(true),Category("Appearance")]
        public bool DrawEllipsesOnTextClip
        {
            get { return DrawEllipsesOnTextClip_p; }
            set { DrawEllipsesOnTextClip_p = value; Invalidate(); }
        }
        #endregion
        #region EllipsesText
        string EllipsesText_p = "...";
        [DefaultValue("..."), Browsable(true), Category("Appearance")]
        protected string EllipsesText
        {
            get { return EllipsesText_p; }
            set { EllipsesText_p = value; }
        }
        #endregion

        #region OnMeasureItem
        public event MeasureItemEventHandler MeasureItem;
        protected virtual void OnMeasureItem(MeasureItemEventArgs e)
        {
            // Defaults come from ItemHeight and ItemWidth, with negative values falling back as
            // shown below. Handlers may then set per-item sizes.
            e.ItemHeight = ItemHeightInternal;
            e.ItemWidth = ItemWidthInternal;
            if (MeasureItem != null) { MeasureItem(this, e); }
        }
        #endregion
        #region ItemHeight
        private int ItemHeight_p = -1;
        [DefaultValue(-1), Browsable(true), Category("Layout")]
        public int ItemHeight 
        {
            get { return ItemHeight_p; }
            set
            {
                ItemHeight_p = value; Invalidate();
            }
        }
        /// <summary>
        /// A negative ItemHeight, such as the default -1, means one font height.
        /// </summary>
        protected int ItemHeightInternal
        {
            get { if (ItemHeight >= 0)  { return ItemHeight; } else { return Font.Height; } }
        }
        #endregion
        #region ItemWidth
        private int ItemWidth_p = -1;
        [DefaultValue(-1), Browsable(true), Category("Layout")]
        public int ItemWidth
        {
            get { return ItemWidth_p; }
            set { ItemWidth_p = value; Invalidate(); }
        }
        /// <summary>
        /// A negative ItemWidth means the full painting area width, which leaves space beside the
        /// scrollbars.
        /// </summary>
        protected int ItemWidthInternal
        {
            get { if (ItemWidth >= 0) { return ItemWidth; } else { return AreaForPaintingItems.Width; } }
        }
        #endregion

        #region ImageDimensions
        Size ImageDimensions_p;
        [Browsable(true), Category("Layout")]
        public Size ImageDimensions
        {
            get { return ImageDimensions_p; }
            set { ImageDimensions_p = value; Invalidate(); }
        }
        #endregion
        #region PadInnerX
        /// <summary>
        /// Gap between columns; PadInnerY is the gap between rows. Both enter TotalSize,
        /// ApproxTotalHeight and RowsPerPage.
        /// </summary>
        int PadInnerX_p = 4;
        [Browsable(true), Category("Layout"), DefaultValue(4)]
        public int PadInnerX
        {
            get { return PadInnerX_p; }
            set { PadInnerX_p = value; Invalidate(); }
        }
        #endregion
        #region PadInnerY
        int PadInnerY_p = 4;
        [Browsable(true), Category("Layout"), DefaultValue(4)]
        public int PadInnerY
        {
            get { return PadInnerY_p; }
            set { PadInnerY_p = value; Invalidate(); }
        }
        #endregion
        #region PadItemField
        /// <summary>
        /// Inset inside each item on the left and right, and the gap between its image and its
        /// text.
        /// </summary>
        int PadItemField_p = 4;
        [Browsable(true), Category("Layout"), DefaultValue(4)]
        public int PadItemField
        {
            get { return PadItemField_p; }
            set { PadItemField_p = value; Invalidate(); }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docks the bottom panel, holding the horizontal bar and a right-docked corner filler, and
        /// a right-docked panel holding the vertical bar. Both bars repaint on value changes, and
        /// the panels' visibility and size events keep the corner in step.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelScrollBottom = new System.Windows.Forms.Panel();
            this.hScrollBar = new System.Windows.Forms.HScrollBar();
            this.panelScrollCorner = new System.Windows.Forms.Panel();
            this.panelScrollRight = new System.Windows.Forms.Panel();
            this.vScrollBar = new System.Windows.Forms.VScrollBar();
            this.panelScrollBottom.SuspendLayout();
            this.panelScrollRight.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelScrollBottom
            // 
            this.panelScrollBottom.Controls.AddRange(new System.Windows.Forms.Control[] {
																							 this.hScrollBar,
																							 this.panelScrollCorner});
            this.panelScrollBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelScrollBottom.Location = new System.Drawing.Point(0, 134);
            this.panelScrollBottom.Name = "panelScrollBottom";
            this.panelScrollBottom.Size = new System.Drawing.Size(150, 16);
            this.panelScrollBottom.TabIndex = 0;
            this.panelScrollBottom.VisibleChanged += new System.EventHandler(this.panelScroll_VisibleChanged);
            // 
            // hScrollBar
            // 
            this.hScrollBar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hScrollBar.Name = "hScrollBar";
            this.hScrollBar.Size = new System.Drawing.Size(126, 16);
            this.hScrollBar.TabIndex = 1;
            this.hScrollBar.ValueChanged += new System.EventHandler(this.ScrollBar_ValueChanged);
            this.hScrollBar.Scroll += new System.Windows.Forms.ScrollEventHandler(this.hScrollBar_Scroll);
            // 
            // panelScrollCorner
            // 
            this.panelScrollCorner.Dock = System.Windows.Forms.DockStyle.Right;
            this.panelScrollCorner.Location = new System.Drawing.Point(126, 0);
            this.panelScrollCorner.Name = "panelScrollCorner";
            this.panelScrollCorner.Size = new System.Drawing.Size(24, 16);
            this.panelScrollCorner.TabIndex = 0;
            // 
            // panelScrollRight
            // 
            this.panelScrollRight.Controls.AddRange(new System.Windows.Forms.Control[] {
																							this.vScrollBar});
            this.panelScrollRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.panelScrollRight.Location = new System.Drawing.Point(134, 0);
            this.panelScrollRight.Name = "panelScrollRight";
            this.panelScrollRight.Size = new System.Drawing.Size(16, 134);
            this.panelScrollRight.TabIndex = 1;
            this.panelScrollRight.VisibleChanged += new System.EventHandler(this.panelScroll_VisibleChanged);
            this.panelScrollRight.SizeChanged += new System.EventHandler(this.panelScrollRight_SizeChanged);
            // 
            // vScrollBar
            // 
            this.vScrollBar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.vScrollBar.Name = "vScrollBar";
            this.vScrollBar.Size = new System.Drawing.Size(16, 134);
            this.vScrollBar.TabIndex = 0;
            this.vScrollBar.ValueChanged += new System.EventHandler(this.ScrollBar_ValueChanged);
            this.vScrollBar.Scroll += new System.Windows.Forms.ScrollEventHandler(this.vScrollBar_Scroll);
            // 
            // XListBox
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.panelScrollRight,
																		  this.panelScrollBottom});
            this.Name = "XListBox";
            this.panelScrollBottom.ResumeLayout(false);
            this.panelScrollRight.ResumeLayout(false);
            this.ResumeLayout(false);
        }



        /// <summary>
        /// A Button subclass whose constructor sets Text and Image together.
        /// </summary>
        public class Item : Button
        {
            public Item() {}
            public Item(String Text,Image i)
            {
                this.Text = Text;
                this.Image = i;
            }
        }
    }
}
