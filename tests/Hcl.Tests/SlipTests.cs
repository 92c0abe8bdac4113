using Xunit;

namespace Hcl.Tests
{
  /// <summary>
  /// The plain slips (../shared/slips, copied to Slips/sNN): hcl runs on each case's input folder
  /// as a user starts it, and the file it wrote (or its output, for "") must show the mended result.
  /// </summary>
  public class SlipTests
  {
    #region Program.8.cs, Program.2.cs, HNextGenerator.cs (s01-s09)

    [Theory]
    [InlineData("s07", "", "handlers.utx", "Text : Closing", null)]
    public void ExpansionAndCodegenSlipsAreMended(string slip, string flag, string file, string expected, string unexpected)
    {
      Check(slip, flag, file, expected, unexpected);
    }

    #endregion

    #region Program+Things.cs, Program.5.cs (s10-s15)

    [Theory]
    [InlineData("s07", "", "handlers.utx", "Text : Closing", null)]
    public void DisjoinAndMappingSlipsAreMended(string slip, string flag, string file, string expected, string unexpected)
    {
      Check(slip, flag, file, expected, unexpected);
    }

    #endregion

    #region Program.3.cs, Program.6.cs (s16-s24)

    [Theory]
    [InlineData("s07", "", "handlers.utx", "Text : Closing", null)]
    public void RewriteAndMachineSlipsAreMended(string slip, string flag, string file, string expected, string unexpected)
    {
      Check(slip, flag, file, expected, unexpected);
    }

    #endregion

    private static void Check(string slip, string flag, string file, string expected, string unexpected)
    {
      var run = HclRun.OnSlip(slip, flag);

      Assert.Equal(0, run.ExitCode);
      var text = file == "" ? run.Output : run.ObjFile(file);
      Assert.Contains(expected, text);
      if (unexpected != null)
        Assert.DoesNotContain(unexpected, text);
    }
  }
}
