using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CalleLix.ZALDETOR.Streams;

namespace CalleLix.ZALDETOR.Net
{
	/// <summary>
	/// Wraps a TCP socket for asynchronous reads and writes that end in a CompletionProc.
	///
	/// Reads: one at a time. A read gets exactly len bytes, or, with a Regex, bytes up to the end
	/// of the first match (at most len). Bytes received beyond what a read asked for stay in the
	/// sleeve for the next read. ReadAheadPrefetch lets a read take up to that many extra bytes
	/// from the stream in the same receive; with it at 0 a Regex read never takes a byte past its
	/// match, so stIn may be swapped or the socket released right after it.
	///
	/// Writes: queued and sent in order. Plain writes go to WriteCacheBuffer when one is set and
	/// leave it on Flush, when it fills, or on Maintenance. A failed request with no
	/// CompletionProc of its own raises CompletionError.
	///
	/// Reads come from stIn and writes go to stOut, which start as the socket itself and may be
	/// wrapped (for example by compression). m guards the state and is never held while a
	/// CompletionProc runs.
	/// </summary>
	public class SocketSleeve
	{
		public delegate void CompletionProc(Return r);

		/// <summary>
		/// Shared by all sleeves: byte counts and rates over the last 10 s.
		/// </summary>
		public sealed class Vs
		{
			private Vs() {}
			public static readonly IPEndPoint ipepEmpty = new IPEndPoint(IPAddress.Any, 0);
			public static readonly Stats stats = new Stats();
			public static readonly DataRate datarateRead = new DataRate(10000, 10, true);
			public static readonly DataRate datarateWrite = new DataRate(10000, 10, true);
		}

		/// <summary>
		/// One read, write or connect. For writes bytesDesired is the length to send and
		/// bytesProcessed what has been sent; for reads they are the limit and what was read.
		/// </summary>
		public class Request
		{
			public readonly SocketSleeve ss;
			public long bytesDesired;
			public long bytesProcessed;
			internal readonly CompletionProc cp;
			internal readonly object UserData;
			internal readonly int tcStart = Environment.TickCount;
			internal int done = 0;
			// read
			internal Regex regex;
			internal bool partial;
			internal byte[] acc;
			internal int msTimeoutIdle;
			internal int msTimeoutTotal;
			// write
			internal byte[] buf;
			internal int offset;
			internal Stream st;

			internal Request(SocketSleeve ss, CompletionProc cp, object UserData)
			{
				this.ss = ss;
				this.cp = cp;
				this.UserData = UserData;
			}
		}

		/// <summary>
		/// What a CompletionProc gets. Buf holds the bytes of a read; bytesProcessed and ticks
		/// tell how much was moved and in how many ms.
		/// </summary>
		public class Return
		{
			public readonly Request request;
			public readonly bool Success;
			public readonly byte[] Buf;
			public object UserData;
			public readonly Exception ex;
			public readonly long bytesProcessed;
			public readonly int ticks;

			public Return(bool Success, byte[] Buf, object UserData)
			{
				this.Success = Success;
				this.Buf = Buf;
				this.UserData = UserData;
			}

			internal Return(Request request, bool Success, byte[] Buf, Exception ex)
			{
				this.request = request;
				this.Success = Success;
				this.Buf = Buf;
				this.UserData = request.UserData;
				this.ex = ex;
				this.bytesProcessed = request.bytesProcessed;
				this.ticks = Environment.TickCount - request.tcStart;
			}
		}

		/// <summary>
		/// Joins two sleeves: what one reads the other writes, each way, until either side ends;
		/// then both are closed. transformer, when set, may change each buffer on its way.
		/// </summary>
		public class ExtensionCord
		{
			/// <summary>
			/// ToA is true for bytes read from B on their way to A.
			/// </summary>
			public delegate byte[] TransformProc(bool ToA, byte[] buf);

			public TransformProc transformer;
			private readonly SocketSleeve a;
			private readonly SocketSleeve b;
			private readonly CompletionProc cpRead;
			private readonly CompletionProc cpWritten;
			private int hungUp = 0;
			private const int ChunkSize = 8192;

			public ExtensionCord(SocketSleeve a, SocketSleeve b)
			{
				this.a = a;
				this.b = b;
				cpRead = new CompletionProc(ReadDone);
				cpWritten = new CompletionProc(WriteDone);
			}

			public void ChitChat()
			{
				a.ReadSome(cpRead, ChunkSize);
				b.ReadSome(cpRead, ChunkSize);
			}

			private void ReadDone(Return r)
			{
				if (!r.Success)
				{
					HangUp();
					return;
				}
				SocketSleeve from = r.request.ss;
				bool ToA = from == b;
				byte[] buf = r.Buf;
				if (transformer != null)
				{
					buf = transformer(ToA, buf);
				}
				// The next read from this side waits for the write, so a slow reader slows the
				// sender instead of filling memory.
				(ToA ? a : b).Write(buf, 0, buf.Length, cpWritten, from);
			}

			private void WriteDone(Return r)
			{
				if (!r.Success)
				{
					HangUp();
					return;
				}
				((SocketSleeve)r.UserData).ReadSome(cpRead, ChunkSize);
			}

			private void HangUp()
			{
				if (Interlocked.Exchange(ref hungUp, 1) != 0) return;
				a.Close();
				b.Close();
			}
		}

		public event CompletionProc CompletionError;
		public readonly DbgMutex m;
		public ITraceMini itrace;
		public string Name;
		/// <summary>
		/// When false, this sleeve's bytes are left out of Vs.
		/// </summary>
		public bool RecordGlobalDataRates = true;
		/// <summary>
		/// How many bytes past its need a read may take from the stream in one receive.
		/// </summary>
		public int ReadAheadPrefetch = 0;
		public Stream stIn;
		public Stream stOut;
		public readonly DataRate datarateRead = new DataRate(10000, 10);
		public readonly DataRate datarateWrite = new DataRate(10000, 10);

		private static int s_ID = 0;
		private readonly int ID;
		private Socket socket;
		/// <summary>
		/// stIn as made over the socket, before anyone wrapped it.
		/// </summary>
		private Stream stRaw;
		private bool closed = false;

		private Request readReq = null;
		private bool readIoPending = false;
		private Stream readIoStream;
		private byte[] readIoBuf;
		private bool readEnded = false;
		private Exception readEx = null;
		private byte[] ahead = new byte[0];
		private int aheadLen = 0;
		private int tcLastRead = Environment.TickCount;

		private readonly Queue writeQ = new Queue();
		private bool writeIoPending = false;
		private Stream writeIoStream;
		private int writeIoCount;
		private readonly byte[] writeIoBuf = new byte[16384];
		private Exception writeEx = null;
		private byte[] cache = null;
		private int cacheLen = 0;

		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		private static readonly TimerCallback readTimeoutCB = new TimerCallback(ReadTimeout);
		private static readonly TimerCallback connectTimeoutCB = new TimerCallback(ConnectTimeout);
		private static readonly WaitCallback deliverCB = new WaitCallback(DeliverLater);
		private readonly AsyncCallback cbReadDone;
		private readonly AsyncCallback cbWriteDone;
		private readonly AsyncCallback cbConnectDone;
		[ThreadStatic]
		private static int depth;

		public SocketSleeve(Socket s, ITraceMini itrace)
			: this(s, itrace, null, null)
		{
		}

		/// <summary>
		/// s may be null for a sleeve that will Connect. A null stIn or stOut means the socket.
		/// </summary>
		public SocketSleeve(Socket s, ITraceMini itrace, Stream stIn, Stream stOut)
		{
			ID = Interlocked.Increment(ref s_ID);
			m = new DbgMutex(this);
			this.itrace = itrace;
			this.stIn = stIn;
			this.stOut = stOut;
			cbReadDone = new AsyncCallback(ReadDone);
			cbWriteDone = new AsyncCallback(WriteDone);
			cbConnectDone = new AsyncCallback(ConnectDone);
			Vs.stats.Increment("Created");
			if (s != null)
			{
				Attach(s);
			}
		}

		private void Attach(Socket s)
		{
			NetworkStream ns = new NetworkStream(s, false);
			socket = s;
			stRaw = new SpyStream(ns, string.Format("SocketSleeve#{0}", ID));
			if (stIn == null) stIn = stRaw;
			if (stOut == null) stOut = ns;
		}

		#region Endpoints
		private Socket Sock
		{
			get
			{
				Socket s = socket;
				if (s == null) throw new ObjectDisposedException("SocketSleeve", "There is no socket");
				return s;
			}
		}

		public IPEndPoint LocalHost
		{
			get { return (IPEndPoint)Sock.LocalEndPoint; }
		}

		public IPEndPoint RemoteHost
		{
			get { return (IPEndPoint)Sock.RemoteEndPoint; }
		}

		/// <summary>
		/// The socket's local endpoint, or Vs.ipepEmpty when the socket can not tell.
		/// </summary>
		public static EndPoint LocalEndPoint(Socket s)
		{
			try
			{
				EndPoint ep = s.LocalEndPoint;
				if (ep != null) return ep;
			}
			catch (Exception)
			{
			}
			return Vs.ipepEmpty;
		}
		#endregion

		#region Connect, Close, Release
		/// <summary>
		/// Connects the socket-less sleeve to ipep; fails when not connected within msTimeout.
		/// </summary>
		public void Connect(CompletionProc cp, object UserData, IPEndPoint ipep, int msTimeout)
		{
			Request req = new Request(this, cp, UserData);
			try
			{
				Socket s;
				m.WaitOne();
				try
				{
					if (closed || socket != null) throw new NotNowException("The sleeve is closed or already has a socket");
					s = new Socket(ipep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					socket = s;
				}
				finally
				{
					m.ReleaseMutex();
				}
				if (msTimeout > 0)
				{
					TimerThread.BasicTimerThread.Add(connectTimeoutCB, req, msTimeout);
				}
				s.BeginConnect(ipep, cbConnectDone, req);
			}
			catch (Exception ex)
			{
				Finish(req, new Return(req, false, null, ex));
			}
		}

		private void ConnectDone(IAsyncResult iar)
		{
			Request req = (Request)iar.AsyncState;
			try
			{
				Socket s = Sock;
				s.EndConnect(iar);
				m.WaitOne();
				try
				{
					if (closed) throw new ObjectDisposedException("SocketSleeve");
					Attach(s);
				}
				finally
				{
					m.ReleaseMutex();
				}
				Vs.stats.Increment("Connects");
				Finish(req, new Return(req, true, null, null));
			}
			catch (Exception ex)
			{
				Finish(req, new Return(req, false, null, ex));
			}
		}

		private static void ConnectTimeout(object o)
		{
			Request req = (Request)o;
			// Claimed first, so a connect that just succeeded is never closed here.
			if (Interlocked.Exchange(ref req.done, 1) != 0) return;
			req.ss.Close();
			req.ss.Dispatch(new Return(req, false, null, new TimeoutException("The connect timed out")));
		}

		/// <summary>
		/// Gives the writes already queued, such as a Bye, up to a second to go out, then closes
		/// the socket. Requests still pending or queued then fail; cached bytes are dropped.
		/// </summary>
		public void Close()
		{
			for (int i = 0; i < 50 && !closed && writeEx == null && writeQ.Count > 0; i++) Thread.Sleep(20);
			Socket s;
			m.WaitOne();
			try
			{
				if (closed) return;
				closed = true;
				cacheLen = 0;
				s = socket;
			}
			finally
			{
				m.ReleaseMutex();
			}
			Vs.stats.Increment("Closed");
			if (s != null)
			{
				try
				{
					s.Shutdown(SocketShutdown.Both);
				}
				catch (Exception)
				{
				}
				s.Close();
			}
			WritePump();
			ReadPump();
		}

		/// <summary>
		/// Hands the socket to the caller, open, and leaves the sleeve closed without touching it.
		/// Bytes a read took ahead and nobody read yet are not handed on.
		/// </summary>
		public Socket ReleaseSocket()
		{
			Socket s;
			m.WaitOne();
			try
			{
				s = socket;
				socket = null;
				closed = true;
				cacheLen = 0;
			}
			finally
			{
				m.ReleaseMutex();
			}
			WritePump();
			ReadPump();
			return s;
		}
		#endregion

		#region Reads
		public void Read(CompletionProc cp, object UserData, int len)
		{
			Read(cp, UserData, len, null, null, Timeout.Infinite, Timeout.Infinite);
		}

		public void Read(CompletionProc cp, object UserData, int len, byte[] buf, Regex r)
		{
			Read(cp, UserData, len, buf, r, Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Reads until there are len bytes, or with r until r matches (failing at len bytes with
		/// no match). buf holds bytes read earlier: they count towards len and the match, and
		/// lead Return.Buf. The read fails when no byte comes for msTimeoutIdle ms or it is not
		/// done within msTimeoutTotal ms; 0 or less means no limit.
		/// </summary>
		public void Read(CompletionProc cp, object UserData, int len, byte[] buf, Regex r, int msTimeoutIdle, int msTimeoutTotal)
		{
			Request req = new Request(this, cp, UserData);
			req.bytesDesired = len;
			req.regex = r;
			req.msTimeoutIdle = msTimeoutIdle;
			req.msTimeoutTotal = msTimeoutTotal;
			req.acc = new byte[Math.Max(64, buf == null ? 0 : buf.Length)];
			if (buf != null)
			{
				Buffer.BlockCopy(buf, 0, req.acc, 0, buf.Length);
				req.bytesProcessed = buf.Length;
			}
			StartRead(req);
		}

		/// <summary>
		/// Reads whatever comes next, 1 to max bytes.
		/// </summary>
		private void ReadSome(CompletionProc cp, int max)
		{
			Request req = new Request(this, cp, null);
			req.bytesDesired = max;
			req.partial = true;
			req.acc = new byte[max];
			StartRead(req);
		}

		private void StartRead(Request req)
		{
			m.WaitOne();
			try
			{
				if (readReq != null) throw new NotNowException("A read is already pending on this SocketSleeve");
				readReq = req;
			}
			finally
			{
				m.ReleaseMutex();
			}
			int ms = NextTimeout(req, req.tcStart);
			if (ms > 0)
			{
				TimerThread.BasicTimerThread.Add(readTimeoutCB, req, ms);
			}
			ReadPump();
		}

		/// <summary>
		/// Ms until the read's nearest deadline; int.MaxValue when it has none.
		/// </summary>
		private int NextTimeout(Request req, int tc)
		{
			int left = int.MaxValue;
			if (req.msTimeoutTotal > 0)
			{
				left = Math.Min(left, req.tcStart + req.msTimeoutTotal - tc);
			}
			if (req.msTimeoutIdle > 0)
			{
				int tcLast = (tcLastRead - req.tcStart > 0) ? tcLastRead : req.tcStart;
				left = Math.Min(left, tcLast + req.msTimeoutIdle - tc);
			}
			return left == int.MaxValue ? 0 : Math.Max(left, 1);
		}

		private static void ReadTimeout(object o)
		{
			Request req = (Request)o;
			SocketSleeve ss = req.ss;
			Return ret = null;
			int next = 0;
			ss.m.WaitOne();
			try
			{
				if (ss.readReq != req) return;
				int tc = Environment.TickCount;
				next = ss.NextTimeout(req, tc);
				if (next <= 1)
				{
					ss.readReq = null;
					ret = ss.ReadReturn(req, false, new TimeoutException("The read timed out"));
				}
			}
			finally
			{
				ss.m.ReleaseMutex();
			}
			if (ret != null)
			{
				ss.Finish(req, ret);
			}
			else
			{
				TimerThread.BasicTimerThread.Add(readTimeoutCB, req, next);
			}
		}

		private Return ReadReturn(Request req, bool Success, Exception ex)
		{
			byte[] b = new byte[req.bytesProcessed];
			Buffer.BlockCopy(req.acc, 0, b, 0, b.Length);
			return new Return(req, Success, b, ex);
		}

		/// <summary>
		/// Serves the pending read from the bytes at hand and receives more while it needs them.
		/// Loops rather than recursing when a receive finishes at once.
		/// </summary>
		private void ReadPump()
		{
			for (;;)
			{
				Request req;
				Return ret = null;
				int chunk = 0;
				bool exact = false;
				m.WaitOne();
				try
				{
					req = readReq;
					if (req == null || readIoPending) return;
					if (Consume(req))
					{
						ret = ReadReturn(req, true, null);
					}
					else if (req.regex != null && req.bytesProcessed >= req.bytesDesired)
					{
						ret = ReadReturn(req, false, new ZaldetorException(string.Format("No match within {0} bytes", req.bytesDesired)));
					}
					else if (readEnded || closed || stIn == null)
					{
						ret = ReadReturn(req, false, readEx);
					}
					else
					{
						readIoPending = true;
						if (req.partial)
						{
							chunk = (int)req.bytesDesired;
						}
						else if (req.regex == null)
						{
							chunk = (int)(req.bytesDesired - req.bytesProcessed) + Math.Max(0, ReadAheadPrefetch);
						}
						else if (ReadAheadPrefetch > 0)
						{
							chunk = ReadAheadPrefetch;
						}
						else
						{
							chunk = 1;
							exact = stIn == stRaw;
						}
					}
					if (ret != null) readReq = null;
				}
				finally
				{
					m.ReleaseMutex();
				}
				if (ret != null)
				{
					Finish(req, ret);
					return;
				}
				if (!Receive(req, chunk, exact)) return;
			}
		}

		/// <summary>
		/// Under m: moves bytes from ahead into the read. True when the read is complete.
		/// </summary>
		private bool Consume(Request req)
		{
			int n = (int)Math.Min(aheadLen, req.bytesDesired - req.bytesProcessed);
			if (req.partial)
			{
				if (n == 0) return false;
				Take(req, n);
				return true;
			}
			if (n > 0) Take(req, n);
			if (req.regex == null) return req.bytesProcessed >= req.bytesDesired;
			Match mt = req.regex.Match(Latin1.GetString(req.acc, 0, (int)req.bytesProcessed));
			if (!mt.Success) return false;
			// What follows the match goes back in front of ahead for the next read.
			int end = mt.Index + mt.Length;
			int back = (int)req.bytesProcessed - end;
			if (back > 0)
			{
				byte[] b = new byte[back + aheadLen];
				Buffer.BlockCopy(req.acc, end, b, 0, back);
				Buffer.BlockCopy(ahead, 0, b, back, aheadLen);
				ahead = b;
				aheadLen = b.Length;
				req.bytesProcessed = end;
			}
			return true;
		}

		private void Take(Request req, int n)
		{
			if (req.bytesProcessed + n > req.acc.Length)
			{
				byte[] b = new byte[Math.Max(req.acc.Length * 2, req.bytesProcessed + n)];
				Buffer.BlockCopy(req.acc, 0, b, 0, (int)req.bytesProcessed);
				req.acc = b;
			}
			Buffer.BlockCopy(ahead, 0, req.acc, (int)req.bytesProcessed, n);
			req.bytesProcessed += n;
			aheadLen -= n;
			Buffer.BlockCopy(ahead, n, ahead, 0, aheadLen);
		}

		/// <summary>
		/// Starts one receive. True when it already finished here (the caller loops on), false
		/// when ReadDone will carry on.
		/// </summary>
		private bool Receive(Request req, int chunk, bool exact)
		{
			byte[] b;
			int n;
			try
			{
				if (exact)
				{
					// A Regex read with no prefetch peeks at what the socket holds and takes only
					// the bytes up to the match.
					Socket s = Sock;
					int avail = s.Available;
					if (avail > 0)
					{
						b = new byte[Math.Min(avail, req.bytesDesired - req.bytesProcessed)];
						int got = s.Receive(b, 0, b.Length, SocketFlags.Peek);
						n = s.Receive(b, 0, BytesToMatch(req, b, got), SocketFlags.None);
						Received(b, n, null);
						return true;
					}
				}
				b = new byte[chunk];
				Stream st = stIn;
				readIoStream = st;
				readIoBuf = b;
				IAsyncResult iar = st.BeginRead(b, 0, chunk, cbReadDone, req);
				if (!iar.CompletedSynchronously) return false;
				n = st.EndRead(iar);
			}
			catch (Exception ex)
			{
				Received(null, 0, ex);
				return true;
			}
			Received(b, n, null);
			return true;
		}

		/// <summary>
		/// How many of the got bytes in b the read needs to reach its match; all when none.
		/// </summary>
		private int BytesToMatch(Request req, byte[] b, int got)
		{
			string s = Latin1.GetString(req.acc, 0, (int)req.bytesProcessed) + Latin1.GetString(b, 0, got);
			Match mt = req.regex.Match(s);
			if (!mt.Success) return got;
			return Math.Max(1, Math.Min(got, mt.Index + mt.Length - (int)req.bytesProcessed));
		}

		private void ReadDone(IAsyncResult iar)
		{
			if (iar.CompletedSynchronously) return;
			int n = 0;
			Exception ex = null;
			try
			{
				n = readIoStream.EndRead(iar);
			}
			catch (Exception e)
			{
				ex = e;
			}
			Received(readIoBuf, n, ex);
			ReadPump();
		}

		/// <summary>
		/// Books a finished receive: n bytes of b join ahead; 0 bytes or ex end the stream.
		/// </summary>
		private void Received(byte[] b, int n, Exception ex)
		{
			if (n > 0)
			{
				datarateRead.Sample(n);
				if (RecordGlobalDataRates)
				{
					Vs.datarateRead.Sample(n);
					Vs.stats.Increment("Bytes Received", n);
				}
			}
			m.WaitOne();
			try
			{
				readIoPending = false;
				if (n > 0)
				{
					tcLastRead = Environment.TickCount;
					if (aheadLen + n > ahead.Length)
					{
						byte[] bn = new byte[Math.Max(ahead.Length * 2, aheadLen + n)];
						Buffer.BlockCopy(ahead, 0, bn, 0, aheadLen);
						ahead = bn;
					}
					Buffer.BlockCopy(b, 0, ahead, aheadLen, n);
					aheadLen += n;
				}
				else
				{
					readEnded = true;
					readEx = ex;
				}
			}
			finally
			{
				m.ReleaseMutex();
			}
		}
		#endregion

		#region Writes
		/// <summary>
		/// Writes through WriteCacheBuffer when one is set.
		/// </summary>
		public void Write(byte[] buf)
		{
			Write(buf, 0, buf.Length);
		}

		public void Write(byte[] buf, int offset, int count)
		{
			m.WaitOne();
			try
			{
				if (cache != null && count <= cache.Length)
				{
					if (cacheLen + count > cache.Length)
					{
						QueueCache();
					}
					Buffer.BlockCopy(buf, offset, cache, cacheLen, count);
					cacheLen += count;
				}
				else
				{
					QueueCache();
					writeQ.Enqueue(WriteRequest(null, null, buf, offset, count, null));
				}
			}
			finally
			{
				m.ReleaseMutex();
			}
			WritePump();
		}

		/// <summary>
		/// Sends what the cache holds first, then these bytes; cp runs once they are sent.
		/// </summary>
		public void Write(byte[] buf, int offset, int count, CompletionProc cp, object UserData)
		{
			Enqueue(WriteRequest(cp, UserData, buf, offset, count, null));
		}

		/// <summary>
		/// Sends Length bytes read from st, which is closed at the end; the returned Request
		/// shows the progress.
		/// </summary>
		public Request Write(Stream st, long Length, CompletionProc cp, object UserData)
		{
			return Enqueue(WriteRequest(cp, UserData, null, 0, Length, st));
		}

		private Request WriteRequest(CompletionProc cp, object UserData, byte[] buf, int offset, long count, Stream st)
		{
			Request req = new Request(this, cp, UserData);
			req.buf = buf;
			req.offset = offset;
			req.bytesDesired = count;
			req.st = st;
			return req;
		}

		private Request Enqueue(Request req)
		{
			m.WaitOne();
			try
			{
				QueueCache();
				writeQ.Enqueue(req);
			}
			finally
			{
				m.ReleaseMutex();
			}
			WritePump();
			return req;
		}

		/// <summary>
		/// Under m: the cached bytes become a write of their own.
		/// </summary>
		private void QueueCache()
		{
			if (cacheLen == 0) return;
			byte[] b = new byte[cacheLen];
			Buffer.BlockCopy(cache, 0, b, 0, cacheLen);
			cacheLen = 0;
			writeQ.Enqueue(WriteRequest(null, null, b, 0, b.Length, null));
		}

		/// <summary>
		/// Setting a new buffer first sends what the old one holds; null turns caching off.
		/// </summary>
		public byte[] WriteCacheBuffer
		{
			get { return cache; }
			set
			{
				m.WaitOne();
				try
				{
					QueueCache();
					cache = value;
				}
				finally
				{
					m.ReleaseMutex();
				}
				WritePump();
			}
		}

		public void Flush()
		{
			m.WaitOne();
			try
			{
				QueueCache();
			}
			finally
			{
				m.ReleaseMutex();
			}
			WritePump();
		}

		/// <summary>
		/// Writes queued and not yet finished, the one being sent included.
		/// </summary>
		public int WriteQueueLen
		{
			get { return writeQ.Count; }
		}

		/// <summary>
		/// Sends the head of the queue, one stOut write at a time. After a failure or Close every
		/// queued write fails.
		/// </summary>
		private void WritePump()
		{
			for (;;)
			{
				Request req;
				Stream so = null;
				ArrayList failed = null;
				bool done = false;
				Exception ex = null;
				m.WaitOne();
				try
				{
					if (writeIoPending || writeQ.Count == 0) return;
					req = (Request)writeQ.Peek();
					if (closed || writeEx != null || stOut == null)
					{
						ex = writeEx;
						failed = new ArrayList(writeQ);
						writeQ.Clear();
					}
					else if (req.bytesProcessed >= req.bytesDesired)
					{
						writeQ.Dequeue();
						done = true;
					}
					else
					{
						writeIoPending = true;
						so = stOut;
					}
				}
				finally
				{
					m.ReleaseMutex();
				}
				if (failed != null)
				{
					foreach (Request r in failed)
					{
						if (r.st != null) r.st.Close();
						Finish(r, new Return(r, false, null, ex));
					}
					return;
				}
				if (done)
				{
					if (req.st != null) req.st.Close();
					Finish(req, new Return(req, true, null, null));
					continue;
				}
				try
				{
					byte[] b;
					int off, n;
					if (req.st != null)
					{
						b = writeIoBuf;
						off = 0;
						n = req.st.Read(b, 0, (int)Math.Min(b.Length, req.bytesDesired - req.bytesProcessed));
						if (n <= 0) throw new EndOfStreamException("The stream ended before Length bytes");
					}
					else
					{
						b = req.buf;
						off = req.offset + (int)req.bytesProcessed;
						n = (int)(req.bytesDesired - req.bytesProcessed);
					}
					writeIoStream = so;
					writeIoCount = n;
					IAsyncResult iar = so.BeginWrite(b, off, n, cbWriteDone, req);
					if (!iar.CompletedSynchronously) return;
					so.EndWrite(iar);
					Written(req, n, null);
				}
				catch (Exception e)
				{
					Written(req, 0, e);
				}
			}
		}

		private void WriteDone(IAsyncResult iar)
		{
			if (iar.CompletedSynchronously) return;
			Exception ex = null;
			try
			{
				writeIoStream.EndWrite(iar);
			}
			catch (Exception e)
			{
				ex = e;
			}
			Written((Request)iar.AsyncState, ex == null ? writeIoCount : 0, ex);
			WritePump();
		}

		private void Written(Request req, int n, Exception ex)
		{
			if (n > 0)
			{
				req.bytesProcessed += n;
				datarateWrite.Sample(n);
				if (RecordGlobalDataRates)
				{
					Vs.datarateWrite.Sample(n);
					Vs.stats.Increment("Bytes Sent", n);
				}
			}
			m.WaitOne();
			try
			{
				writeIoPending = false;
				if (ex != null) writeEx = ex;
			}
			finally
			{
				m.ReleaseMutex();
			}
		}
		#endregion

		/// <summary>
		/// Called now and then by the owner: sends what sits in the write cache.
		/// </summary>
		public void Maintenance(int tc)
		{
			if (cacheLen > 0)
			{
				Flush();
			}
		}

		/// <summary>
		/// Hands r to its CompletionProc, or to CompletionError when it failed and has none.
		/// Deeply nested completions move to the thread pool so a busy socket can not overflow
		/// the stack.
		/// </summary>
		private void Finish(Request req, Return r)
		{
			if (Interlocked.Exchange(ref req.done, 1) != 0) return;
			Dispatch(r);
		}

		private void Dispatch(Return r)
		{
			if (!r.Success && r.ex != null && itrace != null)
			{
				itrace.WriteLine(string.Format("{0} request failed: {1}", this, r.ex.Message));
			}
			if (depth > 8)
			{
				ThreadPool.QueueUserWorkItem(deliverCB, r);
				return;
			}
			depth++;
			try
			{
				Deliver(r);
			}
			finally
			{
				depth--;
			}
		}

		private static void DeliverLater(object o)
		{
			Return r = (Return)o;
			r.request.ss.Deliver(r);
		}

		private void Deliver(Return r)
		{
			try
			{
				if (r.request.cp != null)
				{
					r.request.cp(r);
				}
				else if (!r.Success)
				{
					CompletionProc ce = CompletionError;
					if (ce != null) ce(r);
				}
			}
			catch (Exception ex)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
			}
		}

		public override string ToString()
		{
			string local = "?", remote = "?";
			try
			{
				local = LocalHost.ToString();
				remote = RemoteHost.ToString();
			}
			catch (Exception)
			{
			}
			return string.Format("<SocketSleeve ID=\"{0}\" Name=\"{1}\" Local=\"{2}\" Remote=\"{3}\" Closed=\"{4}\" ReadRate=\"{5}\" WriteRate=\"{6}\" WriteQueueLen=\"{7}\" />",
				ID, Name, local, remote, closed, datarateRead.Rate, datarateWrite.Rate, WriteQueueLen);
		}
	}
}
