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
    // s16 Pick, FixMultilineLambdaSelector: the merged selector keeps its parent, so the .dsl template applies
    [InlineData("s16", "", "handlers.utx", "Display.Pick : 1\n        Options : <p:Low,High>", "MakeSelector")]
    // s17 RVer, RemoveRedundantVerify: both the Raise and the Send are merged into the parent
    [InlineData("s17", "", "handlers.utx", "    Raise\n      ?event\n    Send : $A\n      Lamp.On : 1", null)]
    // s18 Sel, ExpandAsync (Select): each rule has its own Set, so the Fail rule sets Fail
    [InlineData("s18", "", "handlers.utx", "Lamp.Off : 1\n        Set\n          $C : Fail", null)]
    // s19 SelAw, ExpandAwait (Select): each rule has its own Set, so the Fail rule sets Fail
    [InlineData("s19", "", "handlers.utx", "Lamp.Off : 1\n        Set\n          $C : Fail", null)]
    // s20 Len, FixLengthOnRegister: a .Length after another register is rewritten too
    [InlineData("s20", "", "handlers.utx", "A : <Sum:$B,<G:$C>>", ".Length")]
    // s21 Disj, FilterActivators: the Ask group matches "Ask." only, so Idle gains no Asked.Again
    [InlineData("s21", "", "Disj.utx", "        Ask.Yes : Idle\n          Handler : Hlr1\n    Busy\n", null)]
    // s22 Hash, MakeLocalVariableName: Cyrillic-only differences give two variables, two Set entries
    [InlineData("s22", "", "handlers.utx", "    Set\n      $D : <A:\"Открыто\",$C>\n      $E : <A:\"Закрыто\",$C>", null)]
    // s23 Dash, GetSecondHandler: the "-" branch gives no transition
    [InlineData("s23", "", "Dash.utx", "        Svc.Answer : Idle\n          Handler : Hlr2\n      IsEndState : False", "<Eq:")]
    // s24 DashR, GetReceiveActivatorsSection: the "-" branch gives no transition
    [InlineData("s24", "", "DashR.utx", "        Kernel.Shift : Idle\n        Door.Answer : Idle\n          Handler : Hlr2", "<Eq:")]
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
