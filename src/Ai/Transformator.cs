using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;

namespace Zalnovel.Ai
{
  /// <summary>
  /// Applies its rules to each line of a flat list (no recursion into children).
  /// </summary>
  public class Transformator
  {
    #region Public Methods

    public void AddRule(IStructureTransformationRule rule)
    {
      FRules.Add(rule);
    }

    /// <summary>
    /// Tries every rule, in registration order, on every given line (a snapshot of nodes).
    /// Returns how many times a rule fired.
    /// </summary>
    public int Fire(IEnumerable<MetaTextLine> nodes)
    {
      var result = 0;
      foreach (var node in nodes.ToList())
      {
        foreach (var rule in FRules)
        {
          if (rule.TryFire(node))
            ++result;
        }
      }
      return result;
    }

    #endregion

    #region Fields

    private readonly List<IStructureTransformationRule> FRules = new List<IStructureTransformationRule>();

    #endregion
  }
}
