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
    // s10 Three: TryDisjoinCommonPart3Parts returns handler3 (Hlr2) with the others
    [InlineData("s10", "", "handlers.utx", "  Hlr2 : 66\n    Verify\n      0 : *\n        Display.Answer : 1\n        Send : $B\n          Lamp.Confirm : 1", null)]
    // s11 Dflt: RemoveDefaultSectionInVerify renames Default only after the activator check
    [InlineData("s11", "", "handlers.utx", "  Any : 69\n    Send : $A\n      Lamp.On : 1", "Mode : 1")]
    // s12 Flag: IsDirectMapping reads type2 from Type2
    [InlineData("s12", "", "handlers.utx", "Text : <g:Hcl,HclM0,$B>", "Text : $B")]
    // s13 Route: FindDifferences (list form) compares the top-level values
    [InlineData("s13", "", "handlers.utx", "    Send : <t:<g:Hcl,HclM0,$C>>\n      Lamp.Off : 1\n    Store\n      Side : $C", "Send : $A")]
    // s14 Keys: CanVerifyBeReducedWithMapping needs every section to test section 0's argument
    [InlineData("s14", "", "handlers.utx", "      1 : *\n        Button.Close : 1\n          Side : 2", "<g:Hcl")]
    // s15 Mid: CanVerifyBeReducedWithMapping allows a section without condition only as the last one
    [InlineData("s15", "", "handlers.utx", "      1 : *\n        Button.Close : 1\n        Send : $A", "<g:Hcl")]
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
