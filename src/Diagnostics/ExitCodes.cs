namespace Zalnovel.Diagnostics
{
  /// <summary>
  /// Process exit codes. Main returns 0x70000001 for a bad command line and Fail returns
  /// 0x70000000 for any code other than Success.
  /// </summary>
  public enum ExitCodes
  {
    Success = 0
  }
}
