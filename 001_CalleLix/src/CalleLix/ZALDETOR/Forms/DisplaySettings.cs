/*
 * Reads and changes the resolution of the current display through the Win32 EnumDisplaySettings
 * and ChangeDisplaySettings calls. SetResolution first fills a DEVMODE with the active mode,
 * overwrites only its width and height, and submits it with the given flags, so the mode's other
 * settings are passed back unchanged. Both methods throw ZaldetorException when the active mode
 * can't be read.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CalleLix.ZALDETOR.Forms
{
  public sealed class DisplaySettings
  {
    public const int ENUM_CURRENT_SETTINGS = -1;

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettings")]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettings")]
    private static extern ChangeDisplaySettingsResult ChangeDisplaySettings(ref DEVMODE devMode, ChangeDisplayFlags flags);

    private DisplaySettings()
    {
    }

    /// <summary>
    /// The API needs dmSize set to the structure's marshalled size before the call. The two strings
    /// are pre-filled to the 32 characters their ByValTStr fields hold.
    /// </summary>
    private static DEVMODE CreateDevMode()
    {
      DEVMODE dm = new DEVMODE();
      dm.dmDeviceName = new string(new char[32]);
      dm.dmFormName = new string(new char[32]);
      dm.dmSize = (short)Marshal.SizeOf(dm);
      return dm;
    }

    public static Size GetResolution()
    {
      DEVMODE dm = CreateDevMode();
      // A null device name selects the current display, and ENUM_CURRENT_SETTINGS asks for its
      // active mode rather than an entry from the mode list.
      if (EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm))
      {
        return new Size(dm.dmPelsWidth, dm.dmPelsHeight);
      }
      throw new ZaldetorException("SetResolution::EnumDisplaySettings failure!");
    }

    public static ChangeDisplaySettingsResult SetResolution(Size s, ChangeDisplayFlags flags)
    {
      DEVMODE dm = CreateDevMode();
      if (EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm))
      {
        dm.dmPelsWidth = s.Width;
        dm.dmPelsHeight = s.Height;
        // The result code is returned rather than thrown, so callers must check it for SUCCESSFUL
        // or RESTART.
        ChangeDisplaySettingsResult rc = ChangeDisplaySettings(ref dm, flags);
        return rc;
      }
      throw new ZaldetorException("SetResolution::EnumDisplaySettings failure!");
    }

    [Flags]
    public enum ChangeDisplayFlags : uint
    {
      NONE = 0,
      UPDATEREGISTRY = 1,
      TEST = 2,
      FULLSCREEN = 4,
      GLOBAL = 8,
      SET_PRIMARY = 16,
      VIDEOPARAMETERS = 32,
      RESET = 1073741824,
      NORESET = 268435456,
    }

    public enum ChangeDisplaySettingsResult : int
    {
      SUCCESSFUL = 0,
      RESTART = 1,
      FAILED = -1,
      BADMODE = -2,
      NOTUPDATED = -3,
      BADFLAGS = -4,
      BADPARAM = -5,
      BADDUALVIEW = -6,
    }

    /// <summary>
    /// Passed by reference to native code, so field order and sizes must match the native DEVMODE
    /// layout.
    /// </summary>
    private struct DEVMODE
    {
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string dmDeviceName;
      public short dmSpecVersion;
      public short dmDriverVersion;
      public short dmSize;
      public short dmDriverExtra;
      public int dmFields;
      public short dmOrientation;
      public short dmPaperSize;
      public short dmPaperLength;
      public short dmPaperWidth;
      public short dmScale;
      public short dmCopies;
      public short dmDefaultSource;
      public short dmPrintQuality;
      public short dmColor;
      public short dmDuplex;
      public short dmYResolution;
      public short dmTTOption;
      public short dmCollate;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string dmFormName;
      public short dmLogPixels;
      public short dmBitsPerPel;
      public int dmPelsWidth;
      public int dmPelsHeight;
      public int dmDisplayFlags;
      public int dmDisplayFrequency;
      public int dmICMMethod;
      public int dmICMIntent;
      public int dmMediaType;
      public int dmDitherType;
      public int dmReserved1;
      public int dmReserved2;
      public int dmPanningWidth;
      public int dmPanningHeight;
    }
  }
}
