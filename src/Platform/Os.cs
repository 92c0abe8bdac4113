using System;

namespace Zalnovel.Platform
{
  public static class Os
  {
    #region Properties

    /// <summary>True when running on Linux (macOS gives false).</summary>
    public static bool IsLinux
    {
      get { return OperatingSystem.IsLinux(); }
    }

    #endregion
  }
}
