using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Zalnovel.Model
{
  /// <summary>
  /// Classifies and unpacks the value forms of MetaText: strings "...", expressions &lt;...&gt;,
  /// lambdas &lt;Name:args&gt;, byte vectors {0x0A,0x0B}, char literals 'x', arrays [a,b].
  /// </summary>
  public static class MetaText
  {
    #region Constructors

    static MetaText()
    {
      // UnpackChar needs code page 1251.
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// True for &lt;Name:args&gt;: an expression with a non-empty head before a ':' at the
    /// first nesting level of the outer brackets.
    /// </summary>
    public static bool IsLambda(this string s)
    {
      var t = s.Trim();
      if (!IsExpression(t))
        return false;
      var depth = 1;
      for (var i = 1; i < t.Length; i++)
      {
        var c = t[i];
        switch (c)
        {
          case '"':
            i = SkipString(t, i);
            break;
          case '<':
            depth++;
            break;
          case '>':
            if (--depth == 0)
              return false;
            break;
          case ':':
            if (depth == 1)
              return t.Substring(1, i - 1).Trim().Length > 0;
            break;
        }
      }
      return false;
    }

    /// <summary>
    /// True for a double-quoted literal.
    /// </summary>
    public static bool IsString(this string s)
    {
      var t = s.Trim();
      return t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"';
    }

    /// <summary>
    /// True for anything wrapped in &lt;...&gt;: lambdas, globals &lt;Name&gt;, typed constants
    /// &lt;int.5&gt;.
    /// </summary>
    public static bool IsExpression(this string s)
    {
      var t = s.Trim();
      return t.Length >= 2 && t[0] == '<' && t[t.Length - 1] == '>';
    }

    /// <summary>
    /// True for name[expr] (the '[' not at the start).
    /// </summary>
    public static bool IsIndexAccessExpression(this string s)
    {
      return s.IndexOf('[') > 0 && s.EndsWith("]", StringComparison.Ordinal);
    }

    /// <summary>
    /// True for a char literal 'x'.
    /// </summary>
    public static bool IsChar(this string s)
    {
      var t = s.Trim();
      return t.Length == 3 && t[0] == '\'' && t[2] == '\'';
    }

    /// <summary>
    /// The code of a char literal in code page 1251, in decimal ("'A'" gives "65").
    /// </summary>
    public static string UnpackChar(this string s)
    {
      var t = s.Trim();
      var bytes = Encoding.GetEncoding(1251).GetBytes(t.Substring(1, 1));
      return bytes[0].ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True for True/False in any case.
    /// </summary>
    public static bool IsBool(string s)
    {
      var t = s.Trim();
      return string.Equals(t, "True", StringComparison.OrdinalIgnoreCase)
        || string.Equals(t, "False", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for {0x0A,0x0B}: braces around comma-separated hex bytes (possibly none).
    /// </summary>
    public static bool IsByteVector(string s)
    {
      var t = s.Trim();
      if (t.Length < 2 || t[0] != '{' || t[t.Length - 1] != '}')
        return false;
      var inner = t.Substring(1, t.Length - 2).Trim();
      if (inner.Length == 0)
        return true;
      foreach (var item in inner.Split(','))
      {
        if (!IsHexByte(item.Trim()))
          return false;
      }
      return true;
    }

    /// <summary>
    /// True for a global in variable form, &lt;Name&gt;: an expression that is not a lambda,
    /// with no nesting, colons, quotes, commas or whitespace inside.
    /// </summary>
    public static bool IsVariable(string s)
    {
      var t = s.Trim();
      if (!IsExpression(t) || IsLambda(t))
        return false;
      var inner = t.Substring(1, t.Length - 2);
      if (inner.Length == 0)
        return false;
      foreach (var c in inner)
      {
        if (c == '<' || c == '>' || c == ':' || c == ',' || c == '"' || char.IsWhiteSpace(c))
          return false;
      }
      return true;
    }

    /// <summary>
    /// The content of a quoted string with \" \\ \n \r \t unescaped; other input trimmed.
    /// </summary>
    public static string UnwindString(string s)
    {
      var t = s.Trim();
      if (!IsString(t))
        return t;
      var inner = t.Substring(1, t.Length - 2);
      var builder = new StringBuilder(inner.Length);
      for (var i = 0; i < inner.Length; i++)
      {
        var c = inner[i];
        if (c == '\\' && i + 1 < inner.Length)
        {
          var e = inner[++i];
          switch (e)
          {
            case '"':
            case '\\':
              builder.Append(e);
              break;
            case 'n':
              builder.Append('\n');
              break;
            case 'r':
              builder.Append('\r');
              break;
            case 't':
              builder.Append('\t');
              break;
            default:
              builder.Append(c).Append(e);
              break;
          }
        }
        else
          builder.Append(c);
      }
      return builder.ToString();
    }

    /// <summary>
    /// The inside of &lt;...&gt; ("&lt;Counter&gt;" gives "Counter"); other input unchanged.
    /// </summary>
    public static string UnwindExpression(string s)
    {
      var t = s.Trim();
      if (!IsExpression(t))
        return s;
      return t.Substring(1, t.Length - 2);
    }

    /// <summary>
    /// Splits "[a, "b,c", &lt;F:x,y&gt;]" into its items at top-level commas (outside quotes and
    /// brackets). One pair of surrounding [], {} or () is removed; items are trimmed, quotes kept.
    /// </summary>
    public static IEnumerable<string> ParseArray(string s)
    {
      var t = s.Trim();
      if (t.Length >= 2 && IsPair(t[0], t[t.Length - 1]))
        t = t.Substring(1, t.Length - 2).Trim();
      var result = new List<string>();
      if (t.Length == 0)
        return result;
      var depth = 0;
      var start = 0;
      for (var i = 0; i < t.Length; i++)
      {
        var c = t[i];
        switch (c)
        {
          case '"':
            i = SkipString(t, i);
            break;
          case '<':
          case '[':
          case '{':
          case '(':
            depth++;
            break;
          case '>':
          case ']':
          case '}':
          case ')':
            if (depth > 0)
              depth--;
            break;
          case ',':
            if (depth == 0)
            {
              result.Add(t.Substring(start, i - start).Trim());
              start = i + 1;
            }
            break;
        }
      }
      result.Add(t.Substring(start).Trim());
      return result;
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Index of the first ':' outside double quotes and outside &lt;...&gt; nesting, or -1: the
    /// split rule of a line "Key : KeyValue".
    /// </summary>
    internal static int FindSplit(string text)
    {
      var depth = 0;
      for (var i = 0; i < text.Length; i++)
      {
        var c = text[i];
        if (c == '"')
          i = SkipString(text, i);
        else if (c == '<')
          depth++;
        else if (c == '>' && depth > 0)
          depth--;
        else if (c == ':' && depth == 0)
          return i;
      }
      return -1;
    }

    /// <summary>
    /// Returns the index of the closing quote of the string that opens at start (or the last
    /// index when it is not closed). A backslash escapes the next character.
    /// </summary>
    internal static int SkipString(string s, int start)
    {
      for (var i = start + 1; i < s.Length; i++)
      {
        if (s[i] == '\\')
          i++;
        else if (s[i] == '"')
          return i;
      }
      return s.Length - 1;
    }

    #endregion

    #region Private Methods

    private static bool IsHexByte(string item)
    {
      if (item.Length < 3 || item.Length > 4 || item[0] != '0' || (item[1] != 'x' && item[1] != 'X'))
        return false;
      for (var i = 2; i < item.Length; i++)
      {
        if (!Uri.IsHexDigit(item[i]))
          return false;
      }
      return true;
    }

    private static bool IsPair(char open, char close)
    {
      return (open == '[' && close == ']') || (open == '{' && close == '}') || (open == '(' && close == ')');
    }

    #endregion
  }
}
