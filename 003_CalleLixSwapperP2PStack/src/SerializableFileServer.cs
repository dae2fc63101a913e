/*
 * Stores named fields in a dictionary together with attribute-mapped properties, and exposes them
 * as a Field array for XML serialization. The first call to FieldNames or FieldGet on an instance
 * raises FirstDataAccess exactly once. SerializeableFileServer copies an IFileServer: first its
 * fields, then its ID, endpoint and name. It wraps each file source in a SerializableFileSource
 * that points back to the copy. It also provides a lazily built XmlSerializer. The endpoint is
 * written as a string attribute and parsed back into an IPEndPoint.
 */
using System;
using System.Xml.Serialization;
using System.Net;
using System.ComponentModel;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack {
  public class SerializableFieldApplicator : IFieldApplicator {
    [EditorBrowsable( EditorBrowsableState.Never )]
    public class Field {
      [XmlAttribute]
      public string Name;

      public object Value;

      public Field() {}
      public Field(string name, object val) {
        Name = name; Value=val;
      }
    }

    [EditorBrowsable( EditorBrowsableState.Never )]
    public Field[] Fields {
      // FieldNames and FieldGet both fire the first-access event here. FileInfo.Size and
      // FileInfo.Name are left out of the serialized fields.
      get {
        if (FieldsList == null) FieldsList = new ArrayList();
        ArrayList l = FieldsList;
        try {
          foreach (string FieldName in FieldNames) {
            if (FieldName == "FileInfo.Size" || FieldName == "FileInfo.Name") continue;
            object Val;
            if (FieldGet(FieldName, out Val)) {
              l.Add(new Field(FieldName, Val));
            }
          }
          return l.ToArray(typeof(Field)) as Field[];
        }
        finally {
          // The per-thread scratch list is emptied after each read so it can be reused. The
          // returned array is a separate copy.
          l.Clear();
        }
      }
      set { 
        // Deserialized fields are restored one at a time through FieldSet.
        foreach (Field f in value) FieldSet(f.Name, f.Value);
      }
    }

    int DataAccessCount = 0;

    event EventHandler firstDataAccess;
    public event EventHandler FirstDataAccess {
      // Synchronized accessors lock on the instance while subscribers are added or removed.
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { firstDataAccess+=value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { firstDataAccess-=value; }
    }

    protected virtual void OnFirstDataAccess(EventArgs e) {
      Stuff.InvokeEvent(firstDataAccess,this,e);
    }

    /// <summary>
    /// Fires only when the count is still zero. FieldSet does not count as an access.
    /// </summary>
    protected void FireDataAccessed() {
      if (DataAccessCount++ == 0)
        OnFirstDataAccess(EventArgs.Empty);
    }

    [XmlIgnore]
    public string[] FieldNames {
      get {
        FireDataAccessed();
        return FieldApplicatorFieldAttribute.FieldNames(this, dictFields);
      }
    }

    readonly IDictionary dictFields = new HybridDictionary();

    public bool FieldGet(string FieldName, out object Val) {
      FireDataAccessed();
      return FieldApplicatorFieldAttribute.FieldGet(FieldName, out Val, this, dictFields);
    }

    public void FieldSet(string FieldName, object Val) {
      FieldApplicatorFieldAttribute.FieldSet(FieldName, Val, this, dictFields);
    }

    /// <summary>
    /// Thread-static fields start as null on every thread, which is why the Fields getter creates
    /// the list when it is missing.
    /// </summary>
    [ThreadStatic]
    private static ArrayList FieldsList;

    public SerializableFieldApplicator() { }
    /// <summary>
    /// Copies each field that the source reports as readable. Names whose FieldGet returns false
    /// are skipped.
    /// </summary>
    public SerializableFieldApplicator(IFieldApplicator fa) {
      object v;
      foreach (string FieldName in fa.FieldNames) {
        if (fa.FieldGet(FieldName, out v)) FieldSet(FieldName, v);
      }
    }
  }

  public class SerializeableFileServer : SerializableFieldApplicator, IFileServer {
    public sealed class Vs {
      public const string Extension = ".swapfs";
      public const string MimeType = "application/x-swapper-fileserver";

      private Vs() { }
    }

    public SerializeableFileServer() { }

    /// <summary>
    /// The explicit assignments run after the base copy of field values, so they take precedence.
    /// </summary>
    public SerializeableFileServer(IFileServer fs) : base(fs) {
      ID = fs.ID;
      EndPoint = fs.EndPoint;
      Name = fs.Name;
      foreach (IFileSource x in fs.FileSourceGetter.Items) {
        SerializableFileSource nfs = new SerializableFileSource(x);
        nfs.FileServer = this;
        fileSourceGetter.a.Add(nfs);
      }
    }

    [XmlIgnore]
    public static XmlSerializer Serializer {
      // Built on first use and then reused. The extra types are needed because fields and file
      // sources are serialized through base or object-typed members.
      get {
        if (serializer==null) {
          int t0 = Environment.TickCount;
          Type[] extraTypes = new Type[] { typeof(SerializableFieldApplicator), typeof(SerializableFieldApplicator.Field), typeof(SerializableFileSource) };
          serializer = new XmlSerializer(typeof(SerializeableFileServer), extraTypes);
          DebugMessages.WriteLine("SerializeableFileServer::Serializer() took  {0}ms", Environment.TickCount-t0);
        }
        return serializer;
      }
    }

    static XmlSerializer serializer=null;

    byte[] id=null;
    [FieldApplicatorFieldAttribute("Server.ID")]
    public byte[] ID {
      [System.Diagnostics.DebuggerStepThrough]
      get { return id; }
      [System.Diagnostics.DebuggerStepThrough]
      set { id=value;  }
    }

    readonly FieldApplicatorListGetter fileSourceGetter = new FieldApplicatorListGetter();

    [XmlIgnore]
    public IFieldApplicatorListGetter FileSourceGetter {
      [System.Diagnostics.DebuggerStepThrough]
      get { return fileSourceGetter; }
    }

    [XmlArray("Files"), XmlArrayItem("File"), EditorBrowsable(EditorBrowsableState.Never)]
    public SerializableFileSource[] FilesForSerializationOnly {
      get {
        return fileSourceGetter.a.ToArray(typeof(SerializableFileSource)) as SerializableFileSource[];
      }
      set {
        fileSourceGetter.a.Clear();
        foreach (SerializableFileSource s in value) s.FileServer = this;
        fileSourceGetter.a.AddRange(value);
      }
    }

    EndPoint endPoint;
    /// <summary>
    /// The endpoint itself is not serialized; it is carried by EndPointForSerializationOnly.
    /// </summary>
    [FieldApplicatorFieldAttribute("Server.Address", true, false), XmlIgnore]
    public EndPoint EndPoint {
      [System.Diagnostics.DebuggerStepThrough]
      get { return endPoint; }
      [System.Diagnostics.DebuggerStepThrough]
      set { endPoint=value; }
    }

    [EditorBrowsable( EditorBrowsableState.Never ), XmlAttribute("EndPoint")]
    public string EndPointForSerializationOnly {
      get { return Format.Host(EndPoint); }
      // Parses the attribute into an address and port and stores the result as an IPEndPoint.
      set {
        IPAddress ipa;
        int p;
        WebHelpers.ParseAddrPort(value, out ipa, out p);
        EndPoint = new IPEndPoint(ipa,p);
      }
    }

    String name;
    [FieldApplicatorFieldAttribute("Server.Name")]
    public String Name {
      [System.Diagnostics.DebuggerStepThrough]
      get { return name; }
      [System.Diagnostics.DebuggerStepThrough]
      set { name=value; }
    }
  }
}
