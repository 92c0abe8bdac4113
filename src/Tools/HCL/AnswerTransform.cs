using System.Linq;
using Zalnovel.Ai;
using Zalnovel.Core;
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
  /// The rule fires on the line that holds the Answer: beside a Send the reply is merged into
  /// it through DslTemplate.Merge, as ExpandAnswer does for the block form; else it stays in place.
  /// </summary>
  internal class AnswerShortTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      var pattern = new MetaTextLine(0, "<sm-*> : <sm-*>");
      pattern.AddChildren(new MetaTextLine(0, "Answer : <sm-*>"));
      pattern.AddChildren(new MetaTextLine(0, "<sm-collection(Rest)>"));
      return pattern;
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      var answers = root.Nodes.Where(n => n.Key == "Answer" && !string.IsNullOrEmpty(n.KeyValue)).ToList();
      foreach (var answer in answers)
      {
        var m = new MetaTextLine(0, answer.KeyValue);
        var parameters = answer.Nodes.ToList();
        answer.Clear();
        m.AddRange(parameters);
        answer.Key = "Send";
        answer.KeyValue = "?activator.SourceId";
        answer.AddChildren(m);
        if (root.Nodes.Any(n => n.Key == "Send" && n != answer))
        {
          root.RemoveNode(answer);
          answer.Parent = null;
          DslTemplate.Merge(root, answer);
        }
      }
      return answers.Count > 0;
    }
  }

  #endregion
}
