/*
 * COM enumerator of shell item identifiers; Next returns the raw HRESULT and the fetched count.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Sysalio.SitePreview.Shell
{
	[ComImport, Guid("000214F2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] 
  internal interface IEnumIDList
  { [MethodImpl(MethodImplOptions.PreserveSig)]
    uint Next(int celt, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] rgelt, out int pceltFetched); // hresult
    /// <summary>
    /// Without PreserveSig, a failing HRESULT from Skip, Reset or Clone surfaces as an exception.
    /// </summary>
    void Skip(int celt);
    void Reset();
    void Clone(out IEnumIDList ppenum);
  }
}
