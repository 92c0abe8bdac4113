using System;
using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
  // SKELETON: replaced by the real implementation
  internal class AnswerTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern() { throw new NotImplementedException(); }
    public override bool Fire(MetaTextLine root, StructuralMatchResult match) { throw new NotImplementedException(); }
  }

  internal class AnswerShortTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern() { throw new NotImplementedException(); }
    public override bool Fire(MetaTextLine root, StructuralMatchResult match) { throw new NotImplementedException(); }
  }
}
