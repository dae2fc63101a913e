/*
 * Compares two row objects by a selected column, then breaks ties with an ordered list of sub-sort
 * columns. Each column has its own comparer, and a column whose comparer slot is null is skipped.
 * GetColData turns a row into the value for one column and can be overridden. Every constructor
 * ends in Construct, which sets the shared state that Compare reads. ColumnClick changes the
 * selected column and direction between sorts.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR
{
    public class MultiFieldSorter : IComparer
    {
        public class SubSort
        {
            /// <summary>
            /// Multiplier applied to this level's comparer result: 1 is ascending, -1 is
            /// descending, 0 means this level always ties.
            /// </summary>
            public int soFactor;
            public int ColumnNumber;
            public SubSort(int ColumnNumber, SortOrder so)
            {
                this.soFactor = MultiFieldSorter.SortFactor(so);
                this.ColumnNumber = ColumnNumber;
            }
        }

        private int SelectedColumn_p;
        private int soFactor;
        private int nCols;
        private IComparer[] ics;
        private SubSort[] subsorts;

        public int SelectedColumn
        {
            get { return this.SelectedColumn_p; }
        }

        /// <summary>
        /// SortOrder.None maps to 0, so a comparison at that level always returns a tie.
        /// </summary>
        private static int SortFactor(SortOrder so)
        {
            switch (so)
            {
                case SortOrder.Ascending:
                    return 1;
                case SortOrder.Descending:
                    return -1;
                default:
                    return 0;
            }
        }

        public MultiFieldSorter(int SelectedColumn, SortOrder so, int nCols)
        {
            // Every comparer slot starts null, so Compare skips every column for this sorter.
            IComparer[] ics = new IComparer[nCols];
            this.Construct(SelectedColumn, so, ics, null);
        }

        public MultiFieldSorter(int SelectedColumn, SortOrder so, IComparer[] ics, int[] subsorts)
        {
            // Explicit sub-sort columns are all ascending, in the order given.
            SubSort[] ss = new SubSort[subsorts.Length];
            for (int i = 0; i < ss.Length; i++)
            {
                ss[i] = new SubSort(subsorts[i], SortOrder.Ascending);
            }
            this.Construct(SelectedColumn, so, ics, ss);
        }

        public MultiFieldSorter(int SelectedColumn, SortOrder so, IComparer[] ics)
        {
            this.Construct(SelectedColumn, so, ics, null);
        }

        public MultiFieldSorter(int SelectedColumn, SortOrder so, IComparer[] ics, SubSort[] subsorts)
        {
            this.Construct(SelectedColumn, so, ics, subsorts);
        }

        private void Construct(int SelectedColumn, SortOrder so, IComparer[] ics, SubSort[] subsorts)
        {
            this.soFactor = SortFactor(so);
            this.ics = ics;
            // The column count comes from the comparer array, so ColumnClick accepts only indices
            // into ics.
            this.nCols = ics.Length;
            this.SelectedColumn_p = SelectedColumn;
            if (subsorts == null)
            {
                // Default chain puts the selected column first, then each column ascending. With
                // selected column 2 descending and 3 columns, the chain is [2 desc, 0 asc, 1 asc,
                // 2 asc].
                subsorts = new SubSort[this.nCols + 1];
                subsorts[0] = new SubSort(SelectedColumn, so);
                for (int i = 0; i < nCols; i++)
                {
                    subsorts[i + 1] = new SubSort(i, SortOrder.Ascending);
                }
            }
            this.subsorts = subsorts;
        }

        public void ColumnClick(int column)
        {
            // Out-of-range clicks are ignored, leaving both the column and the direction
            // unchanged.
            if (column >= this.nCols || column < 0)
            {
                return;
            }
            else if (this.SelectedColumn == column)
            {
                // Clicking the current column reverses its direction. A factor of 0 from
                // SortOrder.None stays 0.
                this.soFactor *= -1;
            }
            else
            {
                this.SelectedColumn_p = column;
                // The sub-sort chain is not rebuilt here, so its entries keep the columns set at
                // construction.
                this.soFactor = 1;
            }
        }

        public virtual Object GetColData(Object o, int colnum)
        {
            return o;
        }

        /// <summary>
        /// The result comes from the selected column times soFactor. If that is 0, the sub-sorts
        /// are tried in order until one differs. For example, a primary tie followed by a sub-sort
        /// comparer returning 1 with factor -1 gives -1.
        /// </summary>
        public virtual int Compare(Object o1, Object o2)
        {
            IComparer ic;
            int rVal = 0;
            int column = this.SelectedColumn;
            ic = this.ics[column];
            Object O1 = null, O2 = null;
            try
            {
                if (ic != null)
                {
                    O1 = this.GetColData(o1, column);
                    O2 = this.GetColData(o2, column);
                    rVal = this.soFactor * ic.Compare(O1, O2);
                }
                if (rVal == 0)
                {
                    for (int i = 0, iMax = this.subsorts.Length; rVal == 0 && i < iMax; i++)
                    {
                        SubSort ss = this.subsorts[i];
                        column = ss.ColumnNumber;
                        ic = this.ics[column];
                        if (ic != null)
                        {
                            O1 = this.GetColData(o1, column);
                            O2 = this.GetColData(o2, column);
                            rVal = ss.soFactor * ic.Compare(O1, O2);
                        }
                    }
                }
            }
            catch (Exception X)
            {
                // The exception is published, and the method returns whatever rVal held when the
                // failure happened.
                ExceptionManager.Publish(X);
            }
            return rVal;
        }
    }
}
