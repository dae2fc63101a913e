/*
 * COM interface for shell thumbnail extraction: GetLocation exchanges size, depth and flags, and
 * Extract hands back a bitmap handle.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Sysalio.SitePreview.Shell
{
	[ComImport, Guid("BB2E617C-0920-11d1-9A0B-00C04FC2D6C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] 
  internal interface IExtractImage
  { [MethodImpl(MethodImplOptions.PreserveSig)]
    uint GetLocation([Out, MarshalAs(UnmanagedType.LPWStr)] out string path, uint cchMax, [In, Out] ref uint pdwPriority, [In] ref Size size, uint depth, [In, Out] ref uint flags); // hresult

    /// <summary>
    /// The handle arrives as a plain IntPtr, so nothing managed releases it.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint Extract(out IntPtr hbmp); // hresult
  }
}
