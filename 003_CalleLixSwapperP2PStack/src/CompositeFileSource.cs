/*
 * Presents several sources of one file as a single IFileSource. AddSource accepts a source only
 * when its size equals the current size and it shares at least one URN with those already held. A
 * source whose server ID is already present is silently ignored. Size, primary URN and file server
 * come from the first source. URNs are merged without duplicates, URLs are simply concatenated,
 * and the name and other field values are chosen by majority vote. The vote uses static scratch
 * tables guarded by one static mutex. FieldSet writes to this object's own attributed fields, or
 * otherwise to every source.
 */
using System;
using System.Xml.Serialization;
using System.Collections;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack {
  public class CompositeFileSource : IFileSource {
    public IFileSource PrimarySource {
      [System.Diagnostics.DebuggerStepThrough]
      get { return (IFileSource) SourceList[0]; ; }
    }

    /// <summary>
    /// Example: if the held sources have URNs {a,b} and s has {c}, the loop runs twice with no
    /// match and throws. If the held sources have no URNs at all, did stays 0 and the hash check is
    /// skipped. The duplicate-server check runs even for the first source, but an empty list makes
    /// it a no-op.
    /// </summary>
    public void AddSource(IFileSource s) {
      if (s==null) throw new ArgumentNullException("s");
      if (SourceList.Count>0) {
        if (s.Size!=Size) throw new P2PStackException("Cannot add non-compatible source to composite.  Size mismatch.");
        int did=0;
        bool matched=false;
        foreach (string urn in Urns) {
          did ++;
          if (Stuff.Contains(s.Urns, urn)) { matched=true; break; }
        }
        if (!matched && did>0) throw new P2PStackException("Cannot add non-compatible source to composite.  Hash mismatch.");
      }

      foreach (IFileSource x in SourceList) {
        if (CompareHelpers.Compare(s.FileServer.ID,x.FileServer.ID)) return;
      }

      SourceList.Add(s);
      ClearCaches();
    }

    /// <summary>
    /// Index 0 is the primary source. The constructor requires at least one source, and the first
    /// one is always added, so the list is never empty afterwards.
    /// </summary>
    protected readonly ArrayList SourceList = new ArrayList(2);

    public CompositeFileSource(params IFileSource[] sources) {
      if (sources.Length == 0) throw new ArgumentException("sources.Length must be >0");

      foreach (IFileSource s in sources) {
        AddSource(s);
      }
    }

    int metaModifyTicks = Environment.TickCount;

    [FieldApplicatorFieldAttribute("M.Internal.MetaModifyTicks", false)]
    public int MetaModifyTicks {
      get {
        int Ticks = metaModifyTicks;
        foreach (IFileSource s in SourceList) {
          try {
            int i = (int) FieldApplicator.FieldGet(s, "M.Internal.MetaModifyTicks", 0);
            Ticks = Math.Max(Ticks, i);
          }
          catch (Exception e) {
          }
        }
        return Ticks;
      }
    }

    /// <summary>
    /// Drops the cached name and field names so the next read recomputes them from the new source
    /// set. It also marks the metadata as modified.
    /// </summary>
    protected void ClearCaches() {
      name=null;
      fieldNames=null;
      metaModifyTicks = Environment.TickCount;
    }

    string name = null;
    public string Name {
      get {
        if (name==null) {
          name = PrimarySource.Name;
          // Majority name. For example, sources named A, B, A give A. How ties resolve depends on
          // Stats.FindMax.
          if (SourceList.Count>1) {
            m_s.WaitOne();
            try {
              stats_s.Clear();
              foreach (IFileSource s in SourceList) stats_s.Increment(s.Name);
              name = (string) stats_s.FindMax().Key;
            }
            finally {
              m_s.ReleaseMutex();
            }
          }
        }
        return name;
      }
    }

    public long Size {
      [System.Diagnostics.DebuggerStepThrough]
      get { return PrimarySource.Size; }
    }

    public string PrimaryUrn {
      get { return PrimarySource.PrimaryUrn; }
    }
    
    public string[] Urns {
      get {
          // The union is de-duplicated, whereas Urls below keeps repeats.
          if (SourceList.Count < 2) return PrimarySource.Urns;
          System.Collections.Specialized.StringCollection l = new System.Collections.Specialized.StringCollection();
          foreach (IFileSource s in SourceList) l.AddRange(s.Urns);
        return Stuff.StringCollectionToStringArray(Stuff.Uniqueify(l));
      }
    }

    public IFileServer FileServer {
      [System.Diagnostics.DebuggerStepThrough]
      get { return PrimarySource.FileServer; }
    }

    public string[] Urls {
      get {
        if (SourceList.Count>1) {
          ArrayList l = new ArrayList();
          foreach (IFileSource s in SourceList) l.AddRange(s.Urls);
          return Stuff.StringCollectionToStringArray(l);
        }
        return PrimarySource.Urls;
      }
    }

    [XmlIgnore]
    public IFileSource[] ConstituentSources {
      get { return SourceList.ToArray(typeof(IFileSource)) as IFileSource[]; }
    }

    [FieldApplicatorFieldAttribute("Sources", false)]
    public int SourceCount {
      get { return SourceList.Count; }
    }

    string[] fieldNames = null;
    /// <summary>
    /// These are static scratch tables shared by every instance, so each use must hold m_s.
    /// </summary>
    private static readonly System.Threading.Mutex m_s = new System.Threading.Mutex();
    private static readonly Stats stats_s = new Stats();
    private static readonly Hashtable ht_s = new Hashtable();
    public string[] FieldNames {
      get {
        if (SourceList.Count < 2) return PrimarySource.FieldNames;
        if (fieldNames==null) {
          m_s.WaitOne();
          ht_s.Clear();
          try {
            foreach (IFileSource s in SourceList) {
              foreach (string f in s.FieldNames) {
                ht_s[f] = true;
              }
            }
            // The primary's names are a subset of the union, so equal counts mean the sets are
            // identical, and the primary's array is reused.
            if (ht_s.Count == PrimarySource.FieldNames.Length) fieldNames = PrimarySource.FieldNames;
            else fieldNames = Stuff.StringCollectionToStringArray(ht_s.Keys);
          }
          finally {
            m_s.ReleaseMutex();
          }
        }
        return fieldNames;
      }
    }

    /// <summary>
    /// Attributed properties on this class answer first. With one source the call is delegated.
    /// Otherwise the most common non-null value wins: for example, values 5, 5, 7 give 5. The
    /// method returns false only if no source returned a non-null value.
    /// </summary>
    public bool FieldGet(string FieldName, out object Val) {
      if (FieldApplicatorFieldAttribute.FieldGet(FieldName, out Val, this, null)) { return true; }
      if (SourceList.Count < 2) return PrimarySource.FieldGet(FieldName, out Val);
      m_s.WaitOne();
      try {
        stats_s.Clear();
        foreach (IFileSource s in SourceList) {
          if (s.FieldGet(FieldName, out Val) && Val!=null) stats_s.Increment(Val);
        }
        if (stats_s.Count>0) {
          Val = stats_s.FindMax().Key;
          return true;
        }
      }
      finally {
        m_s.ReleaseMutex();
      }
      return false;
    }

    public void FieldSet(string FieldName, object Val) {
      // The tick is bumped even when the name matches none of the fields.
      metaModifyTicks = Environment.TickCount;
      if (FieldApplicatorFieldAttribute.FieldSet(FieldName, Val, this)) return;
      foreach (IFileSource s in SourceList) s.FieldSet(FieldName, Val);
    }
  }
}
