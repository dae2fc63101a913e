/*
 * Caches candidate hosts as Pong objects, keyed by machine/service ID, in a list (Items) and a
 * hashtable (ht) that are kept in step. Add filters out addresses that hit the ignore mask or the
 * banned mask. A host already present is merged into the existing entry. When the list reaches 512
 * entries it is trimmed to the 256 most recently touched. FindUnconnected scores every entry, then
 * removes and returns the highest-scoring ones. A reader-writer lock guards the mutations and
 * copies.
 */
using System;
using System.Collections;
using System.Net;
using System.Threading;
using System.Text;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Extensions;

namespace CalleLix.Swapper.P2PStack
{
    class PongList
    {
        /// <summary>
        /// Sizes for the cache. HighWater triggers a trim, and LowWater is how many entries survive
        /// it.
        /// </summary>
        public sealed class Limits
        {
            private Limits() { }

            public static ushort Lonely = 64;
            public static ushort LowWater = 256;
            public static ushort HighWater = 512;
        }

        public readonly Stats stats;
        private readonly ServentGnutella sg;
        /// <summary>
        /// Items and ht must hold the same pongs. Every insertion and removal below updates both.
        /// </summary>
        readonly ArrayList Items = new ArrayList((int)Limits.HighWater);
        readonly Hashtable ht = new Hashtable((int)Limits.HighWater);
        public AddressMask am = new AddressMask();
        public AddressMask BannedMasks = null;
        
        public PongList(ServentGnutella sg)
        {
            this.sg = sg;
            this.stats=sg.stats;
            // Non-routable ranges and loopback go into the ignore mask, so such hosts never enter
            // the cache.
            am.Masks.AddRange(AddressMask.NonRouteable);
            am.Masks.Add(new AddressMask.Item("127.0.0.1"));
        }

        private readonly ReaderWriterLock rwl = new ReaderWriterLock();

        public int Count
        {
            get { return Items.Count; }
        }

        public void Add(string[] hostPortList, Pong.PongSource source)
        {
            if (null == hostPortList || 0 == hostPortList.Length) return;

            IPEndPoint ipep;
            foreach (string s in hostPortList)
            {
                // Strings that WebHelpers.Host cannot parse are skipped silently. Each parsed host
                // becomes a pong with zero counts and no extensions.
                if (WebHelpers.Host(s, out ipep))
                {
                    Pong p = new Pong(source, ipep, 0, 0, null);
                    Add(p);
                }
            }
        }

        public void Add(Pong p)
        {
            int msid = p.MachineServiceID();
            IPAddress ip = p.IPEndPoint.Address;
            // Mask checks run before the lock is taken. A hit only increments a stat named after
            // the matching mask, then returns.
            IPAddress mip = am.IsHit(ip);
            if (null != mip)
            {
                stats.Increment(String.Format("Would not add host that hit ignore mask of {0}", mip), 1);
                return;
            }
            if (null != BannedMasks)
            {
                mip = BannedMasks.IsHit(ip);
                if (null != mip)
                {
                    stats.Increment(String.Format("Would not add host that hit banned mask of {0}", mip), 1);
                    return;
                }
            }

            rwl.AcquireWriterLock(-1);
            try
            {
                // A duplicate ID does not replace the existing pong. Its data is merged into the
                // stored one, and the list order stays unchanged.
                if (ht.Contains(msid))
                {
                    Pong p2 = (Pong)ht[msid];
                    p2.Merge(p);
                }
                else
                {
                    ht[msid] = p;
                    Items.Add(p);
                    // Trimming happens only when the count hits exactly 512. The comparer puts the
                    // newest tcTouched first, so the 256 most recently touched entries stay.
                    if (Items.Count == (int)Limits.HighWater)
                    {
                        Items.Sort(ComparerPongTouchedDesc.Instance);

                        // Entries at index 256 through 511 are dropped from the hashtable first,
                        // then cut from the list in a single RemoveRange.
                        for (int x = (int)Limits.LowWater; x < Items.Count; x++)
                        {
                            p = (Pong)Items[x];
                            ht.Remove(p.MachineServiceID());
                        }
                        Items.RemoveRange((int)Limits.LowWater, Items.Count - (int)Limits.LowWater);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are published and swallowed, so Add never throws to its caller. The
                // finally block still releases the lock.
                ExceptionManager.Publish(e);
            }
            finally
            {
                rwl.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Note : Returns a copy regardless
        /// </summary>
        public IList FindAnyN(int n)
        {
            rwl.AcquireReaderLock(-1);
            try
            {
                // Passing -1 copies the whole list. Any other n copies the last min(n, Count)
                // entries: for example, n=10 with 4 items gives all 4.
                if (-1 == n)
                {
                    return new ArrayList(Items);
                }
                else
                {
                    object[] r = new object[Math.Min(n, Items.Count)];
                    Items.CopyTo(Items.Count - r.Length, r, 0, r.Length);
                    return r;
                }
            }
            finally
            {
                rwl.ReleaseReaderLock();
            }
        }

        private sealed class ComparerPongTouchedDesc : IComparer
        {
            private ComparerPongTouchedDesc() { }

            public int Compare(object o1, object o2)
            {
                Pong p1 = (Pong)o1;
                Pong p2 = (Pong)o2;

                // Returns p2 minus p1, so a larger tcTouched sorts earlier (newest first).
                return p2.tcTouched - p1.tcTouched;
            }

            public static readonly System.Collections.IComparer Instance = new ComparerPongTouchedDesc();
        }

        /// <summary>
        /// The score scales decide which features dominate. A pong touched within a minute gains
        /// 10,000,000, more than the largest total the other factors can reach (about 805,000).
        /// Source steps of 100,000 likewise outweigh vendor, locality and ultrapeer points
        /// combined.
        /// </summary>
        private sealed class ComparerBestUnconnectedDesc : IComparer
        {
            private sealed class Multipliers
            {
                private Multipliers() { }
                public static int Locality = 100;
                public static int Ultrapeer = 10;
                public static int VendorCode = 1000;
                public static int Source = 100000;
                public static int Time = 10000000;
            }

            private readonly IPAddress Address;
            private readonly bool IsLeafNode;
            private readonly string VendorCode;

            public ComparerBestUnconnectedDesc(IPAddress address, bool isLeafNode, string vendorCode)
            {
                this.Address = address;
                this.IsLeafNode = isLeafNode;
                this.VendorCode = vendorCode;
            }

            public int Compare(object o1, object o2)
            {
                int i1 = Points((Pong)o1);
                int i2 = Points((Pong)o2);

                // Lower scores sort first, so the best candidates end up at the end of the list,
                // where FindUnconnected takes from.
                return i1 - i2;
            }

            private static int Distance(IPAddress a1, IPAddress a2)
            {
                // Counts matching bits from index 0 of each BitArray, which reads each byte's
                // lowest bit first, until the first difference. Two identical IPv4 addresses give
                // 32. Addresses of different lengths give 0.
                BitArray ba1 = new BitArray(a1.GetAddressBytes());
                BitArray ba2 = new BitArray(a2.GetAddressBytes());
                if (ba1.Count != ba2.Count) return 0;
                int i;
                int count = ba1.Count;
                for (i = 0; i < count; i++) if (ba1[i] != ba2[i]) break;
                return i;
            }

            private int Points(Pong p)
            {
                int points = 0;
                int v;
                int m;

                // Leaf nodes earn more for addresses that match this node's external address.
                // Other nodes earn more for addresses that differ: for example, 5 matching bits
                // gives (32-5)*100 = 2700.
                if (this.IsLeafNode)
                {
                    // Favor "locality"
                    v = Distance(this.Address, p.IPEndPoint.Address);
                }
                else
                {
                    // Favor lonely hosts
                    v = 32-Distance(this.Address, p.IPEndPoint.Address);
                }
                points += v * Multipliers.Locality;
                
                // Only pongs carrying the ultrapeer extension get ultrapeer points. Steps of 10
                // keep this smaller than a single locality bit.
                ExtensionDataUP edup = (ExtensionDataUP)ExtensionBase.FindData(p.Extensions, ExtensionDataUP.ID);
                if (null != edup)
                {
                    if (this.IsLeafNode)
                    {
                        // Favor UPs with leaf slots
                        v = Math.Max(0, 10 - edup.SlotsFreeUP);
                    }
                    v++;
                    points += v * Multipliers.Ultrapeer;
                }

                // Matching this application's vendor code adds a flat 1000. A pong with no vendor
                // extension has "????", which matches only if the setting is the same.
                v = (p.VendorCode == this.VendorCode)?1:0;
                points += v * Multipliers.VendorCode;

                // User-entered hosts rank highest (8) and persistent-cache entries lowest (1).
                // Incoming hosts, at 2, rank just above the persistent cache.
                switch (p.Source)
                {
                    case Pong.PongSource.User: v = 8; break;
                    case Pong.PongSource.GnutellaConnectionHeader: v = 7; break;
                    case Pong.PongSource.GnutellaPong: v = 6; break;
                    case Pong.PongSource.GWebCache: v = 5; break;
                    case Pong.PongSource.Us: v = 4; break;
                    case Pong.PongSource.PersistantCache: v = 1; break;
                    case Pong.PongSource.Incoming: v = 2; break;
                    default: v = 0; break;
                }
                points += v * Multipliers.Source;

                // The difference of two TickCount values, compared against 60,000 ms, gives the
                // recent-touch bonus.
                m = Environment.TickCount - p.tcTouched;
                if (m < 60 * 1000)
                {
                    points += Multipliers.Time;
                }
                return points;
            }
        }

        /// <summary>
        /// Removes and returns the best ranked Pongs from the cache.
        /// </summary>
        public Pong[] FindUnconnected(ConnectionList cl, int NumDesired, bool Best)
        {
            // Nothing is sorted or locked when no pongs are wanted or the cache is empty. The
            // shared empty array is returned instead.
            Pong[] r = Pong.NoPongs;
            if (NumDesired < 1 || 0 == Items.Count) return r;
            rwl.AcquireWriterLock(-1);
            try
            {
                // The comparer is built on each call from the current external address,
                // shielded-node flag and vendor code, so scores reflect the present settings.
                Items.Sort(new ComparerBestUnconnectedDesc(sg.serventManager.ServentAddressExternal, sg.IsShieldedNode, Core.Instance.AppSettings.VendorCode));
                r = new Pong[Math.Min(NumDesired, Items.Count)];
                // The highest-scoring entries occupy the tail after sorting. Taking the last
                // r.Length entries and removing them from both collections hands each pong out
                // once.
                int start = Items.Count - r.Length;
                for (int i = 0; i < r.Length; i++)
                {
                    r[i] = (Pong)Items[i + start];
                    ht.Remove(r[i].MachineServiceID());
                }
                Items.RemoveRange(start, r.Length);
            }
            finally
            {
                rwl.ReleaseWriterLock();
            }
            return r;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<PongList");
            // Reports the hashtable's size, which matches the list's size when the two are in
            // step.
            sb.AppendFormat(" Count=\"{0}\"",ht.Count);
            sb.Append("/>");
            return sb.ToString();
        }
    }
}
