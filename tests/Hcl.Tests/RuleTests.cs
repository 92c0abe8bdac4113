/*
 * Tests the handler rewrite rules on trees written in the '|' notation from Trees. The
 * hierarchical transformator applies the Raise, Send and Answer rules to lines nested two levels
 * deep. The flat optimizer's MinimizeVerifications pair removes a redundant condition from a
 * two-section Verify. Results are compared through Dump, so structure and values are checked in
 * one string.
 */
using Xunit;
using Zalnovel.Ai;
using Zalnovel.Model;
using Zalnovel.Tools.HCL;
using static Hcl.Tests.Trees;

namespace Hcl.Tests
{
  public class RuleTests
  {
    #region Hierarchical rules (FTransformator)

    [Theory]
    // Raise rules: the key and the literal value must both match
    [InlineData("Raise : ?activator|  Kernel.Shift : 1", "Raise|  Kernel.Shift : 1|  ?activator", 1)]
    [InlineData("Raise : ?event", "Raise|  ?event", 1)]
    [InlineData("Send : ?event", "Send : ?event", 0)]
    [InlineData("Raise : Foo", "Raise : Foo", 0)]
    // Send to self or to the activator's target becomes Raise, messages kept
    [InlineData("Send : ?activator.TargetId|  Ping : 1|    Code : 5", "Raise|  Ping : 1|    Code : 5", 1)]
    [InlineData("Send : ?activator.SourceId|  Ping : 1", "Send : ?activator.SourceId|  Ping : 1", 0)]
    [InlineData("Send : <Self>|  Ping : 1", "Raise|  Ping : 1", 1)]
    [InlineData("Send : $Z", "Raise", 1)]
    [InlineData("Send : $Y", "Send : $Y", 0)]
    // Answer: block form and one-line form
    [InlineData("Answer|  Ack : 1|    Code : 0", "Send : ?activator.SourceId|  Ack : 1|    Code : 0", 1)]
    [InlineData("Answer : Ack|  Code : 0|  Reason : 2", "Send : ?activator.SourceId|  Ack|    Code : 0|    Reason : 2", 1)]
    [InlineData("Answer : Ack : 1", "Send : ?activator.SourceId|  Ack : 1", 1)]
    [InlineData("Answer : ?event", "Send : ?activator.SourceId|  ?event", 1)]
    // beside a Send, the one-line Answer is merged into it as the block form is by ExpandAnswer
    [InlineData("Send : <Bell>|  Bell.Ring : 1|Answer : Pong : 1|  Count : 5",
      "Send|  00 : <Bell>|    Bell.Ring : 1|  01 : ?activator.SourceId|    Pong : 1|      Count : 5", 1)]
    public void HierarchicalRulesRewriteNestedLines(string line, string expected, int count)
    {
      // The line sits two levels down, next to a sibling that must stay untouched.
      var root = Tree("Machine|  OnX : 1|    Set|      x : 1|" + Indent(line, "    "));
      // Fire returns how many rewrites were applied, which here is 0 or 1. The unchanged Set
      // sibling shows that only the matching line is rewritten.
      var fired = Hierarchical().Fire(root);
      Assert.Equal(count, fired);
      Assert.Equal(Dump(Tree("Machine|  OnX : 1|    Set|      x : 1|" + Indent(expected, "    "))), Dump(root));
    }

    [Fact]
    public void RulesAreAnchoredAtTheGivenLine()
    {
      var root = Tree("OnX : 1|  Raise : ?event");
      // Rules fire on the line they are given, not on its children. So TryFire on the handler line
      // fails, and the optimizer given the Machine line cannot reach the Verify inside its
      // handler.
      Assert.False(new RaiseEventTransform().TryFire(root));
      Assert.Equal(0, Optimizer().Fire(new[] { Tree("Machine|" + Indent(VerifyHandler("False", "True", "Button", "Pressed", ""), "  ")) }));
      Assert.Equal("OnX : 1|  Raise : ?event|", Dump(root));
    }

    [Fact]
    public void AnswerShortIgnoresAnEmptyMessage()
    {
      var line = Tree("OnX|  Answer|    Ack : 1");
      // TryFire on this block-form Answer with an empty value returns false and leaves the tree
      // exactly as written.
      Assert.False(new AnswerShortTransform().TryFire(line));
      Assert.Equal("OnX|  Answer|    Ack : 1|", Dump(line));
    }

    #endregion

    #region MinimizeVerifications (FOptimizer)

    /// <summary>
    /// Either ordering of the Pressed values (False then True, or True then False) fires, which is
    /// why a dual rule exists. A different activator or parameter in section 1 blocks the rewrite.
    /// So does a third section, or an extra Raise action in section 1.
    /// </summary>
    [Theory]
    [InlineData("False", "True", "Button", "Pressed", "", 1)]
    [InlineData("True", "False", "Button", "Pressed", "", 1)]
    [InlineData("False", "True", "Knob", "Pressed", "", 0)]
    [InlineData("False", "True", "Button", "Released", "", 0)]
    [InlineData("False", "True", "Button", "Pressed", "|    2 : *|      Button : 1", 0)]
    [InlineData("False", "True", "Button", "Pressed", "|      Raise|        Beep : 1", 0)]
    public void MinimizeVerificationsDropsTheLastCondition(string v0, string v1, string activator1, string param1, string extra, int count)
    {
      var machine = Tree("Machine|" + Indent(VerifyHandler(v0, v1, activator1, param1, extra), "  "));
      var before = Dump(machine);
      var optimizer = Optimizer();

      // The optimizer is given the handlers themselves, so the Verify is within reach. A second
      // Fire returning 0 shows the rewritten tree is stable.
      Assert.Equal(count, optimizer.Fire(machine.Nodes));
      var verify = machine.Nodes[0].Nodes[0];
      if (count == 0)
      {
        Assert.Equal(before, Dump(machine));
        return;
      }
      // Section 0's Button keeps its Pressed condition. Section 1's activator loses its own
      // Pressed condition but keeps the value "1".
      Assert.Single(verify.Nodes[0].Nodes[0].Nodes);
      Assert.Empty(verify.Nodes[1].Nodes[0].Nodes);
      Assert.Equal("1", verify.Nodes[1].Nodes[0].KeyValue);
      Assert.Equal(0, optimizer.Fire(machine.Nodes));
    }

    #endregion

    #region Helpers

    private static string VerifyHandler(string v0, string v1, string activator1, string param1, string extra)
    {
      // Text passed in extra is appended after section 1. At four spaces it opens a third section
      // "2 : *"; at six spaces it adds another action to section 1.
      return "OnButton : 1|  Verify" +
        "|    0 : *|      Button : 1|        Pressed : " + v0 + "|      Send : <Lamp>|        Off : 1|      Set|        x : 1" +
        "|    1 : *|      " + activator1 + " : 1|        " + param1 + " : " + v1 +
        "|      Send : <Lamp>|        On : 1|      Store|        SourceId : ?v1" + extra;
    }

    private static HierarchicalTransformator Hierarchical()
    {
      // Same order as Program.Run
      var result = new HierarchicalTransformator();
      result.AddRule(new RaiseActivatorTransform());
      result.AddRule(new RaiseEventTransform());
      result.AddRule(new AnswerTransform());
      result.AddRule(new AnswerShortTransform());
      result.AddRule(new SentToTargetTransform());
      result.AddRule(new SentSelfTargetTransform());
      result.AddRule(new SentSelfRegisterTransform());
      return result;
    }

    private static Transformator Optimizer()
    {
      var result = new Transformator();
      result.AddRule(new MinimizeVerificationsTransform());
      result.AddRule(new MinimizeVerificationsTransformDual());
      return result;
    }

    private static string Indent(string lines, string indent)
    {
      // The indent goes before the first line and after every '|', so the whole block moves
      // deeper. For example, Indent("A|  B", "    ") gives "    A|      B".
      return indent + lines.Replace("|", "|" + indent);
    }

    #endregion
  }
}
