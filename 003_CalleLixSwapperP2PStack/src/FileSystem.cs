/*
 * Keeps a local index of transfers, both complete files and partial downloads, and answers
 * searches against it. File names reach a queue through AddFiles, AddFile and the file change
 * tracker. The walker thread started by Run loads saved transfer records, turns queued file IDs
 * into Transfer objects and orders them in a sorted list. It then maps each transfer and appends
 * an XML node for it to IndexDoc. Match turns a Query into an XPath expression, selects nodes from
 * IndexDoc and maps them back to transfers through FileSourceByXmlIndexNodeMap. Views derived from
 * TransferList and the route table are rebuilt lazily after changes to TransferList clear them
 * under mItems; Run must come before Save, since it creates the transfer database.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;

using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.TransferStuff;


namespace CalleLix.Swapper.P2PStack
{
  /// <summary>
  /// Serves files on behalf of the ServentManager passed to the constructor, which supplies its ID,
  /// endpoint, friendly name, storage and statistics.
  /// </summary>
  public class FileSystem : BaseFileServer, CalleLix.Swapper.P2PStack.Interfaces.IFileSystem
  {
    #region -= Vs =-

    public sealed class Vs
    {
      private Vs() { }
      /// <summary>
      /// Copied into each instance's MinSubstring field by that field's initializer, so changing it
      /// affects only instances built afterwards; CurrentRouteTable passes the instance value to
      /// AddPhrase.
      /// </summary>
      static public int MinSubstring = 4;
    }
    #endregion
    #region -= interfaces =-

    /// <summary>
    /// Shape of the items returned by Match and FindByID; Size is redeclared with new, so a Size
    /// lookup through IItem resolves to this member.
    /// </summary>
    internal interface IItem : Interfaces.ILocalFileSource, Interfaces.IWebItem
    {
      void Map();
      bool IsReady { get; }
      bool IsShared { get; }
      new long Size { get; }
    }
    #endregion
    #region -= events =-

    public class TranslateQueryEventArgs : EventArgs
    {
      public Query Query;
      public string XPath;
    }
    public delegate void TranslateQueryEventHandler(object sender, TranslateQueryEventArgs args);
    public event TranslateQueryEventHandler TranslateQuery;
    protected virtual void OnTranslateQuery(TranslateQueryEventArgs args)
    {
      try
      {
        var urn = args.Query.URN;
        if (urn != null && !urn.IsFilter)
        {
          args.XPath = String.Format(TranslateQueryNameUrnFormat, XPathLiteral(Convert.ToString(urn.Urn)));
        }
        else if (0 == args.Query.Keywords.Length)
          throw new P2PStackException("No keywords");
        else
        {
          string[] literals = args.Query.Keywords.Select(k => XPathLiteral(Convert.ToString(k))).ToArray();
          string kwds = Format.List(literals, " and ", TranslateQueryNameContainsFormat);
          args.XPath = String.Format("//*[{0}]", kwds);
        }
        // Handlers see the default XPath already set, so they can refine it or overwrite it
        // completely.
        if (null != TranslateQuery) TranslateQuery(this, args);
      }
      catch (Exception e)
      {
        throw new P2PStackException("Translate Query Problem", e);
      }
    }
    /// <summary>
    /// XPath 1.0 string literals have no escape character, so the quote type is chosen to suit the
    /// value. A value holding both kinds of quote is split and joined with concat; for example,
    /// a'b"c becomes concat('a',"'",'b"c'). A null value becomes ''.
    /// </summary>
    private static string XPathLiteral(string value)
    {
      if (null == value) value = String.Empty;
      if (value.IndexOf('\'') < 0) return "'" + value + "'";
      if (value.IndexOf('"') < 0) return "\"" + value + "\"";
      return "concat('" + value.Replace("'", "',\"'\",'") + "')";
    }
    public class IndexSourceEventArgs : EventArgs
    {
      public CalleLix.Swapper.P2PStack.Interfaces.IFileSource FileSource;
      public XmlNode Node;
    }
    public delegate void IndexSourceEventHandler(object sender, IndexSourceEventArgs args);
    public event IndexSourceEventHandler IndexSource;
    /// <summary>
    /// Writes the searchable data into a node that must belong to IndexDoc: a lowercased
    /// FileInfo.Name attribute and one FileInfo.URN child per URN. Handlers then add their own
    /// data. Their exceptions are swallowed, so a failing handler does not stop the walker from
    /// indexing.
    /// </summary>
    protected virtual void OnIndexSource(IndexSourceEventArgs args)
    {
      var f = args.FileSource;
      var attr = args.Node.OwnerDocument.CreateAttribute("FileInfo.Name");
      attr.Value = f.Name.ToLower();
      args.Node.Attributes.Append(attr);
      foreach (var urn in f.Urns)
      {
        var n = args.Node.OwnerDocument.CreateElement("FileInfo.URN");
        n.InnerText = urn;
        args.Node.AppendChild(n);
      }
      args.Node.Attributes.Append(attr);
      if (null != IndexSource) try { IndexSource(this, args); }
      catch (Exception) { }
    }
    /// <summary>
    /// Attributes starts as Normal, and PlaceSharedFileInCorrectFolder applies it to the moved file
    /// only when a handler or OnGetSaveLocation has changed it.
    /// </summary>
    public class GetSaveLocationEventArgs : EventArgs
    {
      public readonly string Name;
      public Transfer.SaveLocation SaveLocation;
      public string SaveFolderSpecific;
      public string DestinationPath;
      public FileAttributes Attributes;
      public GetSaveLocationEventArgs(string Name, Transfer.SaveLocation SaveLocation, string SaveFolderSpecific)
      {
        this.Name = Name;
        this.SaveLocation = SaveLocation;
        this.SaveFolderSpecific = SaveFolderSpecific;
        Attributes = FileAttributes.Normal;
      }
    }
    public delegate void GetSaveLocationEventHandler(object sender, GetSaveLocationEventArgs e);
    public event GetSaveLocationEventHandler GetSaveLocation;
    /// <summary>
    /// Builds the default destination under PathComplete. For example, Name a.jpg with Playlists
    /// gives PathComplete\Playlists\a.jpg, and Thumbnails also adds Hidden. Specified uses
    /// SaveFolderSpecific as the whole path, without adding Name, and throws if it is empty. Any
    /// other enum value leaves DestinationPath null unless a handler sets it.
    /// </summary>
    protected virtual void OnGetSaveLocation(GetSaveLocationEventArgs e)
    {
      switch (e.SaveLocation)
      {
        case Transfer.SaveLocation.Thumbnails:
          e.DestinationPath = Stuff.ConcatPaths(PathComplete, @"Thumbnails\" + e.Name);
          e.Attributes |= FileAttributes.Hidden;
          break;
        case Transfer.SaveLocation.Playlists:
          e.DestinationPath = Stuff.ConcatPaths(PathComplete, @"Playlists\" + e.Name);
          break;
        case Transfer.SaveLocation.ServerListing:
          e.DestinationPath = Stuff.ConcatPaths(PathComplete, @"Server Listings\" + e.Name);
          break;
        case Transfer.SaveLocation.Default:
          e.DestinationPath = Stuff.ConcatPaths(PathComplete, e.Name);
          break;
        case Transfer.SaveLocation.Specified:
          if (Stuff.StringHasNoData(e.SaveFolderSpecific)) throw new ArgumentException("SaveLocation == Specified but no Location was given");
          e.DestinationPath = e.SaveFolderSpecific;
          break;
      }
      if (null != GetSaveLocation) GetSaveLocation(this, e);
    }
    #endregion
    #region -= data =-

    private Transfer.TransferEventHandler DownloadComplete_p;
    /// <summary>
    /// Synchronized accessors on an instance member lock this object, so concurrent subscribe and
    /// unsubscribe calls do not lose handlers.
    /// </summary>
    public event Transfer.TransferEventHandler DownloadComplete
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { DownloadComplete_p += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { DownloadComplete_p -= value; }
    }
    /// <summary>
    /// Wraps the single transfer in an array for the event args; handler exceptions are published
    /// rather than passed back to the caller.
    /// </summary>
    public void FireDownloadComplete(Transfer t)
    {
      try
      {
        if (null != DownloadComplete_p) DownloadComplete_p(this, new Transfer.TransferEventArgs(new Transfer[] { t }));
      }
      catch (Exception e) { ExceptionManager.Publish(e); }
    }

    /// <summary>
    /// Raised only from TimerThreadItemDataChanged, carrying every change queued since the previous
    /// tick.
    /// </summary>
    public event Transfer.TransferEventHandler ItemDataChanged;

    /// <summary>
    /// Source of the servent ID, endpoint, friendly name, storage and statistics used throughout
    /// this class.
    /// </summary>
    public readonly ServentManager serventManager;

    protected readonly FileChangeTracker FileChangeTracker;
    private ThumbnailManager ThumbnailManager_p;
    internal TransferDatabase tdb;

    public int MinSubstring = Vs.MinSubstring;

    /// <summary>
    /// Synchronized queue of LocalFileIDs; AddFiles fills it from any thread, and only the walker
    /// drains it.
    /// </summary>
    protected readonly Queue LfidsToBeIndexed = Queue.Synchronized(new Queue());
    /// <summary>
    /// Keyed by size, negated for transfers that do not need local metadata, and kept in ascending
    /// key order. Index 0 is therefore taken first. For example, sizes 500 (no metadata), 20 (no
    /// metadata) and 10 (needs metadata) get keys -500, -20 and 10, and are indexed in that order.
    /// </summary>
    protected readonly SortedList OrderedTransfersToBeIndexedList = SortedList.Synchronized(new SortedList());
    /// <summary>
    /// Set once, when the first pass empties the queue and startup cleanup is finished; it is never
    /// reset.
    /// </summary>
    private readonly ManualResetEvent WalkInitialRun_p = new ManualResetEvent(false);
    private Boolean WalkInitialRunSignalled = false;
    /// <summary>
    /// Auto-reset, so one Set wakes the walker from a single wait; the walker also wakes by itself
    /// after one second.
    /// </summary>
    protected readonly AutoResetEvent WalkWakeup = new AutoResetEvent(false);

    /// <summary>
    /// Held as reader while the route table is refilled from ReadyItems.
    /// </summary>
    protected ReaderWriterLock rwl = new ReaderWriterLock();

    /// <summary>
    /// Tried with a zero timeout, so only one thread refills the route table at a time and other
    /// callers do not wait.
    /// </summary>
    private DbgMutex mCRT = new DbgMutex();
    /// <summary>
    /// Stale marks that the table needs refilling; Ticks is when it was last refilled, used for the
    /// 120 second limit.
    /// </summary>
    protected bool CurrentRouteTableStale = false;
    protected int CurrentRouteTableTicks = Environment.TickCount;
    private readonly RouteTable CurrentRouteTable_p
      = new RouteTable(
            RouteTable.Vs.Infinity,
            RouteTable.Vs.TableLength,
            new Stats()
            );

    /// <summary>
    /// Guards TransferList scans and the cached views built from it (IdObjectMap, PendingItems,
    /// Items) as well as Download.
    /// </summary>
    protected DbgMutex mItems = new DbgMutex();
    protected readonly ArrayListWithEvents TransferList = new ArrayListWithEvents();
    private readonly DbgMutex FireItemDataLock = new DbgMutex();
    /// <summary>
    /// Changes gathered by FireItemDataChangedEvent until the timer callback raises them as one
    /// event.
    /// </summary>
    private readonly ArrayList CachedItemDataChanges = new ArrayList();

    internal static readonly IItem[] NoItems = new IItem[0];
    /// <summary>
    /// Both stay -1 until IdObjectMap is first built, and after that reflect its last build.
    /// </summary>
    private int NumSharedFiles_p = -1;
    private long NumSharedBytes_p = -1;
    private Hashtable IdObjectMap_p = null;

    /// <summary>
    /// The defaults are relative to the current directory at construction; the directories are
    /// created when Run assigns them through the property setters.
    /// </summary>
    private String PathComplete_p = Stuff.ConcatPaths(Environment.CurrentDirectory, @"Transfers\Datafiles");
    private String PathPartials_p = Stuff.ConcatPaths(Environment.CurrentDirectory, @"Transfers\Partials");
    private String PathTinfo_p = Stuff.ConcatPaths(Environment.CurrentDirectory, @"Transfers\Tinfos");

    /// <summary>
    /// Holds a root FileSources element with one FileSource child per indexed transfer; the walker
    /// and Match both lock it.
    /// </summary>
    protected readonly XmlDocument IndexDoc;
    protected readonly IDictionary FileSourceByXmlIndexNodeMap = new Hashtable();

    private readonly string TranslateQueryNameContainsFormat = String.Format("contains(@{0},{1})", "FileInfo.Name", "{0}");
    private readonly string TranslateQueryNameUrnFormat = String.Format("//*[{0}={1}]", "FileInfo.URN", "{0}");
    #endregion

    /// <summary>
    /// Wires TransferList add and remove events so that any change clears the cached views, and
    /// hooks the change tracker so edits to tracked files re-index them. It also registers the
    /// timer callback that flushes batched change events. No thread starts here; Run starts the
    /// walker.
    /// </summary>
    public FileSystem(ServentManager serventManager)
    {
      IndexDoc = new XmlDocument();
      IndexDoc.AppendChild(IndexDoc.CreateElement("FileSources"));
      fileSourceGetter = new FieldApplicatorListGetter(TransferList);
      fileSourceGetter.ItemsAdded += new Stuff.CollectionEventHandler(fileSourceGetter_ItemsChanged);
      fileSourceGetter.ItemsRemoved += new Stuff.CollectionEventHandler(fileSourceGetter_ItemsChanged);
      this.serventManager = serventManager;
      FileChangeTracker = new FileChangeTracker();
      FileChangeTracker.Changed += new FileSystemEventHandler(FileChangeTracker_Changed);
      FileChangeTracker.Deleted += new FileSystemEventHandler(FileChangeTracker_Deleted);
      FileChangeTracker.Renamed += new RenamedEventHandler(FileChangeTracker_Renamed);
      ServentBase.TimerThread.Add(new TimerThread.TimerThreadCallback(TimerThreadItemDataChanged), 0);
    }
    #region -= dispose =-

    protected override void Dispose2()
    {
      if (null != ThumbnailManager_p) ThumbnailManager_p.Dispose();
      base.Dispose2();
    }
    #endregion
    #region -= data model code =-

    /// <summary>
    /// A state change of one transfer is handled the same way as that transfer being added to or
    /// removed from the list.
    /// </summary>
    internal void TransferStateChanged(Transfer sender, Transfer.StateChangedEventArgs e) { this.fileSourceGetter_ItemsChanged(sender, new Stuff.CollectionEventArgs(new Transfer[] { sender })); }
    /// <summary>
    /// Nulls the three caches under mItems so the next read rebuilds them from TransferList. It
    /// marks the route table stale without forcing it, so the table is refilled once the queue is
    /// empty or 120 seconds have passed. It then queues the changed items for ItemDataChanged.
    /// </summary>
    private void fileSourceGetter_ItemsChanged(object sender, Stuff.CollectionEventArgs e)
    {
      mItems.WaitOne();
      try
      {
        PendingItems_p = null;
        Items_p = null;
        IdObjectMap_p = null;
        CurrentRouteTableReset(false);
        FireItemDataChangedEvent(e.Items);
      }
      finally { mItems.ReleaseMutex(); }
    }
    /// <summary>
    /// Nothing is queued when there is no ItemDataChanged subscriber at the time of the call, so
    /// those changes are never reported later.
    /// </summary>
    internal void FireItemDataChangedEvent(ICollection changes)
    {
      if (null == changes || null == ItemDataChanged) return;
      FireItemDataLock.WaitOne();
      try
      {
        CachedItemDataChanges.AddRange(changes);
      }
      finally
      {
        FireItemDataLock.ReleaseMutex();
      }
    }
    /// <summary>
    /// Raises one ItemDataChanged event with everything gathered so far. The buffer is cleared in
    /// finally, so changes whose handler threw are dropped instead of being sent again. Exceptions
    /// are published, and the callback returns true on every tick.
    /// </summary>
    private bool TimerThreadItemDataChanged(int tc, object state)
    {
      try
      {
        if (CachedItemDataChanges.Count != 0)
        {
          try
          {
            FireItemDataLock.WaitOne();
            ItemDataChanged(this, new Transfer.TransferEventArgs(CachedItemDataChanges));
          }
          finally
          {
            CachedItemDataChanges.Clear();
            FireItemDataLock.ReleaseMutex();
          }
        }
      }
      catch (Exception e) { ExceptionManager.Publish(e); }
      return true;
    }
    public override string ToString()
    {
      var sb = new System.Text.StringBuilder();
      sb.AppendFormat("<FileSystem qItems=\"{0}\" >\n", LeftToBeIndexed);
      sb.Append("\t<Indicees>\n");
      sb.Append("\t</Indicees>\n");
      sb.Append("</FileSystem>");
      return sb.ToString();
    }
    #endregion

    private Thread tWalk;
    /// <summary>
    /// The second call throws because tWalk is already set. Assigning each path to itself runs
    /// PathSet, which creates the directory; PathTinfo must exist before the TransferDatabase is
    /// built. The walker runs in a single-threaded apartment.
    /// </summary>
    public void Run()
    {
      if (null != tWalk) throw new SingleCallException("Run can only be called once");
      PathComplete = PathComplete;
      PathPartials = PathPartials;
      PathTinfo = PathTinfo;
      tdb = new TransferDatabase(this, PathTinfo);
      ThumbnailManager_p = new ThumbnailManager(this, serventManager.MyStorage);
      tWalk = Stuff.ThreadCreate(Walk, "File System Walker", true, false);
      tWalk.SetApartmentState(ApartmentState.STA);
      tWalk.Start();
    }
    #region -= IWebHandlers =-

    /// <summary>
    /// Before Run creates the thumbnail manager, this returns WebHandlerBase.None.
    /// </summary>
    public IWebHandler[] WebHandlers
    {
      get
      {
        if (null != ThumbnailManager) return new IWebHandler[] { ThumbnailManager };
        return WebHandlerBase.None;
      }
    }
    public ThumbnailManager ThumbnailManager { [DebuggerStepThrough] get { return ThumbnailManager_p; } }
    #endregion
    // These are called to serialize
    #region -= Save =-

    public void Save()
    {
      // Writes every transfer in TransferList through the transfer database; tdb is assigned only
      // in Run.
      tdb.SaveAll(TransferList);
    }
    #endregion

    #region -= Index Maintenance =-

    /// <summary>
    /// Counts only transfers already in the sorted list; LocalFileIDs still waiting in
    /// LfidsToBeIndexed are not included.
    /// </summary>
    public int LeftToBeIndexed { get { return OrderedTransfersToBeIndexedList.Count; } }
    /// <summary>
    /// Registers the path with the change tracker so later edits re-index it, then adds the
    /// transfer to the sorted list. When Signal is true, the walker is woken; the walker itself
    /// passes false because it is already running. Example: two 100-byte files that need no
    /// metadata get keys -100 and -101.
    /// </summary>
    internal void AddTransfer(Transfer t, bool Signal)
    {
      FileChangeTracker.Add(t.lfid.FullName);
      long sz = t.Size;
      sz *= t.NeedsToCreateLocalMetaData ? 1 : -1;
      // A file of a size already queued takes the next free key instead of replacing that file.
      while (null != OrderedTransfersToBeIndexedList[sz] && t != OrderedTransfersToBeIndexedList[sz]) sz += 0 < sz ? 1 : -1;
      OrderedTransfersToBeIndexedList[sz] = t;
      if (Signal) { WalkWakeup.Set(); }
    }
    /// <summary>
    /// Zero-length files are never indexed; subclasses may narrow this further.
    /// </summary>
    protected virtual bool CanBeIndexed(LocalFileID lfid)
    {
      return 0 < lfid.Length;
    }
    /// <summary>
    /// Only queues work; the walker creates and indexes the transfers. Files rejected by
    /// CanBeIndexed are dropped silently. If a constructor throws partway, the exception is
    /// published and the rest of the names are skipped. Names queued before the failure are still
    /// picked up on the walker's one-second wake.
    /// </summary>
    public void AddFiles(string[] filenames)
    {
      try
      {
        int cAdded = 0;
        foreach (var filename in filenames)
        {
          LocalFileID t = new LocalFileID(filename);
          if (CanBeIndexed(t))
          {
            LfidsToBeIndexed.Enqueue(t);
            cAdded++;
          }
        }
        if (0 < cAdded) WalkWakeup.Set();
      }
      catch (Exception e) { ExceptionManager.Publish(e); }
    }
    public void AddFile(String Filename)
    {
      AddFiles(new string[] { Filename });
    }
    /// <summary>
    /// Exceptions are swallowed so a bad path does not disturb the change tracker's event delivery.
    /// </summary>
    internal void FileChangeTracker_Deleted(Object source, FileSystemEventArgs e)
    {
      try
      {
        RemoveItemLocal(e.FullPath);
      }
      catch (Exception) { }
    }
    /// <summary>
    /// Tracking stops before removal, so IsStillShared is false for this path from then on.
    /// </summary>
    public void RemoveFile(string fullName)
    {
      FileChangeTracker.Remove(fullName);
      RemoveItemLocal(fullName);
    }
    /// <summary>
    /// The transfer at the old path is removed and the new path is queued as a fresh file.
    /// </summary>
    private void FileChangeTracker_Renamed(Object source, RenamedEventArgs e)
    {
      try
      {
        RemoveItemLocal(e.OldFullPath);
        AddFile(e.FullPath);
      }
      catch (Exception) { }
    }
    /// <summary>
    /// Removing and re-queuing makes the walker build a new transfer from the file's current
    /// contents.
    /// </summary>
    private void FileChangeTracker_Changed(Object source, FileSystemEventArgs e)
    {
      try
      {
        RemoveItemLocal(e.FullPath);
        AddFile(e.FullPath);
      }
      catch (Exception) { }
    }
    /// <summary>
    /// Match, run with a query built from the file name, narrows the candidates. The full path is
    /// then compared case-insensitively among ready matches. Removing from TransferList fires
    /// ItemsRemoved, which clears the caches. Every failure is swallowed.
    /// </summary>
    protected void RemoveItemLocal(string FullPath)
    {
      try
      {
        var lfs = Match(new Query(System.IO.Path.GetFileName(FullPath))).FirstOrDefault(m => m.IsReady && 0 == string.Compare(m.FullName, FullPath, true));
        if (lfs == null) return;
        if (TransferList.Contains(lfs))
          TransferList.Remove(lfs);
        lfs.Delete();
      }
      catch (Exception) { }
    }
    /// <summary>
    /// A file counts as shared only while the change tracker still tracks its path; any exception
    /// counts as not shared.
    /// </summary>
    protected bool IsStillShared(Interfaces.ILocalFileSource i)
    {
      try { return FileChangeTracker.Contains(i.FullName); }
      catch (Exception) { }
      return false;
    }
    #endregion
    #region -= WalkInitialRun =-

    /// <summary>
    /// Lets callers block until the first full pass, including the startup cleanup, is done.
    /// </summary>
    public WaitHandle WalkInitialRun { get { return WalkInitialRun_p; } }
    #endregion
    #region -= WalkQueueEmpty =-

    /// <summary>
    /// Raised when a pass leaves the sorted list empty, if that pass indexed something or on the
    /// first such pass.
    /// </summary>
    public event EventHandler WalkQueueEmpty;
    #endregion
    #region -= Walk =-

    /// <summary>
    /// Any exception escaping Walk2 is published, and the walker thread then ends.
    /// </summary>
    private void Walk()
    {
      try { Walk2(); }
      catch (Exception e) { ExceptionManager.Publish(e); }
    }
    /// <summary>
    /// FoundMap records every LocalFileID ever dequeued, so a repeat is skipped for the life of the
    /// thread. NotFound holds complete transfers from saved records whose file has not yet been
    /// queued again. Indexed collects newly indexed transfers until they are moved into
    /// TransferList.
    /// </summary>
    private void Walk2()
    {
      IDictionary FoundMap = new Hashtable();
      IDictionary NotFound = new Hashtable();

      var wfe = new IndexSourceEventArgs();

      int StartTicks;
      int cProblems = 0;

      // Pull in all prev transfers
      StartTicks = Environment.TickCount;
      Transfer[] ts = tdb.Load();
      StartTicks = Environment.TickCount - StartTicks;
      DebugMessages.WriteLine("It took {0}ms to load {1} pending tinfo files", StartTicks, ts.Length);

      StartTicks = Environment.TickCount;
      // A complete transfer is kept only if its file still exists and a fresh LocalFileID of that
      // file equals the saved one. An incomplete one is kept unless flagged DeleteAfterDownload.
      // Every rejected transfer, including one in an unexpected state, is deleted and counted.
      foreach (var t in ts)
      {
        try
        {
          switch (t.State)
          {
            case Interfaces.FileSourceState.Complete:
              // When two records name the same LocalFileID, the first stays in NotFound and the
              // later one is deleted.
              if (NotFound.Contains(t.lfid)) throw new P2PStackException(String.Format("Already have a tinfo for this lfid = {0}", t.lfid));
              if (!File.Exists(t.lfid.FullName)) throw new P2PStackException("Corresponding file for this transfer no longer exists");
              if (!new LocalFileID(t.lfid.FullName).Equals(t.lfid)) throw new P2PStackException("LFID file for this transfer does not match");
              NotFound[t.lfid] = t;
              break;
            case Interfaces.FileSourceState.Incomplete:
              if (Stuff.FlagAny(t.DownloadAttributes, Interfaces.DownloadAttributes.DeleteAfterDownload)) throw new P2PStackException("Rule states this item must have been downloaded in the last session");
              // Incomplete transfers go straight into TransferList and are never added to the XML
              // index.
              TransferList.Add(t);
              break;
            default: throw new P2PStackException(String.Format("Was in unexpected state={0}", t.State));
          }
        }
        catch (Exception)
        {
          cProblems++;
          t.Delete();
        }
      }
      StartTicks = Environment.TickCount - StartTicks;
      DebugMessages.WriteLine("It took {0}ms to load {1} pending tinfo files and {2} complete tinfo files. {3} files had issues.", StartTicks, TransferList.Count, NotFound.Count, cProblems);

      IDictionary Indexed = new Hashtable();

      // Do the dirty
      for (int WalkCount = 0; ; WalkCount++)
      {
        // Becomes true once anything is taken from the sorted list during this pass, which
        // controls whether WalkQueueEmpty is raised.
        bool forceUpdates = false;
        StartTicks = Environment.TickCount;
        try
        {
          // Built at most once per pass, as a snapshot of TransferList taken under
          // Transfer.mFinalize.
          IDictionary TransfersByLfid = null;
          while (0 != LfidsToBeIndexed.Count)
          {
            var lfid = (LocalFileID)LfidsToBeIndexed.Dequeue();
            // Insure we don't try to insert this multiple times
            if (FoundMap.Contains(lfid)) continue;
            FoundMap[lfid] = null;

            // Check if we loaded a tinfo for this already
            Transfer item;
            // A complete transfer from the previous session is reused for its file instead of
            // building a new one; its lfid is replaced with the newly queued instance.
            if (NotFound.Contains(lfid))
            {
              item = (Transfer)NotFound[lfid];
              item.lfid = lfid;
              NotFound.Remove(lfid);
            }
            else
            {
              Transfer.mFinalize.WaitOne();
              try
              {
                if (null == TransfersByLfid)
                {
                  TransfersByLfid = new Hashtable(TransferList.Count);
                  foreach (Transfer existing in TransferList)
                    TransfersByLfid[existing.lfid] = existing;
                }
                // The file already has a transfer in the list, so nothing is added; the finally
                // block still releases mFinalize on continue.
                if (TransfersByLfid.Contains(lfid)) continue;
              }
              finally { Transfer.mFinalize.ReleaseMutex(); }
              // No saved record and no existing transfer: a new Transfer is built for the file.
              item = new Transfer(this, lfid.FullName);
            }
            AddTransfer(item, false);
          }

          // Check the OrderedTransfersToBeIndexed list
          while (0 != OrderedTransfersToBeIndexedList.Count)
          {
            // Route Table is going to change
            forceUpdates = true;
            Transfer ti;
            lock (OrderedTransfersToBeIndexedList.SyncRoot)
            {
              // Locking SyncRoot makes read-then-remove one step with respect to AddTransfer calls
              // on other threads.
              ti = (Transfer)OrderedTransfersToBeIndexedList.GetByIndex(0);
              OrderedTransfersToBeIndexedList.RemoveAt(0);
            }

            // A transfer whose ID is already in IdObjectMap, or already in this batch, is a
            // duplicate and is deleted rather than indexed twice.
            var indexedItem = FindByID(ti.ID);
            if (indexedItem != null || Indexed.Contains(ti.ID))
            {
              DebugMessages.WriteLine("This lfid has already been indexed {0}", indexedItem);
              ti.Delete();
            }
            else
            {
              try
              {
                // MapItem maps only complete transfers; a transfer that is not ready afterwards is
                // deleted by the catch block.
                MapItem(ti);
                if (!ti.IsReady) throw new P2PStackException("Not ready");
                Indexed[ti.ID] = ti;

                wfe.FileSource = ti;
                // The node is filled and appended under the same lock that Match uses, so searches
                // never see a half-built entry.
                lock (IndexDoc)
                {
                  wfe.Node = IndexDoc.CreateElement("FileSource");
                  OnIndexSource(wfe);
                  IndexDoc.DocumentElement.AppendChild(wfe.Node);
                  FileSourceByXmlIndexNodeMap[wfe.Node] = ti;
                }

                // Indexed.Count % 25 == 24 first holds when the 24th item is added, and the batch
                // restarts from empty after clearing. New items therefore become visible in
                // batches of 24 while a long queue is processed.
                if (24 == (Indexed.Count % 25))
                {
                  // AddRange fires ItemsAdded, which clears the caches, so FindByID and searches
                  // see the batch.
                  TransferList.AddRange(Indexed.Values);
                  Indexed.Clear();
                }
              }
              catch (Exception)
              {
                ti.Delete();
              }
            }
          }
        }
        catch (Exception e) { ExceptionManager.Publish(e); }
        // Moves whatever remains into the list on every pass, including after an exception.
        TransferList.AddRange(Indexed.Values);
        Indexed.Clear();

        if (0 == LeftToBeIndexed)
        {
          if (null != WalkQueueEmpty && (forceUpdates || !WalkInitialRunSignalled))
          {
            try { WalkQueueEmpty(this, EventArgs.Empty); }
            catch (Exception) { }
          }
          // First time only: stale complete records whose file never came back are deleted. Files
          // under PathPartials that no pending transfer claims are also deleted, each failure only
          // being logged. The initial-run signal is set last.
          if (!WalkInitialRunSignalled)
          {
            // Things that get left in NotFound are Transfers that never resolved themselves and should be deleted
            foreach (Transfer t in NotFound.Values) t.Delete();
            NotFound.Clear();

            // Paths are compared case-insensitively.
            var claimedPartials = CollectionsUtil.CreateCaseInsensitiveHashtable();
            foreach (Transfer t in PendingItems)
              if (!Stuff.StringHasNoData(t.FullName)) claimedPartials[t.FullName] = true;
            foreach (string partial in Stuff.GetMatchingFiles(PathPartials, "", true))
            {
              if (claimedPartials.Contains(partial)) continue;
              try
              {
                DebugMessages.WriteLine("FileSystem::Deleting unclaimed partial file = {0} with {1}", partial, Format.FileSize(new FileInfo(partial).Length));
                Stuff.FileDelete(partial);
              }
              catch (Exception e)
              {
                DebugMessages.WriteException(e, String.Format("Problem deleting file {0}", partial));
              }
            }

            WalkInitialRunSignalled = true;
            WalkInitialRun_p.Set();
          }
        }
        StartTicks = Environment.TickCount - StartTicks;
        // Only passes slower than 20 ms are logged.
        if (StartTicks > 20)
        {
          DebugMessages.WriteLine("WalkCount {0} took {1} ms", WalkCount, StartTicks);
        }

        if (0 == LeftToBeIndexed)
        {
          // With nothing left in the sorted list, the walker sleeps up to one second or until
          // woken; otherwise it loops straight away.
          WalkWakeup.WaitOne(1000, true);
        }
      }
    }
    #endregion

    #region -= Maint Routines =-

    /// <summary>
    /// Force sets the last-refill tick to 0, so the age test passes whenever Environment.TickCount,
    /// read as unsigned, exceeds 120000.
    /// </summary>
    protected void CurrentRouteTableReset(bool Force)
    {
      CurrentRouteTableStale = true;
      if (Force) CurrentRouteTableTicks = 0;
    }
    /// <summary>
    /// A stale table is refilled only when the sorted list is empty or 120 seconds have passed
    /// since the last refill. The unsigned cast keeps the age right across TickCount wrap: from
    /// int.MaxValue-1000 to int.MinValue+1000 it reads 2001. Other callers get the same table
    /// object.
    /// </summary>
    public RouteTable CurrentRouteTable
    {
      get
      {
        RouteTable rt = CurrentRouteTable_p;
        if (CurrentRouteTableStale)
        {
          if (0 == LeftToBeIndexed || unchecked((uint)(Environment.TickCount - CurrentRouteTableTicks)) > 120000)
          {
            if (mCRT.WaitOne(0, false))
            {
              rwl.AcquireReaderLock(-1);
              try
              {
                // Only shared, ready transfers contribute: the name as a phrase using
                // MinSubstring, and each URN as a word.
                rt.Clear();
                foreach (var t in ReadyItems.Cast<Transfer>())
                {
                  if (t.IsShared)
                  {
                    rt.AddPhrase(t.Name, MinSubstring);
                    foreach (string urn in t.Urns) rt.AddWord(urn);
                  }
                }
                rt.IsValid = true;
                rt.FireRoutesSucessfullyApplied();
                CurrentRouteTableTicks = Environment.TickCount;
                // Stale is cleared only after a successful refill, so an exception leaves it set
                // and the next read tries again.
                CurrentRouteTableStale = false;
              }
              catch (Exception e) { ExceptionManager.Publish(e); }
              finally
              {
                rwl.ReleaseReaderLock();
              }
              mCRT.ReleaseMutex();
            }
          }
        }
        return rt;
      }
    }

    /// <summary>
    /// Only complete transfers are mapped; time and call counts go into the transfer statistics.
    /// </summary>
    protected void MapItem(Transfer transfer)
    {
      if (transfer.State != Interfaces.FileSourceState.Complete) return;
      int StartTicks = Environment.TickCount;
      transfer.Map();
      Transfer.Vs.stats.Increment("Map Ticks", Environment.TickCount - StartTicks);
      Transfer.Vs.stats.Increment("Map Calls", 1);
    }

    #endregion

    #region -= Match =-

    /// <summary>
    /// Per-thread buffers, so concurrent Match calls on different threads never share them.
    /// ThreadStatic fields are initialized lazily in Match, because a field initializer would run
    /// on only one thread.
    /// </summary>
    [ThreadStatic]
    private static TranslateQueryEventArgs TranslateArgs;
    [ThreadStatic]
    private static ArrayList TempMatchCache;
    /// <summary>
    /// A null query returns every ready item. Otherwise the XPath from OnTranslateQuery selects
    /// nodes, and each node is mapped back to its transfer. Results are filtered by sharing and
    /// extension, and every returned item gets its hit count increased. The finally block records
    /// statistics and empties the buffers.
    /// </summary>
    internal IItem[] Match(Query q)
    {
      var start = Environment.TickCount;
      try
      {
        // Both buffers are created together, so a null TempMatchCache means TranslateArgs is also
        // unset.
        if (null == TempMatchCache) { TempMatchCache = new ArrayList(); TranslateArgs = new TranslateQueryEventArgs(); }
        if (null == q)
        {
          TempMatchCache.AddRange(ReadyItems);
          return (IItem[])TempMatchCache.ToArray(typeof(IItem));
        }
        TranslateArgs.Query = q;
        TranslateArgs.XPath = null;
        OnTranslateQuery(TranslateArgs);
        XmlNodeList nodes;
        // Count reads the whole selection, so it is taken while the walker's changes wait.
        lock (IndexDoc)
        {
          nodes = IndexDoc.SelectNodes(TranslateArgs.XPath);
          if (0 == nodes.Count) return NoItems;
        }
        TempMatchCache.Clear();
        // Walking backwards returns the most recently indexed entries first.
        for (int i = nodes.Count - 1; 0 <= i; i--)
        {
          var ti = (Transfer)FileSourceByXmlIndexNodeMap[nodes[i]];
          if (q.ReturnNonSharedItems || ti.IsShared)
          {
            if (q.IsExtensionFilterMatch(ti))
            {
              TempMatchCache.Add(ti);
              // Each returned item's Usage.HitCount field is increased by one.
              FieldApplicator.FieldIncrement(ti, "Usage.HitCount", 1);
            }
          }
        }
        return 0 == TempMatchCache.Count ? NoItems : (IItem[])TempMatchCache.ToArray(typeof(IItem));
      }
      finally
      {
        start = Environment.TickCount - start;
        serventManager.stats.Increment(0 == TempMatchCache.Count ? "FileSystem Queries No Hits" : "FileSystem Queries with Hits", 1);
        serventManager.stats.Increment("FileSystem Hits", TempMatchCache.Count);
        serventManager.stats.Increment("FileSystem Ticks", start);
        // Emptied after every call, so the buffer keeps no references between searches on this
        // thread.
        TempMatchCache.Clear();
        TranslateArgs.XPath = null;
        TranslateArgs.Query = null;
      }
    }
    #endregion

    #region Field Tricks

    /// <summary>
    /// Handlers may supply a value by setting val and valIsValid through the ref parameters.
    /// </summary>
    public delegate void FieldGetInterceptEventHandler(CalleLix.Swapper.P2PStack.Interfaces.IFileSource fileSource, string fieldName, ref object val, ref bool valIsValid);
    public event FieldGetInterceptEventHandler FieldGetIntercept;
    internal void FireFieldGetIntercept(CalleLix.Swapper.P2PStack.Interfaces.IFileSource fileSource, string fieldName, ref object val, ref bool valIsValid)
    {
      // Handler exceptions are swallowed; val and valIsValid keep whatever a handler set before it
      // threw.
      try { if (null != FieldGetIntercept) FieldGetIntercept(fileSource, fieldName, ref val, ref valIsValid); }
      catch (Exception) { }
    }
    #endregion

    #region -= IDictionary =-

    public int NumSharedFiles { get { return NumSharedFiles_p; } }
    public long NumSharedBytes { get { return NumSharedBytes_p; } }
    /// <summary>
    /// The fast path returns the cached table without locking. Otherwise it is built under mItems
    /// from ready transfers that are still tracked, keyed by ID, and the shared byte and file
    /// counts are computed in the same step.
    /// </summary>
    public Hashtable IdObjectMap
    {
      get
      {
        Hashtable h = IdObjectMap_p;
        if (null != h) return h;
        mItems.WaitOne();
        try
        {
          if (null == IdObjectMap_p)
          {
            h = new Hashtable();
            long sz = 0;
            foreach (var t in TransferList.Cast<Transfer>())
              if (t.IsReady && IsStillShared(t))
              {
                h[t.ID] = t;
                sz += t.Size;
              }
            IdObjectMap_p = h;
            NumSharedBytes_p = sz;
            NumSharedFiles_p = IdObjectMap_p.Count;
          }
          return IdObjectMap_p;
        }
        finally
        {
          mItems.ReleaseMutex();
        }
      }
    }
    public ICollection ReadyItems { get { return IdObjectMap.Values; } }

    private ArrayList PendingItems_p;
    /// <summary>
    /// Cached list of incomplete transfers, rebuilt under mItems after
    /// fileSourceGetter_ItemsChanged nulls it.
    /// </summary>
    public ICollection PendingItems
    {
      get
      {
        ICollection lr = PendingItems_p;
        if (null != lr) return lr;
        mItems.WaitOne();
        try
        {
          if (null == PendingItems_p)
          {
            PendingItems_p = new ArrayList();
            foreach (var t in TransferList.Cast<Transfer>())
              if (t.State == Interfaces.FileSourceState.Incomplete)
                PendingItems_p.Add(t);
          }
          return PendingItems_p;
        }
        finally { mItems.ReleaseMutex(); }
      }
    }

    private IFieldApplicator[] Items_p;
    /// <summary>
    /// Field-applicator array built from ReadyItems and cached until the next change to
    /// TransferList.
    /// </summary>
    public IFieldApplicator[] Items
    {
      get
      {
        IFieldApplicator[] lr = Items_p;
        if (null != lr) return lr;
        mItems.WaitOne();
        try
        {
          if (null == Items_p) Items_p = FieldApplicator.CollectionToArray(ReadyItems);
          return Items_p;
        }
        finally { mItems.ReleaseMutex(); }
      }
    }

    [Conditional("DEBUG")]
    public void DebugItems()
    {
    }

    /// <summary>
    /// Returns null for an ID that is unknown, not ready or no longer tracked.
    /// </summary>
    internal IItem FindByID(long ID)
    {
      return (IItem)IdObjectMap[ID];
    }
    public CalleLix.Swapper.P2PStack.Interfaces.IFileSource WaitForFileToBeIndexed(string Fullname)
    {
      return WaitForFileToBeIndexed(new LocalFileID(Fullname));
    }
    /// <summary>
    /// A file rejected by CanBeIndexed returns null at once. Otherwise FindByID is polled every 50
    /// ms, at least 20 times, and for as long as anything is queued or in the sorted list. The
    /// result is null if the file never appears.
    /// </summary>
    public CalleLix.Swapper.P2PStack.Interfaces.IFileSource WaitForFileToBeIndexed(LocalFileID lfid)
    {
      IItem item = null;
      try
      {
        if (CanBeIndexed(lfid))
        {
          for (int i = 0; 20 > i || 0 < LeftToBeIndexed || 0 < LfidsToBeIndexed.Count; i++)
          {
            item = FindByID(lfid.ID);
            if (null != item) break;
            Thread.Sleep(50);
            // Mono answers MessageLoop false once a modal dialog has closed, so the thread owning
            // the main window is asked for too: the walker may be waiting for it.
            if (System.Windows.Forms.Application.MessageLoop || (0 < System.Windows.Forms.Application.OpenForms.Count && !System.Windows.Forms.Application.OpenForms[0].InvokeRequired)) System.Windows.Forms.Application.DoEvents();
          }
        }
        return item;
      }
      finally { DebugMessages.WriteLine("WaitForFileToBeIndexed for file {0} completed with {1}", lfid, null != item); }
    }


    /// <summary>
    /// IDs without a ready, shared item are skipped, so the result may be shorter than the input.
    /// </summary>
    protected ArrayList IDCollectionToItemCollection(ICollection colIDs)
    {
      ArrayList l = new ArrayList();
      foreach (object id in colIDs)
        if (IdObjectMap.Contains(id)) l.Add(IdObjectMap[id]);
      return l;
    }
    /// <summary>
    /// Returns null when no ready item carries the URN.
    /// </summary>
    public string GetFilenameFromUrn(string urn)
    {
      var ifs = FindByUrn(urn) as Interfaces.ILocalFileSource;
      if (null != ifs) return ifs.FullName;
      return null;
    }
    /// <summary>
    /// A size of -1 accepts any size; the first ready match wins, in Match's newest-first order.
    /// </summary>
    public Interfaces.ILocalFileSource FindByName(string name, long size)
    {
      foreach (var m in Match(new Query(name)))
        if (m.IsReady)
          if (-1 == size || size == m.Size) return m;
      return null;
    }
    #region -= PathComplete, PathPartials and PathTinfo =-

    public string PathComplete
    {
      [DebuggerStepThrough]
      get { return PathComplete_p; }
      [DebuggerStepThrough]
      set { PathSet(value, ref PathComplete_p); }
    }
    public string PathPartials
    {
      [DebuggerStepThrough]
      get { return PathPartials_p; }
      [DebuggerStepThrough]
      set { PathSet(value, ref PathPartials_p); }
    }
    public string PathTinfo
    {
      [DebuggerStepThrough]
      get { return PathTinfo_p; }
      [DebuggerStepThrough]
      set { PathSet(value, ref PathTinfo_p); }
    }
    /// <summary>
    /// CreateDirectory does nothing for an existing directory; if it throws, the stored path keeps
    /// its old value.
    /// </summary>
    private void PathSet(string NewPath, ref string InternalPathVar)
    {
      Directory.CreateDirectory(NewPath);
      InternalPathVar = NewPath;
    }
    #endregion
    #endregion
    #region -= PlaceSharedFileInCorrectFolder =-

    /// <summary>
    /// Only the short file name is kept, and OnGetSaveLocation turns it into a destination that
    /// must not be empty. An existing zero-length file at that path is removed. The name returned
    /// by Stuff.FindOrigFileName becomes the target, and any file there is deleted before the move,
    /// because File.Move fails when the destination exists. Non-default attributes are applied
    /// after the move, and the final path is returned.
    /// </summary>
    public string PlaceSharedFileInCorrectFolder(string TempFilepath, string Filename, Transfer.SaveLocation saveLocation, string SaveFolderSpecific)
    {
      Filename = Path.GetFileName(Filename);  // just use the short name
      var args = new GetSaveLocationEventArgs(Filename, saveLocation, SaveFolderSpecific);
      OnGetSaveLocation(args);
      if (Stuff.StringHasNoData(args.DestinationPath)) throw new P2PStackException(String.Format("Destination path was not generated for {0} with SaveLocation={1}", Filename, args.SaveLocation));
      Filename = args.DestinationPath;
      Directory.CreateDirectory(Stuff.GetDirectoryName(Filename));
      if (File.Exists(Filename) && 0 == new FileInfo(Filename).Length) Stuff.FileDelete(Filename);
      Filename = Stuff.FindOrigFileName(Filename);
      Stuff.FileDelete(Filename);
      File.Move(TempFilepath, Filename);
      if (args.Attributes != FileAttributes.Normal)
      {
        new FileInfo(Filename).Attributes = args.Attributes;
      }
      return Filename;
    }
    public string PlaceSharedFileInCorrectFolder(string TempFilepath, string Filename)
    {
      return PlaceSharedFileInCorrectFolder(TempFilepath, Filename, Transfer.SaveLocation.Default, null);
    }
    #endregion
    #region -= BaseFileServer's Members =-

    public override byte[] ID { [DebuggerStepThrough] get { return serventManager.ServentId; } }
    private readonly IFieldApplicatorListGetter fileSourceGetter;
    public override IFieldApplicatorListGetter FileSourceGetter { [DebuggerStepThrough] get { return fileSourceGetter; } }
    public override EndPoint EndPoint { get { return serventManager.ServentEndPointTcpExternal; } }
    public override string Name
    {
      get { return serventManager.FriendlyName; }
      set { serventManager.FriendlyName = value; }
    }
    /// <summary>
    /// Includes items that are not shared; the first ready match is returned, otherwise null.
    /// </summary>
    public CalleLix.Swapper.P2PStack.Interfaces.IFileSource FindByUrn(string urn)
    {
      if (null == urn) return null;
      var q = Query.CreateFromUrn(urn);
      q.ReturnNonSharedItems = true;
      foreach (var t in Match(q))
        if (t.IsReady) return t;
      return null;
    }

    /// <summary>
    /// Requests the remote host's listing over HTTP as a pseudo download with unknown size (-1). It
    /// is named "Server Listing for host:port.gp" and sends an Accept header preferring
    /// application/x-gnutella-packets. The ServerListing save location makes OnGetSaveLocation
    /// place it under "Server Listings".
    /// </summary>
    public DownloadRequestResult DownloadBrowseHost(IPEndPoint ipep)
    {
      var ub = new UriBuilder(Uri.UriSchemeHttp, ipep.Address.ToString(), ipep.Port);
      var uri = ub.Uri;
      var fs = new SerializableFileSource()
      {
        Name = string.Format("Server Listing for {0}{1}", ipep.ToString(), ".gp"),
        Urls = new string[] { uri.ToString() },
        Size = -1
      };
      fs.FieldSet("DownloadStuff.OutgoingHeaders", string.Format("{0}: {1}, text/html, */*", "Accept", "application/x-gnutella-packets"));
      var dlReq = Download(fs, Interfaces.DownloadAttributes.TransferProtected | Interfaces.DownloadAttributes.DeleteAfterDownload | Interfaces.DownloadAttributes.Partial | Interfaces.DownloadAttributes.IndexAfterDownload);
      var t = ((Transfer)dlReq.FileSource);
      t.saveLocation = Transfer.SaveLocation.ServerListing;
      t.purpose = Transfer.Purpose.BrowseHost;
      t.DownloadAttributes &= ~Interfaces.DownloadAttributes.DontDeleteAfterNDownloads;
      return dlReq;
    }
    /// <summary>
    /// Same pattern as the host listing, but priority is lowered by one and the file is saved to
    /// the hidden Thumbnails folder.
    /// </summary>
    public DownloadRequestResult DownloadThumbnail(Uri uri, string urn, string name)
    {
      var rfs = new SerializableFileSource()
      {
        Name = "Thumbnail for " + name + ".dat",
        Urns = new string[] { urn },
        Urls = new string[] { uri.ToString() },
        Size = -1
      };
      var dlReq = Download(rfs, Interfaces.DownloadAttributes.TransferProtected | Interfaces.DownloadAttributes.DeleteAfterDownload | Interfaces.DownloadAttributes.Partial);
      var t = ((Transfer)dlReq.FileSource);
      --t.Priority;
      t.saveLocation = Transfer.SaveLocation.Thumbnails;
      t.purpose = Transfer.Purpose.Thumbnail;
      t.DownloadAttributes &= ~Interfaces.DownloadAttributes.DontDeleteAfterNDownloads;
      return dlReq;
    }
    /// <summary>
    /// newlyCreated is false whenever no result is returned.
    /// </summary>
    public Interfaces.ILocalFileSource Download(Interfaces.IFileSource fs, Interfaces.DownloadAttributes downloadAttributes, out bool newlyCreated)
    {
      var lr = Download(fs, downloadAttributes);
      newlyCreated = null != lr && lr.NewlyCreated;
      return null == lr ? null : lr.FileSource;
    }
    /// <summary>
    /// Under mItems, an incomplete transfer matching the source gets it as an extra source;
    /// otherwise a new transfer is created and added. HoleFill requests return null when nothing
    /// matches. The transfer is saved either way. On an exception, the result carries a null
    /// transfer.
    /// </summary>
    public DownloadRequestResult Download(Interfaces.IFileSource fileSource, Interfaces.DownloadAttributes downloadAttributes)
    {
      bool newlyCreated = false;
      Transfer transfer = null;
      newlyCreated = false;
      mItems.WaitOne();
      try
      {
        foreach (var t in TransferList.Cast<Transfer>())
          if (t.State == Interfaces.FileSourceState.Incomplete)
            if (t.Match(fileSource))
            {
              transfer = t;
              break;
            }

        if (Stuff.FlagAny(downloadAttributes, Interfaces.DownloadAttributes.HoleFill) && transfer == null) return null;

        if (null == transfer)
        {
          newlyCreated = true;
          transfer = new Transfer(this, fileSource, downloadAttributes);
          TransferList.Add(transfer);
        }
        else
        {
          transfer.AddSource(fileSource);
        }
        transfer.Save();
      }
      catch (Exception e) { ExceptionManager.Publish(e); transfer = null; }
      finally { mItems.ReleaseMutex(); }
      return new DownloadRequestResult(transfer, newlyCreated);
    }
    #endregion

  }
}
