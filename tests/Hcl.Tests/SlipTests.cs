using Xunit;

namespace Hcl.Tests
{
  /// <summary>
  /// The mended slips (Slips/sNN): hcl runs on each case's input folder
  /// as a user starts it, and the file it wrote (or its output, for "") must show the mended result.
  /// </summary>
  public class SlipTests
  {
    #region Program.Run.cs, Program.CodeGenPreparation.cs, HNextGenerator.cs (s01-s09)

    [Theory]
    // s01 Chain, ExpandCall: every sibling Call is expanded, not only the last
    [InlineData("s01", "", "handlers.utx", "      2 : $A\n        Lamp.One : 1\n          Arg : 1", "Call <One>")]
    // s02 Lights, CollapseSend: the children of step 0 keep their order, so Steps and Direct merge
    [InlineData("s02", "", "handlers.utx", "  Steps : 69\n    Send : $A\n      Lamp.On : 1\n      Lamp.Blink : 1\n      Lamp.Off : 1", "Lamp.Off : 1\n      Lamp.Blink")]
    // s03 Pins, Instrument (foreach): the loop variable ?pin is cut at " in ", not inside "pin"
    [InlineData("s03", "", "handlers.utx", "  SetPins : 77\n    Send\n      0 : $A\n        Lamp.Set : 1\n          Pin : 1\n      1 : $A\n        Lamp.Set : 1\n          Pin : 2", "Pin : $B")]
    // s04 Plant, ExpandSchemeLinks: the Create setting is not turned into a link of its own
    [InlineData("s04", "", "scheme.utx", "Role : feed\n        Create : True", "To : Create")]
    // s05 Panel, FindNextSectionLabelOnSourceFilter: the Lamp filter jumps to the Fan section l01
    [InlineData("s05", "-hnext", "handlers.hasm", "  push\t#00\n  eq\t2\n  njump\tl01\n", "push\t#00\n  eq\t2\n  njump\tl02")]
    // s06 Panel, FindNextSectionLabelOnSourceFilter: the Lamp filter jumps past both Lamp sections to l02, which ends
    [InlineData("s06", "-hnext", "handlers.hasm", "l02:\n  end\n", "njump\tl01\n  push\t$00")]
    // s07 Sign, InterpolatedStringToLambda: $"Closing" keeps its quotes
    [InlineData("s07", "", "handlers.utx", "Text : \"Closing\"", "Text : Closing")]
    // s08 Lights, TryMinimizeSetSections: the received ?x is not overwritten by the constant
    [InlineData("s08", "", "handlers.utx", "      $B : 5\n    Send : $A\n      Lamp.Query : 1\n        Arg : $B", "Text : 5")]
    // s09 Lights, ConvertHandler: handler type 131 is generated as a Verify handler
    [InlineData("s09", "-hnext", "handlers.hasm", "  resend\t$00\n  send\n  end\nl01:\n  push\t#00\n  message\t0\n  send\n  end\n", "pop\t$00\n  end")]
    public void ExpansionAndCodegenSlipsAreMended(string slip, string flag, string file, string expected, string unexpected)
    {
      Check(slip, flag, file, expected, unexpected);
    }

    #endregion

    #region Program.HandlerChains.cs, Program.Mappings.cs (s10-s15)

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

    #region Program.Expansion.cs, Program.SendReceiveSplit.cs (s16-s24)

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

    internal static void Check(string slip, string flag, string file, string expected, string unexpected)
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
