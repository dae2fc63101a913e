/*
 * Serves HTTP file uploads to a remote peer over one socket, on either an accepted connection or
 * an outbound push connection. A request enters through IncomingMethod, then IncomingRequest, then
 * IncomingRequest2. That path checks the version, verb, ban list, authorization, connection limits
 * and download queue, lets registered web handlers claim the request, and otherwise serves an item
 * by URN through RespondItem or an error page through RespondNoContent. Every response goes out
 * through UploadData, which writes the headers and then the body. UploadDataComplete then either
 * reads the next request (keep-alive or a queue poll) back into IncomingRequest through
 * AnotherRequest, or closes. The fields span, hit, ri, KeepAlive, RequestsInSession and
 * DownloadQueueToken carry state from one request to the next, and Maintenance closes the
 * connection when it idles.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;
using static CalleLix.ZALDETOR.Net.SocketSleeve;
using static CalleLix.Swapper.P2PStack.FileSystem;
using CalleLix.Swapper.P2PStack.TransferStuff;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
	public class ConnectionWebserver : ConnectionSocketSleeve
	{
		/// <summary>
		/// Holds stats counter keys and close reasons; the private constructor keeps it from being
		/// instantiated.
		/// </summary>
		public class Strings
		{
			public const string UploadBegun = "Upload Any";
			public const string UploadFinishedNoKeepAlive = "Upload finished.  Keep-Alive not supported.";
			public const string DQWait = "DownloadQueue Wait";
			public const string UploadSuccess = "Upload successful!";
			public const string UploadFailed = "Upload Failed!";
			public const string AnotherRequestNotReceived = "KeepAlive: Another Request Not Received";
			public const string SessionsWithMultipleRequests = "KeepAlive: Sessions that have had at least 2 requests";
			public const string NumExtraRequests = "KeepAlive: Total number of extra requests";
			Strings() { }
		}
		/// <summary>
		/// Static delegates are reused by every connection; the connection itself travels in the
		/// UserData argument and is cast back in the callback.
		/// </summary>
		static CompletionProc sendDataCompleteCP = new CompletionProc(SendDataComplete_s);
		protected static CompletionProc cpAnotherRequest = new CompletionProc(AnotherRequest);
		protected readonly ServentWebserver serventWebserver;

		/// <summary>
		/// Stays null when the servent has no authenticators, and a null value skips the whole
		/// authorization block in IncomingRequest2.
		/// </summary>
		protected readonly IDictionary AuthenticateByRealm;
		/// <summary>
		/// span and hit are created only when RespondItem serves a Transfer, so CSVLog, which reads
		/// both, runs only while span is non-null.
		/// </summary>
		Span span;
		Hit hit;
		WebHelpers.RequestInfo ri;
		/// <summary>
		/// Tick count at which a zero write rate was first seen; 0 means no idle timing is in
		/// progress.
		/// </summary>
		int zerorateticks = 0;
		/// <summary>
		/// Pending stream body write, kept so GetTransferStats can report progress while it runs.
		/// </summary>
		SocketSleeve.Request ssreq = null;
		protected bool KeepAlive = false;
		/// <summary>
		/// Queue-wait responses decrement this again, so a polling client keeps counting as being
		/// on its first request.
		/// </summary>
		protected int RequestsInSession = 0;
		ActiveQueue.Item DownloadQueueToken = null;
		/// <summary>
		/// Used only by the push path in GetHeadersComplete; IncomingRequest2 declares its own
		/// local of the same name.
		/// </summary>
		string method = null;
		NameValueCollection HeadersRemote_p = null;

		public ConnectionWebserver(ServentWebserver serventWebserver, Socket s, Stats statsServent) :
			base(serventWebserver, serventWebserver.connections, new Stats(statsServent), s)
		{
			this.serventWebserver = serventWebserver;
			// Builds the realm lookup from every authenticator registered for this servent.
			foreach (AuthenticationServices.IAuthenticate a in this.serventWebserver.serventManager.Auth.GetAuthenticates(this.serventWebserver))
			{
				if (AuthenticateByRealm == null)
				{
					AuthenticateByRealm = new ListDictionary();
				}
				Stuff.HashTableAdd(AuthenticateByRealm, a.Realm, a);
			}
		}

		/// <summary>
		/// Finalizer releases the socket and any open span, discarding exceptions so finalization
		/// cannot throw.
		/// </summary>
		~ConnectionWebserver()
		{
			try
			{
				CloseResources();
				Dispose();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// If a span is still open here, the transfer did not finish normally, so it is logged
		/// before being dropped. UploadDataComplete nulls span after its own log, so a transfer is
		/// not logged twice.
		/// </summary>
		protected void CloseResources()
		{
			if (ss != null)
			{
				ss.Close();
			}
			if (span != null)
			{
				span.Close();
				CSVLog();
				span = null;
			}
		}

		protected void CSVLog()
		{
			try
			{
				string s = CSV.FormatLine(new object[] { DateTime.Now, RemoteMachineServiceIDReadable, hit.Name, span.bytesProcessed, span.dtStart, span.dtStop, span.bytesDesired, span.bytesProcessed, span.offsetRemoteStart });
				serventWebserver.log.Append(s);
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex);
			}
		}

		/// <summary>
		/// Applies three idle rules: still in Initial state more than 5000 ticks after creation; a
		/// queue token that broke polling rules or has fallen below position 1; or a zero write
		/// rate held for over 20000 ticks while not queued. Example: a zero rate first seen at
		/// tc=100000 and still zero closes at the first call with tc above 120000.
		/// </summary>
		public override void Maintenance(MaintenanceFlags flags, int tc)
		{
			base.Maintenance(flags, tc);
			if (State.Initial == state && (tcCreated + 5000) < tc)
			{
				Close("Boring...");
				return;
			}
			if (DownloadQueueToken != null)
			{
				if (DownloadQueueToken.PollInViolation || DownloadQueueToken.Position < 1)
				{
					Close("Did not poll within required time limits");
					return;
				}
			}
			if (ss != null)
			{
				if (0 == ss.datarateWrite.Amt)
				{
					if (DownloadQueueToken == null)
					{
						if (zerorateticks == 0)
						{
							zerorateticks = tc;
						}
						else if ((tc - zerorateticks) > (20 * 1000))
						{
							Close("Boring 0 datarate");
							return;
						}
					}
				}
				else
				{
					zerorateticks = 0;
				}
			}
		}

		/// <summary>
		/// Completion for the header write; it acts only on failure, because UploadDataComplete on
		/// the body write drives what happens next.
		/// </summary>
		static void SendDataComplete_s(SocketSleeve.Return ssr)
		{
			ConnectionWebserver c = (ConnectionWebserver)ssr.UserData;
			if (!ssr.Success)
			{
				c.Close("Arbitrary SendDataComplete Failed");
			}
		}

		public override bool Close(string StatusDescription)
		{
			CloseResources();
			return base.Close(StatusDescription) ? true : false;
		}

		/// <summary>
		/// Completion for the body write. It adds to the global byte and tick counters, then
		/// finishes and logs the span. Next it chooses one of three paths: wait for a keep-alive
		/// request while under RequestsInSessionMax, wait for a queue poll within the token's
		/// PollMaxTicks, or close.
		/// </summary>
		void UploadDataComplete(SocketSleeve.Return ssr)
		{
			ssreq = null;
			ServentWebserver.bytesTransferred += ssr.bytesProcessed;
			ServentWebserver.tcTransfer += ssr.ticks;
			if (span != null)
			{
				IItem it = (IItem)ssr.UserData;
				span.dtStop = DateTime.Now;
				span.bytesProcessed = ssr.bytesProcessed;
				CSVLog();
				span.Close();
				span = null;
			}
			if (ServentWebserver.Vs.KeepAliveTrace)
			{
				WriteLine(string.Format("KEEPALIVE_DETERMINER: KeepAlive={0} ssr.Success={1} RequestsInSession={2}", this.KeepAlive, ssr.Success, this.RequestsInSession));
			}
			if (KeepAlive && ssr.Success && RequestsInSession < ServentWebserver.Vs.RequestsInSessionMax)
			{
				if (ServentWebserver.Vs.KeepAliveTrace)
				{
					WriteLine("KEEPALIVE_ENTERED");
				}
				stats.Increment(Strings.UploadSuccess, 1);
				// Reads the next request's header block, up to RegexHelpers.Common.RNRN, with
				// KeepAliveNextRequestTicks as the wait; AnotherRequest receives the result.
				ss.Read(cpAnotherRequest, this, 10000, null, RegexHelpers.Common.RNRN, ServentWebserver.Vs.KeepAliveNextRequestTicks, ServentWebserver.Vs.KeepAliveNextRequestTicks);
			}
			else if (DownloadQueueToken != null)
			{
				if (ServentWebserver.Vs.KeepAliveTrace)
				{
					WriteLine("DOWNLOADQUEUE_ENTERED");
				}
				stats.Increment(Strings.DQWait, 1);
				ss.Read(cpAnotherRequest, this, 10000, null, RegexHelpers.Common.RNRN, DownloadQueueToken.PollMaxTicks, DownloadQueueToken.PollMaxTicks);
			}
			else
			{
				if (ServentWebserver.Vs.KeepAliveTrace)
				{
					WriteLine("KEEPALIVE_DENIED");
				}
				Close(ssr.Success ? Strings.UploadFinishedNoKeepAlive : Strings.UploadFailed);
			}
		}

		/// <summary>
		/// On success the new header bytes re-enter the normal request path; a timeout or error
		/// closes the connection.
		/// </summary>
		protected static void AnotherRequest(SocketSleeve.Return ssr)
		{
			ConnectionWebserver c = (ConnectionWebserver)ssr.UserData;
			if (ssr.Success)
			{
				if (ServentWebserver.Vs.KeepAliveTrace)
				{
					c.WriteLine("KEEPALIVE==Another request received");
				}
				c.IncomingRequest(ssr.Buf);
			}
			else
			{
				if (ServentWebserver.Vs.KeepAliveTrace)
				{
					c.WriteLine("KEEPALIVE==Another request NOT received");
				}
				c.Close(Strings.AnotherRequestNotReceived);
			}
		}

		protected void UploadData(string What, string status, NameValueCollection nvResponse, object UserData, Stream st, byte[] bData, long Length)
		{
			UploadData(What, status, null, nvResponse, UserData, st, bData, Length);
		}

		/// <summary>
		/// Headers are serialized as ASCII and written first; the body write follows, and only that
		/// write carries UploadDataComplete. For HEAD the body is dropped and the stream closed,
		/// but an empty write is still issued so the completion fires and keep-alive handling
		/// proceeds. Any exception is published and the connection closed.
		/// </summary>
		protected void UploadData(string What, string status, NameValueCollection nvRequest, NameValueCollection nvResponse, object UserData, Stream st, byte[] bData, long Length)
		{
			try
			{
				CompletionProc cp = new CompletionProc(UploadDataComplete);
				string s = HTTPHeaders.Print(status, nvResponse, true);
				byte[] bytesHeaders = Encoding.ASCII.GetBytes(s);
				if (ServentBase.Vs.LogOutgoingHeaders)
				{
					WriteBlock("outgoing upload headers", s);
				}
				stats.Increment(Strings.UploadBegun, 1);
				stats.Increment("Upload " + What + ": " + status);
				ss.Write(bytesHeaders, 0, bytesHeaders.Length, sendDataCompleteCP, this);
				if (ri != null && ri.IsHead)
				{
					bData = null;
					if (st != null)
					{
						st.Close();
						st = null;
					}
				}
				if (st != null)
				{
					// The stream request is kept in ssreq so transfer progress can be queried.
					ssreq = ss.Write(st, Length, cp, UserData);
				}
				else if (bData != null)
				{
					ss.Write(bData, 0, (int)Length, cp, UserData);
				}
				else
				{
					ss.Write(Stuff.Empty.byteArrayEmpty, 0, 0, cp, UserData);
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex);
				Close("Upload Data Exception");
			}
		}

		/// <summary>
		/// Sends a small generated page as the body, despite the name. Example: code NotFound with
		/// an empty message gives status "HTTP/1.1 404 NotFound", and empty details default to that
		/// same status text.
		/// </summary>
		public void RespondNoContent(NameValueCollection nvResponse, HttpStatusCode code, string message, string details)
		{
			if (Stuff.StringHasNoData(message))
			{
				message = code.ToString();
			}
			string status = "HTTP/1.1 " + ((int)code) + " " + message;
			if (Stuff.StringHasNoData(details))
			{
				details = status;
			}
			byte[] bData = Raw.String2Buf(ServentWebserver.SimpleWebPage(status, details));
			nvResponse.Add("Content-Length", bData.Length.ToString());
			WriteLine(details);
			UploadData(Message, status, nvResponse, null, null, bData, bData.Length);
		}

		public void RespondFileNotFound(NameValueCollection nvResponse, string details)
		{
			RespondNoContent(nvResponse, HttpStatusCode.NotFound, "Not Found", details);
		}

		/// <summary>
		/// Builds and sends the response for one item. It adds mesh and URN headers for transfers,
		/// resolves the byte range, limits partial transfers to the regions they hold, picks 200 or
		/// 206, and opens the stream at the range start. For transfers it also records a Hit and
		/// Span for logging.
		/// </summary>
		public void RespondItem(NameValueCollection wh, NameValueCollection nvResponse, IWebItem wi)
		{
			string status;
			Transfer t = wi as Transfer;
			if (t != null)
			{
				FieldApplicator.FieldIncrement(t, "Usage.DownloadRequests", 1);
				DownloadMesh.AddHeaders(nvResponse, t);
			}
			if (wi.LastModified > DateTime.MinValue)
			{
				nvResponse.Add("Last-Modified", WebHelpers.LastModified(wi.LastModified));
			}
			if ((status = wi.ContentType) != null)
			{
				nvResponse.Add("Content-Type", status);
			}
			ServentDownloads.WriteUrns(nvResponse, wi.Urns, true);
			long rangeStart = 0;
			// Defaults to the whole item; a size of 0 gives rangeEnd -1 and length 0.
			long rangeEnd = wi.Size - 1;
			string[] rangeRequests = wh.GetValues("Range");
			bool rangeRandom = false;
			if (rangeRequests != null && rangeRequests.Length > 0)
			{
				status = rangeRequests[0];
				long startDesired = rangeStart, endDesired = rangeEnd;
				// WebHelpers.Range narrows the served range. The regex separately sets
				// rangeRandom, which is true only for an open range starting at 0, such as
				// "bytes=0-".
				WebHelpers.Range(status, ref rangeStart, ref rangeEnd);
				Match match = Regex.Match(status, @"bytes=([0-9]+)-([0-9]*)");
				if (match.Success)
				{
					Group g = match.Groups[1];
					startDesired = Convert.ToInt64(status.Substring(g.Index, g.Length), Stuff.cultureUS);
					g = match.Groups[2];
					if (g.Length > 0)
					{
						endDesired = Convert.ToInt64(status.Substring(g.Index, g.Length), Stuff.cultureUS);
					}
					else
					{
						rangeRandom = startDesired == 0;
					}
				}
			}
			// Lengths are inclusive: range 100..199 gives 100 bytes.
			long length = rangeEnd - rangeStart + 1;
			long maxLen = -1;
			// An incomplete transfer can only serve what it holds. After the two Undone passes, l
			// is both what X-Available-Ranges advertises and the pool the served region is taken
			// from.
			if (t != null && !t.IsComplete)
			{
				IList l = t.RegionsDone(true, null);
				l = Region1D.Undone(Region1D.Undone(l, t.Size), t.Size);
				if (l.Count > 0)
				{
					nvResponse.Add("X-Available-Ranges", WebHelpers.AvailableRanges(l));
				}
				Region1D useable = null;
				if (rangeRandom)
				{
					useable = (Region1D)l[Stuff.random.Next(l.Count)];
					rangeStart = useable.start;
					length = useable.len;
					rangeEnd = length + rangeStart - 1;
				}
				else
				{
					// The first loop keeps the last region that wholly contains the request.
					// Failing that, the second loop intersects with the first region, then with
					// any later region containing the requested start. If nothing usable remains,
					// the answer is 503.
					Region1D desired = new Region1D(rangeStart, length);
					foreach (Region1D l2 in l)
					{
						if (l2.Contains(desired))
						{
							useable = l2;
						}
					}
					if (useable == null)
					{
						foreach (Region1D l2 in l)
						{
							if (l2.Contains(desired.start) || useable == null)
							{
								useable = l2.Intersect(desired);
							}
						}
						if (useable == null)
						{
							status = "HTTP/1.1 503 Requested Range Not Available";
							UploadData("Range Not Available", status, nvResponse, null, null, null, 0);
							return;
						}
					}
					bool disconnectAfterBytes = false;
					// For these agents, when the request starts at the region start, the requested
					// range stays in the headers but only maxLen bytes are sent and keep-alive is
					// turned off. Example: request 0-999 against a held region 0 of length 400
					// sends 400 bytes.
					switch (UA.AgentLower)
					{
						case "windows-media-player":
						case "nsplayer":
						case "mozilla":
							if (rangeStart == useable.start)
							{
								maxLen = Math.Min(useable.len, length);
								nvResponse.Add("X-DisconnectAfter-Bytes", maxLen.ToString());
								KeepAlive = false;
								disconnectAfterBytes = true;
							}
							break;
					}
					// Otherwise the served range becomes the whole usable region: start 500,
					// length 300 gives 500..799.
					if (!disconnectAfterBytes)
					{
						rangeStart = useable.start;
						rangeEnd = rangeStart + useable.len - 1;
						length = rangeEnd - rangeStart + 1;
					}
				}
			}
			status = "HTTP/1.1 200 OK";
			nvResponse.Add("Content-Length", length.ToString());
			// Any range short of the full item is answered as 206 with a Content-Range header.
			if (rangeStart > 0 || rangeEnd < (wi.Size - 1))
			{
				status = "HTTP/1.1 206 Partial Content";
				nvResponse.Add("Content-Range", WebHelpers.ContentRange(rangeStart, rangeEnd, wi.Size));
			}
			Stream inStr = wi.GetStream(rangeStart);
			// Content-Length was already set from the range; the capped maxLen only limits the
			// bytes actually written.
			length = maxLen == -1 ? length : maxLen;
			if (t != null)
			{
				nvResponse.Add("Content-Disposition", string.Format("attachment; filename=\"{0}\"", t.Name));
				hit = new Hit(t, UserAgent, RemoteHost);
				span = new Span(hit);
				span.bytesDesired = length;
				span.offsetRemoteStart = span.offsetRemoteStart = rangeStart;
				hit.SpanList.Add(span);
				span.HeadersIncoming = new NameValueCollection(wh);
				span.HeadersOutgoing = new NameValueCollection(nvResponse);
			}
			UploadData("File", status, nvResponse, wi, inStr, null, length);
		}

		/// <summary>
		/// Entry point once a request's header bytes are in hand. Origin is set to In only when no
		/// origin has been set yet, so push connections keep Out.
		/// </summary>
		public void IncomingMethod(string method, byte[] buf)
		{
			type = Type.Upload;
			this.method = method;
			if (Origin.None == origin)
			{
				origin = Origin.In;
			}
			IncomingRequest(buf);
		}

		public override NameValueCollection HeadersRemote
		{
			get
			{
				return HeadersRemote_p;
			}
		}

		/// <summary>
		/// Turns any exception from request handling into a published error and a closed
		/// connection.
		/// </summary>
		protected void IncomingRequest(byte[] buf)
		{
			try
			{
				IncomingRequest2(buf);
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex);
				Close("Internal Server Error");
			}
		}

		/// <summary>
		/// Counts session stats: the second request marks the session as multi-request once, and
		/// every request after the first adds to the extra-request count.
		/// </summary>
		protected void IncomingRequest2(byte[] buf)
		{
			if (1 == RequestsInSession)
			{
				stats.Increment(Strings.SessionsWithMultipleRequests, 1);
			}
			if (RequestsInSession > 0)
			{
				stats.Increment(Strings.NumExtraRequests, 1);
			}
			++RequestsInSession;
			NameValueCollection nvResponse = new NameValueCollection();
			nvResponse.Add("Server", Core.Instance.AppSettings.UserAgent);
			nvResponse.Add("Date", string.Format("{0:R}", DateTime.Now));
			nvResponse.Add("Accept-Ranges", "bytes");
			nvResponse.Add("X-Gnutella-Servent-ID", WebHelpers.ServentID(serventWebserver.serventManager.ServentId));
			nvResponse.Add("X-Gnutella-maxSlots", ServentWebserver.Limits.UploadHighWater.ToString());
			nvResponse.Add("X-Gnutella-maxSlotsPerHost", ServentWebserver.Limits.UploadSingleAddress.ToString());
			string status = null;
			string s = Raw.Buf2String(buf, (Decoder)null);
			if (ServentBase.Vs.LogIncomingHeaders)
			{
				// Authorization header values are masked before the headers are logged.
				WriteBlock("incoming upload headers", s == null ? s : Regex.Replace(s, @"(?im)^(Authorization:)[^\r\n]*", "$1 ***"));
			}
			string method;
			NameValueCollection HeadersRemoteT = HTTPHeaders.Parse(s, out method);
			HeadersRemote_p = HeadersRemoteT;
			ActiveConnection = true;
			ri = null;
			try
			{
				ri = new WebHelpers.RequestInfo(method, HeadersRemoteT);
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex);
				status = "HTTP/1.0 400 Bad Request";
				UploadData("Bad Requst Syntax", status, nvResponse, null, null, null, 0);
				return;
			}
			// Each early refusal answers with an HTTP/1.0 status and no further checks.
			if (ri.Version != "HTTP/1.0" && ri.Version != "HTTP/1.1")
			{
				status = "HTTP/1.0 505 HTTP Version Not Supported";
				UploadData("HTTP Version Not Supported", status, nvResponse, null, null, null, 0);
				return;
			}
			if (ri.Verb != "GET" && ri.Verb != "HEAD")
			{
				status = "HTTP/1.0 405 Method Not Allowed";
				UploadData("HTTP Verb " + ri.Verb + " Not Supported", status, nvResponse, null, null, null, 0);
				return;
			}
			if ((s = HeadersRemoteT.Get("User-Agent")) != null)
			{
				UserAgent = s;
			}
			if (ServentBase.vendors.IsBanned(UserAgent))
			{
				status = "HTTP/1.0 403 Forbidden";
				UploadData("Banned UserAgent", status, nvResponse, null, null, null, 0);
				return;
			}
			// Keep-alive rules: off for Mozilla agents unless MozillaKeepAlive is set; HTTP/1.1 is
			// on unless a different Connection value is sent; HTTP/1.0 is on only with an explicit
			// keep-alive header. Nothing here resets a true value left from an earlier request.
			if (false == ServentWebserver.Vs.MozillaKeepAlive && UserAgent.StartsWith("Mozilla"))
			{
				KeepAlive = false;
			}
			else if ("HTTP/1.1" == ri.Version)
			{
				if ((s = HeadersRemoteT.Get("Connection")) == null || s == WebHelpers.HeaderValues.Connection.KeepAlive)
				{
					KeepAlive = true;
				}
			}
			else if ("HTTP/1.0" == ri.Version)
			{
				if ((s = HeadersRemoteT.Get("Connection")) == WebHelpers.HeaderValues.Connection.KeepAlive)
				{
					KeepAlive = true;
				}
			}
			if (KeepAlive)
			{
				// The timeout is given in seconds, so KeepAliveNextRequestTicks of 15000 is
				// advertised as 15.
				nvResponse.Add("Keep-Alive", string.Format("max={1}, timeout={2}, current={0}", RequestsInSession, ServentWebserver.Vs.RequestsInSessionMax, ServentWebserver.Vs.KeepAliveNextRequestTicks / 1000));
			}
			nvResponse.Add("Connection", KeepAlive ? WebHelpers.HeaderValues.Connection.KeepAlive : WebHelpers.HeaderValues.Connection.Closed);
			if (AuthenticateByRealm != null)
			{
				// Local hosts skip authentication. Otherwise each authenticator whose scheme
				// equals the lower-cased AuthType checks the basic token, and the first success
				// wins. On failure the client gets 401 with one WWW-Authenticate challenge per
				// realm.
				bool isAuthorized = IsRemoteHostLocal;
				if (!isAuthorized)
				{
					NameValueCollection auth = WebHelpers.ParseAuthorization(HeadersRemoteT.Get("Authorization"));
					if (auth != null)
					{
						foreach (AuthenticationServices.IAuthenticate a in AuthenticateByRealm.Values)
						{
							string type = auth.Get("AuthType");
							if (type != null && a.Scheme == type.ToLower())
							{
								string basicToken = auth.Get("BasicToken");
								string user;
								string password;
								AuthenticationServices.BasicToken2UserPass(basicToken, out user, out password);
								isAuthorized = serventWebserver.serventManager.Auth.ValidateUserPass(a, user, password, null);
								if (isAuthorized)
								{
									break;
								}
							}
						}
					}
					if (!isAuthorized)
					{
						status = string.Format("HTTP/1.1 {0} Unauthorized", ((int)HttpStatusCode.Unauthorized));
						foreach (AuthenticationServices.IAuthenticate a in AuthenticateByRealm.Values)
						{
							nvResponse.Add("WWW-Authenticate", string.Format("{0} realm=\"{1}\"", a.Scheme, a.Realm));
						}
						UploadData("Not Authenticated", status, nvResponse, null, null, null, 0);
						return;
					}
				}
			}
			// A client sending X-Queue 0.1 gets a queue token on its first request; later requests
			// count as polls of that token.
			if ("0.1" == HeadersRemoteT.Get("X-Queue") && ServentWebserver.Limits.QueueSlots > 0)
			{
				if (DownloadQueueToken == null)
				{
					DownloadQueueToken = new ActiveQueue.Item(serventWebserver.DownloadQueue, this, true, ActiveQueue.Vs.PollMin, ActiveQueue.Vs.PollMax);
					serventWebserver.DownloadQueue.Enqueue(DownloadQueueToken);
					DebugMessages.WriteBlock("DownloadQueue Token Outgoing", DownloadQueueToken);
				}
				else
				{
					DownloadQueueToken.Poll();
				}
			}
			{
				int activeConnections, activeConnectionsFromRemoteAddress;
				// Limits are checked only on a session's first request, which by the decrement
				// below includes every queue poll. The order matters: refusal while downloading,
				// then the per-address cap, then the queue, then the global cap. Local or subnet
				// hosts bypass every check except the queue.
				if (1 == RequestsInSession)
				{
					stats.Increment("InSubnet: " + IsRemoteHostLocalOrSubnet, 1);
					bool fRefuseWhileDownloading = false;
					if (ServentWebserver.Vs.NoNewUploadsWhileDownloading)
					{
						ServentDownloads sd = (ServentDownloads)serventWebserver.serventManager.GetServent(typeof(ServentDownloads));
						fRefuseWhileDownloading = sd != null && sd.ConnectionsWithActiveData > 0;
					}
					serventWebserver.connections.CountActive(this, out activeConnections, out activeConnectionsFromRemoteAddress);
					if (fRefuseWhileDownloading && !IsRemoteHostLocalOrSubnet)
					{
						status = "HTTP/1.1 503 Forbidden: No uploads while this node is actively downloading";
					}
					else if (activeConnectionsFromRemoteAddress > ServentWebserver.Limits.UploadSingleAddress && !IsRemoteHostLocalOrSubnet)
					{
						status = "HTTP/1.1 503 Forbidden: Too many connections from your IP address";
						if (DownloadQueueToken != null)
						{
							DownloadQueueToken.Dispose();
							DownloadQueueToken = null;
						}
					}
					else if (DownloadQueueToken != null && ServentWebserver.Limits.QueueSlots > 0)
					{
						if (DownloadQueueToken.PollViolation)
						{
							status = "HTTP/1.1 503 ActiveQueue Cheater.  You have willfully ignored the ActiveQueue Polling limits.  Try back again when you learn to play fairly.";
						}
						else
						{
							int i = serventWebserver.DownloadQueue.FindPosition(DownloadQueueToken);
							// Service goes only to the head of the queue, and only while active
							// connections stay within QueueSlots. Positions beyond QueueLength are
							// refused outright; the rest get queue headers and wait in
							// Active_Wait.
							if (i != 1 || activeConnections > ServentWebserver.Limits.QueueSlots)
							{
								if (i > ActiveQueue.Vs.QueueLength)
								{
									status = string.Format("HTTP/1.1 {0} Forbidden: Too many people currently downloading.  All Active Queueing Slots are Full.  Try again later.", ((int)HttpStatusCode.ServiceUnavailable));
								}
								else
								{
									status = string.Format("HTTP/1.1 {0} You have been placed in an ActiveQueue.  Be patient, you will be served in the order received", ((int)HttpStatusCode.ServiceUnavailable));
									serventWebserver.DownloadQueue.HeadersWrite(nvResponse, i);
									RequestsInSession--;	// Don't count this request.  It's just a poll
									nvResponse.Add("Content-Length", "0");
									UploadData("ActiveQueueWait", status, nvResponse, null, null, null, 0);
									state = State.Active_Wait;
									return;
								}
							}
						}
					}
					else if (activeConnections > ServentWebserver.Limits.UploadHighWater && !IsRemoteHostLocalOrSubnet)
					{
						status = "HTTP/1.1 503 Forbidden: Too many people currently downloading.  Try again later.";
					}
					// Any refusal disables keep-alive, so the connection closes after the
					// response.
					if (status != null)
					{
						KeepAlive = false;
						nvResponse.Add("Content-Length", "0");
						UploadData("Limits", status, nvResponse, null, null, null, 0);
						return;
					}
				}
			}
			// Passing the limits means this request is served, so its queue slot is released.
			if (DownloadQueueToken != null)
			{
				serventWebserver.DownloadQueue.Remove(DownloadQueueToken);
				DownloadQueueToken.Dispose();
				DownloadQueueToken = null;
			}
			string obj = method;
			// When the NonBlacklist parameter parses to the same time as the servent's creation
			// time, the remote address is whitelisted for five minutes. The comparison goes
			// through ToString, so sub-second precision is lost on both sides. Parse failures are
			// only published.
			if (ri.ParamsByName.Contains("NonBlacklist"))
			{
				try
				{
					object o = ri.ParamsByName["NonBlacklist"];
					DateTime dt = DateTime.Parse((string)o);
					if (dt == DateTime.Parse(serventManager.dtCreated.ToString()))
					{
						serventManager.ServerTcp.DOS.AddToWhitelist(Environment.TickCount + (5 * 60 * 1000), new IPAddress[] { ss.RemoteHost.Address });
					}
				}
				catch (Exception ex)
				{
					ExceptionManager.Publish(ex);
				}
			}
			if (ri != null)
			{
				// Handlers are tried in list order, and the first one returning true owns the
				// response. A handler that throws is logged and the next one is tried.
				foreach (IWebHandler wh in serventWebserver.WebHandlerList)
				{
					try
					{
						if (wh.HandleWebRequest(serventWebserver, this, ri, nvResponse))
						{
							stats.Increment(string.Format("Handler {0} answered request", wh.Name));
							return;
						}
					}
					catch (Exception ex)
					{
						ExceptionManager.Publish(ex);
					}
				}
			}
			// The root path gets a 403.2 with a plain text body.
			if (ri.Obj == "/")
			{
				byte[] buf2 = Raw.String2Buf("Directory Browsing is not allowed at this time.");
				status = "HTTP/1.1 403.2 Forbidden: Read Access Forbidden";
				nvResponse.Add("Content-Length", buf2.Length.ToString());
				UploadData("Directory Browse", status, HeadersRemoteT, nvResponse, null, null, buf2, buf2.Length);
				return;
			}
			else if (ri.Obj == "/uri-res/N2R")
			{
				string urn = null;
				foreach (DictionaryEntry de in ri.ParamsByName)
				{
					if (de.Value == null)
					{
						urn = (string)de.Key;
						break;
					}
				}
				IWebItem iwi = serventManager.fs.FindByUrn(urn) as IWebItem;
				if (iwi == null)
				{
					foreach (Transfer t in serventManager.fs.PendingItems)
					{
						if (-1 != Array.IndexOf(t.Urns, urn))
						{
							iwi = t;
							break;
						}
					}
				}
				Transfer xfer = iwi as Transfer;
				if (iwi != null && (IsRemoteHostLocal || (serventWebserver.ShareFilesActivated && (xfer == null || xfer.IsShared))))
				{
					DownloadMesh.ProcessHeaders(HeadersRemoteT, iwi as Transfer, Format.Host(RemoteHost));
					RespondItem(HeadersRemoteT, nvResponse, iwi);
				}
				else
				{
					if (iwi != null)
					{
						stats.Increment("Request for files by urn that are no longer shared", 1);
					}
					RespondFileNotFound(nvResponse, string.Format("Could not find requested URN {0}", urn));
				}
				return;
			}
			else if (WebHelpers.VerbDataVersion(method, out obj, out method, out status))
			{
				RespondFileNotFound(nvResponse, string.Format("Could not find requested Data {0}", method));
				return;
			}
			status = "HTTP/1.1 400 Bad Request";
			UploadData("Unknown", status, nvResponse, null, null, null, 0);
		}

		/// <summary>
		/// Status text: the queue message, if any, followed by the served file name, or else the
		/// requested path.
		/// </summary>
		[FieldApplicatorField("Message")]
		public override string Message
		{
			get
			{
				string s = "Uploading: ";
				if (DownloadQueueToken != null)
				{
					s += DownloadQueueToken.Message;
				}
				if (hit != null)
				{
					s += string.Format("Content={0}", hit.Name);
				}
				else if (ri != null)
				{
					s += string.Format("Content={0}", ri.Obj);
				}
				return s;
			}
		}

		/// <summary>
		/// With a span, the desired size comes from it and progress comes from ssreq, or -1 if
		/// there is none. Without a span, both come from ssreq, and a missing request yields -1/-1
		/// through the caught exception.
		/// </summary>
		public override Connection.TransferStats GetTransferStats()
		{
			if (span != null)
			{
				long processed = -1;
				if (ssreq != null)
				{
					try { processed = ssreq.bytesProcessed; }
					catch (Exception) { }
				}
				return new Connection.TransferStats(span.bytesDesired, processed, ss.datarateWrite.Rate);
			}
			else
			{
				try
				{
					return new Connection.TransferStats(ssreq.bytesDesired, ssreq.bytesProcessed, ss.datarateWrite.Rate);
				}
				catch (Exception)
				{
					return new Connection.TransferStats(-1, -1, ss.datarateWrite.Rate);
				}
			}
		}

		void GetHeadersComplete(SocketSleeve.Return ssr)
		{
			if (ssr.Success)
			{
				IncomingMethod(method, ssr.Buf);
			}
			else
			{
				Close("Get http headers Failed");
			}
		}

		/// <summary>
		/// After the GIV line is sent, reads the peer's HTTP header block and hands it to
		/// GetHeadersComplete.
		/// </summary>
		void SendToGivHandshakeComplete(SocketSleeve.Return ssr)
		{
			if (ssr.Success)
			{
				ss.Read(new CompletionProc(GetHeadersComplete), null, 10000, null, RegexHelpers.Common.RNRN);
			}
			else
			{
				Close("SendToGivHandshakeComplete Failed");
			}
		}

		/// <summary>
		/// On connect, sends a GIV handshake with the push's file index and this servent's ID,
		/// ended by two newlines; the peer then sends its request.
		/// </summary>
		void ConnectToGivComplete(SocketSleeve.Return ssr)
		{
			Push push = (Push)ssr.UserData;
			if (ssr.Success)
			{
				state = State.Negotiating;
				stats.Increment("ConnectToGiv Success", 1);
				String headerHandshake = "GIV " + push.FileIndex + ":" + Raw.Buf2HexString(serventWebserver.serventManager.ServentId, true, false) + "/" + "YouMakeTheCall" + "\n\n";
				byte[] bytesHandshake = Encoding.ASCII.GetBytes(headerHandshake);
				ss.Write(bytesHandshake, 0, bytesHandshake.Length, new CompletionProc(SendToGivHandshakeComplete), null);
			}
			else
			{
				Close("ConnectToGivComplete Failed");
			}
		}

		/// <summary>
		/// Push path: connects out to the peer's endpoint instead of waiting for it. The request
		/// that follows re-enters IncomingMethod with origin already Out.
		/// </summary>
		public void ConnectToGiv(Push push)
		{
			origin = Origin.Out;
			type = Type.Upload;
			state = State.Connecting;
			ipepRemote = push.IPEndPoint;
			ss.Connect(new CompletionProc(ConnectToGivComplete), push, push.IPEndPoint, Timeouts.Connect);
		}
	}
}
