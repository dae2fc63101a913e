using System;
using System.Runtime.InteropServices;

namespace Sysalio.SitePreview.Shell {
  internal sealed class Shell32 {
    private Shell32() {
    }

    /// <summary>
    /// CLSID_ShellDesktop, the desktop folder at the root of the shell namespace.
    /// </summary>
    private static readonly Guid CLSID_ShellDesktop = new Guid("00021400-0000-0000-C000-000000000046");

    private const uint COR_E_PLATFORMNOTSUPPORTED = 0x80131539;

    /// <summary>
    /// Gets the desktop folder by creating the shell's desktop object through COM, which is
    /// what the shell32 call hands out. Returns the HRESULT: 0 with the folder, otherwise the
    /// failure code and a null folder. Only Windows has the COM shell; elsewhere the answer is
    /// COR_E_PLATFORMNOTSUPPORTED without trying (Mono aborts on a COM activation).
    /// </summary>
    internal static uint SHGetDesktopFolder(out IShellFolder ppshf) {
      ppshf = null;
      if (PlatformID.Win32NT != Environment.OSVersion.Platform) {
        return COR_E_PLATFORMNOTSUPPORTED;
      }
      try {
        ppshf = (IShellFolder)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ShellDesktop, true));
        return 0;
      }
      catch (Exception e) {
        return (uint)Marshal.GetHRForException(e);
      }
    }
  }
}
