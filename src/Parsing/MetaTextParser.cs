using System;
using Zalnovel.Diagnostics;
using Zalnovel.Model;

namespace Zalnovel.Parsing
{
  // SKELETON: replaced by the real implementation
  public static class MetaTextParser
  {
    public static MetaTextLine ParseFile(string path) { throw new NotImplementedException(); }
    public static MetaTextLine ParseFile(string path, Terminator terminator) { throw new NotImplementedException(); }
  }
}
