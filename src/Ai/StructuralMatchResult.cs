using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Ai
{
  /// <summary>
  /// The bindings of a successful structural match.
  /// </summary>
  public class StructuralMatchResult
  {
    #region Constructors

    internal StructuralMatchResult(IDictionary<string, MetaTextLine> nodes, IDictionary<string, string> variables)
    {
      FNodes = new Dictionary<string, MetaTextLine>(nodes);
      FVariables = new Dictionary<string, string>(variables);
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// The live concrete line bound by &lt;sm-node(name)&gt;, or null.
    /// </summary>
    public MetaTextLine QueryNamedNode(string name)
    {
      MetaTextLine result;
      return FNodes.TryGetValue(name, out result) ? result : null;
    }

    /// <summary>
    /// The field text bound by &lt;sm-variable(name)&gt;, or null.
    /// </summary>
    public string QueryPropertyValue(string name)
    {
      string result;
      return FVariables.TryGetValue(name, out result) ? result : null;
    }

    #endregion

    #region Fields

    private readonly Dictionary<string, MetaTextLine> FNodes;
    private readonly Dictionary<string, string> FVariables;

    #endregion
  }
}
