/*
 * Accepts TCP connections, reads an opening handshake from each, and hands the raw socket plus the
 * bytes read to a user callback. AcceptCB takes each connection, IncomingConnection filters it,
 * and ShakeHands starts a read of the shortest registered prefix. The ShakeHands(Return) callback
 * then picks the first Handshake whose prefix matches and reads the rest, and ShakeHands2 releases
 * the socket to that Handshake's callback. A Handshake with maxlen 0 skips reading entirely. While
 * a read is outstanding, its SocketSleeve stays in GCPrevention until success or Close removes it.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using System.Threading;
using System.Text.RegularExpressions;

namespace CalleLix.ZALDETOR.Net
{
  /// <summary>
  /// This will accept tcp connections on the given port and call the user's call back
  /// when the initial data had been sent.
  /// </summary>
  public class SocketServerTcp : SocketServerBase
  {
    /// <summary>
    /// Holds each SocketSleeve whose handshake read is in progress; ShakeHands2 and Close remove it
    /// again.
    /// </summary>
    protected readonly ArrayList GCPrevention = ArrayList.Synchronized(new ArrayList());
    /// <summary>
    /// Shared by every instance; non-separate-thread callbacks are queued here rather than run on
    /// the socket completion thread.
    /// </summary>
    static protected InvokeQueueAsyncCall iqac = new InvokeQueueAsyncCall(2);
    public class Handshake
    {
      public byte[] bPrefix;
      public int maxlen = 0;
      public Regex r = null;
      public Callback cb;
      public object UserData;
      public bool callbackOnSeparateThread;
      /// <summary>
      /// Handshake with an empty prefix and maxlen 0, which ShakeHands passes to the user at once
      /// without reading any bytes.
      /// </summary>
      public Handshake(Callback cb, object UserData, bool callbackOnSeparateThread)
          : this(cb, UserData, callbackOnSeparateThread, Stuff.Empty.byteArrayEmpty, 0, null)
      {
      }
      public Handshake(Callback cb, object UserData, bool callbackOnSeparateThread, String Prefix, int maxlen, Regex r)
        : this(cb, UserData, callbackOnSeparateThread, Raw.String2Buf(Prefix), maxlen, r)
      {
      }
      public Handshake(Callback cb, object UserData, bool callbackOnSeparateThread, byte[] Prefix, int maxlen, Regex r)
      {
        this.callbackOnSeparateThread = callbackOnSeparateThread;
        this.bPrefix = Prefix;
        this.cb = cb;
        this.UserData = UserData;
        this.maxlen = maxlen;
        this.r = r;
      }
      public delegate void Callback(Socket s, object UserData, byte[] buf);
      static WaitCallback s_wc = new WaitCallback(WaitCallbackProc);
      static void WaitCallbackProc(object state)
      {
        CallbackPackage cp = (CallbackPackage)state;
        cp.CallUser();
      }
      private class CallbackPackage
      {
        Handshake handshake;
        Socket s;
        byte[] buf;
        public CallbackPackage(Socket s, Handshake handshake, byte[] buf)
        {
          this.s = s;
          this.handshake = handshake;
          this.buf = buf;
        }
        /// <summary>
        /// Exceptions from the user callback are published instead of rethrown, so they end on the
        /// worker thread or queue rather than escaping.
        /// </summary>
        public void CallUser()
        {
          try
          {
            handshake.cb(s, handshake.UserData, buf);
          }
          catch (Exception e)
          {
            Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
          }
        }
      }
      /// <summary>
      /// Either starts a dedicated thread per connection or queues onto the shared iqac, depending
      /// on callbackOnSeparateThread.
      /// </summary>
      public void PassControlToUser(Socket s, byte[] buf)
      {
        CallbackPackage cp = new CallbackPackage(s, this, buf);
        if (callbackOnSeparateThread)
        {
          new Thread(cp.CallUser).Start();
        }
        else
        {
          iqac.QueueUserWorkItem(s_wc, cp, true);
        }
      }
    }


    int handshakeTimeout;
    SocketSleeve.CompletionProc ShakeHandsCP;
    SocketSleeve.CompletionProc ShakeHands2CP;
    /// <summary>
    /// Order matters: ShakeHands and its completion scan this list front to back and act on the
    /// first match.
    /// </summary>
    ArrayList handshakes = ArrayList.Synchronized(new ArrayList());

    public SocketServerTcp(int PortDesired, Handshake[] handshakes, int handshakeTimeout, bool acceptIncomingInitial)
      : base(PortDesired, acceptIncomingInitial)
    {
      ShakeHands2CP = new SocketSleeve.CompletionProc(ShakeHands2);
      ShakeHandsCP = new SocketSleeve.CompletionProc(ShakeHands);
      this.handshakeTimeout = handshakeTimeout;
      if (handshakes != null)
      {
        this.handshakes.AddRange(handshakes);
      }
    }
    public SocketServerTcp(UInt16 PortDesired, object UserData, Handshake.Callback cb, bool CallbackOnSeparateThread, int handshakeTimeout, bool acceptIncomingInitial)
      : this(PortDesired, new Handshake[] { new Handshake(cb, UserData, CallbackOnSeparateThread) }, handshakeTimeout, acceptIncomingInitial)
    {
    }
    /// <summary>
    /// Binds to any local IPv4 address on Port with a listen backlog of 8.
    /// </summary>
    protected override Socket CreateAndPrepAcceptingSocket(int Port)
    {
      Socket socketAccept = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      IPEndPoint ep = new IPEndPoint(0, Port);
      socketAccept.Bind(ep);
      socketAccept.Listen(8);
      return socketAccept;
    }
    /// <summary>
    /// Makes a loopback connection so a pending BeginAccept completes; AcceptCB sees
    /// AcceptIncomingCancelling and closes that connection.
    /// </summary>
    protected override void CancelAcceptIncomingThump()
    {
      Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      s.Connect(new IPEndPoint(IPAddress.Loopback, PortActual));
      Thread.Sleep(0);
      s.Close();
    }
    protected override void AccepterBound()
    {
      arAccept = sAccept.BeginAccept(cbAccept, null);
    }

    void ShakeHands(Socket s)
    {
      //First look for a generic 0-length handshake
      int prefixlen = Int32.MaxValue;
      // The first handshake with maxlen 0 wins, but handshakes before it still count toward
      // prefixlen.
      foreach (Handshake h in handshakes)
      {
        if (h.maxlen == 0)
        {
          stats.Increment("User Callbacks", 1);
          h.PassControlToUser(s, Stuff.Empty.byteArrayEmpty);
          return;
        }
        prefixlen = Math.Min(prefixlen, h.bPrefix.Length);
      }

      //Else perform the match
      SocketSleeve ss = new SocketSleeve(s, null);
      // Prefetch is the larger of the prefix length and its distance from 1024, e.g. prefixlen 4
      // gives 1020 and prefixlen 600 gives 600.
      ss.ReadAheadPrefetch = Math.Max(prefixlen, 1024 - prefixlen);
      GCPrevention.Add(ss);
      ss.Read(ShakeHandsCP, null, prefixlen, null, null, handshakeTimeout, handshakeTimeout);
    }
    /// <summary>
    /// Example: prefixes "GET " and "HELLO" give a first read of 4 bytes; "HELL" fails the first,
    /// is short for the second, so another read to 5 bytes follows, passing buf along.
    /// </summary>
    void ShakeHands(SocketSleeve.Return ssr)
    {
      SocketSleeve ss = ssr.request.ss;
      if (ssr.Success)
      {
        byte[] buf = ssr.Buf;
        int buflen = buf == null ? 0 : buf.Length;
        int prefixlenneeded = Int32.MaxValue;
        foreach (Handshake h in handshakes)
        {
          // A buffer shorter than this prefix cannot be compared yet, so the shortest such length
          // is kept for the next read.
          if (buflen < h.bPrefix.Length)
          {
            prefixlenneeded = Math.Min(prefixlenneeded, h.bPrefix.Length);
          }
          else if (buf != null && CompareHelpers.Compare(buf, h.bPrefix, h.bPrefix.Length))
          {
            // The matched Handshake travels as UserData, so ShakeHands2 knows whose callback to
            // use.
            ss.Read(ShakeHands2CP, h, h.maxlen, buf, h.r, handshakeTimeout, handshakeTimeout);
            return;
          }
        }
        if (prefixlenneeded < Int32.MaxValue)
        {
          ss.Read(ShakeHandsCP, null, prefixlenneeded, buf, null, handshakeTimeout, handshakeTimeout);
          return;
        }
        Close(ss, "ReceiveHandshakeComplete failed.  No matching handshake.");
        return;
      }
      Close(ss, "ReceiveHandshakeComplete failed");
    }
    void ShakeHands2(SocketSleeve.Return ssr)
    {
      SocketSleeve ss = ssr.request.ss;
      if (ssr.Success)
      {
        Handshake h = (Handshake)ssr.UserData;
        stats.Increment("User Callbacks", 1);
        // Prefetch is turned off before the socket is released to the user.
        ss.ReadAheadPrefetch = 0;
        h.PassControlToUser(ss.ReleaseSocket(), ssr.Buf);
        GCPrevention.Remove(ss);
      }
      else
      {
        Close(ss, "ShakeHands2 failed");
      }
    }
    void Close(SocketSleeve ss, string closemsg)
    {
      GCPrevention.Remove(ss);
      ss.Close();
      stats.Increment(closemsg, 1);
    }
    protected virtual void IncomingConnection(Socket s)
    {
      // With no handshakes registered, every connection is closed. A null LocalEndPoint falls back
      // to SocketSleeve.LocalEndPoint.
      if (handshakes.Count > 0 && ShouldAcceptIncoming(s.RemoteEndPoint, s.LocalEndPoint == null ? SocketSleeve.LocalEndPoint(s) : s.LocalEndPoint))
      {
        ShakeHands(s);
      }
      else
      {
        if (s != null)
        {
          s.Close();
        }
      }
    }

    AsyncCallback cbAccept_p = null;
    /// <summary>
    /// Created once and cached, so each re-arm reuses the same delegate.
    /// </summary>
    AsyncCallback cbAccept
    {
      get
      {
        if (cbAccept_p == null)
        {
          cbAccept_p = new AsyncCallback(AcceptCB);
        }
        return cbAccept_p;
      }
    }
    void AcceptCB(IAsyncResult ar)
    {
      arAccept = null;
      try
      {
        // Exceptions below are caught so the re-arm at the end still runs.
        Socket s = sAccept.EndAccept(ar);
        if (AcceptIncomingCancelling)
        {
          AcceptIncomingCancelling = false;
          s.Close();
          return;
        }
        IncomingConnection(s);
      }
      catch (SocketException e)
      {
        // Errors with code 10004 are not logged.
        if (10004 != e.ErrorCode)
        {
          WriteException(e, "Accept Failed");
        }
      }
      catch (Exception e)
      {
        WriteException(e);
      }
      // Accepting continues one connection at a time until resources are closing or AcceptIncoming
      // is off.
      if (!ClosingResources && AcceptIncoming)
      {
        arAccept = sAccept.BeginAccept(cbAccept, null);
      }
    }
  }
}
