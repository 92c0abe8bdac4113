using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
  /// <summary>
  /// Text substitutions over values and trees, and section numbering.
  /// </summary>
  public static class Refactor
  {
    #region Public Methods

    /// <summary>
    /// Replaces every occurrence of a map key in value by its mapped value, longest keys first,
    /// in one left-to-right pass (replaced text is not searched again). Matching is token-aware:
    /// a key that ends in a letter, digit or '_' does not match when the next character is one
    /// too, and a key that starts with one does not match after one. So "?activator.Code" is
    /// found in "&lt;Add:?activator.Code,1&gt;" and "?activator.Code.Low" but not in
    /// "?activator.CodeX".
    /// </summary>
    public static string UpdateValue(string value, IDictionary<string, string> map)
    {
      if (string.IsNullOrEmpty(value))
        return value;
      var keys = map.Keys.Where(k => !string.IsNullOrEmpty(k)).OrderByDescending(k => k.Length).ToList();
      if (keys.Count == 0)
        return value;
      var result = new StringBuilder();
      var i = 0;
      while (i < value.Length)
      {
        var key = keys.FirstOrDefault(k => IsTokenAt(value, i, k));
        if (key != null)
        {
          result.Append(map[key]);
          i += key.Length;
        }
        else
        {
          result.Append(value[i]);
          i++;
        }
      }
      return result.ToString();
    }

    /// <summary>
    /// Applies UpdateValue to the Key and KeyValue of root and of every node below it.
    /// </summary>
    public static void UpdateProcedureBody(MetaTextLine root, IDictionary<string, string> map)
    {
      root.Key = UpdateValue(root.Key, map);
      root.KeyValue = UpdateValue(root.KeyValue, map);
      foreach (var child in root.Nodes)
        UpdateProcedureBody(child, map);
    }

    /// <summary>
    /// The next free number among parent's numeric child keys: the largest one plus one,
    /// zero-padded to the widest numeric key ("00", "01" give "02"). Other keys such as Default
    /// are ignored; with no numeric key the result is "0".
    /// </summary>
    public static string QueryNextSectionIndex(MetaTextLine parent)
    {
      var numbers = parent.Nodes.Select(n => n.Key).Where(k => k.Length > 0 && k.All(char.IsAsciiDigit)).ToList();
      if (numbers.Count == 0)
        return "0";
      var next = numbers.Max(k => long.Parse(k, CultureInfo.InvariantCulture)) + 1;
      return next.ToString(CultureInfo.InvariantCulture).PadLeft(numbers.Max(k => k.Length), '0');
    }

    /// <summary>
    /// Wraps a bare name as "&lt;name&gt;"; bracketed names, "?x" and "$x" are returned unchanged.
    /// </summary>
    public static string MakeVariableName(string name)
    {
      return H.MakeGlobalVariableName(name);
    }

    /// <summary>
    /// Replaces the occurrences of what in text by with, token-aware as in UpdateValue.
    /// </summary>
    public static string Replace(string text, string what, string with)
    {
      return UpdateValue(text, new Dictionary<string, string> { { what, with } });
    }

    #endregion

    #region Private Methods

    private static bool IsIdentifierChar(char c)
    {
      return char.IsLetterOrDigit(c) || c == '_';
    }

    private static bool IsTokenAt(string text, int index, string key)
    {
      if (index + key.Length > text.Length || string.CompareOrdinal(text, index, key, 0, key.Length) != 0)
        return false;
      var end = index + key.Length;
      if (IsIdentifierChar(key[key.Length - 1]) && end < text.Length && IsIdentifierChar(text[end]))
        return false;
      if (IsIdentifierChar(key[0]) && index > 0 && IsIdentifierChar(text[index - 1]))
        return false;
      return true;
    }

    #endregion
  }
}
