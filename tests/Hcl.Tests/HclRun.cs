using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Hcl.Tests
{
  /// <summary>
  /// Runs the built hcl as a process, as a user starts it, on a private copy of examples/Demo.
  /// </summary>
  internal sealed class HclRun
  {
    #region Constructors

    static HclRun()
    {
      // Workspaces of earlier runs are removed; those of this run stay for inspection.
      if (Directory.Exists(FTemp))
        Directory.Delete(FTemp, true);
    }

    #endregion

    #region Public Methods

    public static HclRun Start(string args)
    {
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
        "\"" + Path.Combine(AppContext.BaseDirectory, "hcl.dll") + "\" " + args);
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.StandardOutputEncoding = Encoding.GetEncoding(1251);
      using (var process = Process.Start(info))
      {
        // A run that hangs is killed after a minute, so it fails with a non-zero exit code.
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(60000))
          process.Kill(true);
        process.WaitForExit();
        return new HclRun { ExitCode = process.ExitCode, Output = output.Result };
      }
    }

    /// <summary>Copies examples/Demo to a temporary workspace and compiles its folder <paramref name="input"/>.</summary>
    public static HclRun OnExample(string input, string flag = "")
    {
      return OnWorkspace(input, flag, null);
    }

    /// <summary>
    /// Compiles the input folder of slip case <paramref name="slip"/> (tests/Hcl.Tests/Slips/sNN/&lt;Folder&gt;),
    /// laid at Demo/slips/&lt;Folder&gt; of a copy of examples/Demo.
    /// </summary>
    public static HclRun OnSlip(string slip, string flag = "")
    {
      var folder = Path.GetFileName(Directory.GetDirectories(Path.Combine(Repository, "tests", "Hcl.Tests", "Slips", slip))[0]);
      return OnWorkspace("slips/" + folder, flag, slip);
    }

    /// <summary>Text of a file in Debug/obj (code page 1251, as hcl writes it).</summary>
    public string ObjFile(string name)
    {
      return File.ReadAllText(Path.Combine(Obj, name), Encoding.GetEncoding(1251)).Replace("\r\n", "\n");
    }

    #endregion

    #region Properties

    public int ExitCode { get; private set; }
    public string Output { get; private set; }
    public string Workspace { get; private set; }
    public string Obj { get; private set; }
    public string Package { get; private set; }

    private static string Repository
    {
      get
      {
        var repo = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "examples")))
          repo = Path.GetDirectoryName(repo);
        return repo;
      }
    }

    #endregion

    #region Fields

    private static readonly string FTemp = Path.Combine(Path.GetTempPath(), "hcl-tests");

    #endregion

    #region Private Methods

    private static HclRun OnWorkspace(string input, string flag, string slip)
    {
      var repo = Repository;
      var workspace = Path.Combine(FTemp, Guid.NewGuid().ToString("N"));
      Copy(Path.Combine(repo, "examples"), workspace);
      if (slip != null)
        Copy(Path.Combine(repo, "tests", "Hcl.Tests", "Slips", slip), Path.Combine(workspace, "Demo", "slips"));
      var root = Path.Combine(workspace, "Demo", input);
      var package = Path.Combine(workspace, "out", Path.GetFileName(input) + ".pkg");
      var run = Start($"\"{root}\" \"{package}\" \"{Path.Combine(repo, "stubs", "toolchain", "core.exe")}\" {flag}");
      run.Workspace = Path.Combine(workspace, "Demo");
      run.Obj = Path.Combine(root, "Debug", "obj");
      run.Package = package;
      return run;
    }

    private static void Copy(string from, string to)
    {
      Directory.CreateDirectory(to);
      foreach (var file in Directory.GetFiles(from))
        File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
      foreach (var dir in Directory.GetDirectories(from))
      {
        if (Path.GetFileName(dir) != "Debug")
          Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
      }
    }

    #endregion
  }
}
