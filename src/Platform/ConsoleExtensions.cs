/*
 * Changes the Windows console font face through kernel32. The current font info is read into a
 * marshalled struct, only the face name is replaced, and the struct is written back, so size and
 * weight stay. Other systems and redirected output return at once, and any exception is swallowed.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalnovel.Platform
{
  public static class ConsoleExtensions
  {
    #region Public Methods

    /// <summary>
    /// Sets the font face of a Windows console, keeping the current size. Does nothing anywhere
    /// else (other systems, redirected output) and never throws.
    /// </summary>
    public static void SetConsoleFont(string face)
    {
      if (!OperatingSystem.IsWindows() || Console.IsOutputRedirected)
        return;
      try
      {
        var handle = GetStdHandle(StdOutputHandle);
        var info = new ConsoleFontInfoEx();
        // Size must hold the struct's marshalled byte size before the read, because the native
        // call relies on it.
        info.Size = (uint) Marshal.SizeOf<ConsoleFontInfoEx>();
        // If the read fails, nothing is written, so a partly filled struct is never applied.
        if (!GetCurrentConsoleFontEx(handle, false, ref info))
          return;
        // The face is copied into a fixed 32-character buffer on marshalling.
        info.FaceName = face;
        SetCurrentConsoleFontEx(handle, false, ref info);
      }
      catch (Exception)
      {
        // no console font to set
      }
    }

    #endregion

    #region Native

    private const int StdOutputHandle = -11;

    /// <summary>
    /// Sequential Unicode layout matches the native font-info field order, with FaceName inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ConsoleFontInfoEx
    {
      public uint Size;
      public uint Font;
      public short FontWidth;
      public short FontHeight;
      public int FontFamily;
      public int FontWeight;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string FaceName;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetCurrentConsoleFontEx(IntPtr output, bool maximumWindow, ref ConsoleFontInfoEx info);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetCurrentConsoleFontEx(IntPtr output, bool maximumWindow, ref ConsoleFontInfoEx info);

    #endregion
  }
}
