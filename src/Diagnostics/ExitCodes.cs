namespace Zalnovel.Diagnostics
{
  // SKELETON
  public enum ExitCodes
  {
    Success = 0
  }

  public static class BuildInfo
  {
    public static string BuildId { get { return "0"; } }
  }
}
