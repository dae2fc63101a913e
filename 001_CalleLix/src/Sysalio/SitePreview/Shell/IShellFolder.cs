/*
 * COM view of a shell folder: display names are parsed into item identifiers, EnumObjects also
 * yields them, and those identifiers feed the binding, attribute, UI-object and display-name
 * calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Sysalio.SitePreview.Shell
{
	/// <summary>
	/// Member order must match the native vtable, since ComImport interfaces dispatch by slot
	/// position, not by name.
	/// </summary>
	[ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] 
  internal interface IShellFolder
  { [MethodImpl(MethodImplOptions.PreserveSig)]
    uint ParseDisplayName(IntPtr hwnd, int pdcReserved, string displayName, ref int pchEaten, out IntPtr ppidl, ref uint attr); // hresult

    /// <summary>
    /// SHCONTF bits choose what is listed; for example, FOLDERS|NONFOLDERS (0x20|0x40 = 0x60) lists
    /// both kinds.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint EnumObjects(IntPtr hwnd, SHCONTF grfFlags, out IEnumIDList pidl); // hresult

    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint BindToObject(IntPtr pidl, IntPtr pdcReserved, [In] ref Guid riid, [Out, MarshalAs(UnmanagedType.Interface)] out object ppv); // hresult

    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint BindToStorage(IntPtr pidl, IntPtr pdcReserved, ref Guid riid, ref IntPtr ppvOut); // hresult

    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint CompareIDs(int lParam, IntPtr pidl1, IntPtr pidl2); // hresult

    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint CreateViewObject(IntPtr hwnd, Guid riid, ref IntPtr ppvOut); // hresult

    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint GetAttributesOf(int cidl, IntPtr apidl, ref int rgfInOut); // hresult

    /// <summary>
    /// The native side reads cidl identifiers from apidl, so cidl must not exceed the array length.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint GetUIObjectOf(IntPtr hwnd, uint cidl, [In, MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, [In] ref Guid riid, ref uint prfgInOut, [Out, MarshalAs(UnmanagedType.Interface)] out object ppvOut); // hresult

    /// <summary>
    /// The name comes back in a STRRET whose uType says which overlapping field holds it.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint GetDisplayNameOf(IntPtr pidl, SHGDN uFlags, out STRRET lpName); // hresult

    [MethodImpl(MethodImplOptions.PreserveSig)]
    uint SetNameOf(IntPtr hwnd, IntPtr pidl, string lpszName, int uFlags, ref int ppidlOut); // hresult
  }
}
