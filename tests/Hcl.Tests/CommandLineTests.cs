/*
 * Checks how hcl handles its command line in two ways: by starting the built tool as a process
 * with too few arguments and reading its exit code and console output, and by calling
 * CommandLineArgumentsParser.ParseArguments directly on space-split argument strings to see which
 * positional counts it accepts.
 */
using Xunit;
using Zalnovel.Platform;
using Zalnovel.Tools.HCL;

namespace Hcl.Tests
{
  /// <summary>
  /// A bad command line gives the [ERROR] line, the usage and exit code 0x70000001 (1 on Linux).
  /// </summary>
  public class CommandLineTests
  {
    [Theory]
    [InlineData("", "<Input>")]
    [InlineData("/w/Demo/machines/Door", "<Output>")]
    public void BadCommandLinePrintsErrorAndUsage(string args, string missing)
    {
      // An empty argument string leaves <Input> unset, so that is the first missing parameter
      // reported; with only an input path given, <Output> is the first missing one.
      var run = HclRun.Start(args);
      var output = run.Output;

      Assert.Equal(1, run.ExitCode);
      Assert.Contains("Не задан обязательный параметр " + missing, output);
      Assert.Contains("[ERROR] Ошибка разбора параметров командной строки", output);
      Assert.Contains("Использование: hcl.exe <Input> <Output> <CorePath> [<Native>]", output);
    }

    [Theory]
    [InlineData("in out", false, null)]
    [InlineData("in out core.exe -native extra", false, null)]
    [InlineData("in out core.exe", true, null)]
    [InlineData("in out core.exe -hnext", true, "-hnext")]
    public void ParsesPositionalArguments(string args, bool valid, string native)
    {
      // Per the cases, two or five words give null, three give Input, Output and CorePath with
      // Native null, and a fourth word becomes Native.
      var result = CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(args.Split(' '));

      Assert.Equal(valid, result != null);
      if (result != null)
      {
        Assert.Equal(new[] { "in", "out", "core.exe", native },
          new[] { result.Input, result.Output, result.CorePath, result.Native });
      }
    }
  }
}
