/*
 * Gathers remote file servers into one observable Servers list and runs searches across all of
 * them. Servers come from three sources: Windows network shares found by a timed network walk,
 * Gnutella query-hit capture files (.gp), and serialized server files (.swapfs) that appear among
 * the file system's local sources. Windows shares are indexed a batch at a time on the iqac worker
 * queue, so a large share does not block other work. Search stores each request's parameters by
 * search ID and scans a snapshot of Servers on a separate worker queue, raising ResultsFound once
 * per server with matches, until the search is cancelled or finished.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;
using CalleLix.Swapper.P2PStack.Interfaces;

using ZaldetorFilters=CalleLix.ZALDETOR.Filters;

namespace CalleLix.Swapper.P2PStack
{
    public class ServerManager : Manager, ISearchEngine
    {
        protected readonly InvokeQueueAsyncCall iqac;
        private readonly InvokeQueueAsyncCall iqacSearch=new InvokeQueueAsyncCall(2);

        private readonly FileSystem FileSystem;
        
        private readonly WaitCallback NewServerShareCb;

        public bool FindWNetShares=false;

        protected readonly Timer Timer;

        public readonly ArrayListWithEvents Servers=new ArrayListWithEvents();

        /// <summary>
        /// Decides which files inside a Windows share get indexed; the default accepts every file.
        /// </summary>
        public ZaldetorFilters.IFilter FileInclusionFilter = ZaldetorFilters.AlwaysNeverFilter.Always;

        public ServerManager(FileSystem fileSystem) 
        {
            if (fileSystem == null) throw new ArgumentNullException("fileSystem");
            this.FileSystem = fileSystem;
            iqac = new InvokeQueueAsyncCall(3);
            // The timer starts disabled, and Run arms it for an immediate single walk.
            Timer = new Timer(new TimerCallback(WnetWalk), null, -1, -1);
            NewServerShareCb=new WaitCallback(NewServerShare);
            fileSystem.FileSourceGetter.ItemsAdded+=new Stuff.CollectionEventHandler(FileSourceGetter_ItemsAdded);
        }
        
        public override void Run() 
        {
            base.Run();
            // A period of -1 makes the timer fire once; WnetWalk re-arms itself, so two walks
            // never overlap.
            Timer.Change(0, -1);
        }

        protected virtual void WnetWalk(object state)
        {
            // Returning here or inside the loop skips the re-arm at the end, so walking stops
            // until something calls Timer.Change again.
            if (!FindWNetShares) return;
            DebugMessages.WriteLine("WnetWalk vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv");
            try
            {
                foreach (WNet.NETRESOURCE resource in WNet.Enumerable(WNet.ResourceScope.RESOURCE_GLOBALNET, WNet.ResourceType.RESOURCETYPE_DISK, WNet.ResourceUsage.RESOURCEUSAGE_ALL ^ WNet.ResourceUsage.RESOURCEUSAGE_SIBLING, true))
                {
                    if (!FindWNetShares) return;
                    DebugMessages.WriteLine("WnetWalk found share: {0}", resource);
                    // Each found share is handed to the worker queue, so the network enumeration
                    // does not wait for shares to be indexed.
                    iqac.QueueUserWorkItem(NewServerShareCb, resource, true);
                }
            }
            catch (Exception e)
            {
                Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
            }
            DebugMessages.WriteLine("WnetWalk ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
            // Schedules the next walk 600000 ms (ten minutes) after this one ends, again as a
            // one-shot.
            Timer.Change(600000, -1);
        }

        protected virtual void NewServerShare(Object state)
        {
            var resource = (WNet.NETRESOURCE)state;
            // The server is keyed by the URI host, so for a share named \\host\share every share
            // on "host" goes to the same WindowsFileServer.
            var ot=new Uri(resource.RemoteName);

            WindowsFileServer wfs=null;
            // The lookup and the creation share one lock, and the new server adds itself to
            // Servers in its constructor, so two shares on one host arriving together cannot
            // create two servers.
            lock (this)
            {
                foreach (IFileServer s in Servers)
                {
                    if ((s is WindowsFileServer) && s.Name == ot.Host)
                    {
                        wfs = (WindowsFileServer)s;
                        break;
                    }
                }

                if (wfs == null)
                {
                    DebugMessages.WriteLine("Creating new WindowsFileServer for {0}", ot.Host);
                    wfs = new WindowsFileServer(this, ot.Host);
                }
            }

            // Indexing starts outside the ServerManager lock, so slow share enumeration does not
            // hold up lookups for other hosts.
            wfs.AddPath(resource.RemoteName);
        }

        /// <summary>
        /// Represents one Windows host: its known share paths are queued, enumerated into file
        /// paths, and turned into file sources in batches that are appended to Files, which its
        /// FileSourceGetter exposes.
        /// </summary>
        protected class WindowsFileServer : BaseFileServer
        {
            private readonly IFieldApplicatorListGetter fileSourceGetter;

            private readonly String Host;

            protected readonly ArrayListWithEvents Files=new ArrayListWithEvents();

            DataRate errorRate=new DataRate(10000, 3, true);

            private readonly ArrayList KnownShares=new ArrayList();
            private readonly Queue UnIndexedPaths=new Queue();
            private readonly Queue UnIndexedFiles=new Queue();
            public readonly ServerManager ServerManager;

            public WindowsFileServer(ServerManager serverManager, string host)
            {
                try
                {
                    FieldSet("Server.Service", "Windows");
                    this.Host = host;
                    this.ServerManager=serverManager;
                    fileSourceGetter=new FieldApplicatorListGetter(Files);

                    this.ServerManager.Servers.Add(this);
                }
                catch (Exception e)
                {
                    Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
                }
            }

            /// <summary>
            /// Each call samples one error; once the measured rate rises above 0.1, the server
            /// removes itself from Servers and drops out of future searches.
            /// </summary>
            protected void PossibleConnectionProblem()
            {
                errorRate.Sample(1);
                if (errorRate.PureRate>.1)
                {
                    ServerManager.Servers.Remove(this);
                }
            }

            public bool UnIndexedContent { get { return UnIndexedFiles.Count + UnIndexedPaths.Count > 0; } }

            public void AddPath(string path)
            {
                FieldSet("Server.DateChecked", DateTime.UtcNow);
                lock (this)
                {
                    // A share path already seen is ignored, so a share found again by a later
                    // network walk is not indexed twice, though DateChecked is still refreshed.
                    if (KnownShares.Contains(path)) return;
                    KnownShares.Add(path);
                    UnIndexedPaths.Enqueue(path);
                }
                GetMore(null);
            }

            /// <summary>
            /// Runs one batch, then, if work remains, queues itself again on the iqac queue instead
            /// of looping. For example, a single share with 4500 files is processed as 2000, 2000
            /// and 500, after which nothing remains and the chain stops.
            /// </summary>
            private void GetMore(object state)
            {
                 GetBatch(2000);
                 if (UnIndexedContent)
                 {
                    ServerManager.iqac.QueueUserWorkItem(new WaitCallback(GetMore), null, true);
                    Thread.Sleep(100);
                }
                   
            }

            /// <summary>
            /// Synchronized on the instance, so batches for one server never run at the same time,
            /// even when several GetMore calls are queued.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            protected void GetBatch(int maxBatchSize)
            {
                int fileCount = 0;
                int ticksBefore = Environment.TickCount;
                // A new path is enumerated only after every file from the previous path has been
                // consumed, so at most one share's file list is waiting at a time.
                if (UnIndexedFiles.Count ==  0 && UnIndexedPaths.Count > 0)
                {
                    string path = (string)UnIndexedPaths.Dequeue();
                    try
                    {
                        foreach (string file in new ZALDETOR.Enumerables.FileEnumerable(path, ZaldetorFilters.AlwaysNeverFilter.Always, this.ServerManager.FileInclusionFilter))
                        {
                            UnIndexedFiles.Enqueue(file);
                            fileCount++;
                        }
                    }
                    catch (IOException ioe)
                    {
                        // The failed path has already been dequeued, so it is dropped and not
                        // retried, though it stays in KnownShares.
                        DebugMessages.WriteLine(new P2PStackException(string.Format("Problem mapping {0}", path), ioe));
                        return;
                    }
                }
                ticksBefore = Environment.TickCount - ticksBefore;
                // Limits the batch to the files actually waiting, so an empty queue creates no
                // sources; the catch below ends the loop if the queue empties anyway.
                maxBatchSize = Math.Min(UnIndexedFiles.Count, maxBatchSize);
                ArrayList toadd = new ArrayList();

                int createionTicksBefore = Environment.TickCount;
                while (maxBatchSize-- > 0)
                {
                    string file;
                    try
                    {
                        file =(string)UnIndexedFiles.Dequeue();
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }
                    WindowsFileSource wfs = new WindowsFileSource(this, file);
                    toadd.Add(wfs);
                }
                createionTicksBefore = Environment.TickCount - createionTicksBefore;

                DebugMessages.WriteLine("It took {0}ms to enum {1} files.  {2}ms to add {3} files.  {4} unindexed files and {5} unindexed paths remain",
                    ticksBefore, fileCount, createionTicksBefore, toadd.Count, UnIndexedFiles.Count, UnIndexedPaths.Count);
                // The batch is added to Files in one call after the loop, not one file at a time.
                Files.AddRange(toadd);
            }

            public override byte[] ID { [DebuggerStepThrough] get { return null; } }

            public override IFieldApplicatorListGetter FileSourceGetter { [DebuggerStepThrough] get { return fileSourceGetter; } }

            public override EndPoint EndPoint { [DebuggerStepThrough] get { return null; } }

            public override string Name { [DebuggerStepThrough] get { return this.Host; } [DebuggerStepThrough] set { } }

            /// <summary>
            /// Stores only the path when created and fills in name, type, size and date on first
            /// data access.
            /// </summary>
            protected class WindowsFileSource : SerializableFileSource
            {
                private readonly String file;

                public WindowsFileSource(WindowsFileServer server, string file)
                {
                    FileServer = server;
                    this.file = file;
                    server.FieldSet("Server.DateChecked", DateTime.UtcNow);
                }

                protected override void OnFirstDataAccess(EventArgs e)
                {
                    Urls = new string[] { file };

                    string ext = Path.GetExtension(file);
                    this.FieldSet("FileInfo.Extension", ext);

                    string mime = ContentTypeStuff.ContentTypeFromExtension(ext);
                    if (mime == null) mime = "";
                    FieldSet("FileInfo.Mime", mime);

                    string fileName=file;
                    // The search starts at index 2 to skip the leading \\ of a UNC path. For
                    // \\host\share\dir\a.txt the two separators found are at 6 and 12, giving
                    // ShareName \\host\share and Name dir\a.txt; with fewer separators the whole
                    // path stays as Name.
                    int j= fileName.IndexOf(Path.DirectorySeparatorChar, 2);
                    if (j>-1)
                    {
                        j = fileName.IndexOf(Path.DirectorySeparatorChar, j+1);
                        if (j>-1)
                        {
                            FieldSet("FileInfo.ShareName", fileName.Substring(0, j));
                            fileName = fileName.Substring(j + 1);
                        }
                    }
                    Name = fileName;

                    // A read failure here counts toward the server's error rate instead of failing
                    // the access, and the base handler still runs afterwards.
                    try
                    {
                        var fi = new FileInfo(file);
                        Size = fi.Length;
                        FieldSet("FileInfo.Last Modified", fi.LastWriteTime);
                    }
                    catch (IOException)
                    {
                        ((WindowsFileServer)FileServer).PossibleConnectionProblem();
                    }
                    base.OnFirstDataAccess(e);
                }
            }
        }

        /// <summary>
        /// Each local file added to the file system is checked by extension, compared in lowercase;
        /// .gp and .swapfs files become servers and all others are skipped. A failure on one file
        /// is published and the loop moves on to the next file.
        /// </summary>
        private void FileSourceGetter_ItemsAdded(object sender, Stuff.CollectionEventArgs e) 
        {
            foreach (ILocalFileSource lfs in e.Items)
            {
                string ext = Path.GetExtension(lfs.FullName);
                if (ext==null) continue;
                Stream fileStream=null;
                try 
                {
                    switch (ext.ToLower())
                    {
                        case ".gp":
                            new GnutellaFileServer(this, lfs.FullName);
                            break;

                        case ".swapfs":
                            fileStream = File.OpenRead(lfs.FullName);
                            // The deserialized server is added to Servers directly, while a
                            // Gnutella server adds itself from inside its constructor.
                            IFileServer state = (IFileServer)SerializeableFileServer.Serializer.Deserialize(fileStream);
                            Servers.Add(state);
                            break;

                        default:
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
                }
                finally
                {
                    if (fileStream!=null) fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Wraps a file of captured Gnutella packets as a server, passing ID, address, name and
        /// field access through to the first QueryHit kept.
        /// </summary>
        protected class GnutellaFileServer : IFileServer, IFieldApplicator, IDeleteable 
        {
            public readonly QueryHit qh;
            public readonly ServerManager ServerManager;

            public readonly string FileName;

            public GnutellaFileServer(ServerManager serverManager, string fileName) 
            {
                if (serverManager == null) throw new ArgumentNullException("serverManager");
                this.FileName = fileName;
                this.ServerManager = serverManager;
                Stream fileStream = null;
                try 
                {
                    ArrayList queryHits = new ArrayList();
                    byte[] serverId=null;
                    FileInfo fi=new FileInfo(fileName);

                    fileStream = File.OpenRead(fileName);
                    IList packets = GnutellaPacketProcessor.Parse(fileStream);
                    foreach (GnutellaPacketProcessor.Packet p in packets) 
                    {
                        if (p.dh.Type == DescriptorHeader.PayloadDescriptor.QueryHit) 
                        {
                            qh=(QueryHit)p.p;
                            // The first QueryHit fixes the servent ID; later hits from a different
                            // servent are skipped, so one capture file maps to one remote servent.
                            if (serverId == null)
                            {
                                serverId = qh.ServentId;
                            }
                            else if (!CompareHelpers.Compare(serverId, qh.ServentId))
                            {
                                continue;
                            }
                            queryHits.Add(qh);
                        }
                    }

                    // This exception is caught by the constructor's own handler and published, so
                    // a file with no QueryHit never reaches Servers.
                    if (queryHits.Count==0)
                    {
                        throw new ArgumentException("the input file must have at least 1 queryhit packet", "fileName");
                    }
                    this.qh = (QueryHit)queryHits[0];
                    if (queryHits.Count > 0)
                    {
                        ArrayList list = new ArrayList();
                        foreach (QueryHit z in queryHits) 
                        {
                            list.AddRange(z.GetHits());
                        }
                        // A failed thumbnail association stops the remaining associations but not
                        // the server's construction.
                        try
                        {
                            foreach (IFileSource f in list)
                            {
                                ServerManager.FileSystem.ThumbnailManager.AssociateThumbnailReference(f);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Hits from every kept QueryHit are merged into one getter on the first
                        // QueryHit, which FileSourceGetter then returns.
                        qh.FileSourcesGetter_Set(QueryHit.ConstructFileSourceGetterFromResultSet(list));
                    }
                    FieldSet("Server.Service", "Gnutella");
                    // The date checked is the capture file's last write time, not the time it was
                    // loaded.
                    FieldSet("Server.DateChecked", fi.LastWriteTimeUtc);
                    this.ServerManager.Servers.Add(this);
                }
                catch (Exception e)
                {
                    Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
                }
                finally
                {
                    if (fileStream != null) fileStream.Close();
                }
            }
            
            [FieldApplicatorField("Server.ID")]
            public byte[] ID { [DebuggerStepThrough] get { return qh.ID; } }

            public IFieldApplicatorListGetter FileSourceGetter { [DebuggerStepThrough] get { return qh.FileSourceGetter; } }

            [FieldApplicatorField("Server.Address")]
            public EndPoint EndPoint { [DebuggerStepThrough] get { return qh.EndPoint; } }

            [FieldApplicatorField("Server.Name")]
            public string Name { [DebuggerStepThrough] get { return qh.Name; } [DebuggerStepThrough] set { } }

            public string[] FieldNames { [DebuggerStepThrough] get { return qh.FieldNames; } }
            public bool FieldGet(string FieldName, out object Val)
            {
                return qh.FieldGet(FieldName, out Val);
            }

            public void FieldSet(string FieldName, object Val)
            {
                qh.FieldSet(FieldName, Val);
            }

            /// <summary>
            /// Removes the server from the list before deleting its capture file.
            /// </summary>
            public void Delete()
            {
                this.ServerManager.Servers.Remove(this);
                System.IO.File.Delete(FileName);
            }
        }

        /// <summary>
        /// Holds the parameters of each running search by ID; a missing entry is the signal for a
        /// worker to stop. Every access locks the dictionary because workers and callers touch it
        /// on different threads.
        /// </summary>
        private IDictionary SearchDataBySearchId = new HybridDictionary();

        public bool SearchEngineEnabled=true;

        public void Cancel(Guid searchId)
        {
            lock (SearchDataBySearchId) SearchDataBySearchId.Remove(searchId);
        }

        protected virtual void Search(Object state)
        {
            if (!SearchEngineEnabled) return;
            Guid searchId=(Guid)state;

            // Takes a snapshot, so servers added or removed while the search runs do not affect
            // its loop.
            var servers = (IFileServer[])Servers.ToArray(typeof(IFileServer));
            int serverIndex = 0;
            long resultsReturned = 0;
            try
            {
                // With no subscribers the search ends at once, and the finally block still clears
                // its entry.
                if (be==null) return;
                for(;serverIndex<servers.Length;serverIndex++)
                {
                    SearchParams searchParams;
                    // The parameters are looked up again before each server, so a Cancel takes
                    // effect before the next server is scanned.
                    lock (SearchDataBySearchId) searchParams = SearchDataBySearchId[searchId] as SearchParams;
                    if (searchParams==null) return;
                    var server = servers[serverIndex];
                    IFileSource[] results = SearchEngineHelpers.QuickFilter(server.FileSourceGetter.Items, searchParams.Criteria, null);
                    if (results != null && results.Length > 0)
                    {
                        resultsReturned += results.Length;
                        be(this, new SearchEngineResultEventArgs(results, searchId));
                    }
                    // After every tenth server (indexes 9, 19, ...) the worker logs progress and
                    // pauses 100 ms.
                    if (serverIndex % 10 == 9)
                    {
                        DebugMessages.WriteLine("SearchServer Running: {0}/{1} servers", serverIndex, servers.Length);
                        Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                // The entry is removed however the loop ends, including by exception, so finished
                // searches do not stay in the dictionary.
                Cancel(searchId);
                DebugMessages.WriteLine("SearchServer Finished: {0}/{1} servers", serverIndex, servers.Length);
            }
        }

        /// <summary>
        /// The parameters must be stored before the worker is queued, because the worker stops as
        /// soon as it finds no entry for the ID.
        /// </summary>
        public void Search(SearchParams searchParams)
        {
            if (searchParams==null) throw new ArgumentNullException("searchParams");
            lock (SearchDataBySearchId) SearchDataBySearchId[searchParams.SearchId]=searchParams;
            iqacSearch.QueueUserWorkItem(new WaitCallback(Search), searchParams.SearchId, true);
        }

		private SearchEngineResultEventHandler be;

		/// <summary>
		/// Adding and removing handlers are synchronized on the instance; Search reads the delegate
		/// field directly while it runs.
		/// </summary>
		public event SearchEngineResultEventHandler ResultsFound
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add{be+=value;}
			[MethodImpl(MethodImplOptions.Synchronized)] remove{be-=value;}
		}
    }
}
