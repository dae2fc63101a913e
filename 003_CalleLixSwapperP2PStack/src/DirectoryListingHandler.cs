/*
 * Answers web requests for "/" by trying each Accept header value in turn and building event
 * arguments from the connection and server settings. For the Gnutella packet type, when both
 * browsing and sharing are allowed, the shared files are packed into QueryHit packets (header
 * followed by payload) and returned as the result. The DirectoryListingRequest event is raised
 * after that, so subscribers can supply or replace the result. The first Accept value that yields
 * a result is sent, and the method then reports the request as handled.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;

using ZALDETOR = CalleLix.ZALDETOR;
using ZALDETORWeb = CalleLix.ZALDETOR.WebHelpers;
using ZALDETORStreams = CalleLix.ZALDETOR.Streams;

using Interfaces = CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
  public class DirectoryListingHandler: WebHandlerBase
  {
    public class DirectoryListingEventArgs : System.EventArgs
    {
      public readonly ZALDETORWeb.RequestInfo ri;
      public readonly bool AllowBrowsing;
      public readonly bool AllowSharing;
      public readonly bool ShouldShowFiles;
      public readonly string AcceptType;
      public readonly bool UseInternalAddress;
      public StreamWebItem Result;

      public DirectoryListingEventArgs(ZALDETORWeb.RequestInfo ri, bool useInternalAddress, bool allowBrowsing, bool allowSharing, string acceptType)
      {
        this.ri = ri;
        this.UseInternalAddress = useInternalAddress;
        this.AllowBrowsing = allowBrowsing;
        this.AllowSharing = allowSharing;
        // Files are shown only when both browsing and sharing are allowed.
        this.ShouldShowFiles = AllowSharing && AllowBrowsing;
        this.AcceptType = acceptType;
      }
    }
    public delegate void DirectoryListingEventHandler(object sender, DirectoryListingEventArgs directoryListingEventArgs);

    private event DirectoryListingEventHandler directoryListingRequest;
    public event DirectoryListingEventHandler DirectoryListingRequest
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add { directoryListingRequest += value; }

      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove { directoryListingRequest -= value; }
    }

    public readonly ServentWebserver ServentWebserver;

    public DirectoryListingHandler(ServentWebserver serventWebserver)
      : base("Directory Listing")
    {
      this.ServentWebserver = serventWebserver;
    }

    public Interfaces.ILocalFileSource[] RecommendedFileListing
    {
      get
      {
        ArrayList recommendedFiles = new ArrayList();

        // Keeps only the shared items from what fs.Match(null) returns; each kept item must also
        // implement ILocalFileSource, or the array conversion throws.
        FileSystem.IItem[] fa = ServentWebserver.serventManager.fs.Match(null);
        foreach (FileSystem.IItem fsi in fa)
        {
          if (fsi.IsShared)
            recommendedFiles.Add(fsi);
        }

        return (Interfaces.ILocalFileSource[])recommendedFiles.ToArray(typeof(Interfaces.ILocalFileSource));
      }
    }

    protected virtual void OnDirectoryListingRequest(DirectoryListingEventArgs e)
    {
      if (e.ShouldShowFiles)
      {
        // The Accept value must equal the type string exactly; any other value leaves Result for
        // subscribers to set.
        switch (e.AcceptType)
        {
          case "application/x-gnutella-packets":
            FileSystem.IItem[] fa = (FileSystem.IItem[])new ArrayList(this.RecommendedFileListing).ToArray(typeof(FileSystem.IItem));

            using (var ms = new ZALDETORStreams.ChunkyStream())
            {
              // Now fake the filelisting
              ServentGnutella sg = (ServentGnutella)ServentWebserver.serventManager.GetServent(typeof(ServentGnutella));

              if (null != sg)
              {
                // Files go out in batches of at most QueryHit.MaxResults; e.g. 25 files with a
                // MaxResults of 10 give batches of 10, 10 and 5.
                for (int i = 0; i < fa.Length;)
                {
                  ZALDETOR.BufferOffset boHack = sg.boGGEPQHD;
                  int count = Math.Min(QueryHit.MaxResults, fa.Length - i);
                  QueryHit qh = new QueryHit(fa, i, count,
                    e.UseInternalAddress
                      ? sg.serventManager.ServentEndPointTcpInternal
                      : sg.serventManager.ServentEndPointTcpExternal,
                    sg.ServentId, boHack, null, true);
                  // The trailer is set up before the header and payload bytes are taken, so both
                  // are included in the appended packets.
                  sg.InitTrailer(qh, true);
                  ms.Append(new ZALDETORStreams.ChunkyStream.ChunkBufferOffset(qh.GenerateHeader().GetRawData()));
                  ms.Append(new ZALDETORStreams.ChunkyStream.ChunkBufferOffset(qh.GetRawData()));
                  i += QueryHit.MaxResults;
                }
              }
              // Without a Gnutella servent the stream stays empty, but Result is still set, so the
              // reply is a zero-length packet body.
              byte[] b = ZALDETORStreams.StreamStuff.ToArray(ms);
              e.Result = new StreamWebItem(b, b.Length, "application/x-gnutella-packets", null);
            }
            break;
        }
      }
      // Raised after the built-in result is set, so subscribers see it and can replace it, or set
      // one for other Accept types.
      if (null != directoryListingRequest)
        directoryListingRequest(this, e);
    }

    public override bool HandleWebRequest(ServentWebserver ws, ConnectionWebserver conn, ZALDETORWeb.RequestInfo ri, NameValueCollection nvResponse)
    {
      // Only the root path is handled; any other path is left to other handlers.
      if ("/" != ri.Obj) return false;
      foreach (string s in ri.Headers.GetValues("Accept"))
      {
        // Requesters on the local host or subnet get the internal TCP endpoint written into the
        // packets; all others get the external one.
        var e = new DirectoryListingEventArgs(ri, conn.IsRemoteHostLocalOrSubnet,
          this.ServentWebserver.AllowDirectoryBrowsing,
          ServentWebserver.ShareFilesAllowed,
          s);
        OnDirectoryListingRequest(e);
        if (null != e.Result)
        {
          conn.RespondItem(ri.Headers, nvResponse, e.Result);
          return true;
        }
      }
      return false;
    }
  }
}
