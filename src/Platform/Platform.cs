using System;
using System.Text;

namespace Zalnovel.Platform
{
  // SKELETON: replaced by the real implementation
  public static class CommandLineArgumentsParser
  {
    public static T ParseArguments<T>(string[] args) where T : class, new() { throw new NotImplementedException(); }
    public static void PrintDocumentation<T>(string exeName) { throw new NotImplementedException(); }
  }

  public static class ConsoleExtensions
  {
    public static void SetConsoleFont(string face) { }
  }

  public static class Os
  {
    public static bool IsLinux { get { throw new NotImplementedException(); } }
  }

  public static class LongFile
  {
    public static void Copy(string src, string dst) { throw new NotImplementedException(); }
    public static void Copy(string src, string dst, bool overwrite) { throw new NotImplementedException(); }
    public static void WriteAllBytes(string path, byte[] bytes) { throw new NotImplementedException(); }
    public static void WriteAllText(string path, string text, Encoding encoding) { throw new NotImplementedException(); }
  }

  public static class Tool
  {
    public static void Execute(string exe, string args) { throw new NotImplementedException(); }
  }
}
