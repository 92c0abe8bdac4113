using System;
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Core
{
  // SKELETON: replaced by the real implementation
  public static class H
  {
    public static IEnumerable<string> FindActivatorsInSection(MetaTextLine section) { throw new NotImplementedException(); }
    public static List<MetaTextLine> FindActivatorNodesInSection(MetaTextLine section) { throw new NotImplementedException(); }
    public static bool IsKeyword(this string key) { throw new NotImplementedException(); }
    public static bool IsRegister(this string s) { throw new NotImplementedException(); }
    public static bool IsLocalVariable(string s) { throw new NotImplementedException(); }
    public static bool IsInterpolatedString(string s) { throw new NotImplementedException(); }
    public static string MakeGlobalVariableName(string name) { throw new NotImplementedException(); }
    public static string[] ParseInstructions(string args) { throw new NotImplementedException(); }
    public static FunctionCall ParseFunctionCall(string lambda) { throw new NotImplementedException(); }

    public static class Registers
    {
      public const string Self = "$Z";
    }
  }

  public class FunctionCall
  {
    public string Function { get; set; }
    public IList<string> Arguments { get; set; }
  }

  public class MessagesSegment
  {
    public int RegisterMessage(MetaTextLine msg) { throw new NotImplementedException(); }
    public string DumpSegment() { throw new NotImplementedException(); }
  }

  public static class HexString
  {
    public static bool IsHexString(string s) { throw new NotImplementedException(); }
  }

  public class DslTemplate
  {
    public static DslTemplate Load(string path) { throw new NotImplementedException(); }
    public static void Merge(MetaTextLine target, MetaTextLine source) { throw new NotImplementedException(); }
    public bool IsApplicable(MetaTextLine node, IDictionary<string, IList<string>> globalVariableTypes) { throw new NotImplementedException(); }
    public bool Transform(MetaTextLine node, MetaTextLine next) { throw new NotImplementedException(); }
  }
}
