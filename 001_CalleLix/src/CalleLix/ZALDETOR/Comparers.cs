/*
 * Provides sorting helpers: a string compare with optional case folding, two value types (a named
 * number and a host entry) that carry their own ordering, and a set of IComparer classes for
 * untyped collections. Most comparers have a private constructor and are used through a static
 * Instance field (InstanceAsc or InstanceDesc for ComparerStringLen), so one shared object serves
 * every sort. ComparerArray and Comparer are built with public constructors instead, the latter
 * from a caller-supplied delegate.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR
{
  public sealed class Comparers
  {
    private Comparers()
    {
    }

    /// <summary>
    /// When CaseSensitive is false both strings are lowered before the same culture-aware
    /// CompareTo, so "abc" versus "ABD" becomes "abc" versus "abd" and returns a negative value.
    /// </summary>
    public static int CompareStrings(string FileName1, string FileName2, bool CaseSensitive)
    {
      if (CaseSensitive)
      {
        return FileName1.CompareTo(FileName2);
      }
      else
      {
        FileName1 = FileName1.ToLower();
        FileName2 = FileName2.ToLower();
        return FileName1.CompareTo(FileName2);
      }
    }

    /// <summary>
    /// Pairs a display object with a numeric key; ordering and the hash use only num, while == also
    /// requires equal names, so two entries with the same num and different names sort as equal but
    /// are not ==.
    /// </summary>
    public class NamedNum : IComparable
    {
      public long num;
      public object name;
      public NamedNum(object name, long num)
      {
        this.name = name;
        this.num= num;
      }

      public override string ToString()
      {
        return name.ToString();
      }

      public int CompareTo(object that)
      {
        // The argument is cast to NamedNum, so passing any other type throws InvalidCastException.
        return CompareHelpers.CompareTo(num,((NamedNum)that).num);
      }

      public override int GetHashCode()
      {
        return num.GetHashCode();
      }

      public static bool operator==(NamedNum x, NamedNum y) { return x.num == y.num && x.name.Equals(y.name); }
      public static bool operator!=(NamedNum x, NamedNum y) { return !(x == y); }
      public override bool Equals(object that)
      {
            return that is NamedNum && this == (NamedNum)that;
      }

      /// <summary>
      /// Shared instance with an empty name and zero key.
      /// </summary>
      public static readonly NamedNum Empty0 = new NamedNum("",0);
    }

    public class ProgressBar : NamedNum
    {
      public readonly double pct;
      /// <summary>
      /// The name is pct shown as a percentage with at most one decimal, and num is pct times 1000
      /// truncated, so sorting is by tenths of a percent: pct 0.4567 gives name "45.7%" and num
      /// 456.
      /// </summary>
      public ProgressBar(double pct) : base(string.Format("{0:0.#%}", pct), (long)(pct * 1000))
      {
        this.pct = pct;
      }
    }

    public sealed class ComparerAdapterTag : IComparer
    {
      private ComparerAdapterTag() { }
      /// <summary>
      /// Orders by the values Forms.Adapter.GetTag returns for the two objects, compared through
      /// CompareHelpers.CompareTo.
      /// </summary>
      public int Compare(object o1, object o2) { return CompareHelpers.CompareTo(Forms.Adapter.GetTag(o1), Forms.Adapter.GetTag(o2)); }
      public static readonly IComparer Instance = new ComparerAdapterTag();
    }

    public sealed class ComparerAdapterText : IComparer
    {
      private ComparerAdapterText() { }
      public int Compare(object o1, object o2) { return Forms.Adapter.GetText(o1).CompareTo(Forms.Adapter.GetText(o2)); }
      public static readonly IComparer Instance = new ComparerAdapterText();
    }


    public sealed class ComparerString : IComparer
    {
      private ComparerString() { }
      public int Compare(object o1, object o2)
      {
        string s1 = (string)o1;
        string s2 = (string)o2;
        return s1.CompareTo(s2);
      }
      public static readonly IComparer Instance = new ComparerString();
    }

    public sealed class ComparerDictionaryEntryComparableKey : IComparer
    {
      private ComparerDictionaryEntryComparableKey() { }
      public int Compare(object o1, object o2)
      {
        // Both arguments must be DictionaryEntry values, and the first key must implement
        // IComparable or the cast below throws.
        if ((!(o1 is DictionaryEntry)) || (!(o2 is DictionaryEntry)))
        {
          throw new ArgumentException("Incorrect types given to ComparerDictionaryEntry.Compare");
        }
        DictionaryEntry d1 = (DictionaryEntry)o1;
        DictionaryEntry d2 = (DictionaryEntry)o2;
        return ((IComparable)d1.Key).CompareTo(d2.Key);
      }
      public static readonly IComparer Instance = new ComparerDictionaryEntryComparableKey();
    }

    /// <summary>
    /// SortableAddress starts at uint.MaxValue and is replaced only when the host part parses as an
    /// IP address, so parsed addresses sort before names, names share the maximum value and fall
    /// through to a case-insensitive text compare, and the port breaks remaining ties.
    /// </summary>
    public struct HostStruct : IComparable
    {
      public readonly string  Host;
      public readonly string  SortableHost;
      public readonly uint    SortableAddress;
      public readonly int     Port;
		public HostStruct(string Host)
      {
        this.Host = Host;
        SortableHost = Host.ToLower();
        SortableAddress = uint.MaxValue;
        string HostValue;
        string PortValue;
        Stuff.StringSides(Host, ":", true, out HostValue, out PortValue);
        Port = Stuff.ParseInt32 (PortValue, 0);
        if (!string.IsNullOrEmpty(HostValue) && char.IsDigit(HostValue[0]) && char.IsDigit(HostValue[HostValue.Length-1]))
        {
          try
          {
            System.Net.IPAddress a = System.Net.IPAddress.Parse(HostValue);
            // The integer form of the address is passed through Raw.SwapEndianInt32 and cast to
            // uint, and CompareTo compares that unsigned value.
            SortableAddress = (uint)Raw.SwapEndianInt32(Stuff.IPAddress2Int(a));
          }
          catch (Exception)
          {
          }
        }
      }

      public override string ToString()
      {
        return Host;
      }

      public int CompareTo(object obj)
      {
        if (obj == null)
        {
          // Any host sorts after null.
          return 1;
        }
        if (!(obj is HostStruct))
        {
          throw new ArgumentException("CompareTo expects null or another HostStruct");
        }
		  HostStruct x = (HostStruct)obj;
		  int i = 0;
		  if (SortableAddress < x.SortableAddress) i = -1;
          else if (SortableAddress > x.SortableAddress) i = 1;
          else i = SortableHost.CompareTo(x.SortableHost);
		  if(0!=i) return i;
          return Port - x.Port;
      }

      public override int GetHashCode()
      {
        return Host.GetHashCode();
      }

      /// <summary>
      /// Equality compares the original Host text exactly, while ordering uses the lowered text, so
      /// "A" and "a" with no port compare as 0 yet are not ==.
      /// </summary>
      public static bool operator==(HostStruct x, HostStruct y) { return x.Host == y.Host; }
      public static bool operator!=(HostStruct x, HostStruct y) { return !(x==y); }
      public override bool Equals(object that)
      {
            return that is HostStruct && this == (HostStruct)that;
      }
    }

    public sealed class ComparerHosts : IComparer
    {
        private ComparerHosts() { }
        public int Compare(object o1, object o2)
      {
        if (o1 == null && o2 == null)
        {
          return 0;
        }
        // Nulls sort first; objects that are not HostStruct are wrapped from their ToString text,
        // so plain host strings can be sorted directly.
        if (o1 == null)
        {
          return -1;
        }
        if (o2 == null)
        {
          return 1;
        }
        HostStruct h1 = o1 is HostStruct ? (HostStruct)o1 : new HostStruct(o1.ToString());
        HostStruct h2 = o2 is HostStruct ? (HostStruct)o2 : new HostStruct(o2.ToString());
        return h1.CompareTo(h2);
      }
      public static readonly IComparer Instance = new ComparerHosts();
    }

    public sealed class ComparerIpEndpoint : IComparer
    {
        private ComparerIpEndpoint() { }
        public int Compare(object o1, object o2)
      {
        if (o1 == null && o2 == null)
        {
          return 0;
        }
        if (o1 == null)
        {
          return -1;
        }
        if (o2 == null)
        {
          return 1;
        }
        System.Net.IPEndPoint x = (System.Net.IPEndPoint)o1;
        System.Net.IPEndPoint y = (System.Net.IPEndPoint)o2;
		  // Endpoints are ordered by the integer form of the address, widened to long, then by
		  // port.
		  int c=CompareHelpers.CompareTo((long)Stuff.IPAddress2Int(x.Address), (long)Stuff.IPAddress2Int(y.Address));
		  if(0==c) c=x.Port - y.Port;
		  return c;
      }
      public static readonly IComparer Instance = new ComparerIpEndpoint();
    }

    public sealed class ComparerNum : IComparer
    {
      private ComparerNum() { }
      public int Compare(object o1, object o2)
      {
        // Convert.ToInt64 accepts any convertible value, including numeric strings; a null
        // argument converts to 0.
        long n1 = Convert.ToInt64(o1);
        long n2 = Convert.ToInt64(o2);
        return n1.CompareTo(n2);
      }
      public static readonly IComparer Instance = new ComparerNum();
    }

    public sealed class ComparerNumFromString : IComparer
    {
      private ComparerNumFromString() { }
      public int Compare(object o1, object o2)
      {
        // Both arguments must be strings; a null string converts to 0 and non-numeric text throws
        // FormatException.
        long n1 = Convert.ToInt64((string) o1);
        long n2 = Convert.ToInt64((string) o2);
        return n1.CompareTo(n2);
      }
      public static readonly IComparer Instance = new ComparerNumFromString();
    }

    public sealed class ComparerDateTimeFromString : IComparer
    {
      private ComparerDateTimeFromString() { }
      public int Compare(object o1, object o2)
      {
        // Text is parsed with the current culture's date format; a null string becomes
        // DateTime.MinValue.
        DateTime n1 = Convert.ToDateTime((string)o1);
        DateTime n2 = Convert.ToDateTime((string)o2);
        return n1.CompareTo(n2);
      }
      public static readonly IComparer Instance = new ComparerDateTimeFromString();
    }

    public sealed class ComparerStringLen : IComparer
    {
      /// <summary>
      /// Sign applied to the length difference: "ab" versus "abcd" gives -2 ascending and 2
      /// descending.
      /// </summary>
      private readonly int Factor;
      private ComparerStringLen(bool Asc)
      {
        Factor=Asc ? 1 : -1;
      }
      public int Compare(object o1, object o2)
      {
        string s1 = (string)o1;
        string s2 = (string)o2;
        return Factor * (s1.Length - s2.Length);
      }
      public static readonly IComparer InstanceAsc = new ComparerStringLen(true);
      public static readonly IComparer InstanceDesc = new ComparerStringLen(false);
    }

    public sealed class ComparerArray : IComparer
    {
      public ComparerArray() : this(-1) { }

      /// <summary>
      /// With -1 the lengths are compared first and, when equal, every element is compared; any
      /// other value compares only that many leading elements and skips the length check.
      /// </summary>
      private int ArrLen = -1;
      public ComparerArray(int ArrLen)
      {
        this.ArrLen = ArrLen;
      }
      public int Compare(object o1, object o2)
      {
        Array s1 = (Array)o1;
        Array s2 = (Array)o2;

        int rc = 0;
        if (-1 == ArrLen)
        {
          rc = s1.Length - s2.Length;
        }
        if (0 == rc)
        {
          int len = (-1 == ArrLen) ? s1.Length : ArrLen;
          for (int i = 0; i < len && 0 == rc; i++)
          {
            // Elements are converted to Int32 and subtracted, and the first nonzero difference
            // decides: [1,5] versus [1,3] gives 0 at index 0, then 2.
            rc = Convert.ToInt32(s1.GetValue(i)) - Convert.ToInt32(s2.GetValue(i));
          }
        }
        return rc;
      }
      public static readonly IComparer Instance = new ComparerArray();
    }

    public class Comparer : IComparer
    {
      /// <summary>
      /// Lets a caller pass any method or lambda wherever an IComparer is required.
      /// </summary>
      public delegate int CompareCB(object o1, object o2);
      private CompareCB cb;
      public Comparer(CompareCB cb)
      {
        this.cb = cb;
      }
      public int Compare(object o1, object o2) { return cb(o1, o2); }
    }
  }
}
