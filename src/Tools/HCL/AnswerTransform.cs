using System.Linq;
using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
  #region Hierarchy transformation rules

  /// <summary>
  /// Block form: a valueless "Answer" (its children are the messages) becomes
  /// "Send : ?activator.SourceId", a reply to the requester.
  /// </summary>
  internal class AnswerTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      return new MetaTextLine(0, "Answer");
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      root.Key = "Send";
      root.KeyValue = "?activator.SourceId";
      return true;
    }
  }

  /// <summary>
  /// One-line form: "Answer : Msg" becomes "Send : ?activator.SourceId" with the single
  /// message "Msg"; the former children of the Answer become the message's parameters.
  /// </summary>
  internal class AnswerShortTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      return new MetaTextLine(0, "Answer : <sm-variable(Message)>");
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      var message = match.QueryPropertyValue("Message");
      if (string.IsNullOrEmpty(message))
        return false;
      var m = new MetaTextLine(0, message);
      var parameters = root.Nodes.ToList();
      root.Clear();
      m.AddRange(parameters);
      root.Key = "Send";
      root.KeyValue = "?activator.SourceId";
      root.AddChildren(m);
      return true;
    }
  }

  #endregion
}
