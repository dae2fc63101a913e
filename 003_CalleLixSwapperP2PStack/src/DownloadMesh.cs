/*
 * Writes and reads alternate-location headers for a transfer. AddHeaders emits X-Alt or X-NAlt
 * host entries for mesh URLs that carry a URN, and X-Gnutella-Alternate-Location for other good
 * mesh URLs. It then adds entries from the transfer's hits, taken in random order. ProcessHeaders
 * parses those same headers back into URIs and offers each one to Transfer.AddAltLocation. The
 * number accepted is limited per context-plus-URN key through a static Stats table, and the saved
 * transfer is updated when any are added.
 */
using System;
using System.Net;
using System.Collections;
using System.Collections.Specialized;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Enumerables;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.P2PStack {
  public sealed partial class DownloadMesh {
    // http://code.google.com/p/the-gdf/wiki/DownloadMesh

    public sealed partial class Vs {
      public const string VendorCode = "dmesh";
      public static int MaxAltToSend;
      public static int MaxNAltToSend;
      /// <summary>
      /// MaxWillReadPerKey caps how many locations ProcessHeaders accepts for one key. ResetTicks
      /// is how long a key may go unmodified before its count is reset.
      /// </summary>
      public static int MaxWillReadPerKey;
      public static int ResetTicks;
      public static bool KillIfNoWebResponse;
      /// <summary>
      /// These two thresholds stop ProcessHeaders from adding locations while the transfer already
      /// has more untried hits than they allow.
      /// </summary>
      public static int DontAddIfUntriedCount;
      public static int DontAddIfUntriedSessionCount;

      public static string KilledBecauseNoWebResponse;
  
      private Vs() { }
    }
    private DownloadMesh() { }

    /// <summary>
    /// Port 6346 is omitted. For example, host h with port 6346 gives "h", and with port 6347 gives
    /// "h:6347".
    /// </summary>
    public static string FormatEndPoint(string host, int port) {
      return port==6346 ? host : string.Format("{0}:{1}",host,port);
    }

    public static string FormatEndPoint(IPEndPoint ipep) {
      return FormatEndPoint(ipep.Address.ToString(),ipep.Port);
    }
    public static void AddHeaders(NameValueCollection nvc, Transfer t) {
      try {
        // Both counters carry over from the mesh list into the hit list, so the X-Alt and X-NAlt
        // caps apply to the combined output.
        int badCount=0, goodCount=0;
        if (Stuff.ArrayHasData(t.DownloadMeshList)) {
          foreach (Mesh m in t.DownloadMeshList) {
            try {
              Uri u = new Uri(m.uri);
              string urn = ServentGnutella.ExtractUrnFromN2rUrl(u);
              if (urn!=null) {
                string xhost = FormatEndPoint(u.Host,u.Port);
                if (m.Bad) {
                  if (badCount++ < Vs.MaxNAltToSend) nvc.Add("X-NAlt", xhost);
                } else {
                  if (goodCount++ < Vs.MaxAltToSend) nvc.Add("X-Alt", xhost);
                }
              } else {
                if (!m.Bad) {
                  string x = WebHelpers.AlternateLocation(m.uri,m.dt);
                  nvc.Add("X-Gnutella-Alternate-Location", x);
                  // Gnutella-style alternate locations raise goodCount but are not checked against
                  // MaxAltToSend themselves.
                  goodCount++;
                }
              }
            }
            catch (Exception e) { }
          }
        }

        if (Stuff.ArrayHasData(t.HitList)) {
          DateTime now = DateTime.UtcNow;
          // Random order means that, when the cap is reached, different hits are advertised on
          // different calls.
          foreach (Hit h in new RandomOrder(t.HitList)) {
            Uri u = h.uri;
            string xhost = u.Port == 6346 ? u.Host : string.Format("{0}:{1}", u.Host, u.Port);
            if (h.Error) {
              h.LastAction.Add(Vs.HitErrorStaleTimeout);
              // An errored hit is reported as bad only while LastAction plus the stale timeout is
              // still in the future.
              if (h.LastAction.Add(Vs.HitErrorStaleTimeout) > now) {
                if (badCount++ < Vs.MaxNAltToSend) nvc.Add("X-NAlt", xhost);
              }
            } else if (h.BytesDownloaded > 0) {
              h.LastAction.Add(Vs.HitGoodStaleTimeout);
              if (h.LastAction.Add(Vs.HitGoodStaleTimeout) > now) {
                if (goodCount++ < Vs.MaxAltToSend) nvc.Add("X-Alt", xhost);
              }
            }
          }
        }
      }
      catch (Exception e) {
        // Any other failure is published rather than thrown, so header building never fails the
        // caller.
        ExceptionManager.Publish(e);
      }
    }

    /// <summary>
    /// Static, so the per-key counts are shared across all transfers and all calls.
    /// </summary>
    private static readonly Stats AcceptedByKey = new Stats();

    public static void ProcessHeaders(NameValueCollection nvc, Transfer t, string context) {
      if (nvc==null) throw new ArgumentNullException("nvc");
      if (t==null) throw new ArgumentNullException("t");

      string urn = t.PrimaryUrn;
      if (Stuff.StringHasNoData(urn)) return;

      // The key combines context and URN, so the same file is limited separately for each context.
      string key = context+urn;
      Stats.Stat stat = AcceptedByKey.Get(key);
      if (stat.Val>0 && Environment.TickCount-stat.tcLastModified>Vs.ResetTicks) AcceptedByKey.Set(key,0);
      // For example, MaxWillReadPerKey 10 with 7 already accepted gives passOnly 3.
      long passOnly = Vs.MaxWillReadPerKey - stat.Val;
      if (passOnly < 1) return;

      if (t.HitList != null) {
        int nReadable = 0;
        int nReadableThisSession = 0;
        foreach (Hit h in t.HitList) {
          if (!h.Error) {
            // Counts hits that are not in error and have never been attempted, both overall and in
            // this session.
            nReadable += h.Attempts == 0 ? 1 : 0;
            nReadableThisSession += h.AttemptsThisSession == 0 ? 1 : 0;
          }
        }
        if (nReadable>Vs.DontAddIfUntriedCount || nReadableThisSession>Vs.DontAddIfUntriedSessionCount) return;
      }

      ArrayList l = null;
      string y = nvc.Get("X-Alt");
      if (Stuff.StringHasData(y)) {
      
        string[] hosts = y.Split(',');
        foreach (string s in hosts) {
          // A bare host is given the default port 6346 before it is parsed.
          string t2 = s.IndexOf(':') == -1 ? string.Format("{0}:{1}", s, 6346) : s;
          IPAddress ipa;
          int p;
          WebHelpers.ParseAddrPort(t2, out ipa, out p);
          Uri u = ServentGnutella.CreateUri(null, ipa, p, urn);
          Stuff.ArrayListAdd(ref l, u);
        }
      }

      y = nvc.Get("X-Gnutella-Alternate-Location");
      if (Stuff.StringHasData(y)) {
        string[] hosts = y.Split(',');
        foreach (string s in hosts) {
          string urlString;
          DateTime dt;
          if (WebHelpers.AlternateLocation(s, out urlString, out dt)) {
            Uri u = new Uri(urlString);
            Stuff.ArrayListAdd(ref l, u);
          }
        }
      }

      if (l == null) return;

      int did=0;
      int dint=0;
      int bad=0;
      // Only accepted locations use up passOnly. Any exception, including a bad port, a banned
      // host or a parse failure, counts as rejected. A false result from AddAltLocation counts as
      // passed.
      foreach (Uri u in new RandomOrder(l)) {
        if (passOnly < 1) break;
        try {
          if (!ServentDownloads.IsStandardDownloadPort(u.Port)) throw new P2PStackException("Bad Port");

          IPAddress ipa = WebHelpers.ParseHost(u.Host);
          if (ipa != null && Core.Instance.BannedMasks.IsHit(ipa) != null) throw new P2PStackException("Banned Host");

          if (t.AddAltLocation(u)) {
            did++;
            passOnly--;
          }
          else dint++;
        }
        catch (Exception e) {
          bad++;
        }
      }

      if (did > 0) AcceptedByKey.Increment(key, did);

      // The transfer is saved only when at least one location was added.
      if (did > 0) t.Save(true);

      Stats.Vs.statsDebug.Increment("DownloadMesh Added", did);
      Stats.Vs.statsDebug.Increment("DownloadMesh Rejected", bad);
      Stats.Vs.statsDebug.Increment("DownloadMesh Passed", dint);
    }
  }
}
