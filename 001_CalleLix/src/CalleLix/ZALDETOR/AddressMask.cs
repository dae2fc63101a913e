/*
 * Matches IP addresses against a list of address and mask pairs. Each Item keeps an address and a
 * mask, and Test ANDs both its own address and the candidate with that mask and compares the
 * results. IsHit runs the test over the Items in Masks and returns the stored address of the
 * matching entry, or null.
 */
using System;
using System.Collections;
using System.Net;

namespace CalleLix.ZALDETOR
{
  public class AddressMask
	{
    public ArrayList Masks = new ArrayList();
    #region Sample
    public class Item
    {
      protected readonly String          AddrString;
      public readonly IPAddress    addr;
      public readonly IPAddress    mask;

      /// <summary>
      /// Without a mask the all-ones mask is used, so only the exact address matches.
      /// </summary>
      public Item(String addr)
        : this(addr, "255.255.255.255")
      {
      }

      public Item(IPAddress addr)
        : this(addr, IPAddress.Parse("255.255.255.255"))
      {
      }

      public Item(String addr, String mask)
        : this(IPAddress.Parse(addr), IPAddress.Parse(mask))
      {
      }

      public Item(IPAddress addr, IPAddress mask)
      {
        this.addr = addr;
        this.mask = mask;
        AddrString = addr.ToString();
      }

      public Boolean Test(IPAddress test)
      {
        return Test(Stuff.IPAddress2Int(test));
      }

      public Boolean Test(int test)
      {
        return (Stuff.IPAddress2Int(this.addr) & Stuff.IPAddress2Int(this.mask))==(test & Stuff.IPAddress2Int(this.mask));
      }

      public static ICollection Load(String csv)
      {
        ArrayList a = new ArrayList();
        IList List = CSV.ParseText(csv);
        foreach (IList l in List)
        {
          // Rows with fewer than two fields are skipped, and a row that fails to parse is dropped
          // by the empty catch instead of ending the load.
          if (l.Count < 2) continue;
          try
          {
            Item e = new Item((String)l[0], (String)l[1]);
            a.Add(e);
          }
          catch (Exception) { }
        }
        return a;
      }
    }
    #endregion
    public static IList NonRouteable = new Item[]{
          new Item("10.0.0.0", "255.0.0.0")
          , new Item("127.0.0.0", "255.0.0.0")
          , new Item("192.168.0.0", "255.255.0.0")
          , new Item("0.0.0.0")
          , new Item("255.255.255.255")
    };

    public AddressMask()
    {
    }

    public IPAddress IsHit(IPAddress i)
    {
      int ii=Stuff.IPAddress2Int(i);
      // Scans from the last entry to the first, so an Item added later wins over an earlier one
      // that also matches.
      for (int u=Masks.Count-1; u>=0; u--)
      {
        Item f = (Item)Masks[u];
        if (f.Test(ii)) return f.addr;
      }
      return null;
    }

    [global::System.Diagnostics.Conditional("DEBUG")]
    public static void  Test()
    {
      AddressMask the = new AddressMask();
      the.Masks.AddRange(NonRouteable);
    }
	}
}
