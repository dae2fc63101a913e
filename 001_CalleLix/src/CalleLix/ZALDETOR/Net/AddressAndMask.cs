/*
 * Pairs an address with a mask and tests candidate addresses against them through an
 * AddressMask.Item built once at construction. The static IsHit scans an array and returns true at
 * the first matching pair, or false for an empty array.
 */
using System;
using System.Net;

namespace CalleLix.ZALDETOR.Net
{
  /// <summary>
  /// Summary description for AddressAndMask.
  /// </summary>
  internal class AddressAndMask
  {
    public readonly IPAddress addr;
    public readonly IPAddress mask;
    public readonly AddressMask.Item ami;
    public readonly bool AddressOrMaskIsZero;

    public AddressAndMask( IPAddress addr, IPAddress mask)
    {
      this.addr = addr;
      this.mask = mask;
      this.ami = new AddressMask.Item(addr,mask);
      // Records whether either part equals Stuff.Empty.addrZero. IsHit does not consult this flag.
      this.AddressOrMaskIsZero = Stuff.Empty.addrZero.Equals(addr) || Stuff.Empty.addrZero.Equals(mask);
    }

    public bool IsHit( IPAddress addr)
    {
      return ami.Test(addr);
    }

    public static bool IsHit( AddressAndMask[] ams, IPAddress addr)
    {
      foreach( AddressAndMask am in ams)
      {
        if (am.IsHit(addr))
        {
          return true;
        }
      }
      return false;
    }
  }
}
