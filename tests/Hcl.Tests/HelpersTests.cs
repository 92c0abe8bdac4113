/*
 * Unit tests for the compiler's helper routines, called in process rather than by running hcl.
 * They cover splitting argument lists and function calls and string predicates (H), activator
 * lookup in a section, section numbering and token replacement (Refactor), message numbering
 * (MessagesSegment), and loading, matching, rewriting and merging with DSL templates
 * (DslTemplate). Trees are written as one-line strings where '|' separates lines and leading
 * spaces give nesting, and the expected Dump strings end every line with '|'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Refactoring;
using static Hcl.Tests.Trees;

namespace Hcl.Tests
{
  public class HelpersTests
  {
    #region H

    /// <summary>
    /// Commas inside &lt;&gt;, {} or quotes do not split, and a quoted '&gt;' does not close a
    /// bracket, but [] and () are not grouping, so "[1,5]" splits in two. Items are trimmed, empty
    /// items are kept, and a whitespace-only string gives no items at all.
    /// </summary>
    [Theory]
    [InlineData("2,1/3.760450,*", new[] { "2", "1/3.760450", "*" })]
    [InlineData("<g:a,b>,c", new[] { "<g:a,b>", "c" })]
    [InlineData("\"a,b\",<f:1,\"x>y\">", new[] { "\"a,b\"", "<f:1,\"x>y\">" })]
    [InlineData("[1,5]", new[] { "[1", "5]" })]
    [InlineData("(..,5)", new[] { "(..", "5)" })]
    [InlineData(",\"Hi \", ?x ,", new[] { "", "\"Hi \"", "?x", "" })]
    [InlineData("{0x01,0x02},','", new[] { "{0x01,0x02}", "','" })]
    [InlineData(" ", new string[0])]
    public void ParseInstructionsSplitsAtTopLevelCommas(string args, string[] expected)
    {
      Assert.Equal(expected, H.ParseInstructions(args));
    }

    /// <summary>
    /// The function name runs from '&lt;' to the first colon, and the rest is split as an argument
    /// list, so a nested call such as "&lt;f:b:c&gt;" stays one argument; "&lt;Now:&gt;" and
    /// "&lt;Ask&gt;" both give an empty argument array.
    /// </summary>
    [Theory]
    [InlineData("<A:\"x\",?y>", "A", new[] { "\"x\"", "?y" })]
    [InlineData("<System.Vector.Copy:a,<f:b:c>>", "System.Vector.Copy", new[] { "a", "<f:b:c>" })]
    [InlineData("<?:a,b>", "?", new[] { "a", "b" })]
    [InlineData("<Now:>", "Now", new string[0])]
    [InlineData("<Ask>", "Ask", new string[0])]
    public void ParseFunctionCallSplitsNameAndArguments(string lambda, string function, string[] arguments)
    {
      var call = H.ParseFunctionCall(lambda);
      Assert.Equal(function, call.Function);
      Assert.Equal(arguments, call.Arguments);
    }

    /// <summary>
    /// Text without a leading '&lt;' and a closing '&gt;' gives null rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("Ask")]
    [InlineData("?x")]
    [InlineData("<Ask")]
    public void ParseFunctionCallNeedsAngleBrackets(string text)
    {
      Assert.Null(H.ParseFunctionCall(text));
    }

    /// <summary>
    /// IsKeyword is case-sensitive and needs the whole string to be a keyword. IsRegister accepts
    /// '$' followed by exactly one character, Cyrillic included. IsLocalVariable rejects dotted
    /// names and "?event". IsHexString accepts hex digits of either case and rejects the empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("IsKeyword", "Send", true)]
    [InlineData("IsKeyword", "Continue", true)]
    [InlineData("IsKeyword", "Receive", true)]
    [InlineData("IsKeyword", "send", false)]
    [InlineData("IsKeyword", "Call <X>", false)]
    [InlineData("IsKeyword", "Ask.Default", false)]
    [InlineData("IsKeyword", "True", false)]
    [InlineData("IsKeyword", "02", false)]
    [InlineData("IsRegister", "$A", true)]
    [InlineData("IsRegister", "$Я", true)]
    [InlineData("IsRegister", "$", false)]
    [InlineData("IsRegister", "$0A0B", false)]
    [InlineData("IsRegister", "<$A>", false)]
    [InlineData("IsLocalVariable", "?x", true)]
    [InlineData("IsLocalVariable", "?activator.Name", false)]
    [InlineData("IsLocalVariable", "?event", false)]
    [InlineData("IsLocalVariable", "?", false)]
    [InlineData("IsInterpolatedString", "$\"Id {?x}\"", true)]
    [InlineData("IsInterpolatedString", "$\"", false)]
    [InlineData("IsHexString", "45edd4479c968233ce97adc20f6d7d9aF", true)]
    [InlineData("IsHexString", "45edd4479c968233ce97adc20f6d7d9ar", false)]
    [InlineData("IsHexString", "", false)]
    public void StringPredicates(string predicate, string text, bool expected)
    {
      // Maps each predicate name to a delegate so that one theory covers all five; the extension
      // methods are wrapped in lambdas, and the static methods are passed as method groups.
      var predicates = new Dictionary<string, Func<string, bool>>
      {
        { "IsKeyword", s => s.IsKeyword() },
        { "IsRegister", s => s.IsRegister() },
        { "IsLocalVariable", H.IsLocalVariable },
        { "IsInterpolatedString", H.IsInterpolatedString },
        { "IsHexString", HexString.IsHexString }
      };
      Assert.Equal(expected, predicates[predicate](text));
    }

    [Fact]
    public void ActivatorsAreTheNonKeywordChildren()
    {
      // Send and Store are keywords, so only the other children count as activators. The node list
      // keeps the duplicate Ask.Yes and returns the same node objects, while
      // FindActivatorsInSection gives distinct keys in first-seen order.
      var section = Tree("0 : *|  Ask.Yes : 1|    Code : 5|  Send : <C>|  Ask.No : 1|  Ask.Yes : 2|  Store");
      var nodes = H.FindActivatorNodesInSection(section);
      Assert.Equal(new[] { "Ask.Yes", "Ask.No", "Ask.Yes" }, nodes.Select(n => n.Key));
      Assert.Same(section.Nodes[0], nodes[0]);
      Assert.Equal(new[] { "Ask.Yes", "Ask.No" }, H.FindActivatorsInSection(section));
    }

    #endregion

    #region Refactor

    /// <summary>
    /// The result is one more than the largest numeric key, with non-numeric keys ignored and "0"
    /// when there is none. The width is kept ("00|01" gives "02"), and "9|0" gives "10", so the
    /// largest key counts, not the last.
    /// </summary>
    [Theory]
    [InlineData("", "0")]
    [InlineData("Default|Receive", "0")]
    [InlineData("0|1|Default", "2")]
    [InlineData("1|3", "4")]
    [InlineData("00|01|Set", "02")]
    [InlineData("9|0", "10")]
    public void QueryNextSectionIndexFollowsTheLargestNumber(string keys, string expected)
    {
      var parent = new MetaTextLine(0, "Verify");
      foreach (var key in keys.Split('|', StringSplitOptions.RemoveEmptyEntries))
        parent.AddChildren(key, "*");
      Assert.Equal(expected, Refactor.QueryNextSectionIndex(parent));
    }

    /// <summary>
    /// Only whole tokens are replaced, so "?activator.CodeX", "Counter" and "MyCount" stay, yet a
    /// dot ends a token, so "?activator.Code.Low" becomes "5.Low". Longer keys go first:
    /// "&lt;a&gt;.b+&lt;a&gt;" gives "B+A" because "&lt;a&gt;.b" is tried before "&lt;a&gt;".
    /// </summary>
    [Theory]
    [InlineData("?activator.Code", "5")]
    [InlineData("<Add:?activator.Code,1>", "<Add:5,1>")]
    [InlineData("?activator.CodeX", "?activator.CodeX")]
    [InlineData("?activator.Code.Low", "5.Low")]
    [InlineData("<a>.b+<a>", "B+A")]
    [InlineData("Count,Counter,MyCount", "<N>,Counter,MyCount")]
    [InlineData("<f:<Sum:a,b>>", "<f:<Total>>")]
    public void UpdateValueReplacesWholeTokensLongestFirst(string value, string expected)
    {
      var map = new Dictionary<string, string>
      {
        { "?activator.Code", "5" }, { "<a>", "A" }, { "<a>.b", "B" }, { "Count", "<N>" }, { "<Sum:a,b>", "<Total>" }
      };
      Assert.Equal(expected, Refactor.UpdateValue(value, map));
    }

    [Fact]
    public void ReplaceAndUpdateProcedureBodyUseTheSameTokenRule()
    {
      // Replace on a plain string swaps "?event.Code" but leaves "?event.CodeX", matching the
      // whole-token rule of UpdateValue.
      Assert.Equal("Code : <Add:?h1,1>,?event.CodeX", Refactor.Replace("Code : <Add:?event.Code,1>,?event.CodeX", "?event.Code", "?h1"));
      var body = Tree("Send : ?x|  M : 1|    ?x : ?x|    ?xy : 2");
      // The map is applied to keys and values at every depth; "?xy" is a different token and is
      // untouched.
      Refactor.UpdateProcedureBody(body, new Dictionary<string, string> { { "?x", "<f:a>" } });
      Assert.Equal("Send : <f:a>|  M : 1|    <f:a> : <f:a>|    ?xy : 2|", Dump(body));
    }

    #endregion

    #region MessagesSegment

    [Fact]
    public void MessagesAreNumberedByConstantContent()
    {
      // Messages are compared by key and constant parameters only. Parameters whose value is a
      // local such as ?activator.Color or a register such as $A are dropped, so the third message
      // reuses index 0, while a different Count gets the new index 2. A message without a value,
      // such as Lamp.Off, gets no Generation line in the dump.
      var segment = new MessagesSegment();
      Assert.Equal(0, segment.RegisterMessage(Tree("Lamp.Blink : 1|  Count : 3|  Color : ?activator.Color")));
      Assert.Equal(1, segment.RegisterMessage(Tree("Lamp.Off")));
      Assert.Equal(0, segment.RegisterMessage(Tree("Lamp.Blink : 1|  Count : 3|  Color : $A")));
      Assert.Equal(2, segment.RegisterMessage(Tree("Lamp.Blink : 1|  Count : 4")));
      Assert.Equal(string.Join("\n", "<root> : Kernel/Messages", "0 : Lamp.Blink", "  Generation : 1", "  Params",
        "    Count : 3", "1 : Lamp.Off", "2 : Lamp.Blink", "  Generation : 1", "  Params", "    Count : 4"), segment.DumpSegment());
    }

    #endregion

    #region DslTemplate

    /// <summary>
    /// The template matches a line with key Beep whose target has type Lamp. %Value% takes the
    /// matched line's value and %Nodes% its children, as the rewrite in
    /// DslTemplateRewritesTheLineOnce shows.
    /// </summary>
    private const string Beep = "Match : Beep|  Type : Lamp|Replace|  Send : %Value%|    Lamp.Blink : 1|      %Nodes%";

    [Theory]
    [InlineData("<Lamp>", true)]
    [InlineData("<Horn>", false)]
    [InlineData("<Door>", false)]
    public void DslTemplateNeedsTheConnectionType(string target, bool expected)
    {
      var section = Tree("00 : *|  Beep : " + target);
      // The target is looked up in Types(): <Lamp> maps to Lamp and matches; <Horn> maps to
      // another type; <Door> is absent from the map and also gives false.
      Assert.Equal(expected, LoadDsl(Beep).IsApplicable(section.Nodes[0], Types()));
    }

    [Fact]
    public void DslTemplateRewritesTheLineOnce()
    {
      var template = LoadDsl(Beep);
      var section = Tree("00 : *|  Button.Pressed : 1|  Beep : <Lamp>|    Count : 3|  Store");
      var beep = section.Nodes[1];
      // The line is rewritten in place. False here means that no following node was consumed,
      // since this template has no Next.
      Assert.False(template.Transform(beep, section.Nodes[2]));
      Assert.Equal("00 : *|  Button.Pressed : 1|  Send : <Lamp>|    Lamp.Blink : 1|      Count : 3|  Store|", Dump(section));
      // A template whose output keeps the matched key still fires only once.
      var same = LoadDsl("Match : Beep|Replace|  Beep : %Value%|    Extra");
      var line = Tree("0|  Beep : 1").Nodes[0];
      Assert.True(same.IsApplicable(line, Types()));
      Assert.False(same.Transform(line, null));
      Assert.False(same.IsApplicable(line, Types()));
      Assert.Equal("Beep : 1|  Extra|", Dump(line));
    }

    [Fact]
    public void DslTemplateMergesIntoAnExistingSendAndConsumesNext()
    {
      // Next : Times makes the template consume the following sibling with key Times, and
      // %NextValue% takes its value, 3 here.
      var template = LoadDsl("Match : Beep|  Next : Times|Replace|  Send : %Value%|    Lamp.Blink : %NextValue%");
      var section = Tree("00 : *|  Send : <Door>|    Door.Open : 1|  Beep : <Lamp>|  Times : 3");
      var beep = section.Nodes[1];
      var times = section.Nodes[2];
      Assert.True(template.IsApplicable(beep, Types()));
      // True tells the caller to remove the consumed node, which the test does next. Because the
      // section already has a Send to <Door>, the new Send merges into it and both targets become
      // numbered steps 00 and 01.
      Assert.True(template.Transform(beep, times));
      section.RemoveNode(times);
      Assert.Equal("00 : *|  Send|    00 : <Door>|      Door.Open : 1|    01 : <Lamp>|      Lamp.Blink : 3|", Dump(section));
      // When the next sibling's key is not the one named by Next, the template does not apply.
      Assert.False(LoadDsl("Match : Beep|  Next : Times|Replace|  X").IsApplicable(Tree("0|  Beep|  Other").Nodes[0], Types()));
    }

    [Theory]
    // equal keys: children merged by key, recursively
    [InlineData("Set|  ?a : 1|  M|    P : 1", "Set|  ?b : 2|  M|    Q : 2", "Set|  ?a : 1|  M|    P : 1|    Q : 2|  ?b : 2|")]
    // other key: into the child with that key, else added
    [InlineData("H : 1|  Send : <C>|    Ack : 1", "Send : <C>|  Nak : 1", "H : 1|  Send : <C>|    Ack : 1|    Nak : 1|")]
    [InlineData("H : 1|  Set", "Send : <C>|  Nak : 1", "H : 1|  Set|  Send : <C>|    Nak : 1|")]
    // Sends to other targets become numbered steps
    [InlineData("H : 1|  Send : <C>|    Ack : 1|    Receive", "Send : ?activator.SourceId|  Nak : 1",
      "H : 1|  Send|    00 : <C>|      Ack : 1|    Receive|    01 : ?activator.SourceId|      Nak : 1|")]
    [InlineData("Send|  00 : <A>|    M : 1|  01 : <B>", "Send|  00 : <B>|    N : 1|  01 : <C>",
      "Send|  00 : <A>|    M : 1|  01 : <B>|    N : 1|  02 : <C>|")]
    public void MergeCombinesTreesByKey(string target, string source, string expected)
    {
      // In the last case, the source step 00 : <B> has the same target as the existing step 01 :
      // <B>, so its children join that step, and <C> takes the next free index, 02.
      var t = Tree(target);
      DslTemplate.Merge(t, Tree(source));
      Assert.Equal(expected, Dump(t));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Maps connection values to their type lists; &lt;Door&gt; is absent, which is the case
    /// checked in DslTemplateNeedsTheConnectionType.
    /// </summary>
    private static Dictionary<string, IList<string>> Types()
    {
      return new Dictionary<string, IList<string>> { { "<Lamp>", new List<string> { "Lamp" } }, { "<Horn>", new List<string> { "Horn" } } };
    }

    private static DslTemplate LoadDsl(string lines)
    {
      // DslTemplate.Load reads from a path, so the template text is written to a uniquely named
      // temporary file with '|' turned into newlines.
      var path = Path.Combine(Path.GetTempPath(), "hcl-test-" + Guid.NewGuid().ToString("N") + ".dsl");
      File.WriteAllText(path, lines.Replace("|", "\n") + "\n");
      try
      {
        return DslTemplate.Load(path);
      }
      finally
      {
        // The file is removed even when Load throws.
        File.Delete(path);
      }
    }

    #endregion
  }
}
