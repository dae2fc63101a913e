/*
 * Supplies MultiFieldSorter with ListView cell values: column 0 reads the item's own text and any
 * other column reads that subitem's text, so every comparison sees strings. The constructors pass
 * their arguments straight through.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms {
  public class ListViewSorter : MultiFieldSorter {
    public override Object GetColData(Object o,int colnum) {
      ListViewItem lvi=(ListViewItem)o;
      string colval=0==colnum?lvi.Text:lvi.SubItems[colnum].Text;
      return colval;
    }

    public ListViewSorter(int SelectedColumn,SortOrder so,int nCols) : base(SelectedColumn,so,nCols) {}
    public ListViewSorter(int SelectedColumn,SortOrder so,IComparer[] ics) : base(SelectedColumn,so,ics) {}
    public ListViewSorter(int SelectedColumn,SortOrder so,IComparer[] ics,SubSort[] subsorts) : base(SelectedColumn,so,ics,subsorts) {}
    public ListViewSorter(int SelectedColumn,SortOrder so,IComparer[] ics,int[] subsorts) : base(SelectedColumn,so,ics,subsorts) {}

  }
}
