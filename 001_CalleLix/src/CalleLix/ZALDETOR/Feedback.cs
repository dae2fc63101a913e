namespace CalleLix.ZALDETOR
{
  using System;
  using System.Windows.Forms;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Thin wrappers over Win32 calls for beeps, sounds, window flashing and key state.
  /// </summary>
  public sealed class Feedback
  {
    [DllImport("user32.dll")]
    public static extern bool FlashWindow(int hwnd, bool Invert);

    public static bool FlashWindow(IWin32Window wind, bool Invert)
    {
      return FlashWindow(wind.Handle.ToInt32(), Invert);
    }

    public enum MessageBeepType
    {
      /// <summary>
      /// Cast to uint, -1 becomes 0xFFFFFFFF, the value MessageBeep takes for the simple speaker
      /// beep.
      /// </summary>
      StandardBeep=-1,
      SystemAsterisk=0x40,
      SystemExclamation=0x30,
      SystemHand=0x10,
      SystemQuestion=0x20,
      SystemDefault=0,
      Default=SystemDefault
    }

    [DllImport("user32.dll")]
    static extern bool MessageBeep(uint uType);

    public static bool MessageBeep(MessageBeepType mbt)
    {
      return MessageBeep((uint)mbt);
    }
    
    [DllImport("winmm.dll")]
    private static extern bool PlaySound(string Sound, int hmodule, uint fdwSound);
    /// <summary>
    /// The values match the winmm PlaySound constants, so combined flags can be passed straight
    /// through.
    /// </summary>
    [Flags]
    public enum PlaySoundOptions : uint
    {
      SND_SYNC = 0x0000,  /* play synchronously (default) */
      SND_ASYNC = 0x0001,  /* play asynchronously */
      SND_NODEFAULT = 0x0002,  /* silence (!default) if sound not found */
      SND_MEMORY = 0x0004,  /* pszSound points to a memory file */
      SND_LOOP = 0x0008,  /* loop the sound until next sndPlaySound */
      SND_NOSTOP = 0x0010,  /* don't stop any currently playing sound */
      SND_NOWAIT = 0x00002000, /* don't wait if the driver is busy */
      SND_ALIAS = 0x00010000, /* name is a registry alias */
      SND_ALIAS_ID = 0x00110000, /* alias is a predefined ID */
      SND_FILENAME = 0x00020000, /* name is file name */
      SND_RESOURCE = 0x00040004,  /* name is resource name or atom */
      SND_PURGE = 0x0040,  /* purge non-static events for task */
      SND_APPLICATION = 0x0080,  /* look for application specific association */
    };
    
    public static bool PlaySound(string Sound, PlaySoundOptions options)
    {
      return PlaySound(Sound, 0, (uint)options);
    }

    /// <summary>
    /// Passing a null sound name stops any sound that is currently playing.
    /// </summary>
    public static bool PlaySoundCancel()
    {
      return PlaySound(null, PlaySoundOptions.SND_ASYNC);
    }

    [DllImport("user32.dll")]
    private static extern ushort GetAsyncKeyState(int uType);

    public static bool IsKeyDown(Keys key)
    {
      ushort rc = GetAsyncKeyState((int)key);
      // Bit 0x8000 of the result is set while the key is held down.
      return (rc & 0xC000) != 0;
    }

    private Feedback() {}
  }
}
