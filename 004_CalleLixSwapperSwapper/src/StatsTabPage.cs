/*
 * Shows runtime counters in a table with value, source and name columns, refreshed on each
 * populate pass. PopulateAProc builds a fresh Stats holding GC memory figures and, in debug mode,
 * mutex counters, then passes it and each subsystem's Stats to PopulateB, which finds or creates
 * one row per name and source pair and stamps it with the pass's tick count. New rows and changed
 * existing rows are gathered into two lists that PopulateAProc applies to the list view unless
 * paused. The ItemUserDataMap lookup is shared between the two methods and is cleared whenever
 * rows are added or removed, so it is rebuilt on the next pass. Every ten minutes the whole table
 * is written as CSV to the debug log.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Extensions; namespace CalleLix.Swapper.Swapper
{
  public class StatsTabPage : TabPageListing
  {
    #region Components
    private System.ComponentModel.IContainer components = null;
    #endregion

    /// <summary>
    /// In milliseconds, so 600 * 1000 = 600000 ms, which is ten minutes between CSV dumps.
    /// </summary>
    const int LogInterval = 600 * 1000;

    public StatsTabPage()
    {
      InitializeComponent();
      SetColumns(new GUIContainer.TableColumn[] {
        new GUIContainer.TableColumn("Value",typeof(long),80),
        new GUIContainer.TableColumn("Source",typeof(string),120),
        new GUIContainer.TableColumn("Name",typeof(string),500),
      }, 0);
      SetDefaultSort("Source ASC, Name ASC");
    }

    protected override void ActivateFirstTime()
    {
      base.ActivateFirstTime();
      VisibleToPopulate = !ServentBase.Vs.LogManyStats;
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.SuspendLayout();
      // 
      // listView
      // 
      this.listView.Size = new System.Drawing.Size(672, 448);
      // 
      // StatsTabPage
      // 
      this.Controls.AddRange(new Control[] {
                                             this.listView
                                           });
      this.Name = "StatsTabPage";
      this.Size = new System.Drawing.Size(672, 448);
      this.ResumeLayout(false);
    }

    protected override ContextMenu CreateContextMenu()
    {
      ContextMenu cm = new ContextMenu();
      cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Pause", this, "Paused", Images.Pause));
      cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Servent ServentBreakdown", this, "ServentBreakdown"));
      return cm;
    }
    public bool ServentBreakdown = false;
    public bool Paused = false;
    long TotalMemoryMax = 0;
    int tcLastLog = 0;
    protected override void PopulateAProc(GUIContainer gc, object UserData)
    {
      // Tick count differences stay correct across the int wraparound of TickCount because the
      // subtraction is unchecked.
      int tc = Environment.TickCount;
      if (!GUIStuff.CanBeSeen(this) || Paused)
      {
        // A hidden or paused page skips the pass, except when a log dump is due, so logging
        // carries on while nothing is visible.
        if (tc - tcLastLog < LogInterval) return;
      }
      Stats stats;
      ArrayList arInsert = null;
      ArrayList arChanges = null;
      ServentManager sm = App.Instance.serventManager;
      // The map is rebuilt lazily from the container after AddRemove has cleared it.
      if (ItemUserDataMap == null) ItemUserDataMap = gc.ItemUserDataMap();
      {
        stats = new Stats();
        long mem = GC.GetTotalMemory(false);
        // High-water mark kept across passes, since a single GetTotalMemory reading only shows the
        // current figure.
        TotalMemoryMax = Math.Max(TotalMemoryMax, mem);
        if (DbgMutex.Vs.DebugModeOn)
        {
          stats.Set("DbgMutex - Total Wait Time", DbgMutex.Vs.tcWaiting);
          stats.Set("DbgMutex - Created", DbgMutex.Vs.Created);
          stats.Set("DbgMutex - SlowWarnings", DbgMutex.Vs.SlowWarnings);
          stats.Set("DbgMutex - Successes", DbgMutex.Vs.Successes);
          stats.Set("DbgMutex - BusySkip", DbgMutex.Vs.BusySkip);
          }
        stats.Set("GC - Total Memory", mem);
        stats.Set("GC - Total Memory Max", TotalMemoryMax);
        PopulateB(stats, "Generic", ref arInsert, ref arChanges, tc);
        PopulateB(ExtensionDataPush.Vs.stats, "Push-Proxy", ref arInsert, ref arChanges, tc);
        PopulateB(App.Instance.swapperService.stats, "Swapper Service", ref arInsert, ref arChanges, tc);
        PopulateB(GWebCache.Vs.stats, "GWebCache", ref arInsert, ref arChanges, tc);
        PopulateB(App.Instance.stats, "App", ref arInsert, ref arChanges, tc);
        PopulateB(ZALDETOR.Net.SocketSleeve.Vs.stats, "SocketSleeve", ref arInsert, ref arChanges, tc);
        PopulateB(ZALDETOR.Net.SocketServerBase.Vs.stats, "SocketServer All", ref arInsert, ref arChanges, tc);
        PopulateB(P2PStack.TransferStuff.Transfer.Vs.stats, "Transfer", ref arInsert, ref arChanges, tc);
        PopulateB(P2PStack.QueryFilterList.Vs.stats, "QueryFilterList", ref arInsert, ref arChanges, tc);
        PopulateB(sm.stats, "Totals", ref arInsert, ref arChanges, tc);
        if (ServentBreakdown)
        {
          // Each servent's counters get the servent's name as their source, so they form separate
          // rows from the Totals rows.
          foreach (IServent s in App.Instance.serventManager.servents)
          {
            PopulateB(s.stats, s.Name, ref arInsert, ref arChanges, tc);
          }
        }
      }
      if (!Paused)
      {
        // Rows whose touch stamp is not this pass's tick count are handed over as untouched; when
        // AddRemove reports a change, the cached map is dropped so that it matches the new rows.
        if (lvc.AddRemove(arInsert, gc.FindUntouchedItems(tc), arChanges)) ItemUserDataMap = null;
      }
      // This runs even while paused, so the dump reflects the values computed in this pass.
      if (tc - tcLastLog > LogInterval)
      {
        DebugMessages.WriteBlock("STATS", lvc.RowsToCSV(null, true));
        tcLastLog = tc;
      }
    }

    void PopulateB(Stats stats, string category, ref ArrayList arInsert, ref ArrayList arChanges, int tcTouch)
    {
      StatTuple st;
      StatsItem si;
      foreach (Stats.Stat stat in stats.Values)
      {
        st = new StatTuple(stat.Name, category);
        // Rows are keyed by StatTuple, so a stat with the same name under two sources gets two
        // rows.
        si = (StatsItem)Stuff.DictionaryFind(ItemUserDataMap, st, null);
        if (si == null)
        {
          si = new StatsItem(lvc, lvc.NewRow(), st);
          Stuff.ArrayListAdd(ref arInsert, si);
        }
        si.SetFieldsVariable(stat);
        si.tcTouch = tcTouch;
        // Rows not yet in a list view are only reported through arInsert, so they are not also
        // queued as changes.
        if (si.Dirty && si.ListView != null)
        {
          Stuff.ArrayListAdd(ref arChanges, si);
        }
      }

    }

    /// <summary>
    /// Equality needs both Name and Source to match, while the hash uses Name alone, so equal
    /// tuples always hash alike.
    /// </summary>
    private struct StatTuple
    {
      public string Name, Source;
      public StatTuple(string Name, string Source)
      {
        this.Name = Name;
        this.Source = Source;
      }
      public static bool operator ==(StatTuple a, StatTuple b)
      {
        return a.Name == b.Name && a.Source == b.Source;
      }
      public static bool operator !=(StatTuple a, StatTuple b)
      {
        return !(a == b);
      }
      public override int GetHashCode()
      {
        return Name.GetHashCode();
      }
      public override bool Equals(object o)
      {
        if (!(o is StatTuple)) return false;
        return this == (StatTuple)o;
      }
    }
    
    class StatsItem : ListViewContainer.Item
    {
      public StatTuple stat
      {
        get { return (StatTuple)UserData; }
        set { UserData = value; }
      }
      public StatsItem(ListViewContainer lvc, object[] dr, StatTuple st)
        : base(lvc, dr, st)
      {
        // Column 0, the value, is not filled here; PopulateB sets it through SetFieldsVariable
        // right after construction.
        dr[1] = stat.Source;
        dr[2] = stat.Name;
      }
      public void SetFieldsVariable(Stats.Stat stat)
      {
        ChangeCell(0, stat.Val);
      }
    }
    
  }
}
