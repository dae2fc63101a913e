/*
 * Wraps a WinForms ListView as a GUIContainer table. SetColumns builds the headers and records
 * which row index becomes the item's own text. Item rows hold one object array each and render it
 * into subitems only when marked dirty, and AddRemove2 applies batched removals and inserts.
 * Header clicks drive a ListViewItemSorter that puts the clicked column ahead of a fixed list of
 * sort fields. Ctrl+A and Ctrl+C select every row, or copy the selected rows as CSV of the visible
 * columns.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Windows.Forms;

using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms {
  public class ListViewContainer : GUIContainer {
    public ListView lv;
    /// <summary>
    /// Index in each row array whose value becomes the item's own text; every other index fills the
    /// subitems in order.
    /// </summary>
    internal int IDColumn;
    public ListViewContainer(ListView lv) : this(lv,null) { }

    /// <summary>
    /// This guy provides basic tabular functionality within the guilib
    /// </summary>
    public ListViewContainer(ListView lv,GUIContainer.PopulateAProc pap) : base(lv,pap) {
      this.lv = lv;
      // Hooking both events here gives every container header-click sorting and Ctrl+A/Ctrl+C
      // handling with no extra setup.
      lv.ColumnClick+=new ColumnClickEventHandler(ColumnClick);
      lv.KeyPress+=new KeyPressEventHandler(KeyPressHandler);
    }

    public string RowsToCSV(ICollection rows,bool AllCols) {
      return RowsToCSV(lv,rows,AllCols);
    }

    /// <summary>
    /// A null rows argument exports every item. The output is the header line followed by one line
    /// per row, each built by CSV.FormatLine.
    /// </summary>
    public static string RowsToCSV(ListView lv,ICollection rows,bool AllCols) {
      if(null==rows) {
        rows=lv.Items;
      }
      StringBuilder sb=new StringBuilder();
      ArrayList al=new ArrayList();
      ArrayList ColIndex=new ArrayList();
      int i;
      for(i=0;i<lv.Columns.Count;i++) {
        // Zero-width columns count as hidden and are left out unless AllCols is set; widths 50, 0,
        // 80 keep indices 0 and 2.
        if(AllCols||(0<lv.Columns[i].Width)) {
          ColIndex.Add(i);
          al.Add(lv.Columns[i].Text);
        }
      }
      sb.Append(CSV.FormatLine(al));
      // The rows must be ListViewItems. Subitem 0 is the item text, so the kept column indices map
      // straight onto SubItems.
      foreach(ListViewItem lvi in rows) {
        al.Clear();
        for(i=0;i<ColIndex.Count;i++) {
          al.Add(lvi.SubItems[(int)ColIndex[i]].Text);
        }
        sb.Append(CSV.FormatLine(al));
      }
      return sb.ToString();
    }

    protected virtual void KeyPressHandler(Object sender,KeyPressEventArgs e) {
      KeyPress(sender,e);
    }

    /// <summary>
    /// Static and driven only by sender, so it works for any ListView, not just one owned by a
    /// container.
    /// </summary>
    public static void KeyPress(Object sender,KeyPressEventArgs e) {
      ListView lv=(ListView)sender;
      // KeyChar 1 is what Ctrl+A produces in KeyPress. ListView2 has its own SelectAll; a plain
      // ListView is selected item by item.
      if(1==(int)e.KeyChar) {
        // Errors are swallowed, and e.Handled is set only on success, so a failed attempt leaves
        // the key unhandled.
        try {
          if(lv is ListView2) {
            ((ListView2)lv).SelectAll();
          }
          else {
            foreach(ListViewItem lvi in lv.Items) {
              lvi.Selected=true;
            }
          }
          e.Handled=true;
        }
        catch (Exception) {
        }
      }
      else if(3==(int)e.KeyChar) {
        // KeyChar 3 is Ctrl+C. Only the visible columns of the selected rows are copied, and an
        // empty selection does nothing.
        if(0<lv.SelectedItems.Count) {
          try {
            string s=RowsToCSV(lv,lv.SelectedItems,false);
            Clipboard.SetDataObject(s);
            e.Handled=true;
          }
          catch(Exception) {
          }
        }
      }
    }

    public override void SetColumns(GUIContainer.TableColumn[]Cols,int IDColumn) {
      this.IDColumn=IDColumn;
      // The items are copied out first because Clear removes both the columns and the items.
      ArrayList OldItems=new ArrayList(lv.Items);
      lv.Clear();
      for(int i=0;i<Cols.Length;i++) {
        GUIContainer.TableColumn col=Cols[i];
        ColumnHeader ch=new ColumnHeader();
        ch.Text=col.FriendlyName;
        ch.Width=col.Width;
        ch.TextAlign=col.Align;
        lv.Columns.Add(ch);
      }
      this.Cols=Cols;
      // Every old item must be a ListViewContainer.Item. Marking them dirty makes SetText
      // re-render them against the new columns when they are passed to AddRemove as the insert
      // list.
      if(0<OldItems.Count) {
        foreach(ListViewContainer.Item lvci in OldItems) {
          lvci.Dirty=true;
        }
        AddRemove(OldItems,null,null);
      }
    }

    /// <summary>
    /// Returns an all-null array with one slot per column, so it throws until SetColumns has set
    /// Cols.
    /// </summary>
    public Object[]NewRow() {
      if(null==Cols) {
        throw new CallOrderException("SetColumns must be called prior to calling NewRow");
      }
      Object[] a=new Object[Cols.Length];
      return a;
    }

    public override int SelectedItemsCount {
      get {
        return lv.SelectedItems.Count;
      }
    }

    protected virtual void ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e) {
      ListView lv=(ListView)sender;
      IComparer ic=lv.ListViewItemSorter;
      if(null==ic)
        return;
      if(! (ic is ListViewItemSorter))
        return;
      ListViewItemSorter lvis=(ListViewItemSorter) ic;
      lvis.ColumnClick(e.Column);
      // m is tried without waiting. If another sort holds it, this click only updates the sorter
      // state and no sort runs now.
      if(m.WaitOne(0,false)) {
        try {
          lv.Sort();
        }
        catch(Exception ex) {ExceptionManager.Publish(ex);}
        finally {m.ReleaseMutex();}
      }
    }

    /// <summary>
    /// With no populate callback this only re-sorts, inside BeginUpdate/EndUpdate; otherwise the
    /// callback does all the work.
    /// </summary>
    protected override void PopulateA(bool Force,Object UserData) {
      if (pap == null) {
        lv.BeginUpdate();
        lv.Sort();
        lv.EndUpdate();
      }
      else {
        pap(this,UserData);
      }
    }

    protected override void AddRemove2(ArrayList arInsert,ArrayList arRemove,Object UserData) {
      bool DoUpdate=false;
      // Redraw is suspended only for larger batches; 3 removals plus 2 inserts gives 5, which is
      // suspended.
      if((arRemove.Count+arInsert.Count)>4) {
        lv.BeginUpdate();
        DoUpdate=true;
      }
      try {
        if(0<arRemove.Count) {
          Stuff.RemoveItems(lv.Items,arRemove);
        }
        // UserData, when present, is a collection of Items already in the view. ChangeFields
        // redraws only those marked dirty.
        if(null!=UserData) {
          ICollection ci=(ICollection) UserData;
          if(0<ci.Count) {
            foreach (Item item in ci) {
              item.ChangeFields();
            }
          }
        }
        // Each row is rendered before the single AddRange call, so rows appear with their text
        // already set.
        if (0 < arInsert.Count) {
          int ct=arInsert.Count;
          ListViewItem[] lvi=new ListViewItem[ct];
          for(int i=0;i<ct;i++) {
            Item row=(Item) arInsert[i];
            row.ChangeFields();
            lvi[i]=row;
          }
          lv.Items.AddRange(lvi);
        }
      }
      catch(Exception ex) {ExceptionManager.Publish(ex);}
      // EndUpdate still runs after a failure because the catch above does not rethrow.
      if(DoUpdate) {
        lv.EndUpdate();
      }
    }

    public Hashtable ItemTextMap() {
      Hashtable ht=new Hashtable();
      try {
        foreach (ListViewItem li in lv.Items) {
          Stuff.HashTableAdd(ht,li.Text,li);
        }
      }
      catch(Exception ex) {ExceptionManager.Publish(ex);}
      return ht;
    }
    
    public override ICollection Items {
      get {
        return lv.Items;
      }
    }

    /// <summary>
    /// Linear scan that returns the first item whose text matches exactly, or null when none does
    /// or the scan fails.
    /// </summary>
    public ListViewItem FindByText(string text) {
      try {
        foreach(ListViewItem lvi in lv.Items) {
          if(lvi.Text==text) {
            return lvi;
          }
        }
      }
      catch(Exception ex) {ExceptionManager.Publish(ex);}
      return null;
    }

    /// <summary>
    /// Compares Items by their raw row values. A clicked column, if any, sorts first, and the sort
    /// fields parsed from SortString break ties in order.
    /// </summary>
    public class ListViewItemSorter : IComparer {
      public readonly string SortString;
      public readonly ListViewContainer lvc;
      public readonly MultiFieldSorter.SubSort[] SubSorts;
      public readonly int SubSortsLength;
      public MultiFieldSorter.SubSort ssMain=null;
      /// <summary>
      /// -1 means no header has been clicked yet; ssMain stays null until then.
      /// </summary>
      public int SelectedColumn=-1;

      public void ColumnClick(int colnum) {
        // Column numbers outside the column range are ignored.
        if(colnum>=lvc.Cols.Length||(0>colnum)) {
          return;
        }
        // Clicking the same column again flips the direction by negating soFactor; a new column
        // restarts ascending.
        if(SelectedColumn==colnum) {
          ssMain.soFactor *= -1;
        }
        else {
          SelectedColumn=colnum;
          ssMain = new MultiFieldSorter.SubSort(SelectedColumn,SortOrder.Ascending);
        }
      }

      /// <summary>
      /// The first group is either a bracketed name, which may contain spaces, or a single token;
      /// the optional second group is the order word.
      /// </summary>
      protected static readonly Regex rFieldOrder = new Regex(@"\s*(\[.+\]|\S+)?\s*(\S+)?\s*",RegexOptions.Compiled);

      /// <summary>
      /// For "Name desc,[Due Date]", Name sorts descending, then "Due Date" (brackets stripped)
      /// ascending. Empty entries between commas are skipped.
      /// </summary>
      public ListViewItemSorter(ListViewContainer lvc,string SortString) {
        this.lvc=lvc;
        this.SortString=SortString;
        string[] sFields=SortString.Split(',');
        ArrayList alSubsorts=new ArrayList();
        int i;
        string f;
        for(i=0;i<sFields.Length;i++) {
          f=sFields[i];
          if(0<f.Length) {
            SortOrder so=SortOrder.Ascending;
            string[] results=Stuff.RegexMatches(f,rFieldOrder,false);
            string fieldname=results[0];
            if(fieldname.StartsWith("[") && fieldname.EndsWith("]")) {
              fieldname=fieldname.Substring(1,fieldname.Length-2);
            }
            string order=results[1].ToLower();
            switch(order) {
            case "":
            case "asc":
              break;
            case "desc":
              so=SortOrder.Descending;
              break;
            // An unknown order word throws, because this sits outside the try below.
            default:
              throw new ArgumentException(string.Format("Invalid Sort Order = [{0}]",order));
            }

            MultiFieldSorter.SubSort ss=null;
            // A field name that ColNameToIndex cannot resolve is logged and dropped instead of
            // failing the whole sorter.
            try {
              int idx=lvc.ColNameToIndex(fieldname);
              ss = new MultiFieldSorter.SubSort(idx,so);
              alSubsorts.Add(ss);
            }
            catch(Exception) {}

            if(ss==null) {
              DebugMessages.WriteLine("ListViewItemSorter could not use field {0}.  It will be ignored.",fieldname);
            }
          }
        }
        SubSorts=(MultiFieldSorter.SubSort[])alSubsorts.ToArray(typeof(MultiFieldSorter.SubSort));
        SubSortsLength=SubSorts.Length;
      }

      public virtual int Compare(Object o1, Object o2) {
        Item c1=(Item)o1;
        Item c2=(Item)o2;
        // Starting at -1 puts ssMain first only after a header click; the loop stops at the first
        // non-zero result.
        int start=(SelectedColumn<0)?0:-1;
        int result=0;
        for(int i=start;(i<SubSortsLength)&&(0==result);i++) {
          MultiFieldSorter.SubSort ss=(-1==i)?ssMain:SubSorts[i];
          // soFactor is +1 or -1, so negating the comparison reverses the order for that field.
          result=ss.soFactor*Stuff.Compare(c1.GetField(ss.ColumnNumber),c2.GetField(ss.ColumnNumber));
        }
        return result;
      }
    }

    public class Item : ListViewItem,GUIContainer.IItem {
      public int tcTouch {
        get {
          return tcTouch_p;
        }
        set {
          tcTouch_p=value;
        }
      }
      int tcTouch_p=0;
      /// <summary>
      /// Starts dirty so the first ChangeFields always renders the row.
      /// </summary>
      bool dirty=true;
      Object UserData_p;
      public Object UserData {
        get {
          return UserData_p;
        }
        set {
          UserData_p=value;
        }
      }
      protected readonly ListViewContainer lvc;
      protected Object[]dr;

      /// <summary>
      /// Only grows the row array, keeping existing values; a row that is already long enough is
      /// left as is.
      /// </summary>
      public void ReallocRow(int Cols) {
        if(null==dr) {
          dr=new Object[Cols];
        }
        if(dr.Length<Cols) {
          Object[] drNew=new object[Cols];
          Array.Copy(dr,0,drNew,0,dr.Length);
          dr=drNew;
        }
      }

      protected bool ApplySpecialAffects=true;
      public Item(ListViewContainer lvc,Object[]dr,object UserData) {
        this.lvc=lvc;
        this.dr=dr;
        this.UserData=UserData;
        this.UseItemStyleForSubItems=true;
      }

      public virtual bool Dirty {
        get {
          return dirty;
        }
        set {
          dirty=value;
        }
      }

      /// <summary>
      /// Marks the row dirty only on a real change. Null against null counts as equal, and
      /// otherwise Equals decides.
      /// </summary>
      protected void ChangeCell(int cell,object val) {
        object o=dr[cell];
        if((null==val && null!=o) || (null!=val && !val.Equals(o))) {
          dr[cell]=val;
          Dirty=true;
        }
      }

      internal object GetField(int FieldNum) {
        return dr[FieldNum];
      }

      /// <summary>
      /// Skips SetText when nothing changed, which keeps bulk refreshes cheap.
      /// </summary>
      public virtual void ChangeFields() {
        if(Dirty) {
          SetText();
          Dirty=false;
        }
      }

      public virtual Object[] GetSubItemsObjects() {
        if(null!=dr) {
          return dr;
        }
        return Stuff.Empty.StringArray;
      }

      public virtual void SetText() {
        int i;
        Object[] ca=GetSubItemsObjects();
        // The subitems are rebuilt only when the count differs, with one slot per row value except
        // the ID column.
        if(SubItems.Count!=ca.Length) {
          ListViewItem.ListViewSubItem[] lvsNew=new ListViewSubItem[ca.Length-1];
          for(i=lvsNew.Length-1;i>=0;i--) {
            lvsNew[i]=new ListViewSubItem();
          }
          SubItems.Clear();
          SubItems.AddRange(lvsNew);
        }
        int j=0;
        for(i=0;i<ca.Length;i++) {
          if(i!=lvc.IDColumn) {
            Object o=ca[i];
            // j is pre-incremented so the first shown value lands in subitem 1; subitem 0 holds
            // the item text.
            ListViewItem.ListViewSubItem lvs=SubItems[++j];
            // Bools are drawn as a Webdings glyph, green for true and red for false. Per-subitem
            // styling needs UseItemStyleForSubItems turned off.
            if(ApplySpecialAffects && o!=null && o is bool) {
              this.UseItemStyleForSubItems=false;
              lvs.Font=GUIStuff.CreateFont("Webdings",lvs.Font.Size);
              lvs.Text=(bool)o?"a":"r";
              lvs.ForeColor=(bool)o?Color.Green:Color.Red;
            }
            else if(ApplySpecialAffects && o!=null && o is Comparers.ProgressBar) {
              Comparers.ProgressBar pb=(Comparers.ProgressBar)o;
              {
                // Zero, negative or NaN pct skips the cell, leaving its previous text and colors.
                if(!(pb.pct>0d)) {
                  continue;
                }
                int Width=lvc.lv.Columns[i].Width;
                this.UseItemStyleForSubItems=false;
                lvs.Font=GUIStuff.CreateFont("Webdings",lvs.Font.Size);
                //Use the subitem style width
                SizeF size=GUIStuff.g.MeasureString("gg",lvs.Font);
                // "gg" is two glyphs wide, so this is the number of bars that fill the column,
                // scaled by pct; a 100 px column with "gg" 20 px wide gives 10, and pct 0.45 gives
                // 4.5.
                double PerBarWidth=(2*Width)/size.Width;
                PerBarWidth*=pb.pct;
                string str="";
                // The post-decrement rounds to the nearest count: 4.5 appends at 4.5, 3.5, 2.5 and
                // 1.5, then stops at 0.5, giving 4 bars.
                while (0.5<PerBarWidth--) {
                  str+="g";
                }
                lvs.Text=str;
                lvs.ForeColor=Color.Green;
              }
            }
            else {
              lvs.Text=null==o?"":o.ToString();
            }
            lvs.BackColor=lvc.lv.BackColor;
          }
        }
        // The ID column supplies the item's own text; null shows as empty.
        Object OID=ca[lvc.IDColumn];
        base.Text=null==OID?"":OID.ToString();
        Dirty=false;
      }
    }

  }
}
