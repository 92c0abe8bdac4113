using System;
using System.Diagnostics;

namespace Zalnovel.Platform
{
  public static class Tool
  {
    #region Public Methods

    /// <summary>
    /// Runs exe with the given (already quoted) argument string, echoes its stdout and stderr to
    /// the console and returns when it has exited.
    /// </summary>
    public static void Execute(string exe, string args)
    {
      using (var process = new Process())
      {
        process.StartInfo.FileName = exe;
        process.StartInfo.Arguments = args;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.OutputDataReceived += (sender, e) =>
        {
          if (e.Data != null)
            Console.Out.WriteLine(e.Data);
        };
        process.ErrorDataReceived += (sender, e) =>
        {
          if (e.Data != null)
            Console.Error.WriteLine(e.Data);
        };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.WaitForExit();
      }
    }

    #endregion
  }
}
