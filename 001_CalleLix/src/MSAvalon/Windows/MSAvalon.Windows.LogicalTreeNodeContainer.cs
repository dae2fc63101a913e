/*
 * Wraps any non-null object as a logical tree node whose parent and children come from values
 * stored at construction. Event handlers can replace those values on each query. Every read of
 * Parent or Children seeds fresh event args with the stored value, raises the event and returns
 * whatever the handlers left in the args. With no handlers, the stored value is returned
 * unchanged.
 */
using System;
using System.Collections;

namespace MSAvalon.Windows
{
  /// <summary>
  /// Summary description for LogicalTreeNodeContainer.
  /// </summary>
  public class LogicalTreeNodeContainer : ILogicalTreeNode,CalleLix.ZALDETOR.ITheObject
  {
    public class GetParentEventArgs : EventArgs
    {
      public ILogicalTreeNode Parent;
      public GetParentEventArgs()
      {
      }
    }

    public class GetChildrenEventArgs : EventArgs
    {
      public IEnumerator Children;
      public GetChildrenEventArgs()
      {
      }
    }

    public delegate void GetParentEventHandler(object sender, GetParentEventArgs e);
    public delegate void GetChildrenEventHandler(object sender, GetChildrenEventArgs e);

    public event GetParentEventHandler GetParent;
    protected virtual void OnGetParent(GetParentEventArgs e)
    {
      if (GetParent != null)
      {
        GetParent(this, e);
      }
    }

    public event GetChildrenEventHandler GetChildren;
    protected virtual void OnGetChildren(GetChildrenEventArgs e)
    {
      if (GetChildren != null)
      {
        GetChildren(this, e);
      }
    }


    /// <summary>
    /// With several handlers, each sees the value left by the previous one, and the last assignment
    /// wins.
    /// </summary>
    public ILogicalTreeNode Parent
    {
      get
      {
        GetParentEventArgs e = new GetParentEventArgs();
        e.Parent = parent;
        OnGetParent(e);
        return e.Parent;
      }
    }

    public IEnumerator Children
    {
      get
      {
        GetChildrenEventArgs e = new GetChildrenEventArgs();
        e.Children = children;
        OnGetChildren(e);
        return e.Children;
      }
    }

    /// <summary>
    /// Empty virtual hooks; nothing in this class calls them.
    /// </summary>
    public virtual void OnNewParent(ILogicalTreeNode newParent)
    {
    }

    public virtual void OnParentChanged()
    {
    }

    ILogicalTreeNode parent;
    IEnumerator children;
    readonly object containedObject;
    public object TheObject
    {
      get
      {
        return containedObject;
      }
    }


    /// <summary>
    /// Starts with no stored parent or children, so both read as null unless a handler supplies
    /// them.
    /// </summary>
    public LogicalTreeNodeContainer( object containedObject) : this( containedObject, null, null)
    {
    }


    public LogicalTreeNodeContainer(object containedObject, ILogicalTreeNode parent, IEnumerator children)
    {
      // Only the wrapped object is required; parent and children may be null.
      if (containedObject == null)
      {
        throw new ArgumentNullException( "containedObject");
      }

      this.containedObject = containedObject;
      this.parent = parent;
      this.children = children;
    }
  }
}
