using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalnovel.Platform
{
  /// <summary>
  /// Positional command-line parser: the properties of T that carry an <see cref="ArgumentAttribute"/>
  /// are filled, in Position order, from the arguments as given.
  /// </summary>
  public static class CommandLineArgumentsParser
  {
    #region Public Methods

    /// <summary>
    /// Returns a new T filled from args and lists the values on stdout. A missing required argument
    /// or an extra one is reported on stdout and gives null.
    /// </summary>
    public static T ParseArguments<T>(string[] args) where T : class, new()
    {
      var arguments = GetArguments<T>();
      var result = new T();
      var bFailed = false;
      for (var i = 0; i < arguments.Count; i++)
      {
        if (i < args.Length)
          arguments[i].Key.SetValue(result, args[i]);
        else if (arguments[i].Value.Required)
        {
          Console.WriteLine("  Не задан обязательный параметр <{0}>", arguments[i].Key.Name);
          bFailed = true;
        }
      }
      for (var i = arguments.Count; i < args.Length; i++)
      {
        Console.WriteLine("  Лишний параметр: {0}", args[i]);
        bFailed = true;
      }
      if (bFailed)
        return null;

      for (var i = 0; i < args.Length; i++)
        Console.WriteLine("  {0} : {1}", arguments[i].Key.Name, args[i]);
      return result;
    }

    /// <summary>
    /// Prints the usage line and one line per argument of T.
    /// </summary>
    public static void PrintDocumentation<T>(string exeName)
    {
      var arguments = GetArguments<T>();
      var usage = "Использование: " + exeName;
      foreach (var argument in arguments)
        usage += argument.Value.Required ? " <" + argument.Key.Name + ">" : " [<" + argument.Key.Name + ">]";
      Console.WriteLine(usage);
      foreach (var argument in arguments)
      {
        Console.WriteLine("  {0,-12}{1}{2}", "<" + argument.Key.Name + ">", argument.Value.Description,
          argument.Value.Required ? "" : " (необязательный)");
      }
    }

    #endregion

    #region Private Methods

    private static List<KeyValuePair<PropertyInfo, ArgumentAttribute>> GetArguments<T>()
    {
      return typeof(T).GetProperties()
        .Select(p => new KeyValuePair<PropertyInfo, ArgumentAttribute>(p, p.GetCustomAttribute<ArgumentAttribute>()))
        .Where(a => a.Value != null)
        .OrderBy(a => a.Value.Position)
        .ToList();
    }

    #endregion
  }
}
