/*
 * Remembers which connection sent each descriptor ID. Entries live in a cache keyed by the ID's
 * 64-bit DescriptorId hash and hold a weak reference to the connection plus optional user data.
 */
using System;

using ZALDETOR = CalleLix.ZALDETOR;
using ZALDETORCaching = CalleLix.ZALDETOR.Caching;

namespace CalleLix.Swapper.P2PStack
{
  public class DescriptorIdList
  {
    ZALDETORCaching.ICache c = null;

    public DescriptorIdList()
    {
      c = new ZALDETORCaching.CacheBins(8192);
    }

    public Connection FindOriginator(byte[] DescriptorID)
    {
      object UserData;
      return FindOriginator(DescriptorID, out UserData);
    }
    public Connection FindOriginator(byte[] DescriptorID, out object UserData)
    {
      UserData = null;
      object wro;
      // IDs that produce the same 64-bit hash share one key here.
      c.Find(DescriptorId.GetHashCode(DescriptorID), out wro);
      if (null == wro) return null;
      ZALDETOR.Stuff.Pair p = (ZALDETOR.Stuff.Pair)wro;
      // UserData is handed back even when the connection has been collected, in which case the
      // method returns null.
      UserData = p.b;
      WeakReference wrRet = (WeakReference)p.a;

      if (wrRet.IsAlive) return (Connection)wrRet.Target;
      return null;
    }

    public void Add(byte[] DescriptorID, Connection Originator) { Add(DescriptorID, Originator, null); }
    public void Add(byte[] DescriptorID, Connection Originator, object UserData)
    {
      ZALDETOR.Stuff.Pair p = new ZALDETOR.Stuff.Pair(Originator.wrThis, UserData);
      c.Add(DescriptorId.GetHashCode(DescriptorID), p);
    }
  }
}
