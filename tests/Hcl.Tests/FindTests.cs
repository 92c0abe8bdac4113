using Xunit;

namespace Hcl.Tests
{
  /// <summary>
  /// The mended finds: hcl runs on each case's input folder (Slips/fNN) as a user starts it, and the
  /// file it wrote (or its output, for "") must show the mended result.
  /// </summary>
  public class FindTests
  {
    #region State machine and whole-handler passes

    [Theory]
    // f03 Pulse, BuildHandlersChain: two states that pulse into each other are each visited once, so the run ends
    [InlineData("f03", "", "handlers.utx", "  Go : 69\n    Send : $A\n      Lamp.Off : 1", null)]
    // f13 Two, ValidateStateMachine: a handler used only by the other machine of the file stays
    [InlineData("f13", "", "handlers.utx", "  OpenIt : 69\n    Send : $A\n      Lamp.On : 1", null)]
    // f09 Dash9, RemoveActivatorSourceId: a handler with a "-" case skips only itself, so Ping stores SourceId
    [InlineData("f09", "", "handlers.utx", "  Ping : 49\n    Set\n      $A : <Add:$B,1>\n    Store\n      SourceId : $B", "<Add:?activator.SourceId,1>")]
    // f22 Store22, BuildUnifiedStore: the stores of both cases hold "1", so the handler's Store takes it
    [InlineData("f22", "-hnext", "handlers.htx", "Lamp.Off : 1\n        Store\n    Store : 1\n      SourceId : ", "Lamp.On : 1\n        Store : 1\n")]
    // f27 End, an end state without Transitions (ValidateStateMachine, GetActivatorsListForHandler, RewriteStateMachine)
    [InlineData("f27", "", "End.utx", "    Done\n      IsEndState : True", null)]
    public void MachineFindsAreMended(string slip, string flag, string file, string expected, string unexpected)
    {
      SlipTests.Check(slip, flag, file, expected, unexpected);
    }

    #endregion

    #region Expansion passes

    [Theory]
    // f10 Aw10, ExpandAwait: a Send with an Await and only a Send part keeps both
    [InlineData("f10", "", "handlers.utx", "Send : $B\n      Await : Svc.Reply : 1\n      Send : $A\n        Lamp.On : 1", null)]
    // f17 Inv17, ExpandAsync: an Invoke with only a Send part keeps it
    [InlineData("f17", "", "handlers.utx", "Invoke : $B\n      Send : $A\n        Lamp.On : 1", null)]
    // f23 Dup23, RemoveRedundandCalculationsInHandler: two predicates of one case give the same constant
    [InlineData("f23", "", "handlers.utx", "Lamp.Set : 1\n        Mode : 1", "?activator.Mode")]
    // f21 Try21, ExpandTryExcept: the second Try/Except pair is instrumented too
    [InlineData("f21", "", "handlers.utx", "    Send : $B\n      Fan.On : 1", "    Try\n")]
    public void ExpansionFindsAreMended(string slip, string flag, string file, string expected, string unexpected)
    {
      SlipTests.Check(slip, flag, file, expected, unexpected);
    }

    [Fact]
    public void ForeachWithoutInIsAnInputError()
    {
      // f24 Each24, Instrument: "foreach (?pin [1,2])" is reported, not an internal failure
      var run = HclRun.OnSlip("f24");

      Assert.Equal(1, run.ExitCode);
      Assert.Contains("[ERROR] Неверный формат foreach: foreach (?pin [1,2])", run.Output);
    }

    #endregion

    #region HNext code

    [Theory]
    // f01 Len2, GenerateGetArgument: the computed length is stored in the register it is looked up in
    [InlineData("f01", "-hnext", "handlers.hasm", "  length\n  peek\t$02\n", "  length\n  peek\t$03\n")]
    // f25 Rng4, GenerateRangeCheck: the second range of <M:(..,0),(100,..)> reads the checked value again
    [InlineData("f25", "-hnext", "handlers.hasm", "  cjump\tlrs00\n  push\t$02\n  lds\t100\n", "  cjump\tlrs00\n  lds\t100\n")]
    public void CodegenFindsAreMended(string slip, string flag, string file, string expected, string unexpected)
    {
      SlipTests.Check(slip, flag, file, expected, unexpected);
    }

    #endregion
  }
}
