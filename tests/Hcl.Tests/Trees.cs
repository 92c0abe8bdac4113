/*
 * Turns '|' notation into MetaTextLine trees and back, so tests can compare whole trees as
 * strings.
 */
using System.Collections.Generic;
using System.Text;
using Zalnovel.Model;

namespace Hcl.Tests
{
  /// <summary>
  /// Writes trees in tests as '|'-separated lines indented by two spaces per level.
  /// </summary>
  internal static class Trees
  {
    public static MetaTextLine Tree(string lines)
    {
      var root = new MetaTextLine(0, "");
      var stack = new List<MetaTextLine> { root };
      foreach (var text in lines.Split('|'))
      {
        // Every two leading spaces add one level. For example, "    x" gets level 3 and is
        // attached under stack[2]. A line may be only one level deeper than the line before it.
        var level = (text.Length - text.TrimStart().Length) / 2 + 1;
        var line = new MetaTextLine(0, text.Trim());
        stack.RemoveRange(level, stack.Count - level);
        stack[level - 1].AddChildren(line);
        stack.Add(line);
      }
      return root.Nodes[0];
    }

    public static string Dump(MetaTextLine line, string indent = "")
    {
      // Every line, including the last, ends with '|', which is why expected dumps end in '|'.
      var result = new StringBuilder(indent + line.Value + "|");
      foreach (var child in line.Nodes)
        result.Append(Dump(child, indent + "  "));
      return result.ToString();
    }
  }
}
