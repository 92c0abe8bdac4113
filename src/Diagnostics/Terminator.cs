namespace Zalnovel.Diagnostics
{
  /// <summary>
  /// Marks a call as fail-fast: an operation handed <see cref="Instance"/> reports "[FATAL] ..."
  /// and ends the process instead of returning a failure.
  /// </summary>
  public sealed class Terminator
  {
    #region Constructors

    private Terminator()
    {
    }

    #endregion

    #region Fields

    public static readonly Terminator Instance = new Terminator();

    #endregion
  }
}
