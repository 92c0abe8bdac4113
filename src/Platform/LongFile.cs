using System.IO;
using System.Text;

namespace Zalnovel.Platform
{
  /// <summary>
  /// File operations that accept long paths. The .NET runtime handles long paths itself, so these
  /// behave exactly as <see cref="File"/> does and throw IOException on failure.
  /// </summary>
  public static class LongFile
  {
    #region Public Methods

    /// <summary>Copies src to dst; fails if dst exists.</summary>
    public static void Copy(string src, string dst)
    {
      File.Copy(src, dst);
    }

    public static void Copy(string src, string dst, bool overwrite)
    {
      File.Copy(src, dst, overwrite);
    }

    public static void WriteAllBytes(string path, byte[] bytes)
    {
      File.WriteAllBytes(path, bytes);
    }

    public static void WriteAllText(string path, string text, Encoding encoding)
    {
      File.WriteAllText(path, text, encoding);
    }

    #endregion
  }
}
