/*
 * Applies every added rule to a MetaTextLine tree depth first, counting successful firings across
 * the whole subtree.
 */
using System.Collections.Generic;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Ai
{
  public class HierarchicalTransformator
  {
    #region Public Methods

    public void AddRule(IStructureTransformationRule rule)
    {
      FRules.Add(rule);
    }

    public int Fire(MetaTextLine root)
    {
      var result = 0;
      foreach (var rule in FRules)
      {
        if (rule.TryFire(root))
          ++result;
      }
      // Children are read only after the rules fire on this node, so a rule that changes
      // root.Nodes changes which children are visited.
      foreach (var child in root.Nodes)
      {
        result += Fire(child);
      }
      return result;
    }

    #endregion

    #region Fields

    private readonly List<IStructureTransformationRule> FRules = new List<IStructureTransformationRule>();

    #endregion
  }
}
