// WNet.cs - iterate network resources using WNetOpenEnum, WNetEnumResource, WNetCloseEnum

using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace CalleLix.ZALDETOR.Net {
  /// <summary>
  /// Provides an iterator for Windows networking WNetEnum functions
  /// </summary> 
  public sealed class WNet {
    public enum ResourceScope: uint {
      RESOURCE_CONNECTED = 1,
      RESOURCE_GLOBALNET = 2,
      RESOURCE_REMEMBERED = 3,
      RESOURCE_RECENT = 4,
      RESOURCE_CONTEXT = 5
    }

    [Flags]
    public enum ResourceType: uint {
      RESOURCETYPE_ANY = 0,
      RESOURCETYPE_DISK = 0x00000001,
      RESOURCETYPE_PRINT = 0x00000002,
      RESOURCETYPE_RESERVED = 0x00000008,
      RESOURCETYPE_UNKNOWN = 0xFFFFFFFF
    }

    [Flags]
    public enum ResourceUsage: uint {
      RESOURCEUSAGE_CONNECTABLE = 0x00000001,
      RESOURCEUSAGE_CONTAINER = 0x00000002,
      RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
      RESOURCEUSAGE_SIBLING = 0x00000008,
      RESOURCEUSAGE_ATTACHED = 0x00000010,
      RESOURCEUSAGE_ALL = (
          RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
      RESOURCEUSAGE_RESERVED = 0x80000000,
    }

    public enum ResourceDisplayType: uint {
      RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
      RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
      RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
      RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
      RESOURCEDISPLAYTYPE_FILE = 0x00000004,
      RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
      RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
      RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
      RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
      RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
      RESOURCEDISPLAYTYPE_TREE = 0x0000000a,
      RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000b
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NETRESOURCE {
      public ResourceScope scope;
      public ResourceType type;
      public ResourceDisplayType displayType;
      public ResourceUsage usage;
      public string LocalName;
      public string RemoteName;
      public string Comment;
      public string Provider;

      public override string ToString() {
        return string.Format("NETRESOURCE: l={0} r={1} p={2} c={3} dt={4} t={5} u={6}",
            LocalName, RemoteName, Provider, Comment, displayType, type, usage);
      }
    }

    [DllImport("mpr.dll")]
        private static extern uint WNetCloseEnum(IntPtr hEnum);

    [DllImport("mpr.dll")]
        private static extern uint WNetOpenEnum(ResourceScope scope, ResourceType type,
        ResourceUsage usage, IntPtr lpNetResource, out IntPtr hEnum);

    [DllImport("mpr.dll")]
        private static extern uint WNetEnumResource(IntPtr hEnum, ref int Cnt,
        IntPtr pBuffer, ref uint BufferSize);

    private WNet() { }

    /// <summary>
    /// Iterate the network resources on this machine
    /// </summary>
    /// <param name="scope"></param>
    /// <param name="type"></param>
    /// <param name="usage"></param>
    /// <param name="RecurseIntoContainers">Whether or not to recurse into subresources</param>
    /// <returns></returns>
    public static IEnumerable Enumerable(ResourceScope scope, ResourceType type, ResourceUsage usage,
        bool RecurseIntoContainers) {
      // A default NETRESOURCE is passed with useStart false, so enumeration begins at the network
      // root.
      return Enumerable(scope, type, usage, RecurseIntoContainers, new NETRESOURCE(), false);
    }

    /// <summary>
    /// Iterate the network resources on this machine
    /// </summary>
    /// <param name="scope"></param>
    /// <param name="type"></param>
    /// <param name="usage"></param>
    /// <param name="RecurseIntoContainers">Whether or not to recurse into subresources</param>
    /// <param name="start">the start NETRESOURCE region in the network to iterate</param>
    /// <param name="useStart">Whether or not the WNetItertor should use the start parameter</param>
    /// <returns></returns>
    public static IEnumerable Enumerable(ResourceScope scope, ResourceType type, ResourceUsage usage,
        bool RecurseIntoContainers, NETRESOURCE start, bool useStart) {
      return new WNetIterator(scope, type, usage, RecurseIntoContainers, start, useStart);
    }

    [Conditional("DEBUG")]
    public static void Test() {
      int now = Environment.TickCount;
      int count = 0;
      foreach (NETRESOURCE n in Enumerable(ResourceScope.RESOURCE_GLOBALNET, ResourceType.RESOURCETYPE_ANY,
          ResourceUsage.RESOURCEUSAGE_ALL, true)) {
        ++count;
        DebugMessages.WriteLine(n);
        Stuff.FlagAny(n.type, ResourceType.RESOURCETYPE_DISK);
      }
      now = (Environment.TickCount - now);
      DebugMessages.WriteLine("Wnet Test A took {0} ms for {1} items", now, count);

      count = 0;
      now = Environment.TickCount;
      foreach (NETRESOURCE n in Enumerable(ResourceScope.RESOURCE_GLOBALNET,
          ResourceType.RESOURCETYPE_DISK, ResourceUsage.RESOURCEUSAGE_ALL, true)) {
        ++count;
        DebugMessages.WriteLine("WnetWalk found share: {0}", n);
      }
      now = (Environment.TickCount - now);
      DebugMessages.WriteLine("Wnet Test A took {0} ms for {1} items", now, count);
    }

    private class WNetIterator: IEnumerable, IEnumerator, IDisposable {
      public IEnumerator GetEnumerator() {
        return this;
      }

      public object Current {
        get {
          // While a child iterator is active, Current forwards to it; after it runs out, this
          // iterator's own entry is returned again.
          if (UseIeCurrent) return ie.Current;
          return Current_p;
        }
      }

      public bool MoveNext() {
        while (true) {
          if (ie != null) {
            if (ie.MoveNext()) {
              UseIeCurrent = true;
              return true;
            }
            ((WNetIterator)ie).Dispose();
            ie = null;
          }
          UseIeCurrent = false;
          //Queue up a bunch of objects
          if (NetResourceCache.Count == 0) {
            int qty = 16;
            uint cBufferLen = (uint)cBuffer.Length;
            // WNetEnumResource reads up to 16 entries into the pinned 16 KB buffer; qty comes back
            // as the number actually written and cBufferLen as the size used. Any nonzero result,
            // including the end-of-list code, closes the handle and ends iteration.
            uint ret = WNetEnumResource(h, ref qty, gcBuffer.AddrOfPinnedObject(), ref cBufferLen);
            if (ret != 0) {
              Dispose();
              return false;
            }
            int structSize = Marshal.SizeOf(typeof(NETRESOURCE));
            IntPtr rp = gcBuffer.AddrOfPinnedObject();
            // Entries are unpacked from last to first, so the queue hands them out in reverse of
            // the order the buffer holds them. The string fields point into the same buffer, so
            // they must be marshalled before the next WNetEnumResource call overwrites it.
            while (qty-- > 0) {
              // ToInt64 keeps the whole address, so this arithmetic holds in 32-bit and 64-bit
              // processes. Example: with a 32-byte struct, qty 2 reads the entry at offset 64.
              IntPtr rpPassed = new IntPtr(rp.ToInt64() + (qty * structSize));
              Current_p = (NETRESOURCE)Marshal.PtrToStructure(rpPassed, typeof(NETRESOURCE));
              NetResourceCache.Enqueue(Current_p);
            }
          }
          Current_p = (NETRESOURCE)NetResourceCache.Dequeue();
          // A container is replaced by a child iterator and not returned itself, so callers only
          // ever see leaf resources when recursing.
          if (RecurseIntoContainers && Stuff.FlagAny(Current_p.usage, ResourceUsage.RESOURCEUSAGE_CONTAINER)) {
            // The child iterator is opened on the current NETRESOURCE with the same scope, type
            // and usage, so the filter applies at every depth.
            ie = new WNetIterator(scope, type, usage, RecurseIntoContainers, Current_p, true).GetEnumerator();
            continue;
          }
          // The type filter runs only on non-containers; RESOURCETYPE_ANY (zero) would never match
          // through a flag test, so it is checked separately.
          if (type == ResourceType.RESOURCETYPE_ANY || Stuff.FlagAny(Current_p.type, type)) {
            break;
          }
        }
        return true;
      }

      public void Reset() {
        // The enumeration handle is consumed as it is read, so the sequence can be walked only
        // once.
        throw new InvalidOperationException("You can only iterate through this collection 1 time, as the state of the network could have changed.");
      }

      public void Dispose() {
        if (Disposed) return;
        Disposed = true;
        // Dispose can run from MoveNext at end of list and again from the finalizer or caller; the
        // Disposed flag keeps the handle from being closed twice.
        if (!h.Equals(IntPtr.Zero)) WNetCloseEnum(h);
        if (gcBufferAllocated) gcBuffer.Free();
        GC.SuppressFinalize(this);
      }

      ~WNetIterator() {
        Dispose();
      }

      private readonly Queue NetResourceCache = new Queue();

      private IEnumerator ie = null;
      private NETRESOURCE Current_p;
      private readonly bool RecurseIntoContainers;
      private readonly ResourceScope scope;
      private readonly ResourceType type;
      private readonly ResourceUsage usage;
      private bool Disposed = false;
      private readonly byte[] cBuffer = new byte[16384];
      private readonly GCHandle gcBuffer;
      private IntPtr h = IntPtr.Zero;
      private bool gcBufferAllocated = false;
      private bool UseIeCurrent = false;

      public WNetIterator(ResourceScope scope, ResourceType type, ResourceUsage usage,
          bool RecurseIntoContainers, NETRESOURCE start, bool useStart) {
        this.scope = scope;
        this.type = type;
        this.usage = usage;
        this.RecurseIntoContainers = RecurseIntoContainers;
        // The buffer stays pinned for the iterator's lifetime because WNetEnumResource writes into
        // it by address and the marshalled strings point into it.
        gcBuffer = GCHandle.Alloc(cBuffer, GCHandleType.Pinned);
        gcBufferAllocated = true;
        if (useStart) {
          // The start structure is copied into the same buffer that later holds results;
          // WNetOpenEnum receives it only as a pointer to that buffer.
          Marshal.StructureToPtr(start, gcBuffer.AddrOfPinnedObject(), false);
          // The return code is not checked; if the open fails, h stays zero and the first
          // WNetEnumResource call fails, ending iteration with no items.
          WNetOpenEnum(scope, type, usage, gcBuffer.AddrOfPinnedObject(), out h);
        } else {
          WNetOpenEnum(scope, type, usage, IntPtr.Zero, out h);
        }
      }
    }
  }
}
