using System;
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
  // SKELETON: replaced by the real implementation
  public static class Refactor
  {
    public static string UpdateValue(string value, IDictionary<string, string> map) { throw new NotImplementedException(); }
    public static void UpdateProcedureBody(MetaTextLine root, IDictionary<string, string> map) { throw new NotImplementedException(); }
    public static string QueryNextSectionIndex(MetaTextLine parent) { throw new NotImplementedException(); }
    public static string MakeVariableName(string name) { throw new NotImplementedException(); }
    public static string Replace(string text, string what, string with) { throw new NotImplementedException(); }
  }
}
