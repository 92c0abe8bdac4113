using System;
using System.Collections.Generic;

namespace Zalnovel.Model
{
  // SKELETON: replaced by the real implementation
  public static class MetaText
  {
    public static bool IsLambda(this string s) { throw new NotImplementedException(); }
    public static bool IsString(this string s) { throw new NotImplementedException(); }
    public static bool IsExpression(this string s) { throw new NotImplementedException(); }
    public static bool IsIndexAccessExpression(this string s) { throw new NotImplementedException(); }
    public static bool IsChar(this string s) { throw new NotImplementedException(); }
    public static string UnpackChar(this string s) { throw new NotImplementedException(); }
    public static bool IsBool(string s) { throw new NotImplementedException(); }
    public static bool IsByteVector(string s) { throw new NotImplementedException(); }
    public static bool IsVariable(string s) { throw new NotImplementedException(); }
    public static string UnwindString(string s) { throw new NotImplementedException(); }
    public static string UnwindExpression(string s) { throw new NotImplementedException(); }
    public static IEnumerable<string> ParseArray(string s) { throw new NotImplementedException(); }
  }
}
