using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;

namespace Zalnovel.Core
{
  /// <summary>
  /// Helpers of the handler language: reserved words, registers, variables, and the splitting of
  /// lambda text such as "&lt;Name:a,b&gt;" into its parts.
  /// </summary>
  public static class H
  {
    #region Registers

    public static class Registers
    {
      /// <summary>The register that names the machine itself in a Send.</summary>
      public const string Self = "$Z";
    }

    #endregion

    #region Fields

    // The reserved section words, compared exactly and case-sensitively.
    private static readonly HashSet<string> FKeywords = new HashSet<string>
    {
      "Send", "Raise", "Set", "Store", "Continue", "Invoke", "Receive", "Verify", "Await",
      "Select", "SetTo", "IsSet", "IsNotSet", "Default", "Ignore", "On", "Answer", "Try",
      "Except", "Call"
    };

    #endregion

    #region Public Methods

    /// <summary>
    /// The distinct keys of the section's activator nodes, in child order.
    /// </summary>
    public static IEnumerable<string> FindActivatorsInSection(MetaTextLine section)
    {
      return FindActivatorNodesInSection(section).Select(n => n.Key).Distinct().ToList();
    }

    /// <summary>
    /// The section's non-keyword children (the nodes themselves), in child order, in a new list.
    /// </summary>
    public static List<MetaTextLine> FindActivatorNodesInSection(MetaTextLine section)
    {
      return section.Nodes.Where(n => !n.Key.IsKeyword()).ToList();
    }

    /// <summary>
    /// True when key is a reserved section word such as Send or Verify. "Ask.Default", "True" and
    /// step numbers are not keywords.
    /// </summary>
    public static bool IsKeyword(this string key)
    {
      return FKeywords.Contains(key);
    }

    /// <summary>
    /// True for "$" followed by exactly one character, e.g. "$A" or "$Z". "$0A0B" is a hex constant.
    /// </summary>
    public static bool IsRegister(this string s)
    {
      return s != null && s.Length == 2 && s[0] == '$';
    }

    /// <summary>
    /// True for a local variable "?name". The event references "?activator" and "?event", with or
    /// without a field, are not local variables.
    /// </summary>
    public static bool IsLocalVariable(string s)
    {
      if (s == null || s.Length < 2 || s[0] != '?')
        return false;
      return !IsEventReference(s, "?activator") && !IsEventReference(s, "?event");
    }

    /// <summary>
    /// True for an interpolated string $"...".
    /// </summary>
    public static bool IsInterpolatedString(string s)
    {
      return s != null && s.Length >= 3 && s.StartsWith("$\"") && s.EndsWith("\"");
    }

    /// <summary>
    /// Wraps a bare name as a global "&lt;name&gt;". Bracketed names, locals "?x" and registers "$x"
    /// are returned unchanged.
    /// </summary>
    public static string MakeGlobalVariableName(string name)
    {
      if (name.StartsWith("<") && name.EndsWith(">"))
        return name;
      if (name.StartsWith("?") || name.StartsWith("$"))
        return name;
      return "<" + name + ">";
    }

    /// <summary>
    /// Splits the argument text of a lambda at its top-level commas. Commas inside nested
    /// "&lt;...&gt;", "{...}", double-quoted strings and char literals ',' do not split; ( ) and
    /// [ ] are plain characters, so "[1,5]" gives "[1" and "5]". Items are trimmed, empty items
    /// are kept as "", and empty or blank input gives an empty array.
    /// </summary>
    public static string[] ParseInstructions(string args)
    {
      if (string.IsNullOrWhiteSpace(args))
        return new string[0];
      var items = new List<string>();
      var start = 0;
      var depth = 0;
      for (var i = 0; i < args.Length; i++)
      {
        var c = args[i];
        if (c == '"')
          i = MetaText.SkipString(args, i);
        else if (c == '\'' && i + 2 < args.Length && args[i + 2] == '\'')
          i += 2;
        else if (c == '<' || c == '{')
          depth++;
        else if ((c == '>' || c == '}') && depth > 0)
          depth--;
        else if (c == ',' && depth == 0)
        {
          items.Add(args.Substring(start, i - start).Trim());
          start = i + 1;
        }
      }
      items.Add(args.Substring(start).Trim());
      return items.ToArray();
    }

    /// <summary>
    /// Splits "&lt;Name:args&gt;" into Function = Name (everything up to the first top-level ':')
    /// and its arguments. "&lt;Name&gt;" gives Name with no arguments. Returns null when lambda is
    /// not wrapped in angle brackets.
    /// </summary>
    public static FunctionCall ParseFunctionCall(string lambda)
    {
      var s = lambda.Trim();
      if (s.Length < 2 || s[0] != '<' || s[s.Length - 1] != '>')
        return null;
      var inner = s.Substring(1, s.Length - 2);
      var colon = MetaText.FindSplit(inner);
      if (colon < 0)
        return new FunctionCall { Function = inner.Trim(), Arguments = new List<string>() };
      return new FunctionCall
      {
        Function = inner.Substring(0, colon).Trim(),
        Arguments = new List<string>(ParseInstructions(inner.Substring(colon + 1)))
      };
    }

    #endregion

    #region Private Methods

    private static bool IsEventReference(string s, string name)
    {
      return s == name || s.StartsWith(name + ".");
    }

    #endregion
  }
}
