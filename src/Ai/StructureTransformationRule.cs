using Zalnovel.Model;

namespace Zalnovel.Ai
{
  /// <summary>
  /// A rule given as a structural pattern (see StructuralMatcher) and an action that runs on
  /// the line the pattern root matched.
  /// </summary>
  public abstract class StructureTransformationRule : IStructureTransformationRule
  {
    #region Public Methods

    /// <summary>
    /// Builds the pattern tree. It is read once per rule instance.
    /// </summary>
    public abstract MetaTextLine GetPattern();

    /// <summary>
    /// Rewrites root after a successful match. Returns true if something changed.
    /// Must not touch the siblings of root.
    /// </summary>
    public abstract bool Fire(MetaTextLine root, StructuralMatchResult match);

    public bool TryFire(MetaTextLine root)
    {
      if (FPattern == null)
        FPattern = GetPattern();
      var match = StructuralMatcher.Match(FPattern, root);
      if (match == null)
        return false;
      return Fire(root, match);
    }

    #endregion

    #region Fields

    private MetaTextLine FPattern;

    #endregion
  }
}
