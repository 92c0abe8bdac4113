using System;
using System.Linq;

namespace Zalnovel.Core
{
  public static class HexString
  {
    #region Public Methods

    /// <summary>
    /// True when s is non-empty and every character is a hex digit (either case). The length may
    /// be odd.
    /// </summary>
    public static bool IsHexString(string s)
    {
      return !string.IsNullOrEmpty(s) && s.All(Uri.IsHexDigit);
    }

    #endregion
  }
}
