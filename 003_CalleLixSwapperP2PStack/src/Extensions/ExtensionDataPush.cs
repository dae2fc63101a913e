/*
 * Builds and serves push-proxy requests, and carries a list of push-proxy addresses as extension
 * data. For outgoing requests, QueueRequest hands a PushProxyRequestArgs to a concurrency-limited
 * queue. InitiateRequest then sends an HTTP GET, built by CreateUri, to the remote proxy and
 * reports the outcome through the request's result callback. For incoming requests,
 * HandleWebRequest answers GET or HEAD on Vs.Obj by turning the query into a Push message and
 * forwarding it over a direct connection or a known route. The Proxies property reads and writes
 * six-byte address records directly in the shared BufferOffset.
 */
using System;
using System.Net;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using System.Xml;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Crypto;
using WebHelpers=CalleLix.ZALDETOR.WebHelpers;

namespace CalleLix.Swapper.P2PStack.Extensions
{
   /// <remarks>
   /// This extension allows GGEP-enabled servents to announce themselves as push-proxies. 
   /// A servent MAY announce its support for acting as a push-proxy by including this extension in the 
   /// query hit descriptor (sent as a GGEP extension block) attached to the standard query hit.
   /// 
   /// What is the point of putting an extension into the QueryHit instead of the pong message?
   /// Because the extension is only advisory, and does not affect routing, 
   /// it makes more sense to include it in a leaf to ultrapeer response, 
   /// since any ultrapeer which detects the flag will include the address in pongs it sends.
   /// </remarks>
   public class ExtensionDataPush : ExtensionDataSelfParse, IWebHandler, IDataAsHuman
   {
      public delegate void PushProxyResultDelegate(PushProxyResultArgs e);
      public delegate bool PushProxyCancelRequestDelegate(PushProxyRequestArgs e);

      /// <summary>
      /// Holds constants and process-wide state for the push feature; every member is static and
      /// the private constructor prevents instances.
      /// </summary>
      public sealed class Vs
      {
         public const bool On = true;
         public const string Name = "PUSH",
                             Version = "0.1",
                             PushProxyScheme = "gnet-push-proxy",
                             Obj = "/gnutella/push-proxy",
                             PushProxyHttpHeader = "X-Push-Proxy";

         private Vs()
         {
         }

         public static int MaxProxiesToReport = 4;

         /// <summary>
         /// Shared instance over an empty buffer: its Proxies list has zero entries and Validate2
         /// would reject it, so it only suits members that do not depend on the data.
         /// </summary>
         public static readonly ExtensionDataPush Handler = new ExtensionDataPush(new CalleLix.ZALDETOR.BufferOffset(new byte[0]));

         public static int
            MaxSimultaneous = 2;

         /// <summary>
         /// Static initializers run in textual order, so this queue is built with MaxSimultaneous
         /// already set to 2; changing MaxSimultaneous later does not resize the queue.
         /// </summary>
         public static readonly InvokeQueueAsyncCall
            IqacRequests = new InvokeQueueAsyncCall(MaxSimultaneous);

         /// <summary>
         /// Counters keyed by a text label, shared by all outgoing requests and all web responses.
         /// </summary>
         public static readonly Stats
            stats = new Stats();
      }

      public class PushProxyResultArgs : EventArgs
      {
         public readonly PushProxyRequestArgs req;
         public readonly bool Good;

         public PushProxyResultArgs(PushProxyRequestArgs req, bool good)
         {
            this.req = req;
            this.Good = good;
         }
      }

      /// <summary>
      /// One outgoing push-proxy request: RemoteHost is the proxy contacted, LocalHost is sent as
      /// X-Node and needs a nonzero port and an initialized address, and ServentId becomes the guid
      /// query parameter. result must be set; cancel is optional and can veto the request before
      /// any network work.
      /// </summary>
      public class PushProxyRequestArgs
      {
         public byte[] ServentId;
         public IPEndPoint LocalHost;
         public IPEndPoint RemoteHost;
         public object UserData;
         public PushProxyResultDelegate result;
         public PushProxyCancelRequestDelegate cancel;
      }

      public string Name
      {
         get
         {
            return Vs.Name;
         }
      }

      /// <summary>
      /// Returns at once; the request runs later on a worker from IqacRequests, at most
      /// MaxSimultaneous at a time.
      /// </summary>
      public static void QueueRequest(PushProxyRequestArgs req)
      {
         Vs.stats.Increment("Queued");
         Vs.IqacRequests.QueueUserWorkItem(wcInitiateRequest, req, true);
      }

      protected static WaitCallback
         wcInitiateRequest = new WaitCallback(InitiateRequest);

      /// <summary>
      /// Runs on a queue worker. It returns without calling result when the local port is 0, when
      /// cancel returns true, or when the local address is not initialized, so a caller waiting on
      /// result gets no callback in those cases.
      /// </summary>
      protected static void InitiateRequest(object state)
      {
         PushProxyRequestArgs
            ppra = (PushProxyRequestArgs)state;

         if (0 == ppra.LocalHost.Port)
         {
            return;
         }

         if (ppra.cancel != null
             && ppra.cancel(ppra))
         {
            return;
         }

         if (!Stuff.IsIpAddressInitialized(ppra.LocalHost.Address))
         {
            return;
         }

         var
            du = new CalleLix.ZALDETOR.DownloadURL();

         // A fileIndex of -1 leaves the file parameter out, so the URI carries only guid.
         du.Uri = CreateUri(ppra.RemoteHost, ppra.ServentId, -1, ppra.LocalHost).ToString();
         du.OutgoingHeadersSimple.Add("X-Node", WebHelpers.Host(ppra.LocalHost));
         du.Timeout = CalleLix.Swapper.P2PStack.Connection.Timeouts.Connect;

         IAsyncResult
            iar = du.Begin();

         // Blocks this worker until the download ends or times out, so the queue slot stays
         // occupied for the whole exchange.
         iar.AsyncWaitHandle.WaitOne();

         var
            dur = DownloadURL.End(iar);

         int
            iStatusCode = (int)dur.StatusCode;

         // Success needs both no exception and a 2xx status: 200 and 299 pass, while 300, 404 or
         // any status outside that range fails.
         bool
            bGood = null == dur.ex
                 && iStatusCode >= 200
                 && iStatusCode < 300;

         // Each outcome is counted under its own label, for example "Initiate statusCode=202".
         Vs.stats.Increment(string.Format("Initiate statusCode={0}", iStatusCode));

         var
            parg = new PushProxyResultArgs(ppra, bGood);
      
         // result must be non-null here; it is invoked on the worker thread.
         ppra.result(parg);
      }      

      public static readonly ExtensionID
         ID = new ExtensionID("Push Proxies", Vs.Name);

      public override ExtensionID ID_get()
      {
         return ID;
      }

      public static IExtensionData Create(CalleLix.ZALDETOR.BufferOffset bo)
      {
         return new ExtensionDataPush(bo);
      }
      
      /// <summary>
      /// Cache of decoded proxies; null means the list must be rebuilt from bo.
      /// </summary>
      private IPEndPoint[] Proxies_p = null;

      /// <summary>
      /// IPPs are already in Gnutella format, so just build a buffer directly from them
      /// </summary>
      public IPEndPoint[] Proxies
      {
         // Each record is 6 bytes: the address is read at i*6 and the port at i*6+4. Integer
         // division drops trailing bytes, so a 14-byte buffer yields 2 proxies. The array is built
         // once and reused until the setter clears it.
         get
         {
            if (null == Proxies_p)
            {
               var
                  ba = new IPEndPoint[bo.size / 6];

               for (int i = 0; i < ba.Length; i++)
               {
                  ba[i] = ServentGnutella.ReadGnutellaFormattedIPEndPoint(bo.buffer, bo.offset + i * 6, bo.offset + i * 6 + 4);
               }

               Proxies_p = ba;
            }

            return Proxies_p;
         }

         // Writes in place into the existing buffer, so the list can be changed but never resized;
         // clearing the cache makes the next get re-read what was written.
         set
         {
            if (value.Length != (bo.size / 6))
            {
               throw new P2PStackException("Cannot change the length of the proxy list");
            }

            for (int i = 0; i < value.Length; i++)
            {
               ServentGnutella.WriteGnutellaFormattedIPEndPoint(value[i], bo.buffer, bo.offset + i * 6, bo.offset + i * 6 + 4);
            }

            Proxies_p = null;
         }
      }

      private readonly BufferOffset
         bo;

      public ExtensionDataPush(BufferOffset bo)
         : base(true)
      {
         this.bo = bo;
      }

      /// <summary>
      /// The buffer is sized to exactly 6 bytes per proxy, so the setter's length check passes;
      /// three proxies give an 18-byte buffer.
      /// </summary>
      public ExtensionDataPush(IPEndPoint[] Proxies)
         : base(true)
      {
         var
            buf = new byte[6 * Proxies.Length];

         this.bo = new BufferOffset(buf);
         this.Proxies = Proxies;
      }

      public override BufferOffset GetRawData()
      {
         return bo;
      }

      /// <summary>
      /// Accepts only a non-empty payload made of whole 6-byte records: 12 bytes passes, while 0 or
      /// 13 fail.
      /// </summary>
      protected override bool Validate2()
      {
         return base.Validate2()
                && bo.size > 0
                && (bo.size % 6) == 0;
      }

      public override void PersistChildNodes(XmlTextWriter w)
      {
         base.PersistChildNodes(w);

         foreach (var ipp in Proxies)
         {
            w.WriteElementString("Proxy", Format.Host(ipp));
         }
      }

      public class HttpParamsNames
      {
         public const string
            Port = "Port",
            Addr = "Addr",
            ServentId = "guid",
            FileIndex = "file";
         
         public HttpParamsNames()
         {
         }
      }

      /// <summary>
      /// Produces an http URI to the proxy's address and port with path Vs.Obj. The query holds
      /// guid, which is the id in Base16, and also file unless fileIndex is -1.
      /// </summary>
      private static Uri CreateUri(IPEndPoint proxy, byte[] serverId, int fileIndex, IPEndPoint localHost)
      {
         var
            nvq = new NameValueCollection();
         
         nvq.Add(HttpParamsNames.ServentId, Base16.Encode(serverId));

         if (-1 != fileIndex)
         {
            nvq.Add(HttpParamsNames.FileIndex, fileIndex.ToString());
         }

         var
            qs = "?" + Format.DictionaryURLEncode(nvq);

         var
            ub = new UriBuilder(
               "http",
               proxy.Address.ToString(),
               proxy.Port,
               Vs.Obj,
               qs);

         return ub.Uri;
      }

      /// <summary>
      /// Returns false for any other path or verb, leaving the request to other handlers; otherwise
      /// it always sends a response and returns true.
      /// </summary>
      public bool HandleWebRequest(ServentWebserver ws, ConnectionWebserver conn, WebHelpers.RequestInfo ri, NameValueCollection nvResponse)
      {
         if (Vs.Obj != ri.Obj || !WebHelpers.VerbStrings.IsGetOrHead(ri.Verb))
         {
            return false;
         }

         IDictionary
            id = ri.ParamsByName;

         string
            strBody = "",
            strStatus = "";

         var
            statusCode = (System.Net.HttpStatusCode)0;         

         try
         {
            IPEndPoint
               ippHost;

            var
               ppm = new Push();
         
            // The requester's address comes from the X-Node header; a missing or unparsable value
            // throws and becomes 400 Bad Request.
            if (!WebHelpers.Host(ri.Headers["X-Node"], out ippHost))
            {
               throw new ArgumentException("X-Host");
            }

            // file defaults to "0" when absent; a non-numeric value or an undecodable guid also
            // throws into the 400 path.
            ppm.FileIndex = int.Parse((string)Stuff.DictionaryFind(id, HttpParamsNames.FileIndex, "0"));
            ppm.IPEndPoint = ippHost;

            ppm.ServentId = Base16.Decode((string)id[HttpParamsNames.ServentId]);

            bool
               bSent = false;

            /* Look for connected servents shipping with the ServentId */

            foreach (var iserv in ws.serventManager.servents)
            {
               // Servents are tried in order. Within each, a direct active connection whose
               // ServentId matches is preferred (202 Accepted), then the routing table (203
               // Non-Authoritative Information). The first hit ends both loops.
               if (iserv is ServentGnutella)
               {
                  var
                     sgv = (ServentGnutella)iserv;

                  foreach (ConnectionGnutellaGnet cgc in sgv.connections.ToList(typeof(ConnectionGnutellaGnet)))
                  {
                     if (cgc.ActiveConnection && CompareHelpers.Compare(ppm.ServentId, cgc.ServentId))
                     {
                        cgc.SendData(
                           ppm.GenerateHeader(null, 1),
                           ppm);

                        statusCode = System.Net.HttpStatusCode.Accepted;
                        strStatus = "Push Proxy: Message Sent.";
                        strBody = "Push Proxy: Your message was sent to the requested party.";
                        bSent = true;
                        break;
                     }
                  }

                  // Leaves the servent loop once a direct connection was used, so a routed copy is
                  // not also sent.
                  if (bSent)
                  {
                     break;
                  }

                  var
                     con = sgv.prt.FindRoute(ppm.ServentIdBO);

                  if (null != con)
                  {
                     sgv.SendData(new Connection[] {con}, null, ppm.GenerateHeader(), ppm, false);
                     statusCode = System.Net.HttpStatusCode.NonAuthoritativeInformation;
                     strStatus = "Push Proxy: Message Sent Through Gnutella.";
                     strBody = "Push Proxy: The requested servent is not directly connected, but has a known route.  A message was sent through the gnet.";
                     bSent = true;
                     break;
                  }
               }
            }

            // No servent had a connection or route for the id; 410 Gone tells the caller not to
            // retry.
            if (!bSent)
            {
               statusCode = System.Net.HttpStatusCode.Gone;
               strStatus = "Push Proxy: Servent not connected.";
               strBody = "Push Proxy: The servent specified in your request is not connected.  Do NOT try again!";
            }
         }
         catch (Exception ex)
         {
            // Any exception from parsing or sending is published and answered with 400.
            ExceptionManager.Publish(ex);

            statusCode = System.Net.HttpStatusCode.BadRequest;
            strStatus = "Push Proxy: Bad Request.";
            strBody = "Push Proxy: Request was malformed.  Do NOT try again!";
         }

         // Every outcome, including errors, is counted under its status and body text.
         Vs.stats.Increment(string.Format("{0}: {1}", statusCode, strBody));
         conn.RespondNoContent(nvResponse, statusCode, strStatus, strBody);
         return true;
      }
   }   
}
