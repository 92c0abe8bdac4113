using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zalnovel.Model
{
  /// <summary>
  /// One line of a MetaText (.utx) document, "Key : KeyValue", with its ordered child lines.
  /// A node with an empty Key and KeyValue is a container (e.g. the parse root): it has no line
  /// of its own when serialized.
  /// </summary>
  public class MetaTextLine
  {
    #region Constructors

    /// <summary>
    /// Creates a node from a line of text, split into Key and KeyValue by the split rule.
    /// </summary>
    /// <param name="level">Nesting level the parser found the line at (0 for synthetic nodes).</param>
    /// <param name="text">Line text, e.g. "Send : $A".</param>
    public MetaTextLine(int level, string text)
    {
      FLevel = level;
      Value = text;
    }

    /// <summary>
    /// Creates a node from a key and a value, taken as they are.
    /// </summary>
    public MetaTextLine(int level, string key, string keyValue)
    {
      FLevel = level;
      Key = key;
      KeyValue = keyValue;
    }

    #endregion

    #region Properties

    /// <summary>
    /// The live, ordered list of child nodes.
    /// </summary>
    public List<MetaTextLine> Nodes
    {
      get { return FNodes; }
    }

    public int NodesCount
    {
      get { return FNodes.Count; }
    }

    /// <summary>
    /// Left part of the line; never null.
    /// </summary>
    public string Key
    {
      get { return FKey; }
      set { FKey = value ?? ""; }
    }

    /// <summary>
    /// Right part of the line, kept verbatim; never null.
    /// </summary>
    public string KeyValue
    {
      get { return FKeyValue; }
      set { FKeyValue = value ?? ""; }
    }

    /// <summary>
    /// The whole line text: Key, or "Key : KeyValue". Setting it re-parses Key and KeyValue;
    /// the children stay.
    /// </summary>
    public string Value
    {
      get { return FKeyValue.Length == 0 ? FKey : FKey + " : " + FKeyValue; }
      set
      {
        var text = value ?? "";
        var split = MetaText.FindSplit(text);
        if (split < 0)
        {
          FKey = text.Trim();
          FKeyValue = "";
        }
        else
        {
          FKey = text.Substring(0, split).Trim();
          FKeyValue = text.Substring(split + 1).Trim();
        }
      }
    }

    /// <summary>
    /// The parent node; plain field, setting it does not touch any Nodes list. A parse root is
    /// its own parent.
    /// </summary>
    public MetaTextLine Parent { get; set; }

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns the first direct child whose Key equals <paramref name="key"/>, or null.
    /// </summary>
    public MetaTextLine QueryNode(string key)
    {
      if (key == null)
        return null;
      foreach (var node in FNodes)
      {
        if (string.Equals(node.FKey, key, StringComparison.Ordinal))
          return node;
      }
      return null;
    }

    public MetaTextLine QueryOrCreateNode(string key)
    {
      return QueryNode(key) ?? AddChildren(key, "");
    }

    /// <summary>
    /// Always appends a new child "key : value" and returns it.
    /// </summary>
    public MetaTextLine AddChildren(string key, string value)
    {
      var node = new MetaTextLine(0, key, value);
      AddChild(node);
      return node;
    }

    /// <summary>
    /// Always appends a new child whose KeyValue is <paramref name="value"/> in invariant
    /// culture, and returns it.
    /// </summary>
    public MetaTextLine AddChildren<T>(string key, T value)
    {
      return AddChildren(key, Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Appends <paramref name="child"/> itself (no clone, no detaching from an old parent).
    /// </summary>
    public void AddChildren(MetaTextLine child)
    {
      AddChild(child);
    }

    /// <summary>
    /// Appends <paramref name="child"/> itself (no clone, no detaching from an old parent).
    /// </summary>
    public void AddChild(MetaTextLine child)
    {
      child.Parent = this;
      FNodes.Add(child);
    }

    /// <summary>
    /// Appends a new child parsed from a line of text and returns it.
    /// </summary>
    public MetaTextLine AddNode(string text)
    {
      var node = new MetaTextLine(0, text);
      AddChild(node);
      return node;
    }

    /// <summary>
    /// Appends each node (no clone). The input is copied first, so it may be a list that this
    /// call changes.
    /// </summary>
    public void AddRange(IEnumerable<MetaTextLine> nodes)
    {
      foreach (var node in nodes.ToList())
        AddChild(node);
    }

    public void Insert(int index, MetaTextLine node)
    {
      node.Parent = this;
      FNodes.Insert(index, node);
    }

    /// <summary>
    /// Removes the child by reference; false if it is null or not a child. The removed node's
    /// Parent is left as it was.
    /// </summary>
    public bool RemoveNode(MetaTextLine node)
    {
      if (node == null)
        return false;
      var index = IndexOf(node);
      if (index < 0)
        return false;
      FNodes.RemoveAt(index);
      return true;
    }

    /// <summary>
    /// Removes every child with that key; false if there was none.
    /// </summary>
    public bool RemoveNode(string key)
    {
      return FNodes.RemoveAll(n => string.Equals(n.FKey, key, StringComparison.Ordinal)) > 0;
    }

    public void RemoveNodes(IEnumerable<MetaTextLine> nodes)
    {
      foreach (var node in nodes.ToList())
        RemoveNode(node);
    }

    public void RemoveNodes(IEnumerable<string> keys)
    {
      var set = new HashSet<string>(keys, StringComparer.Ordinal);
      FNodes.RemoveAll(n => set.Contains(n.FKey));
    }

    /// <summary>
    /// Removes all children; Key, KeyValue and Parent stay.
    /// </summary>
    public void Clear()
    {
      FNodes.Clear();
    }

    /// <summary>
    /// Deep copy. The copy has no parent; its children are parented to it.
    /// </summary>
    public MetaTextLine Clone()
    {
      var copy = new MetaTextLine(FLevel, FKey, FKeyValue);
      foreach (var node in FNodes)
        copy.AddChild(node.Clone());
      return copy;
    }

    /// <summary>
    /// Calls <paramref name="f"/> for each direct child (over a snapshot of the list).
    /// </summary>
    public void InvokeOnNodes(Action<MetaTextLine> f)
    {
      foreach (var node in FNodes.ToArray())
        f(node);
    }

    public void InvokeOnNodes<T>(Action<MetaTextLine, T> f, T arg)
    {
      foreach (var node in FNodes.ToArray())
        f(node, arg);
    }

    /// <summary>
    /// True if the predicate holds for this node or any descendant.
    /// </summary>
    public bool CheckOnTree(Func<MetaTextLine, bool> predicate)
    {
      if (predicate(this))
        return true;
      foreach (var node in FNodes)
      {
        if (node.CheckOnTree(predicate))
          return true;
      }
      return false;
    }

    /// <summary>
    /// New list of the direct children matching the predicate.
    /// </summary>
    public List<MetaTextLine> FilterNodes(Func<MetaTextLine, bool> predicate)
    {
      return FNodes.Where(predicate).ToList();
    }

    public IList<string> GetChildKeyNames()
    {
      return FNodes.Select(n => n.FKey).ToList();
    }

    /// <summary>
    /// Lookups scan the live list, so there is no index to refresh.
    /// </summary>
    public void RebuildIndex()
    {
    }

    /// <summary>
    /// Appends <paramref name="node"/> if no child has its key; otherwise adds the node's
    /// children that are not already present (by IsEqual) to the first such child, which takes
    /// the node's KeyValue when its own is empty.
    /// </summary>
    public void AddOrMergeChildren(MetaTextLine node)
    {
      var target = QueryNode(node.FKey);
      if (target == null)
      {
        AddChild(node);
        return;
      }
      foreach (var child in node.FNodes.ToList())
      {
        if (!target.FNodes.Any(n => IsEqual(n, child)))
          target.AddChild(child);
      }
      if (target.FKeyValue.Length == 0)
        target.FKeyValue = node.FKeyValue;
    }

    /// <summary>
    /// Replaces, in this subtree, every Key and KeyValue equal to <paramref name="from"/> by
    /// <paramref name="to"/>.
    /// </summary>
    public void Replace(string from, string to)
    {
      if (string.Equals(FKey, from, StringComparison.Ordinal))
        Key = to;
      if (string.Equals(FKeyValue, from, StringComparison.Ordinal))
        KeyValue = to;
      foreach (var node in FNodes)
        node.Replace(from, to);
    }

    /// <summary>
    /// Follows a backslash-separated path of child keys ("Send\01\Text"); null if a step is
    /// missing, this node for an empty path.
    /// </summary>
    public MetaTextLine Select(string path)
    {
      if (string.IsNullOrEmpty(path))
        return this;
      var node = this;
      foreach (var key in path.Split('\\'))
      {
        node = node.QueryNode(key);
        if (node == null)
          return null;
      }
      return node;
    }

    /// <summary>
    /// Writes the subtree, each line preceded by a newline and indented by two spaces per
    /// level. A container writes no line of its own and its children at <paramref name="indent"/>.
    /// </summary>
    public string Serialize(string indent)
    {
      var builder = new StringBuilder();
      Serialize(builder, indent ?? "");
      return builder.ToString();
    }

    public override string ToString()
    {
      return Value;
    }

    /// <summary>
    /// Deep, ordered structural equality (Key, KeyValue, children). Two nulls are equal.
    /// </summary>
    public static bool IsEqual(MetaTextLine a, MetaTextLine b)
    {
      if (ReferenceEquals(a, b))
        return true;
      if (a == null || b == null)
        return false;
      if (!string.Equals(a.FKey, b.FKey, StringComparison.Ordinal)
          || !string.Equals(a.FKeyValue, b.FKeyValue, StringComparison.Ordinal)
          || a.FNodes.Count != b.FNodes.Count)
        return false;
      for (var i = 0; i < a.FNodes.Count; i++)
      {
        if (!IsEqual(a.FNodes[i], b.FNodes[i]))
          return false;
      }
      return true;
    }

    /// <summary>
    /// True if every node is equal to the first one (also for zero or one nodes).
    /// </summary>
    public static bool IsEqual(IEnumerable<MetaTextLine> nodes)
    {
      var list = nodes.ToList();
      return list.All(n => IsEqual(list[0], n));
    }

    /// <summary>
    /// The distinct nodes under IsEqual, as the first-occurrence originals, in order.
    /// </summary>
    public static IList<MetaTextLine> FindUniqueNodes(IEnumerable<MetaTextLine> nodes)
    {
      var result = new List<MetaTextLine>();
      foreach (var node in nodes)
      {
        if (!result.Any(n => IsEqual(n, node)))
          result.Add(node);
      }
      return result;
    }

    /// <summary>
    /// Cuts a "//" comment (outside double quotes) off the line.
    /// </summary>
    public static string RemoveComments(string line)
    {
      for (var i = 0; i < line.Length; i++)
      {
        var c = line[i];
        if (c == '"')
          i = MetaText.SkipString(line, i);
        else if (c == '/' && i + 1 < line.Length && line[i + 1] == '/')
          return line.Substring(0, i).TrimEnd();
      }
      return line;
    }

    #endregion

    #region Private Methods

    private int IndexOf(MetaTextLine node)
    {
      for (var i = 0; i < FNodes.Count; i++)
      {
        if (ReferenceEquals(FNodes[i], node))
          return i;
      }
      return -1;
    }

    private void Serialize(StringBuilder builder, string indent)
    {
      var childIndent = indent;
      if (FKey.Length != 0 || FKeyValue.Length != 0)
      {
        builder.Append(Environment.NewLine).Append(indent).Append(Value);
        childIndent = indent + "  ";
      }
      foreach (var node in FNodes)
        node.Serialize(builder, childIndent);
    }

    #endregion

    #region Fields

    private readonly List<MetaTextLine> FNodes = new List<MetaTextLine>();
    private readonly int FLevel;
    private string FKey = "";
    private string FKeyValue = "";

    #endregion
  }
}
