using System;
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Ai
{
  // SKELETON: replaced by the real implementation
  public interface IStructureTransformationRule
  {
    bool TryFire(MetaTextLine root);
  }

  public abstract class StructureTransformationRule : IStructureTransformationRule
  {
    public abstract MetaTextLine GetPattern();
    public abstract bool Fire(MetaTextLine root, StructuralMatchResult match);
    public bool TryFire(MetaTextLine root) { throw new NotImplementedException(); }
  }

  public class StructuralMatchResult
  {
    public MetaTextLine QueryNamedNode(string name) { throw new NotImplementedException(); }
    public string QueryPropertyValue(string name) { throw new NotImplementedException(); }
  }

  public class Transformator
  {
    public void AddRule(IStructureTransformationRule rule) { throw new NotImplementedException(); }
    public int Fire(IEnumerable<MetaTextLine> nodes) { throw new NotImplementedException(); }
  }
}
