/*
 * Runs a web download asynchronously as a chain of callbacks. Begin builds a Result that carries
 * all per-request state, sets up the request (POST body, cookies, byte range, abort timer) and
 * returns a ZAsyncResult. POST bodies are written in 4096-byte pieces before the response is
 * requested. The response status is recorded, and the body is read in 4096-byte pieces into the
 * stream chosen by GetStream. Any failure, or the end of the body, reaches Result.Complete, after
 * which End hands back the Result and disposes the ZAsyncResult. PostDataRfc1867Creator builds
 * multipart form bodies to pass as PostData.
 */
namespace CalleLix.ZALDETOR
{
  using System;
  using System.IO;
  using System.Net;
  using System.Text;
  using System.Threading;
  using System.Collections.Specialized;
  using CalleLix.ZALDETOR.Streams;

  using Microsoft.ApplicationBlocks.ExceptionManagement;

  public class DownloadURL
  {
    #region PostData Helper
    /// <summary>
    /// Builds an RFC 1867 multipart/form-data body in a ChunkyStream. Text headers are added as
    /// byte buffers and file contents as wrapped streams. GetBuffer adds the closing boundary and
    /// flattens everything. ContentType must be sent as the request content type so the server
    /// knows the boundary.
    /// </summary>
    public class PostDataRfc1867Creator
    {
      /// <summary>
      /// Each instance has its own boundary: a run of dashes followed by 40 random bytes in Base64,
      /// which makes it unlikely to occur inside any part's data.
      /// </summary>
      protected readonly string Boundary;
      public readonly string ContentType;
      public void AddNameValue(string Name, string Value)
      {
        // A text field is written as the boundary line, a Content-Disposition header naming the
        // field, a blank line, then the value and a CRLF.
        Add(string.Format("--{0}\r\n{1}: form-data; name=\"{2}\"\r\n\r\n{3}\r\n", Boundary, "Content-Disposition", Name, Value));
      }
      public void AddFile(string Name, string Filepath)
      {
        AddFile(Name, Filepath, Filepath);
      }
      public void AddFile(string Name, string Filepath, string FilenameHint)
      {
        // The opened stream is only appended here; its bytes are read later, when GetBuffer copies
        // the chunks.
        Stream st = File.OpenRead(Filepath);
        AddStream(Name, FilenameHint, st);
      }
      public void AddStream(string Name, string FilenameHint, Stream st)
      {
        // The content type is derived from the hint file name, not from the stream's bytes.
        string ContentType = ContentTypeStuff.ContentTypeFromFileName(FilenameHint);
        AddStream(Name, FilenameHint, ContentType, st);
      }
      public void AddStream(string Name, string FilenameHint, string ContentType, Stream st)
      {
        // File parts also carry a filename and a Content-Type header; the stream's bytes follow,
        // and a CRLF ends the part.
        Add(string.Format("--{0}\r\n{1}: form-data; name=\"{2}\"; filename=\"{3}\"\r\n{4}: {5}\r\n\r\n", Boundary, "Content-Disposition", Name, FilenameHint, "Content-Type", ContentType));
        cs.Append(new ChunkyStream.ChunkStream(st));
        Add("\r\n");
      }

      ChunkyStream cs = new ChunkyStream();
      protected void Add(string FormattedString)
      {
        cs.Append(new ChunkyStream.ChunkBufferOffset(Raw.String2Buf(FormattedString)));
      }
      public PostDataRfc1867Creator()
      {
        this.Boundary = string.Format("---------------------------{0}", Base64.Encode(Crypto.Salt.CreateRandomBuf(40)));
        ContentType = string.Format("multipart/form-data; boundary={0}", Boundary);
      }
      bool GetBufferCalled = false;
      /// <summary>
      /// Appends the closing "--boundary--" line and copies every chunk into one array; a second
      /// call throws SingleCallException rather than appending another closing line.
      /// </summary>
      public byte[] GetBuffer()
      {
        if (GetBufferCalled)
          throw new SingleCallException("GetBuffer can only be called 1 time");
        GetBufferCalled = true;
        Add(string.Format("--{0}--\r\n", Boundary));
        return StreamStuff.ToArray(cs);
      }
    }
    #endregion

    /// <summary>
    /// Shared state for one request, passed as AsyncState to every callback in the chain: request,
    /// response, streams, read buffer, status, the recorded exception and tick counts.
    /// </summary>
    public class Result
    {
      /// <summary>
      /// Set by Complete; tcStop minus tcCreated gives the elapsed milliseconds.
      /// </summary>
      public int tcStop;
      public readonly object state;
      public readonly string Uri;
      public readonly bool IsPost;
      public readonly string CookieHeader;
      public readonly string PostDataContentType;
      public readonly AsyncCallback callback;
      public HttpStatusCode StatusCode;
      public string StatusDescription;
      internal Stream stWrite, stResponse;
      public readonly BufferOffset PostData;
      /// <summary>
      /// Running total of post bytes confirmed by EndWrite, readable while the request is in
      /// progress through IntermediateResult.
      /// </summary>
      public long PostDataBytesWritten;
      internal Stream stContents;
      public readonly DownloadURL downloadURL;

      public byte[] Contents
      {
        get
        {
          // Null unless the destination is a MemoryStream, so it is null whenever a
          // DestinationStream of another type was supplied.
          return (stContents is MemoryStream) ? ((MemoryStream)stContents).ToArray() : null;
        }
      }

      public string ContentsAsString { get { return Raw.Buf2String(Contents); } }

      /// <summary>
      /// True only when no exception was recorded and the status is 200–299; MultipleChoices is
      /// 300.
      /// </summary>
      public bool DownloadSuccessful { get { return ex == null && (StatusCode >= HttpStatusCode.OK && StatusCode < HttpStatusCode.MultipleChoices); } }

      /// <summary>
      /// Reused for every BeginRead of the response body.
      /// </summary>
      internal readonly byte[] Buffer = new byte[4096];

      protected internal Result(DownloadURL downloadURL, AsyncCallback callback, string Uri, BufferOffset PostData, string PostDataContentType, string CookieHeader, object state)
      {
        this.downloadURL = downloadURL;
        this.callback = callback;
        this.Uri = Uri;
        this.PostData = PostData;
        this.PostDataContentType = PostDataContentType;
        // Any non-null PostData makes this a POST, even if its size is zero.
        this.IsPost = PostData != null;
        this.CookieHeader = CookieHeader;
        this.state = state;
        this.stContents = null;
      }

      /// <summary>
      /// The finalizer closes the write and response streams if they are still set.
      /// </summary>
      ~Result()
      {
        if (stWrite != null)
        {
          stWrite.Close();
        }
        if (stResponse != null)
        {
          stResponse.Close();
        }
      }

      internal void Complete()
      {
        tcStop = Environment.TickCount;
        zar.Complete();
      }
      internal void Complete(Exception ex)
      {
        // The exception is stored before completion, so DownloadSuccessful is already false when
        // the callback runs.
        this.ex = ex;
        tcStop = Environment.TickCount;
        zar.Complete(ex);
      }

      internal WebRequest req_p;

      public WebRequest req { get { return req_p; } }

      internal WebResponse resp_p;

      public WebResponse resp { get { return resp_p; } }

      public WebHeaderCollection Headers { get { return resp == null ? (WebHeaderCollection)null : resp.Headers; } }

      internal ZAsyncResult zar;

      /// <summary>
      /// Counts write completions so that every tenth continuation moves to the thread pool.
      /// </summary>
      internal int WritePostDataCallbackCalls = 0;
      public readonly int tcCreated = Environment.TickCount;

      public System.Exception ex = null;

      public void Debug()
      {
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("State:{0}\n", state);
        sb.AppendFormat("Uri:{0}\n", Uri);
        sb.AppendFormat("StatusCode:{0}({1})\n", StatusCode, (int) StatusCode);
        sb.AppendFormat("StatusDescription:{0}\n", StatusDescription);
        sb.AppendFormat("IsPost:{0}\n", IsPost);
        sb.AppendFormat("PostDataContentType:{0}\n", PostDataContentType);
        sb.AppendFormat("Headers:\nvvvvvvvvvvvvvvvvvvvvvvvv\n{0}\n^^^^^^^^^^^^^^^^^^^^^^^^\n", Format.NameValueCollection(this.Headers));
        sb.AppendFormat("Contents:\nvvvvvvvvvvvvvvvvvvvvvvvv\n{0}\n^^^^^^^^^^^^^^^^^^^^^^^^\n", Raw.Buf2String(Contents));
        DebugMessages.WriteBlock("DownloadURL Result", sb);
      }
    }

    [Serializable]
    public class DownloadURLException : ZaldetorException
    {
      public readonly Result res = null;
      public DownloadURLException(Result res, string message) : base(message)
      {
        this.res = res;
      }
    }

    public AsyncCallback callback;
    public string Uri;
    public string CookieHeader;
    public object state;
    public int Timeout;

    public static IAsyncResult Begin(AsyncCallback callback, string Uri, object state)
    {
      // A GET with no timeout.
      return Begin(callback, Uri, (BufferOffset)null, 0, state);
    }

    public static IAsyncResult Begin(AsyncCallback callback, string Uri, BufferOffset PostData, int Timeout, object state)
    {
      // Uses the form-urlencoded content type and no cookies.
      return Begin(callback, Uri, PostData, "application/x-www-form-urlencoded", null, Timeout, state);
    }

    /// <summary>
    /// Makes a one-shot instance. Callers who need DestinationStream, a byte range or extra headers
    /// set those fields on their own instance and call the instance Begin.
    /// </summary>
    public static IAsyncResult Begin(AsyncCallback callback, string Uri, BufferOffset PostData, string PostDataContentType, string CookieHeader, int Timeout, object state)
    {
      DownloadURL dl = new DownloadURL();
      dl.callback = callback;
      dl.Uri = Uri;
      dl.PostData = PostData;
      dl.PostDataContentType = PostDataContentType;
      dl.CookieHeader = CookieHeader;
      dl.state = state;
      dl.Timeout = Timeout;
      return dl.Begin();
    }

    public readonly NameValueCollection OutgoingHeadersSimple = new NameValueCollection();

    /// <summary>
    /// Copies OutgoingHeadersSimple into the request headers before the request starts; subclasses
    /// override this to add or change headers.
    /// </summary>
    protected virtual void OnOutgoingHeaders(NameValueCollection nvc)
    {
      foreach (string key in OutgoingHeadersSimple)
        nvc.Add(key, OutgoingHeadersSimple.Get(key));
    }

    public Stream DestinationStream = null;
    /// <summary>
    /// DestinationStream takes priority. Otherwise a MemoryStream is returned, presized when a
    /// length is known: 1500 gives capacity 1500, and -1 gives a growable stream.
    /// </summary>
    protected virtual Stream GetStream(int EstimatedSize)
    {
      if (DestinationStream != null)
        return DestinationStream;
      if (EstimatedSize > 0)
        return new MemoryStream(EstimatedSize);
      return new MemoryStream();
    }

    public BufferOffset PostData = null;
    public string PostDataContentType = "application/x-www-form-urlencoded";

    /// <summary>
    /// -1 means unset; Begin sends a Range header if either value is set.
    /// </summary>
    public long RangeStart = -1;
    public long RangeStop = -1;
    
    public IAsyncResult Begin()
    {
      Result res = new Result(this, callback, Uri, PostData, PostDataContentType, CookieHeader, state);
      res.req_p = WebRequest.Create(Uri);
      if (Timeout > 0)
        res.req.Timeout = Timeout;

      // POST, cookie and range settings apply only to HttpWebRequest; other request types skip
      // them.
      HttpWebRequest webRequest = res.req as HttpWebRequest;
      if (webRequest != null)
      {
        if (res.IsPost)
        {
          webRequest.Method = "POST";
          webRequest.ContentLength = res.PostData.size;
          webRequest.ContentType = res.PostDataContentType;
          // The Referer is the target URI itself.
          webRequest.Referer = Uri;
        }
        if (Stuff.StringHasData(res.CookieHeader))
        {
          webRequest.CookieContainer = new CookieContainer();
          // The cookie header is parsed against the request URI, so the cookies apply to that
          // host.
          webRequest.CookieContainer.SetCookies(new System.Uri(Uri), res.CookieHeader);
        }
        // With RangeStart -1 and RangeStop 99, the start becomes 0 and AddRange(0,99) asks for the
        // first 100 bytes. RangeStart 500 alone gives AddRange(500), from byte 500 to the end. The
        // normalised start is written back to the field.
        if (RangeStart > -1 || RangeStop > -1)
        {
          if (RangeStart < 0)
            RangeStart = 0;
          if (RangeStop > -1)
            webRequest.AddRange((int)RangeStart, (int)RangeStop);
          else
            webRequest.AddRange((int)RangeStart);
        }
      }

      // After Timeout milliseconds the timer calls AbortCallback with this Result.
      if (Timeout > 0)
        TimerThread.BasicTimerThread.Add(new TimerCallback(AbortCallback), res, Timeout);

      // Headers are added before BeginGetRequestStream or BeginGetResponse starts the request.
      OnOutgoingHeaders(res.req.Headers);
      // res.zar must exist before the Begin call below, because every path that ends the chain
      // calls res.Complete, which uses it.
      res.zar = new ZAsyncResult(new AsyncData(null, 0, 0, callback, res), res.state);
      // A POST goes through request stream, writes, then response; a GET goes straight to the
      // response.
      res.zar.iarInner = res.IsPost ? res.req.BeginGetRequestStream(cbGetRequestStream, res) : res.req.BeginGetResponse(cbGetResponse, res);
      return res.zar;
    }

    private void AbortCallback(object state)
    {
      Result res = (Result)state;
      // Once a response has arrived, the abort is skipped, so reading the body can continue past
      // the timeout.
      if (res.req != null && res.resp == null)
        res.req.Abort();
    }

    public static DownloadURL.Result End(IAsyncResult ar)
    {
      return End(ar, true);
    }

    /// <summary>
    /// With ThrowDownloadException false, an IAsyncResult not from Begin returns null instead of
    /// throwing; otherwise the ZAsyncResult is disposed and its Result returned.
    /// </summary>
    public static DownloadURL.Result End(IAsyncResult ar, bool ThrowDownloadException)
    {
      if (ar == null)
        throw new ArgumentNullException("ar");
      ZAsyncResult zar = ar as ZAsyncResult;
      DownloadURL.Result res = zar == null ? null : (DownloadURL.Result)zar.ad.state;
      if (zar == null)
      {
        Exception ex = new DownloadURLException(res, "The matching ZAsyncResult from Begin was expected");
        if (ThrowDownloadException) throw ex;
      }
      else
        zar.Dispose();
      return res;
    }

    /// <summary>
    /// Returns the Result without disposing anything, for reading progress while the download runs.
    /// </summary>
    public static DownloadURL.Result IntermediateResult(IAsyncResult ar)
    {
      if (ar == null)
        throw new ArgumentNullException("ar");
      ZAsyncResult zar = ar as ZAsyncResult;
      DownloadURL.Result res = (DownloadURL.Result)zar.ad.state;
      return res;
    }

    private static void GetRequestStreamCallback(IAsyncResult ar)
    {
      Result res = null;
      try
      {
        res = (Result)ar.AsyncState;
        res.stWrite = res.req.EndGetRequestStream(ar);
        WriteMorePostData(res);
      }
      catch (Exception ex)
      {
        ExceptionManager.Publish(ex);
        res.Complete(ex);
      }
    }

    /// <summary>
    /// Starts one write of at most 4096 bytes from the current offset. The pair carries the count
    /// so the callback knows how far to advance. It takes object so it can also run as a
    /// WaitCallback.
    /// </summary>
    private static void WriteMorePostData(object o)
    {
      Result res = (Result)o;
      try
      {
        int bytesToWrite = Math.Min(4096, res.PostData.size);
        res.stWrite.BeginWrite(res.PostData.buffer, res.PostData.offset, bytesToWrite, cbWritePostData, new Stuff.Pair(res, bytesToWrite));
      }
      catch (Exception ex)
      {
        ExceptionManager.Publish(ex);
        res.Complete(ex);
      }
    }

    private static void WritePostDataCallback(IAsyncResult ar)
    {
      Result res = null;
      try
      {
        Stuff.Pair pair = (Stuff.Pair)ar.AsyncState;
        res = (Result)pair.a;
        res.stWrite.EndWrite(ar);
        int bytesWritten = (int)pair.b;
        res.PostDataBytesWritten += bytesWritten;
        // Advance moves the offset and shrinks size. For 10000 bytes the writes are 4096, 4096 and
        // 1808, after which size is 0 and the loop ends.
        res.PostData.Advance(bytesWritten);
        if (res.PostData.size > 0)
        {
          // Writes that complete synchronously would nest calls ever deeper; on calls 9, 19, 29
          // and so on, the next write is queued to the thread pool so the stack unwinds.
          if (res.WritePostDataCallbackCalls++ % 10 == 9)
            ThreadPool.QueueUserWorkItem(new WaitCallback(WriteMorePostData), res);
          else
            WriteMorePostData(res);
        }
        else
        {
          // The whole body has been written, so the response is requested.
          res.req.BeginGetResponse(cbGetResponse, res);
        }
      }
      catch (Exception ex)
      {
        ExceptionManager.Publish(ex);
        res.Complete(ex);
      }
    }

    private static void GetResponseCallback(IAsyncResult ar)
    {
      Result res = null;
      try
      {
        res = (Result)ar.AsyncState;
        try
        {
          res.resp_p = res.req.EndGetResponse(ar);
        }
        catch (WebException wex)
        {
          res.resp_p = wex.Response;
          if (res.resp == null)
            throw;
        }
        if (res.resp is HttpWebResponse)
        {
          HttpWebResponse httpResponse = (HttpWebResponse)res.resp;
          res.StatusCode = httpResponse.StatusCode;
          res.StatusDescription = httpResponse.StatusDescription;
        }
        // ContentLength is -1 when unknown, which GetStream treats as no size hint.
        if (res.resp.ContentLength > 0)
          res.stContents = res.downloadURL.GetStream((int)res.resp.ContentLength);
        else
          res.stContents = res.downloadURL.GetStream(-1);
        res.stResponse = res.resp.GetResponseStream();
        res.stResponse.BeginRead(res.Buffer, 0, res.Buffer.Length, cbReadContents, res);
      }
      catch (Exception ex)
      {
        res.Complete(ex);
      }
    }

    private static void ReadContentsCallback(IAsyncResult ar)
    {
      Result res = null;
      try
      {
        res = (Result)ar.AsyncState;
        int bytesRead = res.stResponse.EndRead(ar);
        // Zero bytes means the end of the body: the response stream is closed and the request
        // completed; otherwise the piece is stored and the next read begins.
        if (bytesRead == 0)
        {
          res.stResponse.Close();
          res.Complete();
        }
        else
        {
          res.stContents.Write(res.Buffer, 0, bytesRead);
          res.stResponse.BeginRead(res.Buffer, 0, res.Buffer.Length, cbReadContents, res);
        }
      }
      catch (Exception ex)
      {
        ExceptionManager.Publish(ex);
        res.Complete(ex);
      }
    }

    /// <summary>
    /// The delegates are created once and shared by all requests.
    /// </summary>
    private static AsyncCallback cbGetRequestStream = new AsyncCallback(GetRequestStreamCallback);
    private static AsyncCallback cbWritePostData = new AsyncCallback(WritePostDataCallback);
    private static AsyncCallback cbGetResponse = new AsyncCallback(GetResponseCallback);
    private static AsyncCallback cbReadContents = new AsyncCallback(ReadContentsCallback);
  }
}
