using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Crypto;
using CalleLix.ZALDETOR.Enumerables;
using CalleLix.ZALDETOR.Net;
namespace CalleLix.Swapper.P2PStack
{
	public class ServentDownloads : ServentBase	
	{
		//The number of connecions per watermark
		public sealed class Limits
		{
            Limits()
            {
            }

            public static int MaxPerTransferPerPeriod
            {
                get
                {
                    return MaxPerTransferPerPeriod_p;
                }
                set
                {
                    MaxPerTransferPerPeriod_p = Math.Max(1, value);
                }
            }
            /// <summary>
            /// Static initializers run in textual order, so DownloadHighWater_p is still 0 here and
            /// this gives Math.Max(10, 0) = 10; with the later value of 15 it would be Math.Max(10,
            /// 30 / 4 = 7) = 10 as well.
            /// </summary>
            private static int MaxPerTransferPerPeriod_p = Math.Max(10, DownloadHighWaterSimultaneousAttempts / 4);

            /// <summary>
            /// Twice the active-data high water: 15 gives 30, the ceiling ZZZ and ConnectToDownload
            /// apply to all download connections.
            /// </summary>
            public static int DownloadHighWaterSimultaneousAttempts { get { return DownloadHighWater << 1; } }

            public static int DownloadHighWater
            {
                get { return DownloadHighWater_p;  }
                set { DownloadHighWater_p = Math.Max(1, value); }
            }
            private static int DownloadHighWater_p = 15;

            /// <summary>
            /// Most download connections ConnectToDownload allows to one remote machine at a time.
            /// </summary>
            public static int DownloadSingleAddress = 2;
		}

        /// <summary>
        /// Snapshot of one candidate source for a transfer, taken when the list is built;
        /// BytesDownloaded and ActiveSpans do not follow later progress.
        /// </summary>
        internal class TodoItem
        {
            public Transfer t;
            public Hit hit;
            public long BytesDownloaded;
            public int ActiveSpans;

		    public TodoItem(Transfer t, Hit hit, long BytesDownloaded, int ActiveSpans)
			{
				this.t=t;
				this.hit=hit;
				this.BytesDownloaded=BytesDownloaded;
                this.ActiveSpans = ActiveSpans;
			}

			override public string ToString()
			{
				return string.Format("Priority:{0} ActiveSpans:{1} PctComplete:{2:0.#%} Attempts:{3} Last:{4} Next:{5} URI:{6}", t.Priority, ActiveSpans, (float)BytesDownloaded/(float)t.Size, hit.AttemptsThisSession, hit.tcLastConnectAttempt, hit.tcEarliestPossibleRetryAttempt, hit.uri_s);
			}
		}

		/// <summary>
		/// Orders candidates so the best comes first. The keys in turn are higher transfer
		/// priority, fewer attempts when the gap exceeds one, hit bytesProcessed, completeness, hit
		/// count and push, with attempt count as the final tie-break.
		/// </summary>
		protected sealed class TodosComparer : IComparer
		{
            TodosComparer() {}
            public readonly static TodosComparer Instance = new TodosComparer();

			public int Compare(object o1, object o2)
			{
				var t1=(TodoItem)o1;
				var t2=(TodoItem)o2;
			
				//Sorted first by  priority, then by time
				int cRetVal;

				// Reversed subtraction puts the larger Priority first; 5 against 2 gives -3, so t1
				// leads.
				cRetVal = t2.t.Priority - t1.t.Priority;
				if (0!=cRetVal)
				{
					return cRetVal;
				}

				//This is a designation that if you have tried to connect more than once, and 
				//never succeeded, then I don't really like you anymore.  I am going to start
				//respecting other people's time.
				cRetVal = t1.hit.AttemptsThisSession-t2.hit.AttemptsThisSession;
				// A gap of one attempt is tolerated; 3 against 1 returns 2 and puts the less-tried
				// hit first, while 2 against 1 falls through to the later keys.
				if (Math.Abs(cRetVal)>1)
					return cRetVal;

				//If this HIT has the most serventless bytes.  Overall, I am giving this great weight
				cRetVal = -CompareHelpers.CompareTo(t1.hit.bytesProcessed, t2.hit.bytesProcessed);
				if (0!=cRetVal)
				{
					return cRetVal;
				}

				//Compute Completness...I am giving this less weight because I think it should be
				//Partially determinative, but many 90+% completing transfers shouldnt disregard
				//useful data
				float Completedness1 = (float)t1.BytesDownloaded/t1.t.Size;
				// Ascending comparison: the less complete transfer sorts first, so 0.2 comes
				// before 0.9.
				float Completedness2 = (float)t2.BytesDownloaded/t2.t.Size;
				cRetVal = CompareHelpers.CompareTo((double)Completedness1, (double)Completedness2);
				if (0!=cRetVal)
				{
					return cRetVal;
				}

				//t1 and t2 are arguably equivalently complete, and we are trying differentiate
				//Given that they have all attempted to connect to, and successfully sent data 
				//to us the amount the same, so we need to select the guy that 
				//one who has the best chance of being the longest lived
				//First we sort according to source redundancy

				//Personally, I think that the more people that have the file, the longer lived
				//they will be.  So this means that we select the MAX number of total sources 
				cRetVal = t1.t.HitList.Count - t2.t.HitList.Count;
				// Plain subtraction, so the transfer with fewer hits in its HitList sorts first.
				if (0!=cRetVal)
				{
                    return cRetVal;
				}

                //For push connections, we believe that the transfer has more of an implicit authorization to be started
			    cRetVal = -CompareHelpers.CompareTo(t1.hit.Push, t2.hit.Push);
			    if (0!=cRetVal)
				{
                    return cRetVal;
				}

				cRetVal = t1.hit.AttemptsThisSession-t2.hit.AttemptsThisSession;

				return cRetVal;
			}
		}

        /// <summary>
        /// Passing true makes the base create the watermark thread whose passes drive ZZZ.
        /// </summary>
        public ServentDownloads(ServentManager serventManager) : base(serventManager, serventManager.stats, true)
		{
            this.serventManager.NewLog += new LogMessage.LogMessageEventHandler(serventManager_NewLog);
            this.serventManager.fs.WalkQueueEmpty+=new EventHandler(fs_WalkQueueEmpty);
        }

        // Tricksy code here.  We need to look at each new log, and store it as a specific event of the download transfer
        private void serventManager_NewLog(object sender, LogMessage.LogMessageEventArgs e)
        {
            // Only logs whose weakly referenced connection is still alive and is a download are
            // pushed onto that connection's transfer; all other logs are ignored.
            foreach (Connection.CLog cl in new InterfaceEnumerable(e.Logs, typeof(Connection.CLog)))
            {
#pragma warning disable 618
                if (cl.wrc.IsAlive && (cl.wrc.Target is ConnectionDownload))
                {
                    var c = (ConnectionDownload)(cl.wrc.Target);
                    c.transfer.SLogs.Push(cl);
                }
#pragma warning restore 618
            }
        }

        /// <summary>
        /// Adds SHA-1 URNs as X-Gnutella-Content-URN and all others as X-Content-URN. The ETag is
        /// the last SHA-1 URN in quotes, or the first URN when none is SHA-1. A null nvc throws, a
        /// null or empty array adds nothing, and any exception while adding is swallowed, leaving
        /// the headers added so far.
        /// </summary>
        static public void WriteUrns(NameValueCollection nvc, string[] urns, bool generateEtag)
        {
            if (nvc == null)
            {
                throw new ArgumentNullException("nvc");
            }
            if (urns == null || urns.Length == 0)
            {
                return;
            }
            try
            {
                string btih = null;
                foreach (string u in urns)
                {
                    if ("sha1"==Hash.GetUrnType(u))
                    {
                        btih = u;
                        nvc.Add("X-Gnutella-Content-URN", u);
                    }
                    else
                    {
                        nvc.Add("X-Content-URN", u);
                    }
                }
                if (generateEtag)
                {
                    nvc.Add("ETag", string.Format("\"{0}\"", btih ?? urns[0]));
                }
            }
            catch (Exception)
            {
            }
        }

		public static bool IsStandardDownloadPort(int Port)
		{
			switch (Port)
			{
				case 80:
				case 443:
					return true;
			}
			// Ports other than 80 and 443 count as standard only if the Gnutella check accepts
			// them.
			return ServentGnutella.IsStandardGnutellaPort(Port);
		}

	    /// <summary>
	    /// Counts download connections whose span reports ActiveData. A span that throws is
	    /// skipped, and an InvalidOperationException from the list ends the count early with
	    /// whatever was tallied so far.
	    /// </summary>
	    public int ConnectionsWithActiveData
        {
            get
            {
                int rv = 0;
                try
                {
                    foreach (ConnectionDownload cd in connections.ToList(typeof (ConnectionDownload), true))
                    {
                        if (cd.span != null)
                        {
                            try
                            {
                                rv += cd.span.ActiveData ? 1 : 0;
                            }
                            catch (Exception) {}
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // eatme
                }
                return rv;
            }
        }

		/// <summary>
		/// Exceptions from ZZZ propagate to the watermark loop, which logs and counts them.
		/// </summary>
		protected override void Watermark()
		{         
            base.Watermark();
            int t0 = Environment.TickCount;
            try
            {
                ZZZ();
            }
            catch(Exception)
            {
                throw;
            }
		}

        /// <summary>
        /// One scheduling pass. With DownloadHighWater at 15 the attempt ceiling is 30, so 22
        /// existing connections leave 8. Nothing starts when 15 connections already move data, and
        /// thread headroom may lower the 8 further.
        /// </summary>
        private void ZZZ()
        {
            int t0 = Environment.TickCount;

            int cTotalConnections = connections.Count;
            int cMaxtodo = Limits.DownloadHighWaterSimultaneousAttempts - cTotalConnections;

            if (cMaxtodo < 1)
            {
                t0 = Environment.TickCount - t0;
                return;
            }

            int cTodoActive = ConnectionsWithActiveData;
            if (cTodoActive >= Limits.DownloadHighWater)
            {
                t0 = Environment.TickCount - t0;
                return;
            }

            // Zero thread headroom stops the pass and logs the reason.
            cMaxtodo = Math.Min(cMaxtodo, GetMaxAsyncConnectionsToStartThisPeriod());
            if (cMaxtodo <= 0)
            {
                DebugMessages.WriteLine("Did not start download because we are low on threads");
                return;
            }

            t0 = Environment.TickCount - t0;

            t0 = Environment.TickCount;
            int todoConsidered = 0;
            int todoInProgress = 0;
            try
            {
                IList todos = FindBestTodos(null);
                t0 = Environment.TickCount - t0;

                t0 = Environment.TickCount;
                // Stops once cMaxtodo connects have actually started; refused connects do not use
                // up the budget.
                for (int i = 0; i < todos.Count && todoInProgress < cMaxtodo; i++)
                {
                    TodoItem ti = (TodoItem) todos[i];
                    // The per-transfer tally for this pass keeps one transfer with many hits from
                    // taking every slot; once the returned count reaches MaxPerTransferPerPeriod,
                    // its remaining hits are skipped.
                    if (Limits.MaxPerTransferPerPeriod > WatermarkCountPerTransfer.Increment(ti.t, 1, t0))
                    {
                        todoConsidered++;
                        if (ConnectToDownload(ti.t, ti.hit, null)) todoInProgress++;
                    }
                }
                t0 = Environment.TickCount - t0;
                t0 = Environment.TickCount;
            }
            catch (Exception wtfException)
            {
                // Wraps the failure with the outstanding request count for the log.
                throw new ApplicationException(String.Format("OutstandingRequestCount = {0}", ConnectionDownload.OutstandingRequestCount), wtfException);
            }
            finally
            {
                // Cleared in finally so each pass starts the per-transfer tally from zero, even
                // after an exception.
                WatermarkCountPerTransfer.Clear();
            }
        }

        /// <summary>
        /// Shared filter for FindBestTodos, Find and TerminateDownloadsOfExistingItems.
        /// </summary>
        protected static bool IsDownloadable(Transfer t)
		{
            return FileSourceState.Pending == t.State
                && t.AttemptsThisSession < t.AttemptsMaxPerSession
                && !Stuff.FlagAny(t.DownloadAttributes, DownloadAttributes.NotCompletable);
		}

        private readonly Stats WatermarkCountPerTransfer = new Stats();

        internal IList FindBestTodos(Hit hit)
        {
            ArrayList todos = null;
            int tickOfBestPossibleRetryAttempt = Environment.TickCount;
            foreach (Transfer t in serventManager.fs.PendingItems)
            {
                if (null == t.HitList || !IsDownloadable(t))
                {
                    continue;
                }
                int cActiveData = t.SpansActive;
                // Skips transfers whose active spans already fill the swarm's connection cap.
                if (cActiveData >= ConnectionDownload.Swarm.MaxConnections)
                {
                    continue;
                }
                long cDataReceivedAndOrPersisted = t.BytesDownloaded;
                // Size -1 is treated as unknown, so the byte check applies only to a known size.
                if (t.Size > -1 && cDataReceivedAndOrPersisted >= t.Size)
                {
                    continue;
                }
                if (t.IsComplete)
                {
                    continue;
                }
                foreach (Hit h in t.HitList)
                {
                    if (Hit.State.Valid != h.state)
                    {
                        continue;
                    }
                    // see if we are allowed to try a connect
                    if (h.tcEarliestPossibleRetryAttempt >= tickOfBestPossibleRetryAttempt)
                    {
                        // A retry time equal to or later than the start of this call keeps the hit
                        // out.
                        continue;
                    }
                    // One last chance to not be retarded
                    if (h.ActiveSpans != 0
                        && (-1 == t.Size
                        || t.Size - cDataReceivedAndOrPersisted <= ConnectionDownload.Swarm.MinLength))
                    {
                        // A hit already serving a span gets no second connection when the size is
                        // unknown or the remainder is at most Swarm.MinLength. For example, Size
                        // 1000 with 900 received and MinLength 200 leaves 100, which is too little
                        // to split.
                        continue;
                    }
                    if (null != hit)
                    {
                        if (!h.IsSameServer(hit))
                        {
                            continue;
                        }
                    }
                    Stuff.ArrayListAdd(ref todos, new TodoItem(t, h, cDataReceivedAndOrPersisted, cActiveData));
                }
            }
            if (null != todos)
            {
                todos.Sort(TodosComparer.Instance);
                // Ticks are measured from the start of the call, since
                // tickOfBestPossibleRetryAttempt also serves as the start time.
                stats.Increment("FindBestTodos Ticks", Environment.TickCount - tickOfBestPossibleRetryAttempt);
                stats.Increment("FindBestTodos Calls", 1L);
                return todos;
            }
            return Stuff.Empty.listEmpty;
        }

        /// <summary>
        /// Push lookup: unlike FindBestTodos, it ignores retry times, swarm caps and remaining
        /// size, and keeps any valid hit whose ServentID matches.
        /// </summary>
        protected IList Find(byte[] ServentID)
	    {
	        ArrayList todos = null;
	        foreach (Transfer t in serventManager.fs.PendingItems)
	        {
                if (null == t.HitList || !IsDownloadable(t))
                {
                    continue;
                }
	            int cActiveData = t.SpansActive;
                foreach (Hit h in t.HitList)
                {
                    if (Hit.State.Valid != h.state || !CompareHelpers.Compare(ServentID, h.ServentID))
                    {
                        continue;
                    }
                    Stuff.ArrayListAdd(ref todos, new TodoItem(t, h, t.BytesDownloaded, cActiveData));
                }
	        }
            if (null != todos)
            {
                todos.Sort(ServentDownloads.TodosComparer.Instance);
                return todos;
            }
            return Stuff.Empty.listEmpty;
            }

        /// <summary>
        /// Handles a push reply like the samples below. The first four bytes must be "GIV ", and
        /// matching the whole buffer must then yield three values: number, servent ID and file
        /// name. With check true it only reports whether a matching pending hit exists; otherwise
        /// it starts the best match on this socket. Any failure is published and returns false.
        /// </summary>
        public override bool IncomingConnection(bool check, Socket socket, byte[] buf)
        {
            //GIV 0:DEA211BCD7B06BE5CCC505FB5A0AEC00/filename.exe
            //'GIV 1:9EC78374E5E8165B7B57036AOAED381A/Game.Name.15.mp3\n\n'
            string s = Raw.Buf2String(buf, 0, Math.Min(buf.Length, 4));
            if (0 == s.IndexOf("GIV "))
            {
                try
                {
                    string sSockHeaders = Raw.Buf2String(buf, null);
                    DebugMessages.WriteLine("Incoming push: [{0}]", sSockHeaders);
                    // The greedy middle group runs to the last '/', so the file name holds only
                    // what follows it.
                    string[] vs = RegexHelpers.Matches(sSockHeaders, new Regex("GIV ([0-9]+):(.+)/(.+)"), false);
                    if (3 == vs.Length)
                    {
                        // The result is discarded; the call only rejects a non-numeric index by
                        // throwing.
                        Convert.ToInt32(vs[0], Stuff.cultureUS);
                        string sServentID = vs[1];
                        byte[] ServentID;
                        WebHelpers.ServentID(sServentID, out ServentID);
                        IList todos = Find(ServentID);
                        if (0 < todos.Count)
                        {
                            if (!check)
                            {
                                var t = ((TodoItem) todos[0]);
                                return ConnectToDownload(t.t, t.hit, new SocketSleeve(socket, null));
                            }
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    ExceptionManager.Publish(e);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a ConnectionDownload was started. An outbound connect, with no
        /// socket sleeve, must first pass the retry time, per-address and total limits. A push,
        /// whose peer has already connected, skips those checks and is limited only by transfer
        /// state and the swarm cap.
        /// </summary>
        protected bool ConnectToDownload(Transfer transfer, Hit hit, SocketSleeve ss)
        {
            if (FileSourceState.Pending != transfer.State)
            {
                return false;
            }

            if (null==ss)
            {
                int cActiveAttempts;
                int cActiveConnectionsToAddress;
                // Any state: a connection leaves the list when it closes (State values are no flags).
                connections.CountType(Connection.Type.Download, Connection.State.Any, hit.RemoteMachineID, out cActiveAttempts, out cActiveConnectionsToAddress);
                if (hit.tcEarliestPossibleRetryAttempt > Environment.TickCount
                    || cActiveConnectionsToAddress >= Limits.DownloadSingleAddress
                    || cActiveAttempts >= Limits.DownloadHighWaterSimultaneousAttempts)
                {
                    return false;
                }
                    
                // We dont trust that the transfer (and it's local counts) are in synch.
                // So we need to be careful here
                if (transfer.MaxSimultaneousConnectionsPerHit < cActiveConnectionsToAddress + 1)
                {
                    // Reached only when one more connection to the address could exceed
                    // MaxSimultaneousConnectionsPerHit, for example with a cap of 1 and one
                    // existing connection; the connections to this exact hit are then recounted.
                    int cActiveConnectionsToSource = 0;
                    foreach (ConnectionDownload c in connections.ToList(typeof (ConnectionDownload), true))
                    {
                        cActiveConnectionsToSource += (c.hit==hit) ? 1 : 0;
                    }
                    if (cActiveConnectionsToSource >= transfer.MaxSimultaneousConnectionsPerHit)
                    {
                        return false;
                    }
                }

                // All this checking is because we keep running into this problem of Transfer having off by one arrors
                if (cActiveConnectionsToAddress > 0)
                {
                    // If fewer connections to this machine report ActiveConnection than are
                    // listed, one is still connecting and no further attempt is made yet; 2 listed
                    // with 1 active refuses.
                    int cSpansActiveOnThisAddress = 0;
                    foreach (ConnectionDownload cTest in connections.ToList(true))
                    {
                        if (cTest.RemoteMachineID == hit.RemoteMachineID && cTest.ActiveConnection)
                        {
                            cSpansActiveOnThisAddress++;
                        }
                    }
                    if (cSpansActiveOnThisAddress < cActiveConnectionsToAddress)
                    {
                        return false;
                    }
                }
            }

            // Applies to push and outbound connects alike.
            if (transfer.SpansActiveData >= ConnectionDownload.Swarm.MaxConnections)
            {
                return false;
            }

            int t0 = Environment.TickCount;
            {
                var c2D = new ConnectionDownload(this, hit);
                stats.Increment("ZZZ Connect2Download Construct", Environment.TickCount - t0);
                t0 = Environment.TickCount;
                if (null == c2D.span) // Someone else beat us to the punch and started a DL.  Just punt for now
                {
                    // The connection never started, so it leaves the list rather than count
                    // against the address for good.
                    connections.Remove(c2D);
                    return false;
                }
                // While credentials for the URI are still being obtained, the hit's retry is
                // pushed back by TimeoutRetryAuthenticationWait. The half-built connection is
                // logged, its span closed and the connection removed from the list.
                if (serventManager.Auth.cc.InProgress(hit.uri.ToString()))
                {
                    hit.tcEarliestPossibleRetryAttempt = Environment.TickCount + ConnectionDownload.Vs.TimeoutRetryAuthenticationWait;
                    var l = new Connection.CLog(c2D, "Credentials not available yet.  Connect not attempted.");
                    serventManager.FireNewLog(l);
                    c2D.span.Close();
                    connections.Remove(c2D);
                    return false;
                }
                if (null == ss)
                {
                    c2D.Download();
                    stats.Increment("ZZZ Connect2Download Download", Environment.TickCount - t0);
                }
                else
                {
                    // Sets the sleeve's itrace to the new connection before the download uses the
                    // socket.
                    ss.itrace = c2D;
                    c2D.Download(ss);
                    stats.Increment("ZZZ Connect2Download Download PUSH", Environment.TickCount - t0);
                }
            }
            return true;
        }

        /// <summary>
        /// When a pending downloadable transfer shares a URN with a different transfer that has
        /// completed, the pending one is deleted and completion is fired for the finished one, and
        /// the first match ends the URN loop. Failures are swallowed per transfer and for the whole
        /// walk.
        /// </summary>
        protected void TerminateDownloadsOfExistingItems()
        {
            try
            {
                foreach (Transfer pendt in serventManager.fs.PendingItems)
                {
                    if (!IsDownloadable(pendt))
                    {
                        continue;
                    }
                    try
                    {
                        Transfer othert = null;
                        foreach (string urn in pendt.Urns)
                        {
                            othert = serventManager.fs.FindByUrn(urn) as Transfer;
                            if (null == othert || FileSourceState.Completed != othert.State || pendt == othert)
                            {
                                continue;
                            }
                            pendt.Delete();
                            serventManager.fs.FireDownloadComplete(othert);
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                }
            }
            catch (Exception)
            {
                ;
            }
        }

        /// <summary>
        /// Runs the duplicate cleanup each time the file store reports its walk queue empty.
        /// </summary>
        void fs_WalkQueueEmpty(object sender, EventArgs e)
        {
            TerminateDownloadsOfExistingItems();
        }
	}
}
