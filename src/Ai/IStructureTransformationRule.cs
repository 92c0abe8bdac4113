using Zalnovel.Model;

namespace Zalnovel.Ai
{
  /// <summary>
  /// A rule that may rewrite a line of a MetaText tree in place.
  /// </summary>
  public interface IStructureTransformationRule
  {
    /// <summary>
    /// Tries the rule on root itself (never on its descendants). Returns true if the rule
    /// matched and changed the tree.
    /// </summary>
    bool TryFire(MetaTextLine root);
  }
}
