/*
 * Lists named statistic values from many sources, one list group per source. On each refresh,
 * PopulateListing uses the current tick count as a token. CollectStats then builds a generic Stats
 * with GC figures and, in debug mode, DbgMutex figures, and passes it and every other source's
 * Stats to PopulateB. PopulateB matches each stat to an existing row by its "name:category" key
 * and creates a row only for keys not seen before. Every row it visits gets the current Stat, the
 * token and the dirty flag before lv.Update receives the new rows. PrintStats runs the same
 * collection against an empty dictionary and writes a sorted snapshot to the debug log.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;

using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.TransferStuff;
using CalleLix.Swapper.P2PStack.Extensions;

namespace CalleLix.Swapper.Swapper
{

  /// <summary>
  /// Shows runtime statistics of the application, grouped by source
  /// </summary>
  public class StatsPage : PageListing
  {
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// When true, each refresh also adds one group per servent, named after that servent.
    /// </summary>
    [Task("Page Tasks")]
    public bool ServentBreakdown = false;

    /// <summary>
    /// Reused on every refresh and cleared first, so it holds only the rows created in the current
    /// pass.
    /// </summary>
    private readonly ArrayList NewItemList = new ArrayList();
    /// <summary>
    /// Caches one group per category text for the page's lifetime, so a category is added to
    /// lv.Groups at most once.
    /// </summary>
    private readonly IDictionary GroupsByHeader = new Hashtable();

    public StatsPage() : base("Stats", Images.PageIcons.LargeImageList.Images[7])
    {
      InitializeComponent();
      this.ColumnHeaderResourceName = "StatsPage.xml";
      // Groups are turned on only when the list view reports that it supports them.
      if (this.lv.GroupsSupport) this.lv.ShowGroups = true;
    }

    #region Windows Form Designer generated code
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

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }
    #endregion

    private void PrintStats()
    {
      ArrayList stats = new ArrayList();
      IDictionary stuff = new Hashtable();
      // The empty dictionary means no existing row is ever found, so every stat becomes a new
      // item. Sort then uses StatItem.CompareTo, which orders by source and then by name.
      CollectStats(stuff, stats, 0);
      stats.Sort();
      DebugMessages.WriteBlock("The Stats", Format.List(stats, "\n"));
    }

    /// <summary>
    /// The highest GC total memory seen by any CollectStats call; it only ever grows.
    /// </summary>
    long TotalMemoryMax = 0L;
    protected override void PopulateListing()
    {
      base.PopulateListing();
      // The boxed tick count is the token for this pass; PopulateB and lv.Update both cast it back
      // to int.
      object t = Environment.TickCount;
      IDictionary gridItemByGridItemTag = this.lv.ItemsByTag;
      ArrayList newItemList = NewItemList;
      newItemList.Clear();
      CollectStats(gridItemByGridItemTag, newItemList, t);
      lv.Update(newItemList, null, (int)t);
    }

    private void CollectStats(IDictionary gridItemByGridItemTag, IList newItemList, object token)
    {
      ServentManager sm = App.Instance.serventManager;
      Stats stats = new Stats();
      // Passing false reads the current figure without forcing a garbage collection first.
      long TotalMemory = GC.GetTotalMemory(false);
      TotalMemoryMax = Math.Max(TotalMemoryMax, TotalMemory);
      if (DbgMutex.Vs.DebugModeOn)
      {
        stats.Set("DbgMutex - Total Wait Time", DbgMutex.Vs.tcWaiting);
        stats.Set("DbgMutex - Created", (long)DbgMutex.Vs.Created);
        stats.Set("DbgMutex - SlowWarnings", (long)DbgMutex.Vs.SlowWarnings);
        stats.Set("DbgMutex - Successes", DbgMutex.Vs.Successes);
        stats.Set("DbgMutex - BusySkip", DbgMutex.Vs.BusySkip);
      }
      stats.Set("GC - Total Memory", TotalMemory);
      stats.Set("GC - Total Memory Max", TotalMemoryMax);

      // New rows are appended in the order of these calls, and a servent breakdown follows at the
      // end.
      PopulateB(gridItemByGridItemTag, newItemList, token, stats, "Generic");
      PopulateB(gridItemByGridItemTag, newItemList, token, ExtensionDataPush.Vs.stats, "Push-Proxy");
      PopulateB(gridItemByGridItemTag, newItemList, token, App.Instance.SwapperService.stats, "Swapper Service");
      PopulateB(gridItemByGridItemTag, newItemList, token, GWebCache.Vs.Stats, "GWebCache");
      PopulateB(gridItemByGridItemTag, newItemList, token, Payload.Vs.Stats, "Payloads");
      PopulateB(gridItemByGridItemTag, newItemList, token, ZALDETOR.Net.InternetConnectionManager.Instance.Stats, "InternetConnectionManager");
      PopulateB(gridItemByGridItemTag, newItemList, token, InvokeQueueAsyncCall.Vs.Stats, "InvokeQueueAsyncCall - All");
      PopulateB(gridItemByGridItemTag, newItemList, token, App.Instance.stats, "Application");
      PopulateB(gridItemByGridItemTag, newItemList, token, ZALDETOR.Net.SocketSleeve.Vs.stats, "SocketSleeve");
      PopulateB(gridItemByGridItemTag, newItemList, token, ZALDETOR.Net.SocketServerBase.Vs.stats, "SocketServer All");
      PopulateB(gridItemByGridItemTag, newItemList, token, Transfer.Vs.stats, "Transfer");
      PopulateB(gridItemByGridItemTag, newItemList, token, QueryFilterList.Vs.stats, "QueryFilterList");
      PopulateB(gridItemByGridItemTag, newItemList, token, sm.stats, "Servent Totals");
      if (ServentBreakdown)
      {
        foreach (IServent servent in App.Instance.serventManager.servents)
        {
          PopulateB(gridItemByGridItemTag, newItemList, token, servent.stats, servent.Name);
        }
      }
    }

    private void PopulateB(IDictionary gridItemByGridItemTag,
        IList newItemList, object token,
        Stats stats, String category)
    {
      CalleLix.ZALDETOR.Forms.ListViewGroup grp = null;
      // If creating or fetching the group throws, grp stays null and new rows are added without a
      // group.
      if (lv.GroupsSupport)
      {
        try
        {
          if (!GroupsByHeader.Contains(category))
          {
            GroupsByHeader[category] = new CalleLix.ZALDETOR.Forms.ListViewGroup(category);
            ((ArrayList)lv.Groups).Add((CalleLix.ZALDETOR.Forms.ListViewGroup)GroupsByHeader[category]);
          }
          grp = (CalleLix.ZALDETOR.Forms.ListViewGroup)GroupsByHeader[category];
        }
        catch (Exception e) { }
      }
      foreach (Stats.Stat stat in stats.Values)
      {
        // For example, a stat named Sent under category "Transfer" gets the key "Sent:Transfer",
        // so equal names from different sources stay separate rows.
        string key = string.Format("{0}:{1}", stat.Name, category);
        var i = (StatItem)Stuff.DictionaryFind(gridItemByGridItemTag, key, null);
        if (i == null)
        {
          // This is a new stat we havent seen, add a new item for it
          i = new StatItem(key, category);
          // The group is set only when a row is created; reused rows keep the group they already
          // have.
          i.Group = grp;
          newItemList.Add(i);
        }
        // The Stat is replaced on every pass, so reused rows show the latest values.
        i.Stat = stat;

        //We touch stuff in the gridItem that we havent seen before
        i.TouchToken = (int)token;
        i.Dirty = true;
      }
    }

    /// <summary>
    /// Holds one list row; its Tag is the "name:category" key PopulateB uses to find the row again.
    /// </summary>
    class StatItem : ListViewIfaItem, IComparable
    {
      public readonly string Source;
      public Stats.Stat Stat;

      public StatItem(string id, string source)
      {
        Tag = id;
        this.Source = source;
      }

      /// <summary>
      /// Answers only the "Value", "Name" and "Group" columns; any other field name yields null and
      /// false.
      /// </summary>
      public override bool FieldGet(string FieldName, out object Val)
      {
        switch (FieldName)
        {
          #region
          case "Value":
            Val = this.Stat.Val;
            return true;
          case "Name":
            Val = this.Stat.Name;
            return true;
          case "Group":
            Val = this.Source;
            return true;
          #endregion
          default:
            Val = null;
            return false;
        }
      }

      public override string ToString()
      {
        return string.Format("Group={0}, Value={1}, Name={2}, Stat={3}", Source, Stat.Val, Stat.Name, Stat);
      }

      #region IComparable Members

      /// <summary>
      /// Orders rows by Source, then by Stat.Name; a null or non-StatItem argument throws
      /// ArgumentException.
      /// </summary>
      public int CompareTo(object obj)
      {
        var o = obj as StatItem;
        if (o == null)
        {
          throw new System.ArgumentException();
        }
        int r = Source.CompareTo(o.Source);
        if (r == 0)
        {
          r = Stat.Name.CompareTo(o.Stat.Name);
        }
        return r;
      }

      #endregion
    }
  }


}
