/*
 * Downloads one span of a shared transfer from a remote source over HTTP or file URIs, optionally
 * through a loopback relay for pushed connections, and can go on by keep-alive with further spans
 * or with other files from the same server. Download picks the target URI and calls
 * InitiateRequest, which creates a span if needed, builds range and mesh headers, and then either
 * pings first or calls BeginGetResponse. ResponseCB sorts the reply by status into success, a
 * credentials wait, a queue sleep, a retry or a close; on success it starts the ReadCB2 loop. That
 * loop writes each buffer into the span, runs the weakest-link check against other spans of the
 * same transfer and issues the next read. Failures and completion end in Close, which sets the
 * hit's retry time, releases request, response, stream and span through CloseResources, and saves
 * the transfer.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;
using CalleLix.ZALDETOR.Streams;
using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.P2PStack
{
  public class ConnectionDownload : Connection
  {
    #region Transfer properties
    /// <summary>
    /// Timeouts here are in milliseconds; every field except TimeoutReadNoData is a mutable static,
    /// so a change affects every download connection at once.
    /// </summary>
    public sealed class Vs
    {
      //how to retry for downloading a file
      public static int TimeoutRetryDownloadNormal = 1000 * 15 * 60;  //15 mins
      public static int TimeoutRetryDownloadNoAnswer = 1000 * 24 * 60 * 60; //1 day
      /// <summary>
      /// Used as the retry delay after a ping timeout; RetryTimeout keeps the larger of this and
      /// its current value.
      /// </summary>
      public static int TimeoutRetryNoPingResponse = 10 * 1000;
      public static int TimeoutRetryAuthenticationWait = 30 * 1000;
      public static int TimeoutRetryNoData = 30 *1000;
      public static int TimeoutInitiateRequest = 15 * 1000;

      /// <summary>
      /// Retry delay set when the response's Server header is flagged as a hot spot by the user
      /// agent manager.
      /// </summary>
      public static int TimeoutAtHotSpot = 1000 * 30;  

      public const int TimeoutReadNoData = 10000; // if we dont read any data in this ammt of time Close connection

      /// <summary>
      /// A 401 stops asking for credentials once the cached item's Attempts exceeds this, that is
      /// from 4 with the default of 3.
      /// </summary>
      public static int MaxAuthenticationAttempts = 3;

      /// <summary>
      /// Size of the buffer allocated when data starts, and the upper bound of every BeginRead.
      /// </summary>
      public static int ReadChunkSize = 16384;

      private Vs() { }

      private static int DataRateMin_p = 100;
      public static int DataRateMin
      {
        // Floored at 1, so a setting of 0 or below reads as 1.
        get { return Math.Max(1, DataRateMin_p); }
        set { DataRateMin_p = value; }
      }

      private static int DataRateMinPush_p = 100;
      public static int DataRateMinPush
      {
        // Push connections never require more than the normal minimum: with DataRateMin at 100 and
        // this set to 500, the getter returns 100; the result is also floored at 1.
        get { return Math.Max(1, Math.Min(DataRateMin, DataRateMinPush_p)); }
        set { DataRateMinPush_p = value; }
      }

      /// <summary>
      /// When true, InitiateRequest sends an ICMP echo before the request, but only for the first
      /// request of a session to a host that parses as an address, with no relay.
      /// </summary>
      public static bool PingBeforeRequest = false;
    }

    public sealed class Swarm
    {
      public static long MinLength = 16 * 1024;
      public static long BetweenWithinRange = 16 * 1024; //steal within 16K of completion

      /// <summary>
      /// Under 1 MiB the block is 128 KiB and under 4 MiB it is 256 KiB; otherwise it starts at 1
      /// MiB and doubles while 32 blocks stay below the remaining amount. For 100 MiB remaining: 32
      /// MiB is below 100, so 2 MiB; 64 MiB is below 100, so 4 MiB; 128 MiB is not, so 4 MiB is
      /// returned.
      /// </summary>
      public static long BlockSize(long fileSize, long remainingSize)
      {
        if (remainingSize < 0) throw new ArgumentException("remainingSize");
        if (remainingSize > fileSize) throw new ArgumentException("How can remainingSize be > than fileSize?");
        if (fileSize<1048576) return 128*1024;
        if (fileSize < 4194304) return 262144;
        long sz = 1048576;
        while (sz*2*16 < remainingSize) sz *= 2;
        return sz;
      }

      public static double Bisector = .625;

      //We do not enable certain swarm features until we have a lot of 
      //data.  This allows us multiplex nicely on the same site if we are
      //downloading the 1st block
      public static double SameRegionDataAmtCheckpoint = 2048;

      /// <summary>
      /// Cap on spans of one transfer carrying data at once; ResponseCB closes a new connection
      /// when the transfer already has this many.
      /// </summary>
      public static int MaxConnections = 8;

      private Swarm() { }

      //This controls the amount of pipelining that we allow in
      //a swarm session (keep-alive)
      //we compute this as the min of the 3
      //The reason this is important is that if we pipeline >4K or so
      //then the weakest link logic will be kept from working.  The other
      //constants are same-ish numbers (maybe a little bit smaller).
      public static int MaxLengthIfKeepAliveFirst = 1024;
      public static int MaxLengthIfKeepAliveSubsequent = 1024 * 1024;
      public static int FooterSize = 256 * 1024;
    }

    //Nice to have these hanging around
    public class Strings
    {
      /// <summary>
      /// Close reasons passed to Close and written to the logs.
      /// </summary>
      public const string Abort = "This was aborted";
      public const string NoSpan = "No Span was created.  We must have finished!";
      public const string NoOtherFilesFromThisServer = "There were no other files to be downloaded on this server";
      public const string DevineInterventionA = "Someone locally shut us off.A";
      public const string DevineInterventionB = "Someone locally shut us off.B";
      public const string DevineInterventionC = "Someone locally shut us off.C";
      public const string WeakestLink = "I am the weakest link";
      public const string SameRegionLoser = "Another active span started on this region first.  We lost!";
      public const string ConnectionTimeout = "Connection Timeout";
      public const string DownloadBegun = "Download begun";
      public const string DownloadFinished = "Download finished";
      public const string LengthMismatch = "Server reported length did not match hit length";
      public const string MissingContentRange = "Server did not respond with an expected content range";
      public const string IncorrectRange = "Server replied with an incorrect content range";
      public const string NoDataInPeriod = "No data was read in the given time period";
      public const string UnacceptableDataRate = "Unacceptable Data Rate";
      public const string MeshAdditions = "Hits added due to download mesh";
      public const string NoBytesRead = "No bytes were read, but some should have been read";
      public const string MaxConnectionsInSwarmAlready = "Already have max connections in swarm.";
      public const string MaxConnectionsTotal = "Already at ServentDownload.Limits.DownloadHighWater";
      public const string MaxAuthenticationAttemptsExceeded = "Authentication failed due.  Maximum number of attempts exceeded";
    }
    #endregion

    #region constructors
    /// <summary>
    /// Requires a hit that carries a transfer. The span is created right away and may be null, in
    /// which case Download closes with NoSpan. The hit's server string seeds UserAgent until a
    /// response's Server header replaces it.
    /// </summary>
    public ConnectionDownload(ServentDownloads serventDownloads, Hit hit) : base(serventDownloads)
    {
      if (serventDownloads == null) throw new ArgumentNullException("serventDownloads");
      if (hit == null) throw new ArgumentNullException("hit");
      if (hit.transfer == null) throw new ArgumentException("hit does not contain a transfer", "hit");
      this.serventDownloads = serventDownloads;
      hit_p = hit;
      this.UserAgent = hit.Server; //initial guess

      this.origin = Origin.Out;
      this.type = Type.Download;
      // The second argument is true only when the hit has no active spans yet.
      this.span = this.transfer.CreateSpan(hit, hit.ActiveSpans == 0);
    }
    #endregion

    #region dispose
    /// <summary>
    /// CloseResources runs first, then the relay (if any) is disposed, then the base class
    /// disposal.
    /// </summary>
    protected override void DisposeCallout(bool fromDestructor)
    {
      CloseResources();
      if (proxy!=null) proxy.Dispose();
      base.DisposeCallout(fromDestructor);
    }
    #endregion 

    #region local
    protected readonly ServentDownloads serventDownloads;
    /// <summary>
    /// Replaced when InitiateADifferentRequest moves the connection to another file on the same
    /// server; hit and transfer both read through it.
    /// </summary>
    internal Hit hit_p;
    /// <summary>
    /// Null between requests: CloseResources clears it and InitiateRequest creates a new one from
    /// the transfer.
    /// </summary>
    internal Span span;
    protected Uri TheUri;
    protected WebRequest req;
    protected WebResponse resp;
    protected Stream st;
    private int RetryTimeout_p = Vs.TimeoutRetryDownloadNormal;
    /// <summary>
    /// The setter keeps the larger of the old and new values, so the delay only grows: starting at
    /// 15 minutes, setting 30 seconds leaves 15 minutes, while setting 1 day raises it to 1 day.
    /// </summary>
    protected int RetryTimeout { [DebuggerStepThrough] get { return RetryTimeout_p; } set { RetryTimeout_p = Math.Max(value, RetryTimeout_p); } } //Cant substantially lower the RetryTimeout

    public Hit hit { [DebuggerStepThrough] get { return hit_p; } }
    public Transfer transfer { [DebuggerStepThrough] get { return hit.transfer; } }
    /// <summary>
    /// Sampled with the byte count of each read; its Rate drives the minimum-rate check and its
    /// AmtTot decides whether Close2 saves the transfer.
    /// </summary>
    public DataRate dataRate = new DataRate(10000, 10); // 10 second window
    public int tcLastData = 0;

    protected byte[] bufRead;
    /// <summary>
    /// When true, a completed range is followed by another request instead of closing.
    /// </summary>
    protected bool KeepAlive = true;
    /// <summary>
    /// Counts requests made by this object, including those for other files; values above 1 mark
    /// keep-alive reuse and skip the ping.
    /// </summary>
    protected int RequestsInSession = 0;
    /// <summary>
    /// True when the size is unknown or the response uses chunked encoding; reads then ask for a
    /// full buffer and a zero-byte read ends the download.
    /// </summary>
    protected bool chunked = false;
    /// <summary>
    /// Tick count of the first callback after a request; 0 means not yet set for the current
    /// request.
    /// </summary>
    protected int tcConnect = 0;
    /// <summary>
    /// Tick count of the first read issued for the current request; the data-rate check waits 10
    /// seconds from it.
    /// </summary>
    private int tcReadFirstThisKeepAliveSession;
    /// <summary>
    /// Counts responses of any status; Close2 uses zero to spot a source that never answered.
    /// </summary>
    private int ResponsesReceived;
    /// <summary>
    /// Size of the last read issued; a zero-byte result while this is positive, outside the chunked
    /// case, closes with NoBytesRead.
    /// </summary>
    private long bytesRequested = 0;

    /// <summary>
    /// Loopback relay used only for push connections; when set, requests go to it instead of to the
    /// hit's URI.
    /// </summary>
    private Proxy proxy;
    /// <summary>
    /// Held while the server keeps us in its download queue (503 with queue headers); cleared by
    /// any other response.
    /// </summary>
    private ActiveQueue.Item DownloadQueueToken = null;
    #endregion

    #region Start the T alking
    internal static void SetupConnectionGroupsAndServicePoints(WebRequest req, Connection c)
    {
    }

    /// <summary>
    /// Entry for a pushed connection: the given socket becomes the far end of a loopback relay that
    /// the ordinary HTTP request is sent through.
    /// </summary>
    public void Download(SocketSleeve ss)
    {
      proxy = new Proxy(this, ss, this);
      Download();
    }

    private bool downloadCalled = false;
    public void Download()
    {
      // A second call throws. With a relay, the URI keeps the hit's path but points at the
      // loopback address and relay port over plain http.
      if (downloadCalled) throw new SingleCallException();
      downloadCalled = true;

      if (span == null)
      {
        Close(Strings.NoSpan);
        return;
      }

      if (proxy == null)
        TheUri = hit.uri;
      else
      {
        UriBuilder ub = new UriBuilder(hit.uri);
        ub.Scheme = "http";
        ub.Host = proxy.Addr.ToString();
        ub.Port = proxy.Port;
        TheUri = ub.Uri;
      }

      InitiateRequest();
    }

    private bool HasOutstandingRequest_p;
    /// <summary>
    /// Each change of this flag moves a static count shared by all connections up or down by one
    /// and publishes it to stats; setting the same value again leaves the count alone.
    /// </summary>
    private bool HasOutstandingRequest
    {
      [DebuggerStepThrough]
      get { return HasOutstandingRequest_p; }
      set
      {
        if (HasOutstandingRequest_p == value) return;
        HasOutstandingRequest_p = value;
        OutstandingRequestCount_p += value ? 1 : -1;
        ServentParent.stats.Set("OutstandingRequestCount", OutstandingRequestCount);
      }
    }

    private static int OutstandingRequestCount_p;
    public static int OutstandingRequestCount
    {
      [DebuggerStepThrough]
      get { return OutstandingRequestCount_p; }
    }

    private Hit FindAnotherHitFromSameServer()
    {
      IList l;
      try
      {
        l = serventDownloads.FindBestTodos(hit);
        foreach(ServentDownloads.TodoItem td in l)
        {
          if (hit.IsSameServer(td.hit))
          {
            if (td.hit.uri_s==hit.uri_s) throw new P2PStackException();
            return td.hit;
          }
        }
      }
      catch(Exception e)
      {
        Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
      }
      return null;
    }

    /// <summary>
    /// Switches this connection to another file on the same server; with none left it closes.
    /// </summary>
    protected void InitiateADifferentRequest()
    {
      Hit h = FindAnotherHitFromSameServer();
      if (h == null) 
      {
        Close(Strings.NoOtherFilesFromThisServer);
        return;
      }
      stats.Increment("Downloading additional item from same server",1);
      hit_p = h;
      this.TheUri = hit.uri;
      InitiateRequest();
    }

    /// <summary>
    /// Builds and sends one range request for the current span, creating the span first if the
    /// previous one was released. Only the Active_Wait, Active and Opened states may proceed; any
    /// other state, such as a close from elsewhere, ends the connection.
    /// </summary>
    protected void InitiateRequest()
    {
      if (span == null)
      {
        span = this.transfer.CreateSpan(hit, false);
        // No span left and the transfer is complete: finalize it and move on to another file from
        // the same server instead of closing.
        if (span == null && this.transfer.IsComplete)
        {
          CloseResources();
          state = State.Active_Wait;
          transfer.FinalizeIfCompleteAsync();
          InitiateADifferentRequest();
          return;
        }
        if (span == null) 
        {
          Close(Strings.NoSpan);
          return;
        }
      }

      if (State.Active_Wait != state && State.Active != state && State.Opened != state)
      {
        Close(Strings.DevineInterventionC);
        return;
      }
      state = State.Connecting;
      tcConnect = 0;

      bytesRequested = 0;
      try
      {
        // A URI the WebRequest factory cannot handle is routed into ResponseCB as a failed result,
        // which closes through CloseNoResponse.
        req = WebRequest.Create(TheUri);
      }
      catch (Exception e)
      {
        hit.ErrorMessage = e.ToString();
        ResponseCB(new AsyncResultFail(null));
        return;
      }
      req.Timeout = Connection.Timeouts.Connect;

      req.Headers.Clear(); //Need to do this because the cookie gets copied from Request to Request
      SetupConnectionGroupsAndServicePoints(req, this);

      // RequestsInSession still holds the count of earlier requests here, so the first stat counts
      // a session once, when its second request starts.
      if (RequestsInSession == 1)
        stats.Increment("KeepAlive: Sessions that have had at least 2 requests", 1);
      if (RequestsInSession > 0)
        stats.Increment("KeepAlive: Total number of extra requests", 1);
      RequestsInSession++;
      // Reset so the data-rate grace period restarts for each request.
      tcReadFirstThisKeepAliveSession = 0;

      // Lets the relay rewrite the Host header again in the first buffer of this new request.
      if (proxy != null)
        proxy.Reset();

      hit.NewAttempt();

      if (req is HttpWebRequest)
      {
        #region set HttpWebRequest properties
        // When the span runs to the end of the file, an open range from the current offset is
        // requested; otherwise the inclusive end is offsetRemoteNext - 1, so current 1000 and next
        // 5000 ask for bytes 1000-4999, that is 4000 bytes.
        HttpWebRequest req2 = (HttpWebRequest)req;

        req2.UserAgent = Core.Instance.AppSettings.UserAgent;
        req2.KeepAlive = true;
        req2.AllowAutoRedirect = true;

        //We dont request chunked format because we would like to determine the proper way to write a proper set of chuncked blocks

        if (hit.Size == this.span.offsetRemoteNext)
          req2.AddRange((int)span.offsetRemoteCurrent);
        else
          req2.AddRange((int)span.offsetRemoteCurrent, (int)span.offsetRemoteNext - 1);

        //Lets try to use a compression of the ETag and Last Modified header to guarantee that a file
        //hasnt changed - Lets use the ones from any other span that has a good one
        if (0 < span.offsetRemoteCurrent)
          for (int i = hit.SpanList.Count - 1; i >= 0; i--)
          {
            // Only for a resumed span: the newest other span holding both ETag and Last-Modified
            // supplies the validators, and the loop stops at the first such span.
            Span span_tmp = (Span)hit.SpanList[i];
            if (span != span_tmp && span_tmp.HeadersIncoming != null)
            {
              string etag = span_tmp.HeadersIncoming["ETag"];
              string mod = span_tmp.HeadersIncoming["Last-Modified"];
              if (Stuff.StringHasData(etag) && Stuff.StringHasData(mod))
              {
                req2.Headers.Add("If-Range", etag);
                req2.Headers.Add("Unless-Modified-Since", mod);
                break;
              }
            }
          }

        //Write URN
        ServentDownloads.WriteUrns(req2.Headers, hit.Urns, false);

        //Send credentials if we know them marked for this user
        AuthenticationServices.CredentialsCache.Item ccItem = serventManager.Auth.cc.Find(hit.uri_s);
        // Cached credentials for this URI are sent up front as a Basic token instead of waiting
        // for a 401.
        if (ccItem != null && ccItem.cred != null)
          req2.Headers.Add("Authorization", string.Format("BASIC {0}", AuthenticationServices.UserPass2BasicToken(ccItem.cred.User, ccItem.cred.Pass)));

        // Unknown purposes get the browse-host Accept list, because default shares that case.
        switch (transfer.purpose)
        {
          default:
          case Transfer.Purpose.BrowseHost:
            req2.Accept = "application/x-gnutella-packets, text/html, */*";
            break;
          case Transfer.Purpose.Download:
            req2.Accept = "*/*";
            break;
          case Transfer.Purpose.Thumbnail:
            req2.Accept = "image/*";
            break;
        }

        //Implement an X-Queue Response
        req2.Headers.Add("X-Queue", "0.1");

        DownloadMesh.AddHeaders(req2.Headers,this.transfer);

        // Our own address is offered as an alternate source only when incoming TCP is verified,
        // the transfer has a primary URN and some bytes are already held.
        if (serventManager.IncomingTcpVerified 
          && Stuff.StringHasData(transfer.PrimaryUrn) 
          && transfer.BytesDownloaded > 0)
        {
          req.Headers.Add("X-Alt", DownloadMesh.FormatEndPoint(this.serventManager.ServentEndPointTcpExternal));
        }
        #endregion
      }

      // Set for all request types; ResponseCB compares the remote side's ID with ours to detect
      // connecting to ourselves.
      this.req.Headers.Set("X-Gnutella-Servent-ID", WebHelpers.ServentID(this.serventManager.ServentId));

      // The span keeps its own copy of the outgoing headers, apart from the request's collection.
      this.span.HeadersOutgoing = new NameValueCollection(req.Headers);


      if (ServentBase.Vs.LogOutgoingHeaders)
      {
        // The Authorization header is left out of the logged copy.
        WebHeaderCollection headersToLog = new WebHeaderCollection();
        foreach (string key in this.req.Headers.AllKeys)
          if (!string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase))
            headersToLog.Add(key, this.req.Headers[key]);
        WriteBlock(string.Format("outgoing download headers for {0}", this.req.RequestUri), headersToLog.ToString());
      }

      serventManager.FireNewLog(new CLog(this, string.Format("Connecting for the {0} time for this download", this.RequestsInSession)));

      // A push hit without a relay cannot be contacted directly; the failed result leads to
      // CloseNoResponse, which sends a push request.
      if (hit.Push && proxy == null)
      {
        ResponseCB(new AsyncResultFail(null));
      }
      else
      {
        IPAddress addr = Vs.PingBeforeRequest ? WebHelpers.ParseHost(TheUri.Host) : null;
        // The ping is skipped when disabled, when the host does not parse as an address, when ICMP
        // is in error, through a relay, or on a keep-alive request; the request then goes out at
        // once.
        if (addr == null || IcmpManager.Instance.Error || proxy != null || 1 < RequestsInSession)
        {
          HasOutstandingRequest = true;
          // The flag is raised before the call because BeginGetResponse may run the callback
          // before it returns.
          this.req.BeginGetResponse(ResponseCB, state);
        }
        else
          IcmpManager.Instance.Send(IcmpManager.IcmpPacket.CreateEchoRequest(), addr, TimeSpan.FromMilliseconds(Vs.TimeoutInitiateRequest), PingCallback, wrThis);
      }
    }

    /// <summary>
    /// Static callback: the connection comes back from a WeakReference in UserData, so a collected
    /// connection just drops the result.
    /// </summary>
    private static readonly IcmpManager.PingResultDelegate PingCallback = new IcmpManager.PingResultDelegate(PingResultCallback);
    private static void PingResultCallback(IcmpManager.PingResultEventArgs args)
    {
      ConnectionDownload cd = ((WeakReference)args.UserData).Target as ConnectionDownload;
      if (cd == null) return;
      int tc = Environment.TickCount;
      // A ping timeout counts as no answer, which can lead to a push request.
      if (args.TimedOut)
      {
        cd.stats.Increment("PingResult Timeout", 1, tc);
        cd.RetryTimeout = Vs.TimeoutRetryNoPingResponse;
        cd.CloseNoResponse("Did not get PingResponse");
      }
      else
      {
        // A connection closed while waiting for the ping is also treated as no answer.
        if (cd.state == State.Closed)
        {
          cd.stats.Increment("PingResult Closed in process", 1, tc);
          cd.CloseNoResponse("Closed while waiting for PingResponse");
        }
        else
        {
          cd.stats.Increment("PingResult Ok", 1, tc);
          cd.req.BeginGetResponse(cd.ResponseCB, cd.state);
        }
      }
    }

    /// <summary>
    /// Timer callback after a queue sleep: polls the token, then sends a fresh request; the span
    /// was released before sleeping, so InitiateRequest creates a new one.
    /// </summary>
    private void DownloadQueuePoll(object state)
    {
      DownloadQueueToken.Poll();
      InitiateRequest();
    }
    #endregion

    #region authentication call backs
    /// <summary>
    /// Completion of the credential lookup started by a 401. Without credentials the connection
    /// closes with an error; with them, a connection that already carried data re-requests at once,
    /// otherwise it closes and the source becomes due for retry.
    /// </summary>
    private void CredentialsCB(IAsyncResult ar)
    {
      AuthenticationServices.Credentials c = serventManager.Auth.EndGetCredentials(ar);
      if (c == null)
      {
        hit.ErrorMessage = "Authorization Required.  Could not find credentials.";
        Close(hit.ErrorMessage);
      }
      else
      {
        RetryTimeout = 0;
        if (ActiveConnection)
        {
          CloseResources();
          InitiateRequest();
        }
        else
        {
          Close("Will retry, now that we have gotten credentials");
          // The 401 already closed it with the normal retry delay, which RetryTimeout cannot
          // lower, so the source is made due now.
          hit.tcEarliestPossibleRetryAttempt = Environment.TickCount;
        }
      }
    }
    #endregion

    #region Response/Read Callbacks
    /// <summary>
    /// Handles both real completions and AsyncResultFail values passed in directly; only real ones
    /// clear the pending-request flag.
    /// </summary>
    private void ResponseCB(IAsyncResult ar)
    {
      if (!(ar is AsyncResultFail)) HasOutstandingRequest = false;
      // Records the first callback time for this request; InitiateRequest set it back to 0.
      if (tcConnect == 0) tcConnect = Environment.TickCount;
      bool succeeded = false;
      string connectionStatusDescr = null;
      try
      {
        if (!ar.IsCompleted)
          return;
        // A connection closed while the request was out drops the response.
        if (state == State.Closed)
          return;
        state = State.Negotiating;

        succeeded = false;
        if (ar is AsyncResultFail)
          resp = null;
        else
        {
          try
          {
            resp = req.EndGetResponse(ar); // This will throw an exception if the response was bad I believe
          }
          catch (WebException e)
          {
            // Error statuses arrive as WebException; its Response still carries status and
            // headers, so the branches below can act on 401, 416 or 503.
            resp = e.Response;
          }
          catch (NullReferenceException) { }
        }
        if (resp == null)
        {
          CloseNoResponse("Did not get WebResponse - ResponseCB");
          return;
        }

        //Record the servers identification
        string ua = resp.Headers["Server"];
        // A non-empty Server header replaces the user agent guess on both the hit and the
        // connection; one flagged as a hot spot closes with the hot-spot retry delay.
        if (ua != null && ua.Length > 0)
        {
          hit.Server = ua; //Some servers dont send the proper UserAgent header.  so we save this
          UserAgent = ua;
          if (Core.Instance.UserAgentManager.IsHotSpot(this.UA))
          {
            RetryTimeout = Vs.TimeoutAtHotSpot;
            Close(string.Format("You are at a presumed Internet Hot Spot and have not registered with the {0} server", this.UA.Agent));
            return;
          }
        }

        // Stops if the transfer is no longer in the Ok state by the time the answer arrives.
        if (transfer.State != Interfaces.FileSourceState.Ok)
        {
          Close(string.Format("Transfer now in state {0}", transfer.State));
          return;
        }

        #region Write incoming HTTP headers to log
        if (ServentBase.Vs.LogIncomingHeaders)
        {
          // The logged status code stays 0 for non-HTTP responses.
          int scode = 0;
          if (resp is System.Net.HttpWebResponse)
            scode = (int)((System.Net.HttpWebResponse)resp).StatusCode;

          if (this.span == null)
            WriteBlock(string.Format("incoming download headers state={0} sc={1}", this.state, scode), resp.Headers.ToString());
          else
            WriteBlock(string.Format("incoming download headers state={0} sc={1} span={2} start={3} len={4} for {5}",
              this.state, scode, this.span.GetHashCode(), this.span.offsetRemoteStart, this.span.bytesDesired, this.req.RequestUri), resp.Headers.ToString());
        }
        #endregion

        this.ResponsesReceived++;

        // Stored before branching so the Retry-After lookup below and If-Range choices made later
        // for other spans can read them.
        span.HeadersIncoming = new NameValueCollection(resp.Headers);

        if (resp is System.Net.FileWebResponse)
        {
          #region resp is FileWebResponse
          FileWebResponse r = (FileWebResponse)resp;

          // For file URIs the stream is positioned at the span's offset and the Content-Range
          // check further down is skipped.
          System.IO.Stream s = r.GetResponseStream();
          s.Position = span.offsetRemoteCurrent;
          succeeded = true;
          connectionStatusDescr = null;
          #endregion
        }
        else if (resp is System.Net.HttpWebResponse)
        {
          #region resp is HttpWebResponse
          HttpWebResponse r = (HttpWebResponse)resp;
          span.ProtocolVersion = string.Format("{0}", r.ProtocolVersion);
          span.StatusCode = (int)r.StatusCode;
          span.StatusDescription = r.StatusDescription;

          int sc = (int)r.StatusCode;
          connectionStatusDescr = string.Format("{0}:{1}", sc, r.StatusDescription);

          byte[] rserventId;
          // The remote servent ID is parsed from the header into rserventId for the self-loop
          // test.
          WebHelpers.ServentID(resp.Headers["X-Gnutella-Servent-ID"], out rserventId);

          //Parse Mesh Headers
          DownloadMesh.ProcessHeaders(resp.Headers, transfer, this.RemoteMachineServiceIDReadable);

          //See if we connected to ourselves
          if (!ServentBase.Vs.AllowSelfLoops
            && CompareHelpers.Compare(serventManager.ServentId, rserventId))
          {
            // A self loop sets the error and leaves succeeded false, so the connection closes with
            // this message.
            this.hit.ErrorMessage = "Self Loop Detected";
          }
          else if (sc >= 200 && sc < 300)
          {
            succeeded = true;
          }
          else if (sc == 401) //Unauthorized
          {
            // This path also leaves succeeded false, so the connection closes after starting the
            // credential request; CredentialsCB then resumes or makes the source due for retry.
            AuthenticationServices.CredentialsCache.Item ccItem = serventManager.Auth.cc.Find(hit.uri_s);
            if (ccItem != null && ccItem.Attempts > Vs.MaxAuthenticationAttempts)
            {
              hit.ErrorMessage = Strings.MaxAuthenticationAttemptsExceeded;
            }
            else
            {
              NameValueCollection[] sch = WebHelpers.ParseAuthentication(resp.Headers);
              // With no parseable challenge, the status text becomes the error.
              if (sch.Length > 0)
              {
                CLog clog = new CLog(this, "Waiting for credentials ...");
                serventManager.FireNewLog(clog);
                serventManager.Auth.BeginGetCredentials(sch, hit.uri.ToString(),
                  new AsyncCallback(CredentialsCB), null);
              }
              else
                hit.ErrorMessage = connectionStatusDescr;
            }
          }
          else if (416 == sc && null != resp.Headers["X-Available-Ranges"])
          {
            // The range cannot be served but the server lists what it has: the span is released
            // and a new one is requested at once.
            new CLog(this, string.Format("Will retry with their advertised ranges of {0}", resp.Headers["X-Available-Ranges"]));
            CloseResources();
            state = State.Active_Wait;
            InitiateRequest();
            return;
          }
          else if (sc >= 400 && sc < 500)
          {
            // Other 4xx: the file is abandoned on this server and another file from the same
            // server is tried. The hit is marked with the error only when the internet connection
            // is not known to be up.
            if (InternetConnectionManager.Instance.IsConnected != Ternary.True)
              hit.ErrorMessage = connectionStatusDescr;
            serventManager.FireNewLog(new CLog(this, connectionStatusDescr));
            CloseResources();
            state = State.Active_Wait;
            InitiateADifferentRequest();
            return;
          }
          else if (503 == sc) //ServiceUnavailable
          {
            // A 503 with queue headers sleeps in the server's queue; without them, a Retry-After
            // in seconds raises the retry delay, so 120 gives 120000 ms. A plain 503 falls through
            // and closes with its status.
            ActiveQueue.Item aq = ActiveQueue.HeadersParse(resp.Headers);
            if (aq == null)
            {
              string retryafter = span.HeadersIncoming["Retry-After"];
              if (retryafter != null)
              {
                TimeSpan ts = new TimeSpan(0, 0, 0, Stuff.ParseInt32(retryafter), 0);
                RetryTimeout = (int)(ts.TotalSeconds * 1000);
                Close(string.Format("Remote server requests that we do not try to contact it again for {0}", Format.TimeSpan(ts)));
                return;
              }
            }
            else
            {
              if (DownloadQueueToken == null)
              {
                //Determine initial queue position, if we dont have one
                DownloadQueueToken = new ActiveQueue.Item(null, this, false, 0, 0);
                // A first queue token asking for a longer poll interval than MaxSleep ends the
                // connection instead of waiting.
                if (DownloadQueueToken.PollMinTicks > ActiveQueue.Vs.MaxSleep.TotalMilliseconds)
                {
                  Close(string.Format("DownloadQueue token wants us to sleep for more than {0}", ActiveQueue.Vs.MaxSleep));
                  return;
                }
              }
              // The token is kept across polls and each new answer is merged into it; KeepAlive is
              // turned back on for the polling request.
              DownloadQueueToken.Merge(aq);
              this.KeepAlive = true;
              WriteBlock("DownloadQueue Token Incoming", DownloadQueueToken.ToString());
              state = State.Active_Wait;
              // The sleep length is read from the token, the request released, and
              // DownloadQueuePoll scheduled after that many milliseconds.
              int sleepAmt = DownloadQueueToken.PollNextTicks;
              CloseResources();
              CLog clog = new CLog(this, string.Format("DownloadQueue Sleeping for {0}ms", sleepAmt));
              serventManager.FireNewLog(clog);
              ServentBase.TimerThread.Add(new TimerCallback(DownloadQueuePoll), 0, sleepAmt);
              return;
            }
          }

          // Any response that did not keep us in the queue drops the token.
          DownloadQueueToken = null;
          #endregion
          stats.Increment("Download Status: " + connectionStatusDescr, 1);
        }

        if (succeeded)
        {
          if (!hit.Error
            && resp.ContentLength > -1)
          {
            // With a known size, a body shorter than the span wants is an error. With size -1, the
            // Content-Length becomes the size of both hit and transfer and the span's wanted byte
            // count.
            if (0 <= hit.Size && span.bytesDesired > resp.ContentLength) //note that a keepalive session can give us more data than we hit asked for
              hit.ErrorMessage = string.Format("{0} {1}!={2}", Strings.LengthMismatch, span.bytesDesired, resp.ContentLength);
            else if (-1 == hit.Size) //update file size
            {
              try
              {
                transfer.Size = hit.Size = resp.ContentLength;
                span.bytesDesired = (int)transfer.Size;
              }
              catch (Exception e)
              {
                WriteException(e);
              }
            }
          }

          // A resumed HTTP span needs a Content-Range; the regex must yield exactly three values
          // and the first must equal offsetRemoteCurrent.
          if (!hit.Error
            && span.offsetRemoteCurrent > 0
            && !(resp is System.Net.FileWebResponse))
          {
            string ra = resp.Headers["Content-Range"];
            if (ra == null)
              hit.ErrorMessage = Strings.MissingContentRange;
            else
            {
              IList mat = RegexHelpers.Matches(ra, WebHelpers.rContentRange);
              if (3 != mat.Count || span.offsetRemoteCurrent != System.Convert.ToInt32(mat[0], Stuff.cultureUS))
                hit.ErrorMessage = Strings.IncorrectRange;
            }
          }

          // Swarm and global caps are checked only after a good handshake, so a source that
          // answers well may still be closed when enough connections already carry data.
          if (hit.Error)
            Close(hit.ErrorMessage);
          else if (transfer.SpansActiveData >= Swarm.MaxConnections)
          {
            Close(Strings.MaxConnectionsInSwarmAlready);
          }
          else if (serventDownloads.ConnectionsWithActiveData >= ServentDownloads.Limits.DownloadHighWater)
          {
            Close(Strings.MaxConnectionsTotal);
          }
          else
          {
            span.ActiveData = true;
            stats.Increment(Strings.DownloadBegun, 1);
            ActiveConnection = true;
            serventManager.FireNewLog(new CLog(this, RequestsInSession > 1 ? "Handshake (keep-alive) successful, downloading continuing." : "Handshake (initial) successful, downloading begun."));

            //check for chunked response, initiate read
            chunked = this.transfer.Size == -1 || "chunked" == resp.Headers["Transfer-Encoding"];
            st = resp.GetResponseStream();
            bufRead = new byte[Vs.ReadChunkSize];
            // A null argument starts the read loop: nothing is ended, only the first BeginRead is
            // issued.
            ReadCB2(null);
          }
        }
        else
          Close(hit.ErrorMessage == null ? connectionStatusDescr : hit.ErrorMessage);
      }
      catch (Exception e)
      {
        WriteException(e);
        Close("Exception in ResponseCB");
      }
    }

    private static readonly AsyncCallback readCB = new AsyncCallback(ReadCB);
    /// <summary>
    /// Runs on read completion. A read that completed synchronously goes to the thread pool one
    /// time in three at random, which breaks up chains of nested callbacks on one stack; otherwise
    /// it is handled directly.
    /// </summary>
    private static void ReadCB(IAsyncResult ar)
    {
      if (ar != null && ar.CompletedSynchronously && 0 == Stuff.random.Next(3))
        ThreadPool.QueueUserWorkItem(readCBHelper, ar);
      else
        ReadCB2Helper(ar);
    }

    private static readonly WaitCallback readCBHelper = new WaitCallback(ReadCB2Helper);
    /// <summary>
    /// Recovers the connection from the WeakReference passed as AsyncState to BeginRead; a
    /// collected connection is ignored.
    /// </summary>
    private static void ReadCB2Helper(object state)
    {
      IAsyncResult ar = state as IAsyncResult;
      ConnectionDownload cd = ((WeakReference)ar.AsyncState).Target as ConnectionDownload;
      if (cd == null) return;
      cd.ReadCB2(ar);
    }

    private IAsyncResult iaRead = null;
    private void ReadCBT(object state)
    {
      IAsyncResult ar = (IAsyncResult)state;
      // Fires once after TimeoutReadNoData. The connection closes only if the same read is still
      // pending: iaRead is cleared when a read completes, but a read that completed within
      // BeginRead is stored after its callback ran.
      if (iaRead == ar && !ar.IsCompleted) Close(Strings.NoDataInPeriod);
    }

    private int ReadLastStart = 0;

    /// <summary>
    /// One step of the read loop: end the previous read (none when called with null), store its
    /// bytes, then end the range, close, or issue the next read. Clearing iaRead first means a
    /// pending no-data timer for the previous read does nothing.
    /// </summary>
    private void ReadCB2(object state)
    {
      int tcs = Environment.TickCount;
      IAsyncResult ar = (IAsyncResult)state;
      try
      {
        #region innards
        iaRead = null;
        if (ar == null || ar.IsCompleted)
        {
          int t1 = Environment.TickCount;
          int bytesRead = 0;
          if (ar != null)
          {
            // A negative byte count is treated as a fault and closes through the catch.
            bytesRead = st.EndRead(ar);
            if (bytesRead < 0)
              throw new P2PStackException("BytesRead < 0!!!");
          }
          Stats.Vs.statsDebug.Increment("ReadCB2 0 ticks", System.Environment.TickCount - t1);
          t1 = Environment.TickCount;

          // Bytes are written only while the span is active; a span turned off by another
          // connection's weakest-link check drops them and closes below.
          if (0 < bytesRead && this.span.Active)
          {
            if (0 == span.bytesProcessed) //First Read?
              serventManager.FireNewLog(new CLog(this, string.Format("Just read 1st chunk of data {0}", bytesRead)));

            span.Write(new BufferOffset(bufRead, 0, bytesRead));

            // Runs after every write, so this connection may close itself or turn off other spans
            // here.
            CloseTheWeakestLink();

            transfer.Save(false);

            //Accounting
            dataRate.Sample(bytesRead);
            SocketSleeve.Vs.stats.Increment("Bytes Received", bytesRead);
            SocketSleeve.Vs.datarateRead.Sample(bytesRead);
          }

          Stats.Vs.statsDebug.Increment("ReadCB2 1 ticks", System.Environment.TickCount - t1);
          t1 = Environment.TickCount;

          // A null span and an inactive span close with different reasons, A and B, so the logs
          // tell them apart.
          if (this.span == null)
            Close(Strings.DevineInterventionA);
          else if (!this.span.Active)
            Close(Strings.DevineInterventionB);
          else if (span.bytesDesired == span.bytesProcessed)//We are finished with the current range request
          {
            // Range done: with keep-alive on an HTTP request the next range or file is requested;
            // otherwise the download ends.
            if (KeepAlive && req is System.Net.HttpWebRequest)
            {
              #region keepAlive handshake
              HttpWebRequest hreq = req as System.Net.HttpWebRequest;
              ServicePoint sp = hreq.ServicePoint;
              WriteLine(string.Format("{0} -- {1}; sp.CurrentConnections={2}, sp.IdleSince={3}, sp.ConnectionLimit={4}",
                req.ConnectionGroupName, sp.GetHashCode(), sp.CurrentConnections, sp.IdleSince, sp.ConnectionLimit));
              // The response is read to its end (a read of 0 bytes), so the connection goes back to
              // the service point for the next request instead of being closed with the response.
              st.Read(bufRead, 0, bufRead.Length);
              CloseResources();
              this.InitiateRequest();
              #endregion
            }
            else
            {
              Close(Strings.DownloadFinished);
            }
          }
          else if (this.transfer.IsComplete) //have we finished the download in the meantime
          {
            Close(Strings.DownloadFinished);
          }
          else if (ar != null && 0 == bytesRead && chunked) // I guess we need to close it then.
          {
            // A zero-byte read ends a chunked or unknown-size body; an unknown size is then taken
            // from the current offset.
            if (-1 == transfer.Size)
              transfer.Size = hit.Size = span.offsetRemoteCurrent;
            Close(Strings.DownloadFinished);
          }
          else if (bytesRead == 0 && bytesRequested > 0)
          {
            RetryTimeout = Vs.TimeoutRetryNoData;
            Close(Strings.NoBytesRead);
          }
          else
          {
            Stats.Vs.statsDebug.Increment("ReadCB2 2 ticks", System.Environment.TickCount - t1);
            t1 = Environment.TickCount;
            int tc = Environment.TickCount;
            // The rate check starts 10 seconds after the first read of this request. It closes
            // only when the rate is below the minimum (the push minimum through a relay) and the
            // latest read was under 4096 bytes; a rate of 10 against a minimum of 100 with a
            // 512-byte read closes.
            if (0 < tcReadFirstThisKeepAliveSession && tc - tcReadFirstThisKeepAliveSession > 10000)
            {
              long dataRateActual = dataRate.Rate;
              int dataRateExpected = proxy == null ? Vs.DataRateMin : Vs.DataRateMinPush;
              if (dataRateActual < dataRateExpected && bytesRead < 4096) //we have to make sure we wont bound the proxy too often
              {
                //We only close based on DataRate if we have not read the 1st buffersize
                WriteLine(
                  string.Format("{0} . Got {1} Expected {2}.  JustRead {3}",
                  Strings.UnacceptableDataRate, dataRateActual, dataRateExpected, bytesRead));
                Close(Strings.UnacceptableDataRate);
                return;
              }
            }
            // Chunked reads ask for a full buffer; otherwise no more than the span still wants, so
            // buffer 16384, desired 40000 and processed 32768 ask for 7232.
            long want;
            if (chunked)
              want = bufRead.Length;
            else
              want = Math.Min(bufRead.Length, span.bytesDesired - span.bytesProcessed);
            // Clamped to the int range before the cast below.
            want = Math.Min(want, int.MaxValue);
            this.bytesRequested = want;
            if (0 == tcReadFirstThisKeepAliveSession)
              tcReadFirstThisKeepAliveSession = Environment.TickCount;
            // wrThis travels as AsyncState so ReadCB2Helper can find this connection again.
            iaRead = st.BeginRead(bufRead, 0, (int)want, readCB, wrThis);
            // The no-data timer is armed for every read. It closes the connection only if that
            // read is still pending.
            if (iaRead != null)
              ServentBase.TimerThread.Add(new TimerCallback(ReadCBT), iaRead, Vs.TimeoutReadNoData);
            this.ReadLastStart = System.Environment.TickCount;
            Stats.Vs.statsDebug.Increment("ReadCB2 3 ticks", System.Environment.TickCount - t1);
            t1 = Environment.TickCount;
          }
        }
        #endregion
      }
      catch (Exception e)
      {
        // Any failure in the step closes the connection; the finally records timing either way.
        WriteException(e);
        Close("Exception in ReadCB");
      }
      finally
      {
        Stats.Vs.statsDebug.Increment("ReadCB2 ticks", Environment.TickCount - tcs);
        Stats.Vs.statsDebug.Increment("ReadCB2 calls", 1);
      }
    }
    #endregion

    #region WeakestLink
    /// <summary>
    /// Shared by all connections: whoever raises it from 0 to 1 runs the check, the others skip it
    /// on this read; every call lowers it again.
    /// </summary>
    private static int WeakestLinkLock = 0;
    /// <summary>
    /// The gap between checks is 2 &lt;&lt; WeakestLinkChecksPerformed calls, so it grows 2, 4, 8
    /// and so on as checks are done.
    /// </summary>
    private int WeakestLinkCheck = 0;
    private int WeakestLinkChecksPerformed = 0;
    private void CloseTheWeakestLink()
    {
      if (1 == Interlocked.Increment(ref WeakestLinkLock))
      {
        try
        {
          CloseTheWeakestLinkB();
        }
        catch (Exception)
        {
        }
      }
      Interlocked.Decrement(ref WeakestLinkLock);
    }

    private void CloseTheWeakestLinkB()
    {
      #region Sanity
      // Skipped until the span holds SameRegionDataAmtCheckpoint bytes, when off the back-off gap,
      // and when fewer than two spans carry data; WeakestLinkCheck only counts calls past the byte
      // test. With one check done the period is 4, so counts 1 to 3 skip and 4 runs; the period is
      // then 8, so 8 runs next.
      if (span.bytesProcessed < Swarm.SameRegionDataAmtCheckpoint ||
        0 != (WeakestLinkCheck++ % (2 << WeakestLinkChecksPerformed)) ||
        transfer.SpansActiveData < 2)
        return;
      #endregion

      this.WeakestLinkChecksPerformed++;
      // The transfer's m is held for the whole scan and released in the finally block.
      transfer.m.WaitOne();
      int t1 = Environment.TickCount;

      try
      {
        #region weakest link logic
        this.span.GetHashCode();
        // amt is the distance from our current offset to the nearest undone region starting beyond
        // it, or long.MaxValue if there is none; it decides whether losing to an inactive span is
        // worthwhile.
        long amt = long.MaxValue;
        foreach (Region1D r in this.transfer.RegionsUndone(true, span))
        {
          if (r.start > this.span.offsetRemoteCurrent)
            amt = Math.Min(amt, r.start - this.span.offsetRemoteCurrent);
        }

        foreach (Span span_other in this.transfer.SpansGood)
        {
          // Only other spans that have passed the checkpoint are compared.
          if (span == span_other || span_other.bytesProcessed <= Swarm.SameRegionDataAmtCheckpoint) continue;
          // A contest exists when either span's current offset lies between the other's start and
          // current offset, as tested by Stuff.Between.
          if (Stuff.Between(this.span.offsetRemoteCurrent, span_other.offsetRemoteStart, span_other.offsetRemoteCurrent, true)
            || Stuff.Between(span_other.offsetRemoteCurrent, this.span.offsetRemoteStart, this.span.offsetRemoteCurrent, true))
          {
            span_other.GetHashCode();
            if (span_other.Active)
            {
              // Both active and within 4096 of each other: the span with more bytes processed goes
              // on and the other loses. Farther apart, the span with the lower current offset
              // loses. A losing other span is turned off, and its own read loop then closes; if
              // this span loses, it closes here.
              if (Stuff.Within(this.span.offsetRemoteCurrent, span_other.offsetRemoteCurrent, 4096))
              {
                if (span.bytesProcessed > span_other.bytesProcessed)
                {
                  WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", span_other, span));
                  span_other.Active = false;
                }
                else
                {
                  WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", span, span_other));
                  Close(Strings.WeakestLink);
                  return;
                }
              }
              else if (span.offsetRemoteCurrent < span_other.offsetRemoteCurrent)
              {
                WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", span, span_other));
                Close(Strings.WeakestLink);
                return;
              }
              else
              {
                WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", span_other, span));
                span_other.Active = false;
              }
            }
            else
            {
              // Against an inactive span this one closes only when behind it and the next undone
              // region is more than 4096 bytes away.
              if (span.offsetRemoteCurrent < span_other.offsetRemoteCurrent
                && amt > 4096) //Otherwise we tend to lose sometimes when there
              //is no contention
              {
                WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", span, span_other));
                Close(Strings.WeakestLink);
                return;
              }
            }
          }
        }
        #endregion
      }
      catch (Exception e) { WriteException(e); }
      finally
      {
        transfer.m.ReleaseMutex();
        Stats.Vs.statsDebug.Increment("Weakest Link Ticks", (Environment.TickCount - t1));
        Stats.Vs.statsDebug.Increment("Weakest Link Calls", 1);
      }
    }
    #endregion

    #region Closings
    #region Connection Management
    #region Close Resources

    /// <summary>
    /// Clears iaRead first so a pending no-data timer cannot close a later request, then closes
    /// span, response and stream and aborts the request; each field is nulled so InitiateRequest
    /// starts fresh. Failures are published and rethrown.
    /// </summary>
    protected void CloseResources()
    {
      try
      {
        iaRead = null;
        if (span!=null) 
        { 
          span.Close();
          span = null;
        }
        if (resp!=null)
        {
          resp.Close();
          resp = null;
        }
        if (st!=null) 
        {
          st.Close();
          st=null;
        }
        if (req!=null) req.Abort();
        req = null;
      }
      catch (Exception e) { Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e); throw; }
    }
    #endregion

    #region CloseNoResponse
    /// <summary>
    /// For sources that gave no response at all: closes, raises the retry delay to the longest
    /// value and, for push hits or hits with push proxies, sends a push request so the source can
    /// connect to us.
    /// </summary>
    private void CloseNoResponse(string statusDescription)
    { //We didnt even get a connection failing response - try again later
      Close(statusDescription);
      RetryTimeout = Vs.TimeoutRetryDownloadNoAnswer;
      if (this.hit.Push || this.hit.PushProxies.Length > 0)
      {
        serventManager.FireNewLog(new CLog(this, "Initiating push request"));
        hit.AttemptsPush++;
        serventManager.Push(hit);
      }
    }
    #endregion

    #region Explicit Close
    /// <summary>
    /// Does not throw: errors while closing are published and reported as false.
    /// </summary>
    public override bool Close(string statusDescription)
    {
      try
      {
        return Close2(statusDescription);
      }
      catch(Exception e)
      {
        Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
        return false;
      }
    }

    bool Close2(string statusDescription)
    {
      // When the base class declines the close, none of the hit bookkeeping runs.
      if (!base.Close(statusDescription))
        return false;
      hit.tcLastConnectAttempt = hit.tcLastConnectAttempt = Environment.TickCount;
      // The retry wait applies only when no bytes reached the span; with RetryTimeout at 15
      // minutes the hit becomes due 900000 ms later.
      if (span==null || 0 == span.bytesProcessed) 
        hit.tcEarliestPossibleRetryAttempt = Environment.TickCount + RetryTimeout;
      serventManager.FireNewLog(new CLog(this, string.Format("Closed and wont retry until at least {0}", Stuff.TickCount2DateTime(hit.tcEarliestPossibleRetryAttempt))));

      // Sources that never sent any response are handed to KillIfMeshedAndHasntConnected.
      if (0 == this.ResponsesReceived)
        hit.KillIfMeshedAndHasntConnected();

      // Read before CloseResources, which nulls span.
      bool downloadingBegun = span != null && span.bytesProcessed > 0;
      CloseResources();
      if (transfer != null )
      {
        try
        {
          // The transfer is saved and checked for completion only when data arrived or the hit has
          // an error.
          if (dataRate.AmtTot > 0 || hit.Error)
          {
            transfer.Save(downloadingBegun);
            transfer.FinalizeIfCompleteAsync();
          }
        }
        catch(Exception e) 
        { 
          WriteException(e);
        }
      }
      // The download manager is notified after each close that went through.
      serventDownloads.WatermarkTickle();
      return true;
    }

    #endregion
    #endregion
    #endregion

    #region Accessors
    #region Message
    [FieldApplicatorField("Message")]public override string Message
    {
      get
      {
        // Push connections are labelled PUSH, and a queue token adds its own message.
        string ret = proxy != null ? "Downloading(PUSH): " : "Downloading: ";
        if (DownloadQueueToken != null) ret += DownloadQueueToken.Message;
        ret += string.Format("Content={0}", hit.Name);
        return ret;
      }
    }
    #endregion
    #region GetTransferStats
    public override TransferStats GetTransferStats()
    {
      // -1 for both sizes marks that no span is held.
      if (span != null)
        return new TransferStats(span.bytesDesired, span.bytesProcessed, dataRate.Rate);
      return new TransferStats(-1, -1, dataRate.Rate);
    }
    #endregion
    #region RemoteMachine
    public override int RemoteMachineID
    {
      get { 
        return hit.RemoteMachineID;
      }
    }
    public override int RemoteMachineServiceID
    {
      get
      {
        // Host and port hashes combined with XOR identify the remote service endpoint.
        return hit.uri.Host.GetHashCode() ^ hit.uri.Port.GetHashCode();
      }
    }
    public override string RemoteMachineServiceIDReadable
    {
      get
      {
        return Format.Host(hit.uri.Host, Stuff.Empty.addrZero, hit.uri.Port, false);
      }
    }
    #endregion
    #endregion

    /// <summary>
    /// Loopback relay for push downloads: it listens on a random local port, accepts one local
    /// connection from the WebRequest, joins it to the pushed socket, and rewrites the Host header
    /// of the first buffer to the hit's host.
    /// </summary>
    private class Proxy : IDisposable
    {
      public readonly IPAddress Addr = IPAddress.Loopback;
      public int Port
      {
        get { return serv.PortActual; }
      }

      public Proxy(ITraceMini itrace, SocketSleeve ssRemote, ConnectionDownload c)
      {
        this.c = c;
        // The requested port is picked at random from 10000 to 39999; Port reports PortActual from
        // the server.
        this.serv = new SocketServerTcp((ushort)(10000 + Stuff.random.Next(30000)), null, this.NewConnection, false, 3000, true);
        this.itrace = itrace;
        this.ssRemote = ssRemote;
      }

      /// <summary>
      /// Falls back to Dispose if the object was never disposed.
      /// </summary>
      ~Proxy()
      {
        Dispose();
      }

      SocketSleeve.ExtensionCord ec;
      ITraceMini itrace;
      SocketSleeve ssRemote;
      SocketServerTcp serv;
      int NewConnectionsValid = 0;
      protected ConnectionDownload c;

      public void Reset()
      {
        TransformCallNum_p = 0;
      }

      private void NewConnection(System.Net.Sockets.Socket s, object UserData, byte[] buf)
      {
        IPEndPoint iep = (IPEndPoint)s.RemoteEndPoint;
        // Connections from other machines are discarded.
        if (!NetworkAdapter.IsAddressFromLocalHost(iep.Address))
        {
          DebugMessages.WriteLine("Proxy inexpectedly received connection from {0}.  Discarding.", Format.Host(iep));
          return;
        }
        // Only the first local connection is used; the listener is disposed right after it, so no
        // further connections are accepted.
        if (0 != NewConnectionsValid++)
          return;
        serv.Dispose(); serv = null;
        SocketSleeve ssLocal = new SocketSleeve(s, itrace, null, null);
        // Relay traffic is kept out of the global rate statistics on both sleeves.
        ssLocal.RecordGlobalDataRates = false;
        ssLocal.Name = "Proxy Local";
        ssRemote.RecordGlobalDataRates = false;
        ssRemote.Name = "Proxy Remote";
        ec = new SocketSleeve.ExtensionCord(ssLocal, ssRemote);
        // Transform sees every buffer moved in either direction; ChitChat starts the relaying.
        ec.transformer = this.Transform;
        ec.ChitChat();
      }

      protected int TransformCallNum_p = 0; //This is a bit of a hack becauase I dont track the data direction at all
      virtual protected byte[] Transform(bool ToA, byte[] buf)
      {
        // Only the first buffer after each Reset is changed: the value of its Host header line is
        // replaced with the hit's host, so the remote server sees its own name and not the
        // loopback address.
        if (0 == TransformCallNum_p++)
        {
          #region hack buffer (hopfully proper) host for it
          string strbuf = Raw.Buf2String(buf);
          Match m = rHost.Match(strbuf);
          if (m.Success)
          {
            Group host = m.Groups[1];
            if (host.Length > 0)
            {
              byte[] replacement = Raw.String2Buf(c.hit.uri.Host);
              buf = Raw.BufReplaceSection(buf, host.Index, host.Length, replacement);
            }
          }
          #endregion
        }
        return buf;
      }

      /// <summary>
      /// Multiline lets ^ match the Host line anywhere in the header block; group 1 is the value up
      /// to the end of the line.
      /// </summary>
      protected static Regex rHost = new Regex(@"^Host\s*:\s*([^\r\n]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
      private int disposed;
      public void Dispose()
      {
        // Interlocked lets only the first call do the work, whether it comes from Dispose or from
        // the finalizer.
        if (1 != Interlocked.Increment(ref this.disposed)) return;
        if (ssRemote!=null)
        {
          ssRemote.Close();
          ssRemote = null;
        }
        if (serv != null)
        {
          serv.Dispose();
          serv = null;
        }
        GC.SuppressFinalize(this);
      }
    }
  }
}
