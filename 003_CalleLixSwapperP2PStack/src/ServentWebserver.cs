/*
 * Accepts incoming web connections for a peer-to-peer servent, checks upload limits before opening
 * push-initiated uploads, and builds simple HTML pages. The constructor registers the built-in
 * request handlers in WebHandlerList, and Run appends the file system's handlers before the base
 * run loop starts. IncomingConnection sniffs the first bytes of a socket buffer for an HTTP verb,
 * then either only reports a match or hands the socket to a new ConnectionWebserver. The nested
 * Limits and Vs classes hold process-wide static settings that the connection code reads.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
    public partial class ServentWebserver : ServentBase 
    {
        /// <summary>
        /// Sharing counts as on only when it is allowed and at least one upload slot exists, so
        /// setting UploadHighWater to 0 turns it off even while ShareFilesAllowed stays true.
        /// </summary>
        public bool ShareFilesActivated { get { return ShareFilesAllowed && Limits.UploadHighWater > 0; } }

        public bool ShareFilesAllowed=true;

        public readonly NamedStreamWebHandler namedStreamHandler;
        public readonly DirectoryListingHandler DirectoryListingHandler;

        public readonly ActiveQueue DownloadQueue=new ActiveQueue();
        
        public static long bytesTransferred = 0;
        public static int tcTransfer = 0;

        /// <summary>
        /// The path ends in the literal text upload_{0}.csv because it is passed as an argument
        /// rather than parsed as format text, so the {0} placeholder reaches RotatingFile
        /// unchanged.
        /// </summary>
        public RotatingFile log=new RotatingFile(string.Format(
            "{0}{1}Logs{1}Upload{1}{2}",
            Environment.CurrentDirectory, 
            Path.DirectorySeparatorChar,
            "upload_{0}.csv")
            , 131072, 8, true);

        /// <summary>
        /// Handlers are appended in registration order: first the extension data push handler, then
        /// named streams, directory listing, the embedded resource handler and, once Run executes,
        /// the file system's handlers.
        /// </summary>
        public readonly ArrayList WebHandlerList = new ArrayListWithEvents(typeof(IWebHandler));

        /// <summary>
        /// Matches a run of word characters followed by a space, which is how a request line
        /// begins, for example "GET " in "GET /index".
        /// </summary>
        private static Regex rMethod = new Regex(@"(\w+) ", RegexOptions.Compiled);

        public readonly ResourceWebHandler CeeResourceHandler = new ResourceWebHandler();

        public bool AllowDirectoryBrowsing = true;

        public ServentWebserver(ServentManager serventManager)
            : base(serventManager, serventManager.stats, true) 
        {
            WebHandlerList.Add(Extensions.ExtensionDataPush.Vs.Handler);

            this.namedStreamHandler = new NamedStreamWebHandler(this);
            WebHandlerList.Add(namedStreamHandler);

            this.DirectoryListingHandler = new DirectoryListingHandler(this);
            WebHandlerList.Add(DirectoryListingHandler);

            CeeResourceHandler = new ResourceWebHandler();
            CeeResourceHandler.AddCallingEntryExecutingAssemblies();
            CeeResourceHandler.Name = "Calling Entry Executing Handler";
            // The resource handler is registered but starts inactive, so requests reach it only
            // after WebHandlerActive is set.
            CeeResourceHandler.WebHandlerActive = false;
            WebHandlerList.Add(CeeResourceHandler);
        }
        
        /// <summary>
        /// Helper class for managing certain items that I'd like configurable or visible from the UI.  This 
        /// class is intended to be valued, and am kind of breaking Once And Only Once here for the convenience
        /// of UI dialog-filling.
        /// </summary>
        
        public sealed class Limits 
        {
            private Limits(){}

            /// <summary>
            /// Maximum number of simultaneous uploads from 1 single source
            /// </summary>
            public static int UploadSingleAddress { get { return UploadSingleAddress_p; } set { UploadSingleAddress_p = Math.Max(1, value); } }
            private static int UploadSingleAddress_p = 2;

            public static int UploadHighWater = 5;
            /// <summary>
            /// Capped at UploadHighWater: with the defaults of 1 and 5 this gives 1, and with
            /// UploadHighWater at 0 it gives 0.
            /// </summary>
            public static int NonQueueSlots { get { return Math.Min(NonQueueSlots_p, UploadHighWater); } set {NonQueueSlots_p = value;} }
            private static int NonQueueSlots_p=1;
            /// <summary>
            /// Whatever part of UploadHighWater the non-queue slots do not use, never below zero;
            /// the defaults give 5 - 1 = 4.
            /// </summary>
            public static int QueueSlots { get { return Math.Max(0, UploadHighWater - NonQueueSlots); } }
        }

        public sealed class Vs
        {
            public const string Whitelist = "NonBlacklist";
            
            private Vs(){}

            public static bool MozillaKeepAlive = false;

            public static int KeepAliveNextRequestTicks = 10000;

            public static int RequestsInSessionMax = 32;

            public static bool KeepAliveTrace = false;

            public static bool NoNewUploadsWhileDownloading=false;
        }
        
        public override void Run()
        {

            try
            {
                // Handlers from the file system are added here instead of in the constructor, so
                // any the file system registers before Run are included.
                WebHandlerList.AddRange(serventManager.fs.WebHandlers);
                base.Run();
            }
            catch (Exception e)
            {
                WriteException(e);
                throw e;
            }
        }

        /// <summary>
        /// With check set, this only reports whether the buffer looks like an HTTP request; with
        /// check cleared, it also creates the connection, which takes over the socket.
        /// </summary>
        public override bool IncomingConnection(
            bool check, 
            Socket s, 
            byte[] buf)
        {
            ConnectionWebserver c;
            // The length is at most 10, so only the start of the buffer is read for the method.
            string sBuf = Raw.Buf2String(buf, 0, Math.Min(buf.Length, 10));
            string[] result = RegexHelpers.Matches(sBuf, rMethod, false);
            // A request is accepted only when exactly one verb-like token is found and that token
            // is a standard HTTP verb; anything else returns false.
            if (result.Length == 1)
            {
                string requestMethod = result[0];
                if (WebHelpers.VerbStrings.IsStandardVerb(requestMethod))
                {
                    if (!check)
                    {
                        c = new ConnectionWebserver(
                            this, s, stats);
                        c.state = Connection.State.Negotiating;
                        // The buffer already read is passed along with the verb, so the connection
                        // can parse the request without reading those bytes from the socket again.
                        c.IncomingMethod(requestMethod, buf);
                    }
                    return true;
                }
            }
            return false;
        }
        
        public bool ConnectToGiv(Push push)
        {
            bool bConnected=false;

            if (push!=null) 
            {
                ConnectionWebserver c;

                int uploadHighWater;
                int uploadFromSameSource;
                // Counts uploads in the Sending state, both in total and from the push target's
                // machine, and returns the two counts through the out parameters.
                connections.CountType(
                    Connection.Type.Upload, 
                    Connection.State.Sending, 
                    Connection.RemoteMachineIDFromAddr(push.IPEndPoint.Address), 
                    out uploadHighWater, out uploadFromSameSource);

                // Both limits must hold: with the defaults, a third upload to one machine or a
                // sixth in total is refused and the method returns false.
                if (uploadFromSameSource < Limits.UploadSingleAddress 
                    && uploadHighWater < Limits.UploadHighWater)
                {
                    c = new ConnectionWebserver(this, null, this.stats);
                    c.ConnectToGiv(push);
                    bConnected = true;
                }
            }
            return bConnected;
        }
        
        /// <summary>
        /// Title and message are inserted into the HTML as given, and the stylesheet link comes
        /// from the URLDirectoryBrowseCSS resource string.
        /// </summary>
        public static string SimpleWebPage(string title, string message)
        {
            return string.Format(@"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.0 Transitional//EN"">
<html>
<head>
<title>{0}</title>
<LINK REL=""STYLESHEET"" TYPE=""text/css"" HREF=""{2}"">
</head>
<body>
{1}
</body>
</html>"
                , title
                , message
                , Core.RM.GetString("URLDirectoryBrowseCSS")); 
        }
    }
}
