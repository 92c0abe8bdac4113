namespace Zalnovel.Diagnostics
{
  // SKELETON: replaced by the real implementation
  public sealed class Terminator
  {
    public static readonly Terminator Instance = new Terminator();
  }
}
