using System.Reflection;

namespace Zalnovel.Diagnostics
{
  public static class BuildInfo
  {
    #region Properties

    /// <summary>The assembly's informational version (shown after "Версия: ").</summary>
    public static string BuildId
    {
      get
      {
        return typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
      }
    }

    #endregion
  }
}
