/*
 * Turns a file path, or a URL through a temporary shortcut file, into a thumbnail Bitmap using the
 * Windows shell. The path is split into folder and file name. The folder is parsed against the
 * desktop IShellFolder and bound to its own IShellFolder, and the file name is then parsed against
 * that folder to get an item ID list. For a thumbnail, the item's IExtractImage is asked for an
 * image of the requested size and color depth, and the GDI bitmap it returns is copied into a
 * managed Bitmap. Every COM interface obtained is released in a finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Contexts;
using CalleLix.ZALDETOR;

namespace Sysalio.SitePreview.Shell {
  [Synchronization]
  public class ExtractImage {
    #region Methods

    /// <summary>
    /// Only zero (S_OK) counts as success. Other success codes, such as S_FALSE (1), fail this
    /// test, which is why the Extract result is also compared with 1.
    /// </summary>
    static bool Success(uint hr) {
      return hr == uint.MinValue;
    }

    /// <summary>
    /// Returns the folder's ID list relative to the desktop when IsFolder is true, otherwise the
    /// file's ID list relative to its folder. The returned ID list is not freed here.
    /// </summary>
    public static IntPtr GetPidl(string path, bool IsFolder) {
      uint HResult;
      int PidlFolderSplitter, PidlFileSplitter;
      uint PidlFolderAttribute, PidlFileAttribute;

      IShellFolder ShellParent = null, ShellFolder = null;
      IntPtr PidlFolder = IntPtr.Zero;
      IntPtr PidlFile = IntPtr.Zero;
      Guid IShellFolder_Guid = typeof(IShellFolder).GUID;
      object comObject = null;

      // For "C:\a\b.png" this gives "C:\a" and "b.png". For a root such as "C:\", GetDirectoryName
      // returns null.
      string strFolder = Path.GetDirectoryName(path);
      string strFile = Path.GetFileName(path);

      try {
        HResult = Shell32.SHGetDesktopFolder(out ShellParent);
        if (!Success(HResult)) {
          throw new Shell32Exception(HResult,
            "SHGetDesktopFolder failed.");
        }

        PidlFolderSplitter = 0;
        PidlFolderAttribute = 0;

        // A zero attribute mask asks for no attributes. The splitter receives the number of
        // characters parsed and is not read afterwards.
        HResult = ShellParent.ParseDisplayName(IntPtr.Zero, 0,
            strFolder, ref PidlFolderSplitter, out PidlFolder, ref PidlFolderAttribute);

        if (!Success(HResult) || PidlFolder == IntPtr.Zero) {
          throw new Shell32Exception(HResult,
            "ParseDisplayName failed for folder " + strFolder);
        }

        // Binding yields the folder's own IShellFolder, which is needed because a file name is
        // parsed relative to the folder that contains it.
        HResult = ShellParent.BindToObject(PidlFolder, IntPtr.Zero,
            ref IShellFolder_Guid,
          out comObject);
        if (!Success(HResult) || comObject == null) {
          throw new Shell32Exception(HResult,
            "BindToObject (ShellFolder) failed for folder " + strFolder);
        }

        ShellFolder = (IShellFolder)comObject;
        // This returns before the file is parsed, and ShellFolder is still released by the finally
        // block.
        if (IsFolder)
          return PidlFolder;

        PidlFileSplitter = 0;
        PidlFileAttribute = 0;
        HResult = ShellFolder.ParseDisplayName(IntPtr.Zero, 0,
            strFile, ref PidlFileSplitter, out PidlFile, ref PidlFileAttribute);

        if (!Success(HResult) || PidlFile == IntPtr.Zero) {
          throw new Shell32Exception(HResult,
            "ParseDisplayName failed for file " + strFile);
        }

        return PidlFile;
      }
      finally {
        // Only the interfaces are released here; ID lists are left to the caller.
        if (ShellParent != null) {
          Marshal.ReleaseComObject(ShellParent);
          ShellParent = null;
        }

        if (ShellFolder != null) {
          Marshal.ReleaseComObject(ShellFolder);
          ShellFolder = null;
        }
      }
    }

    public static Bitmap ExtractFromFile(string path, Size size, uint bppDepth) {
      uint HResult;
      int PidlFolderSplitter, PidlFileSplitter;
      uint PidlFolderAttribute, PidlFileAttribute;
      uint MyUnknown;
      string strLocation;
      uint offset, Flags;
      IntPtr PidlFolder = IntPtr.Zero;
      IntPtr PidlFile = IntPtr.Zero;
      IntPtr HBitmap;
      Bitmap ReturnBitmap = null;

      IShellFolder ShellParent = null, ShellFolder = null;
      IExtractImage ExtractImage = null;
      Guid IShellFolder_Guid = typeof(IShellFolder).GUID;
      Guid IExtractImage_Guid = typeof(IExtractImage).GUID;
      object comObject = null;

      string strFolder = Path.GetDirectoryName(path);
      string strFile = Path.GetFileName(path);

      try {
        HResult = Shell32.SHGetDesktopFolder(out ShellParent);
        if (!Success(HResult)) {
          throw new Shell32Exception(HResult,
            "SHGetDesktopFolder failed.");
        }

        PidlFolderSplitter = 0;
        PidlFolderAttribute = 0;
        HResult = ShellParent.ParseDisplayName(IntPtr.Zero, 0,
            strFolder, ref PidlFolderSplitter, out PidlFolder, ref PidlFolderAttribute);

        if (!Success(HResult) || PidlFolder == IntPtr.Zero) {
          throw new Shell32Exception(HResult,
            "ParseDisplayName failed for folder " + strFolder);
        }

        HResult = ShellParent.BindToObject(PidlFolder, IntPtr.Zero,
            ref IShellFolder_Guid,
          out comObject);
        if (!Success(HResult) || comObject == null) {
          throw new Shell32Exception(HResult,
            "BindToObject (ShellFolder) failed for folder " + strFolder);
        }

        ShellFolder = (IShellFolder)comObject;
        PidlFileSplitter = 0;
        PidlFileAttribute = 0;
        HResult = ShellFolder.ParseDisplayName(IntPtr.Zero, 0,
            strFile, ref PidlFileSplitter, out PidlFile, ref PidlFileAttribute);

        if (!Success(HResult) || PidlFile == IntPtr.Zero) {
          throw new Shell32Exception(HResult,
            "ParseDisplayName failed for file " + strFile);
        }

        MyUnknown = 0;
        // Requests IExtractImage for exactly one item, the file's relative ID list.
        HResult = ShellFolder.GetUIObjectOf(IntPtr.Zero, 1, new IntPtr[] { PidlFile },
          ref IExtractImage_Guid, ref MyUnknown, out comObject);
        if (!Success(HResult) || comObject == null) {
          throw new Shell32Exception(HResult,
            "GetUIObjectOf (ExtractImage) failed for file " + strFile);
        }

        ExtractImage = (IExtractImage)comObject;
        // The location string is an out parameter with a declared buffer size of 1, and the value
        // it returns is not used afterwards.
        strLocation = new String(' ', 1);
        offset = 0;
        // The flags are converted to the uint the interface takes, and the extractor may change
        // them on return.
        Flags = Convert.ToUInt32(IEIFLAG.SCREEN | IEIFLAG.QUALITY);

        // size is passed by ref, so the extractor can change this method's copy of the requested
        // Size.
        HResult = ExtractImage.GetLocation(out strLocation, 1,
            ref offset, ref size, bppDepth, ref Flags);
        if (!Success(HResult)) {
          throw new Shell32Exception(HResult,
            "GetLocation failed for file " + strFile);
        }

        HBitmap = IntPtr.Zero;
        HResult = ExtractImage.Extract(out HBitmap);
        // S_FALSE (1) is accepted here alongside S_OK.
        if (!Success(HResult) && HResult != 1) {
          throw new Shell32Exception(HResult,
            "Extract failed for file " + strFile);
        }

        // FromHbitmap copies the GDI bitmap, so the native handle can be deleted right away and
        // the managed Bitmap stays valid.
        ReturnBitmap = Bitmap.FromHbitmap(HBitmap);
        DeleteObject(HBitmap);
        return ReturnBitmap;
      }
      catch (COMException e) {
        // Only this one COM error code becomes a null result. Any other COMException propagates,
        // and Shell32Exception is not caught here.
        if (e.ErrorCode != ERROR_INVALID_CLIPBOARD_FORMAT) {
          throw e;
        }
        return null;
      }
      finally {
        if (ShellParent != null) {
          Marshal.ReleaseComObject(ShellParent);
          ShellParent = null;
        }

        if (ShellFolder != null) {
          Marshal.ReleaseComObject(ShellFolder);
          ShellFolder = null;
        }

        if (ExtractImage != null) {
          Marshal.ReleaseComObject(ExtractImage);
          ExtractImage = null;
        }

        // ID lists from ParseDisplayName come from the COM task allocator, hence FreeCoTaskMem.
        if (PidlFile != IntPtr.Zero) {
          Marshal.FreeCoTaskMem(PidlFile);
          PidlFile = IntPtr.Zero;
        }

        if (PidlFolder != IntPtr.Zero) {
          Marshal.FreeCoTaskMem(PidlFolder);
          PidlFolder = IntPtr.Zero;
        }
      }
    }

    public static Bitmap ExtractFromUrl(string url, Size size, uint bppDepth) {
      // A null, empty or whitespace-only URL is rejected before any file is created.
      if (url == null || url.Trim() == String.Empty) {
        throw new ArgumentException("Url cannot be empty.");
      }

      // Create temporary .url shortcut file
      string strTempFile = Path.GetTempFileName();
      // GetTempFileName has already created an empty file. It is renamed with ".url" appended so
      // the shell treats it as an Internet shortcut.
      string strTempUrlFile = strTempFile + ".url";
      StreamWriter sw = null;

      try {
        File.Move(strTempFile, strTempUrlFile);
        sw = File.CreateText(strTempUrlFile);
        // The body is a minimal Internet shortcut: one section header and one URL line.
        sw.Write("[InternetShortcut]\nURL=" + url + "\n");
      }
      catch {
        // Any failure while renaming or writing the file surfaces as this one exception type.
        throw new ApplicationException("Could not create temporary file.");
      }
      finally {
        if (sw != null) {
          sw.Flush();
          sw.Close();
        }
      }

      // The shortcut exists only for this call and is deleted once the thumbnail has been
      // produced.
      Bitmap ImageFromUrl = ExtractFromFile(strTempUrlFile, size, bppDepth);
      Stuff.FileDelete(strTempUrlFile);
      return ImageFromUrl;
    }

    #endregion

    /// <summary>
    /// Frees the GDI bitmap handle after its pixels have been copied.
    /// </summary>
    [DllImport("Gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// unchecked stores the HRESULT, which is above int.MaxValue when read as unsigned, as the
    /// negative int that COMException.ErrorCode reports.
    /// </summary>
    private const int ERROR_INVALID_CLIPBOARD_FORMAT = unchecked((int)0x8004006A);
  }
}
