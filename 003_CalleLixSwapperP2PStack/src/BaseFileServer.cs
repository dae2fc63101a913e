/*
 * Abstract base for a file server that exposes its identity, address and name both as properties
 * and as named fields. Listing, reading and writing fields all go through a proxy built in the
 * constructor. The proxy is given this instance and a new dictionary of its own.
 */
using System;
using System.Net;
using System.Collections.Specialized;

using CalleLix.ZALDETOR;

using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack {
  public abstract class BaseFileServer : BaseDisposable, IFileServer {
    private readonly FieldApplicatorFieldAttribute.Proxy Proxy;

    protected BaseFileServer() {
      // The proxy is created before any subclass constructor runs, so FieldNames, FieldGet and
      // FieldSet can be used as soon as the object exists.
      Proxy = new FieldApplicatorFieldAttribute.Proxy(this, new HybridDictionary());
    }

    [FieldApplicatorFieldAttribute("Server.ID")]
    public abstract byte[] ID { get; }
  
    public abstract IFieldApplicatorListGetter FileSourceGetter { get; }

    [FieldApplicatorFieldAttribute("Server.Address")]
    public abstract EndPoint EndPoint { get; }

    [FieldApplicatorFieldAttribute("Server.Name")]
    public abstract String Name { get; set; }

    public string[] FieldNames {
      [System.Diagnostics.DebuggerStepThrough]
      get { return Proxy.FieldNames; }
    }

    public bool FieldGet(string FieldName, out object Val) {
      return Proxy.FieldGet(FieldName,out Val);
    }

    public void FieldSet(string FieldName, object Val) {
      Proxy.FieldSet(FieldName, Val);
    }
  }
}
