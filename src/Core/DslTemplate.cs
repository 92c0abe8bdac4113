using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;

namespace Zalnovel.Core
{
  /// <summary>
  /// A rewrite rule for handlers.utx, read from a *.dsl file in .utx syntax:
  /// <code>
  /// Match : Beep              the rule applies to a line whose Key is exactly "Beep"
  ///   Type : Lamp             optional: the line's value names a global whose connection types
  ///                           (module.utx Connections/&lt;X&gt;/Type) include Lamp
  ///   Next : Times            optional: the next sibling must have Key "Times"; it is consumed
  /// Replace                   the lines that take the matched line's place
  ///   Send : %Value%          %Value% / %NextValue%: value of the matched / consumed line
  ///     Lamp.Blink : 1
  ///       %Nodes%             stands for copies of the matched line's children (%NextNodes%:
  ///                           those of the consumed line)
  /// </code>
  /// The first Replace line rewrites the matched node in place, further ones are inserted after
  /// it. A produced keyword line (Send, Set, ...) whose parent already has a line with that key
  /// is merged into it. A template never matches its own output again.
  /// </summary>
  public class DslTemplate
  {
    #region Public Methods

    /// <summary>
    /// Reads a template file. Throws when it has no Match or Replace line.
    /// </summary>
    public static DslTemplate Load(string path)
    {
      var root = MetaTextParser.ParseFile(path);
      var match = root?.QueryNode("Match");
      var replace = root?.QueryNode("Replace");
      if (match == null || replace == null)
        throw new InvalidDataException("DSL template " + path + ": Match and Replace lines are required.");
      return new DslTemplate { FMatch = match, FReplace = replace };
    }

    /// <summary>
    /// Merges source into target. With equal keys, source's children are merged into target's
    /// children by key, recursively. Otherwise source is merged into target's child with the same
    /// key, or added as a new child when there is none. Two Sends to different targets become one
    /// value-less Send with a numbered step per target ("00 : &lt;A&gt;", "01 : &lt;B&gt;").
    /// </summary>
    public static void Merge(MetaTextLine target, MetaTextLine source)
    {
      if (target.Key != source.Key)
      {
        var same = target.QueryNode(source.Key);
        if (same == null)
        {
          target.AddChildren(source);
          return;
        }
        target = same;
      }
      MergeNode(target, source);
    }

    /// <summary>
    /// True when node matches the Match line: its Key, the optional connection Type of the global
    /// named by its value, and the optional Key of its next sibling.
    /// </summary>
    public bool IsApplicable(MetaTextLine node, IDictionary<string, IList<string>> globalVariableTypes)
    {
      if (FProduced.Contains(node) || node.Key != FMatch.KeyValue)
        return false;
      var type = FMatch.QueryNode("Type");
      IList<string> types;
      if (type != null && !(globalVariableTypes.TryGetValue(node.KeyValue, out types) && types.Contains(type.KeyValue)))
        return false;
      var next = FMatch.QueryNode("Next");
      return next == null || NextSibling(node)?.Key == next.KeyValue;
    }

    /// <summary>
    /// Replaces node by the Replace lines. Returns true when the template has a Next line, i.e.
    /// when it used up next (the following sibling), which the caller then removes.
    /// </summary>
    public bool Transform(MetaTextLine node, MetaTextLine next)
    {
      var consumed = FMatch.QueryNode("Next") != null ? next : null;
      var lines = Expand(FReplace.Nodes, node, consumed);
      var parent = node.Parent;
      if (lines.Count == 0)
      {
        parent.RemoveNode(node);
        return consumed != null;
      }
      node.Key = lines[0].Key;
      node.KeyValue = lines[0].KeyValue;
      node.Clear();
      node.AddRange(lines[0].Nodes);
      FProduced.Remove(lines[0]);
      FProduced.Add(node);
      lines[0] = node;
      var index = parent.Nodes.IndexOf(node);
      for (var i = 1; i < lines.Count; i++)
        parent.Insert(index + i, lines[i]);
      foreach (var line in lines.Where(l => l.Key.IsKeyword()))
      {
        var existing = parent.Nodes.FirstOrDefault(n => n.Key == line.Key && n != consumed && !lines.Contains(n));
        if (existing != null)
        {
          parent.RemoveNode(line);
          Merge(existing, line);
        }
      }
      return consumed != null;
    }

    #endregion

    #region Private Methods

    private static MetaTextLine NextSibling(MetaTextLine node)
    {
      var parent = node.Parent;
      if (parent == null)
        return null;
      var index = parent.Nodes.IndexOf(node);
      return index >= 0 && index + 1 < parent.Nodes.Count ? parent.Nodes[index + 1] : null;
    }

    /// <summary>
    /// Builds the lines of a Replace block for node (and the consumed line next, if any).
    /// </summary>
    private List<MetaTextLine> Expand(IEnumerable<MetaTextLine> template, MetaTextLine node, MetaTextLine next)
    {
      var result = new List<MetaTextLine>();
      foreach (var t in template)
      {
        if (t.Value == NodesPlaceholder)
          result.AddRange(node.Nodes.Select(n => n.Clone()));
        else if (t.Value == NextNodesPlaceholder)
        {
          if (next != null)
            result.AddRange(next.Nodes.Select(n => n.Clone()));
        }
        else
        {
          var line = new MetaTextLine(0, Substitute(t.Key, node, next), Substitute(t.KeyValue, node, next));
          line.AddRange(Expand(t.Nodes, node, next));
          FProduced.Add(line);
          result.Add(line);
        }
      }
      return result;
    }

    private static string Substitute(string text, MetaTextLine node, MetaTextLine next)
    {
      text = text.Replace(ValuePlaceholder, node.KeyValue);
      if (next != null)
        text = text.Replace(NextValuePlaceholder, next.KeyValue);
      return text;
    }

    private static void MergeNode(MetaTextLine target, MetaTextLine source)
    {
      if (target.Key == "Send" && (target.KeyValue == "" || target.KeyValue != source.KeyValue))
      {
        MergeSend(target, source);
        return;
      }
      if (target.KeyValue == "")
        target.KeyValue = source.KeyValue;
      MergeChildren(target, source.Nodes);
    }

    private static void MergeChildren(MetaTextLine target, IEnumerable<MetaTextLine> nodes)
    {
      foreach (var child in nodes.ToList())
      {
        var same = target.QueryNode(child.Key);
        if (same == null)
          target.AddChildren(child);
        else
          MergeNode(same, child);
      }
    }

    /// <summary>
    /// Merges two Sends that do not share one target. target becomes value-less, its messages
    /// moving to a step "00 : &lt;its target&gt;". Each target of source then joins the step with
    /// the same target, or gets the next free step number. Keyword children (Receive, Set) stay on
    /// the Send and are merged by key.
    /// </summary>
    private static void MergeSend(MetaTextLine target, MetaTextLine source)
    {
      if (target.KeyValue != "")
      {
        var step = new MetaTextLine(0, "00", target.KeyValue);
        var messages = target.Nodes.Where(n => !n.Key.IsKeyword()).ToList();
        target.RemoveNodes(messages);
        step.AddRange(messages);
        target.KeyValue = "";
        target.Insert(0, step);
      }
      var others = source.Nodes.Where(n => !n.Key.IsKeyword()).ToList();
      MergeChildren(target, source.Nodes.Where(n => n.Key.IsKeyword()));
      var steps = new List<KeyValuePair<string, List<MetaTextLine>>>();
      if (source.KeyValue != "")
        steps.Add(new KeyValuePair<string, List<MetaTextLine>>(source.KeyValue, others));
      else
        steps.AddRange(others.Select(s => new KeyValuePair<string, List<MetaTextLine>>(s.KeyValue, s.Nodes.ToList())));
      foreach (var s in steps)
      {
        var same = target.Nodes.FirstOrDefault(n => !n.Key.IsKeyword() && n.KeyValue == s.Key);
        if (same == null)
        {
          same = new MetaTextLine(0, Refactor.QueryNextSectionIndex(target), s.Key);
          target.AddChildren(same);
        }
        MergeChildren(same, s.Value);
      }
    }

    #endregion

    #region Fields

    private const string ValuePlaceholder = "%Value%";
    private const string NodesPlaceholder = "%Nodes%";
    private const string NextValuePlaceholder = "%NextValue%";
    private const string NextNodesPlaceholder = "%NextNodes%";

    private MetaTextLine FMatch;
    private MetaTextLine FReplace;
    // The nodes this template has written; they are not matched again.
    private readonly HashSet<MetaTextLine> FProduced = new HashSet<MetaTextLine>();

    #endregion
  }
}
