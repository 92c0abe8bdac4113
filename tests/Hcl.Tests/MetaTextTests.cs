/*
 * Tests the MetaTextLine tree model and MetaTextParser. A sample with mixed line ends, tabs,
 * comments and Cyrillic text is written to a temporary file in a chosen encoding, then parsed and
 * queried by backslash paths. The tree is then serialized and parsed again, and the two trees must
 * be equal. Other tests build lines in memory to check the key/value split, reparsing when a value
 * is set, removal, deep cloning, ordered equality, merging and token replacement. The last tests
 * cover the static and extension helpers for lambda, variable, array, byte-vector and char forms.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace Hcl.Tests
{
  public class MetaTextTests
  {
    /// <summary>
    /// The sample uses \r\n, bare \n and bare \r line ends, plus a blank line and a comment line at
    /// column 0. The comment line does not close the open nesting, because Send is still found
    /// under Hlr0. The quoted Reason value contains both a colon and "//", and neither may split
    /// the line or start a comment.
    /// </summary>
    private const string Sample =
      "<root> : Kernel/Handlers\r\n" +
      "Atm : 1\r\n" +
      "  Hlr0 : 1   // trailing comment\n" +
      "    Verify\r\n" +
      "\r\n" +
      "      01 : -\n" +
      "        <R:?activator.Pan,\"4\"> : True\r" +
      "        ?res <- <A:?x,1>\r\n" +
      "        Data : #0A0B\r\n" +
      "// a comment line\r\n" +
      "    Send : $A\r\n" +
      "\t\t\tCard.Eject : 1\r\n" +
      "\t\t\t  Reason : \"Time: out // not a comment\"\r\n" +
      "  Hlr1:2\r\n" +
      "    Text : \"Привет\"\r\n";

    /// <summary>
    /// The preamble comes before the text bytes, so cp1251 writes none while UTF8Encoding(true)
    /// writes a BOM. The unique directory is deleted in finally even when parsing throws, so the
    /// tree returned must not depend on the file still existing.
    /// </summary>
    private static MetaTextLine ParseText(string text, Encoding encoding)
    {
      var dir = Path.Combine(Path.GetTempPath(), "hcl-model-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      try
      {
        var path = Path.Combine(dir, "handlers.utx");
        File.WriteAllBytes(path, encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray());
        return MetaTextParser.ParseFile(path);
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }

    /// <summary>
    /// Code page 1251 can be fetched only after the code-pages provider is registered, so
    /// registration comes first inside the getter.
    /// </summary>
    private static Encoding Cp1251
    {
      get
      {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1251);
      }
    }

    [Fact]
    public void ParseBuildsTreeAndSerializedTextParsesBackEqual()
    {
      var root = ParseText(Sample, Cp1251);

      // The parsed root has an empty value and is its own parent. The file's first line "<root>"
      // becomes an ordinary top-level child, not the root itself.
      Assert.Equal("", root.Value);
      Assert.Same(root, root.Parent);
      Assert.Equal(new[] { "<root>", "Atm" }, root.GetChildKeyNames());
      var hlr0 = root.Select("Atm\\Hlr0");
      // The trailing "// trailing comment" is stripped, so the value of Hlr0 is just "1".
      Assert.Equal("1", hlr0.KeyValue);
      Assert.Same(root.QueryNode("Atm"), hlr0.Parent);
      var step = hlr0.Select("Verify\\01");
      // In the second child the only colon sits inside angle brackets, so the whole text is the
      // key and its value is empty.
      Assert.Equal(new[] { "<R:?activator.Pan,\"4\">", "?res <- <A:?x,1>", "Data" }, step.GetChildKeyNames());
      Assert.Equal("True", step.Nodes[0].KeyValue);
      Assert.Equal("", step.Nodes[1].KeyValue);
      Assert.Equal("#0A0B", step.Nodes[2].KeyValue);
      // A tab counts as two columns: Card.Eject (width 6) nests under Send (width 4).
      Assert.Equal("\"Time: out // not a comment\"", hlr0.Select("Send\\Card.Eject\\Reason").KeyValue);
      Assert.Equal("2", root.Select("Atm\\Hlr1").KeyValue);
      Assert.Equal("\"Привет\"", root.Select("Atm\\Hlr1\\Text").KeyValue);
      // A missing path segment makes Select return null instead of throwing.
      Assert.Null(root.Select("Atm\\Missing\\Text"));

      // The text is serialized with an empty indent and uses Environment.NewLine. It is reparsed
      // with cp1251 again so the Cyrillic value survives the round trip.
      var text = root.Serialize("").TrimStart();
      Assert.StartsWith("<root> : Kernel/Handlers" + Environment.NewLine + "Atm : 1" + Environment.NewLine + "  Hlr0 : 1", text);
      var again = ParseText(text, Cp1251);
      Assert.True(MetaTextLine.IsEqual(root, again));
    }

    [Fact]
    public void ParseHonoursByteOrderMark()
    {
      // The UTF-8 BOM written by ParseText must decide the decoding, so the Cyrillic value comes
      // back intact.
      var root = ParseText("A : \"Привет\"", new UTF8Encoding(true));
      Assert.Equal("\"Привет\"", root.QueryNode("A").KeyValue);
    }

    [Fact]
    public void ParseFileOfMissingFileReturnsNull()
    {
      // The GUID folder is never created, so both the file and its directory are absent. Both
      // overloads must return null for this.
      var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "none.utx");
      Assert.Null(MetaTextParser.ParseFile(path));
      Assert.Null(MetaTextParser.ParseFile(path, null));
    }

    /// <summary>
    /// The split happens at the first colon that is not inside quotes or &lt;...&gt;. For example,
    /// "Data : Get(a) -&gt; ?res : x" keeps its second colon in the value. "?r &lt;-
    /// &lt;A:?x,1&gt;" has no colon outside brackets, so the whole text is the key. Surrounding
    /// spaces are trimmed.
    /// </summary>
    [Theory]
    [InlineData("Id:<Target>", "Id", "<Target>")]
    [InlineData("  HclM0 : directed  ", "HclM0", "directed")]
    [InlineData("<sm-variable(Handler)>: <sm-*>", "<sm-variable(Handler)>", "<sm-*>")]
    [InlineData("<R:?x,\"4\"> : True", "<R:?x,\"4\">", "True")]
    [InlineData("?r <- <A:?x,1>", "?r <- <A:?x,1>", "")]
    [InlineData("\"a:b\" : \"c:d\"", "\"a:b\"", "\"c:d\"")]
    [InlineData("Data : Get(a) -> ?res : x", "Data", "Get(a) -> ?res : x")]
    [InlineData("Verify", "Verify", "")]
    [InlineData("", "", "")]
    public void LineSplitsAtFirstColonOutsideQuotesAndBrackets(string text, string key, string keyValue)
    {
      var line = new MetaTextLine(0, text);
      Assert.Equal(key, line.Key);
      Assert.Equal(keyValue, line.KeyValue);
    }

    [Fact]
    public void SettingValueReparsesAndKeepsChildren()
    {
      // AddChildren(key, value) creates a child line whose KeyValue is "1". Assigning Value later
      // reparses Key and KeyValue but keeps that same child object.
      var line = new MetaTextLine(0, "Send : $Z");
      var child = line.AddChildren("Card.Eject", 1);
      line.Value = "Raise";
      Assert.Equal("Raise", line.Key);
      Assert.Equal("", line.KeyValue);
      line.Value = "Hlr7 : 2";
      Assert.Equal("Hlr7", line.Key);
      Assert.Equal("Hlr7 : 2", line.Value);
      Assert.Same(child, line.QueryNode("Card.Eject"));
      Assert.Equal("1", child.KeyValue);
    }

    [Fact]
    public void RemoveClearAndCloneKeepNodesIndependent()
    {
      // Children are added both from full text and from key/value pairs. Two children share the
      // key B so that one removal by key can be shown to drop both. The clone is taken before any
      // removal.
      var root = new MetaTextLine(0, "H : 1");
      var a = root.AddNode("A : 1");
      var b1 = root.AddChildren("B", "1");
      root.AddChildren("B", "2");
      a.AddChildren("X", "y");

      var copy = root.Clone();
      // Removal is by reference. A null line, or a distinct line with equal text, returns false.
      Assert.False(root.RemoveNode((MetaTextLine)null));
      Assert.False(root.RemoveNode(new MetaTextLine(0, "A : 1")));
      Assert.True(root.RemoveNode(a));
      // Removing a node does not reset its Parent.
      Assert.Same(root, a.Parent);
      // One call removes every child keyed B, so a second call finds nothing and NodesCount
      // reaches 0.
      Assert.True(root.RemoveNode("B"));
      Assert.False(root.RemoveNode("B"));
      Assert.Equal(0, root.NodesCount);

      // The clone is deep. Its nodes are new objects whose Parent links point inside the copy, so
      // renaming X in the copy leaves the original unchanged.
      Assert.Equal(3, copy.NodesCount);
      Assert.NotSame(a, copy.Nodes[0]);
      Assert.Same(copy.Nodes[0], copy.Nodes[0].Nodes[0].Parent);
      copy.Nodes[0].Nodes[0].Key = "Z";
      Assert.Equal("X", a.Nodes[0].Key);

      // Clear drops the children but keeps the line's own Value. The copy is unaffected.
      a.Clear();
      Assert.Equal("A : 1", a.Value);
      Assert.Equal(0, a.NodesCount);
      Assert.Equal("y", copy.Select("A\\Z").KeyValue);
      Assert.NotSame(b1, copy.Nodes[1]);
    }

    [Fact]
    public void AddDoesNotDetachOrCloneAndAddRangeSnapshots()
    {
      var parent = new MetaTextLine(0, "P");
      var child = parent.AddNode("C");
      child.AddNode("G1");
      child.AddNode("G2");
      // AddRange adds the same G1 and G2 objects to parent, without cloning them. They stay in
      // child's list too, but their Parent now points at parent.
      parent.AddRange(child.Nodes);
      Assert.Equal(new[] { "C", "G1", "G2" }, parent.GetChildKeyNames());
      Assert.Equal(2, child.NodesCount);
      Assert.Same(parent, child.Nodes[0].Parent);
    }

    [Fact]
    public void IsEqualIsDeepAndOrdered()
    {
      var a = new MetaTextLine(0, "S");
      a.AddNode("x : 1");
      a.AddNode("y : 2");
      var same = a.Clone();
      var swapped = new MetaTextLine(0, "S");
      swapped.AddNode("y : 2");
      swapped.AddNode("x : 1");
      var deeper = a.Clone();
      deeper.Nodes[1].AddNode("z");

      // Equality is deep and order-sensitive: swapped order, an extra grandchild or a different
      // value all break it. Two nulls are equal. The array overload holds only when every element
      // equals the others.
      Assert.True(MetaTextLine.IsEqual(a, same));
      Assert.False(MetaTextLine.IsEqual(a, swapped));
      Assert.False(MetaTextLine.IsEqual(a, deeper));
      Assert.False(MetaTextLine.IsEqual(a, new MetaTextLine(0, "T")));
      Assert.True(MetaTextLine.IsEqual(null, null));
      Assert.False(MetaTextLine.IsEqual(a, null));
      Assert.True(MetaTextLine.IsEqual(new[] { a, same }));
      Assert.False(MetaTextLine.IsEqual(new[] { a, same, swapped }));

      // FindUniqueNodes keeps the first line of each equal group, in input order. Here same is
      // dropped as equal to a, leaving a and swapped.
      var unique = MetaTextLine.FindUniqueNodes(new[] { a, swapped, same });
      Assert.Equal(2, unique.Count);
      Assert.Same(a, unique[0]);
      Assert.Same(swapped, unique[1]);
    }

    [Fact]
    public void MergeAndReplace()
    {
      var h = new MetaTextLine(0, "Hlr : 1");
      var set = h.AddNode("Set");
      set.AddNode("?a : 1");
      var incoming = new MetaTextLine(0, "Set : x");
      incoming.AddNode("?a : 1");
      incoming.AddNode("?b : Kernel.Pulse1");
      // Merging into the existing Set with the same key adds ?b, skips the duplicate ?a and takes
      // the incoming value "x". Store has no match, so it is appended.
      h.AddOrMergeChildren(incoming);
      h.AddOrMergeChildren(new MetaTextLine(0, "Store"));

      Assert.Equal(new[] { "Set", "Store" }, h.GetChildKeyNames());
      Assert.Equal(new[] { "?a", "?b" }, set.GetChildKeyNames());
      Assert.Equal("x", set.KeyValue);

      set.AddNode("Kernel.Pulse1 : Kernel.Pulse10");
      // Replace works on whole tokens through the subtree. Kernel.Pulse1 in a value and in a key
      // becomes Kernel.Pulse2, while Kernel.Pulse10 stays as it was.
      h.Replace("Kernel.Pulse1", "Kernel.Pulse2");
      Assert.Equal("Kernel.Pulse2", set.QueryNode("?b").KeyValue);
      Assert.Equal("Kernel.Pulse2 : Kernel.Pulse10", set.Nodes[2].Value);
    }

    [Theory]
    [InlineData("<Concat:\"a\",?x>", true, false)]
    [InlineData("<?:?c,1,2>", true, false)]
    [InlineData("<f:<a>>", true, false)]
    [InlineData("<Counter>", false, true)]
    [InlineData("<int.5>", false, true)]
    [InlineData("<:x>", false, false)]
    [InlineData("<a> <- <b:1>", false, false)]
    [InlineData("<\"a:b\">", false, false)]
    [InlineData("?x", false, false)]
    public void LambdaAndVariableForms(string text, bool lambda, bool variable)
    {
      // A lambda is a single <name:args> with a non-empty name; a colon inside quotes does not
      // count. A variable is a single <...> with no colon. A bare ?x is neither.
      Assert.Equal(lambda, text.IsLambda());
      Assert.Equal(variable, MetaText.IsVariable(text));
    }

    [Fact]
    public void ValueFormsUnpack()
    {
      // UnwindString trims the text, strips the outer quotes and unescapes \". A text that is not
      // quoted comes back unchanged. UnwindExpression removes the angle brackets.
      Assert.Equal("1.2 \"Win32\"", MetaText.UnwindString(" \"1.2 \\\"Win32\\\"\" "));
      Assert.Equal("?x", MetaText.UnwindString("?x"));
      Assert.Equal("Card.Inserted", MetaText.UnwindExpression("<Card.Inserted>"));
      // Items are split only at top-level commas, so commas inside quotes, <...> or nested [...]
      // stay within one item. Each item is trimmed.
      Assert.Equal(new[] { "1", "\"a,b\"", "<F:x,y>", "[2,3]" }, MetaText.ParseArray("[1, \"a,b\", <F:x,y>, [2,3]]").ToArray());
      Assert.Empty(MetaText.ParseArray("[]"));
      // A byte vector needs every item to be hex in 0x form; hex digits may be upper or lower
      // case.
      Assert.True(MetaText.IsByteVector("{0x0A, 0x0b}"));
      Assert.False(MetaText.IsByteVector("{0x0A,zz}"));
      Assert.True("buf[?i-1]".IsIndexAccessExpression());
      Assert.False("[1]".IsIndexAccessExpression());
      // UnpackChar gives the decimal code of a single quoted character: 'A' becomes "65". A
      // two-character literal is not a char.
      Assert.Equal("65", "'A'".UnpackChar());
      Assert.False("'AB'".IsChar());
    }
  }
}
