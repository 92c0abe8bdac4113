using System;
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Ai
{
  /// <summary>
  /// Matches a pattern tree against a concrete tree, anchored at the concrete root.
  /// Key and KeyValue are compared trimmed and ordinal. A field that is exactly one of these
  /// tokens is special, anything else is literal:
  ///   &lt;sm-*&gt;                    any text;
  ///   &lt;sm-variable(N)&gt;          any text, bound to N (equal to N's text when N is already bound);
  ///   &lt;sm-node(N)&gt;              (key) any key, binds N to the concrete line;
  ///   &lt;sm-optional-section(N)&gt;  (key) zero or one child whose key is N;
  ///   &lt;sm-collection(N)&gt;        (key) absorbs the remaining children.
  /// A pattern line without children ignores the concrete children. One with children is
  /// closed and unordered: every concrete child must be matched by a pattern child or absorbed
  /// by a collection. The search backtracks (bindings included); the first solution wins.
  /// </summary>
  internal class StructuralMatcher
  {
    #region Public Methods

    /// <summary>
    /// Returns the bindings, or null if pattern does not match root.
    /// </summary>
    public static StructuralMatchResult Match(MetaTextLine pattern, MetaTextLine root)
    {
      var matcher = new StructuralMatcher();
      if (!matcher.MatchLine(pattern, root, () => true))
        return null;
      return new StructuralMatchResult(matcher.FNodes, matcher.FVariables);
    }

    #endregion

    #region Private Methods

    // Matches p against c, then calls next. On failure every binding made here is undone.
    private bool MatchLine(MetaTextLine p, MetaTextLine c, Func<bool> next)
    {
      var mark = FTrail.Count;
      if (MatchKey(p.Key.Trim(), c) && MatchField(p.KeyValue.Trim(), c.KeyValue.Trim()) && MatchChildren(p, c, next))
        return true;
      Undo(mark);
      return false;
    }

    private bool MatchKey(string field, MetaTextLine c)
    {
      var key = c.Key.Trim();
      string name;
      if (TryToken(field, NodeToken, out name))
        return Bind(FNodes, NodeKind, name, c, (a, b) => ReferenceEquals(a, b));
      if (TryToken(field, OptionalSectionToken, out name))
        return string.Equals(name, key, StringComparison.Ordinal);
      return MatchField(field, key);
    }

    private bool MatchField(string field, string text)
    {
      if (field == AnyToken)
        return true;
      string name;
      if (TryToken(field, VariableToken, out name))
        return Bind(FVariables, VariableKind, name, text, (a, b) => string.Equals(a, b, StringComparison.Ordinal));
      return string.Equals(field, text, StringComparison.Ordinal);
    }

    private bool MatchChildren(MetaTextLine p, MetaTextLine c, Func<bool> next)
    {
      if (p.Nodes.Count == 0)
        return next();

      // Search order: literal keys, optional sections, then variable/node/any keys.
      var literals = new List<MetaTextLine>();
      var optionals = new List<MetaTextLine>();
      var wildcards = new List<MetaTextLine>();
      var hasCollection = false;
      foreach (var child in p.Nodes)
      {
        var key = child.Key.Trim();
        string name;
        if (TryToken(key, CollectionToken, out name))
          hasCollection = true;
        else if (TryToken(key, OptionalSectionToken, out name))
          optionals.Add(child);
        else if (key == AnyToken || TryToken(key, VariableToken, out name) || TryToken(key, NodeToken, out name))
          wildcards.Add(child);
        else
          literals.Add(child);
      }
      var slots = new List<MetaTextLine>(literals);
      slots.AddRange(optionals);
      slots.AddRange(wildcards);

      var concrete = new List<MetaTextLine>(c.Nodes);
      var used = new bool[concrete.Count];
      var optionalCount = optionals.Count;
      var firstOptional = literals.Count;

      Func<int, bool> solve = null;
      solve = i =>
      {
        if (i == slots.Count)
        {
          if (!hasCollection && Array.IndexOf(used, false) >= 0)
            return false;
          return next();
        }
        var slot = slots[i];
        for (var j = 0; j < concrete.Count; j++)
        {
          if (used[j])
            continue;
          used[j] = true;
          if (MatchLine(slot, concrete[j], () => solve(i + 1)))
            return true;
          used[j] = false;
        }
        // An optional section may also be absent.
        if (i >= firstOptional && i < firstOptional + optionalCount)
          return solve(i + 1);
        return false;
      };
      return solve(0);
    }

    private bool Bind<T>(Dictionary<string, T> map, char kind, string name, T value, Func<T, T, bool> equal)
    {
      T bound;
      if (map.TryGetValue(name, out bound))
        return equal(bound, value);
      map.Add(name, value);
      FTrail.Add(kind + name);
      return true;
    }

    private void Undo(int mark)
    {
      for (var i = FTrail.Count - 1; i >= mark; i--)
      {
        var entry = FTrail[i];
        var name = entry.Substring(1);
        if (entry[0] == NodeKind)
          FNodes.Remove(name);
        else
          FVariables.Remove(name);
      }
      FTrail.RemoveRange(mark, FTrail.Count - mark);
    }

    // True if field is exactly "<token(name)>".
    private static bool TryToken(string field, string token, out string name)
    {
      name = null;
      if (!field.StartsWith(token, StringComparison.Ordinal) || !field.EndsWith(")>", StringComparison.Ordinal)
          || field.Length < token.Length + 2)
        return false;
      name = field.Substring(token.Length, field.Length - token.Length - 2);
      return true;
    }

    #endregion

    #region Fields

    private const string AnyToken = "<sm-*>";
    private const string VariableToken = "<sm-variable(";
    private const string NodeToken = "<sm-node(";
    private const string OptionalSectionToken = "<sm-optional-section(";
    private const string CollectionToken = "<sm-collection(";
    private const char NodeKind = 'n';
    private const char VariableKind = 'v';

    private readonly Dictionary<string, MetaTextLine> FNodes = new Dictionary<string, MetaTextLine>();
    private readonly Dictionary<string, string> FVariables = new Dictionary<string, string>();
    private readonly List<string> FTrail = new List<string>();

    #endregion
  }
}
