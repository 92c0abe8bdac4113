/*
 * Rewrites handler trees of MetaTextLine nodes for a state machine. It moves Verify/Ignore entries
 * into state transitions and caches repeated form calculations in Set locals. It also collapses
 * several Verify sections into one body plus generated lookup mappings, when their reactions
 * differ only in leaf values. That path runs CanVerifyBeReducedWithMapping (or the extended
 * variant for "-" sections) through ParseReceiveSection, CompareTrees and FindDifferences, then
 * GenerateMapping, which relies on DetectType1, DetectType2, MakeValue, MakeUnifiedForm and
 * ParseForm. The static counters FCounter and FMappingsCounter are shared by these methods to give
 * unique local and mapping names, so every call can change them. Other helpers prune duplicate
 * Verify sections, strip Kind conditions, and split a handler with nested reactions into a chain
 * of new handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;
using Zalnovel.Core;

namespace Zalnovel.Tools.HCL
{
  public partial class Program
  {
    /// <summary>
    /// Extracts ignore section from Verify to States/[state name]/Transitions
    /// </summary>
    /// <param name="j">Handler</param>
    /// <param name="machine">State machine</param>
    private static void ExtractIgnore(MetaTextLine j, MetaTextLine machine)
    {
      // Without a Verify child, or without an Ignore under it, there is nothing to move, and the
      // machine is left unchanged.
      MetaTextLine verify = j.QueryNode("Verify");
      if (verify == null)
        return;

      MetaTextLine ignore = verify.QueryNode("Ignore");
      if (ignore == null)
        return;

      // QueryLinks is asked with the handler key. The first item of each returned pair is used as
      // a state node that owns a Transitions child.
      MetaTextLine states = machine.QueryNode("States");
      List<Tuple<MetaTextLine, MetaTextLine>> links = QueryLinks(j.Key, states);
      
      foreach (var link in links)
      {
        MetaTextLine transitions = link.Item1.QueryNode("Transitions");
        foreach (MetaTextLine sender in ignore.Nodes)
        {
          // A sender key missing from the state's Transitions gets a new transition whose value is
          // that state's own key, so it points back to the same state. An existing transition is
          // left as it is; it is only reported when it carries a Handler.
          MetaTextLine transition = transitions.QueryNode(sender.Key);
          if (transition == null)
          {
            Console.WriteLine(string.Format("Injecting ignore {0}, {1}", link.Item1.Key, sender.Key));
            transitions.AddChildren(sender.Key, link.Item1.Key);
          }
          else
          {
            if (transition.QueryNode("Handler") != null)
              Console.WriteLine(string.Format("[FATAL] Ignore corrupted {0}, {1}, handler {2}", link.Item1.Key, sender.Key, transition.QueryNode("Handler").KeyValue));
          }
        }
      }
      // Ignore is removed only after every linked state has been processed, so each state sees the
      // full list of senders.
      verify.RemoveNode("Ignore");
    }

    /// <summary>
    /// Make forms calculation results cache sets if it's needed.
    /// </summary>
    /// <param name="h">Handler.</param>
    /// <param name="isFullDeclarative">True if handler is full declarative.</param>
    private static void CacheFormsCalculationResult(MetaTextLine h, bool isFullDeclarative)
    {
      // Only a Send with an empty value holds child expressions to scan; a Send that has a value
      // is skipped at this level.
      MetaTextLine send = h.QueryNode("Send");
      if (send != null && string.IsNullOrEmpty(send.KeyValue))
      {
        // BuildCalculationsMap gives a count per form text. Only forms counted more than once are
        // moved into a local variable.
        var stat = BuildCalculationsMap(send);
        foreach (var pair in stat)
        {
          if (pair.Value > 1)
          {
            MetaTextLine set = h.QueryOrCreateNode("Set");
            // A repeated form is cached when the handler is full declarative, when Set is still
            // empty, or when CheckForConflicts finds that the form contains no existing Set key.
            if (isFullDeclarative || set.NodesCount == 0 || CheckForConflicts(set, pair.Key))
            {
              // The counter is bumped before use. With FCounter at 4, the local is "?" followed by
              // MakeLocalVariableName("5"). IntroduceVariable then rewrites Send to use that name,
              // and Set binds the name to the form.
              FCounter++;
              string localVariableName = "?" + MakeLocalVariableName(FCounter.ToString());
              IntroduceVariable(send, localVariableName, pair.Key);
              set.AddChildren(localVariableName, pair.Key);
            }
          }
        }
      }

      // The same variable is reused for the recursion. When the handler has Verify or Receive,
      // FCounter is saved and restored around each child, so sibling sections restart from the
      // same number. Otherwise the counter keeps rising across children.
      send = h.QueryNode("Verify") ?? h.QueryNode("Receive");
      if (send != null)
      {
        foreach (MetaTextLine section in h.Nodes)
        {
          int counter = FCounter;
          CacheFormsCalculationResult(section, isFullDeclarative);
          FCounter = counter;
        }
      }
      else
      {
        foreach (MetaTextLine section in h.Nodes)
        {
          CacheFormsCalculationResult(section, isFullDeclarative);
        }
      }
    }

    /// <summary>
    /// Checks if one form exisists as an expression part in Set's key.
    /// </summary>
    /// <param name="declarativeArea">Declarative area which contains Set.</param>
    /// <param name="form">Form to check.</param>
    /// <returns>True - no conflict; false - the form contains a key of Set.</returns>
    private static bool CheckForConflicts(MetaTextLine declarativeArea, string form)
    {
      // Matching is by substring, so a Set key conflicts whenever its text appears anywhere inside
      // the form. A Set with no children never conflicts.
      foreach (MetaTextLine cache in declarativeArea.Nodes)
      {
        if (form.Contains(cache.Key))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Brings lambda mapping to meta.
    /// </summary>
    /// <param name="mapping">Lambda mapping.</param>
    /// <param name="lockEval">True - nothing is permitted</param>
    /// <returns>Metatext mapping.</returns>
    private static MappingDescriptor GenerateMapping(Dictionary<string, string> mapping, bool lockEval)
    {
      // The counter is read and advanced before any early return, so an attempt that yields no
      // mapping still uses up a number. The recursive call for a unified form takes another one.
      MetaTextLine node = new MetaTextLine(0, "HclM" + FMappingsCounter + " : directed");
      ++FMappingsCounter;

      // Type1 is taken from every key except "*", and Type2 from every value, including the
      // default. Each is empty unless all its entries share exactly one detected type.
      string type1 = DetectType1(mapping);
      string type2 = DetectType2(mapping);
      if (string.IsNullOrEmpty(type1))
        return null;

      // Address keys produce no mapping at all, so the caller's reduction fails.
      if (type1 == "address")
        return null; // no mapping

      node.AddChildren("Type1", type1);
      // When the values share no single type (for example, all lambdas), they are factored into
      // one form with a single varying argument. A mapping is built for that argument, and its
      // expression is spliced in at ##M##. For example, <Range:1,5,t> and <Range:2,5,t> give
      // <Range:##M##,5,t> with keys mapped to 1 and 2.
      if (string.IsNullOrEmpty(type2))
      {
        UnifiedForm uform = MakeUnifiedForm(mapping);
        if (uform == null)
          return null;

        MappingDescriptor uresult = GenerateMapping(uform.Mapping, lockEval);
        if (uresult == null)
          return null;

        uresult.Expression = uform.Expression.Replace("##M##", uresult.Expression);
        return uresult;
      }

      bool hackAddress = false;
      // Address values are mapped as strings, and the final expression is wrapped in <eval:...>
      // below. With lockEval, which callers set for paths under \Store\, an address value refuses
      // the mapping.
      if (type2 == "address")
      {
        hackAddress = true;
        type2 = "string";

        if (lockEval)
          return null;
      }

      node.AddChildren("Type2", type2);
      MetaTextLine map = node.AddChildren("Map", "");
      // The "*" key becomes a Default entry beside Map instead of a Map row. MakeValue strips the
      // type prefix, so for type int the value <int.5> is stored as 5.
      foreach (KeyValuePair<string, string> pair in mapping)
      {
        if (pair.Key != "*")
        {
          map.AddChildren(MakeValue(type1, pair.Key), MakeValue(type2, pair.Value));
        }
        else
          node.AddChildren("Default", MakeValue(type2, pair.Value));
      }

      MappingDescriptor result = new MappingDescriptor();
      result.Mapping = node;
      // A bool identity map needs no table. The expression is just ##P##, the placeholder the
      // caller replaces with the activator or a local name, and no Mapping node is returned.
      if (IsDirectMapping(node))
      {
        result.Expression = "##P##";
        result.Mapping = null;
      }
      else
      {
        // A bool-to-bool negation becomes <Not:##P##> with no table. Every other mapping refers to
        // the node through <Transform:Hcl,key,##P##>, and only in that case is the Mapping node
        // returned for the caller to collect.
        if (type1 == "bool" && type2 == "bool" && IsNotFunction(mapping))
        {
          result.Mapping = null;
          result.Expression = "<Not:##P##>";
        }
        else
          result.Expression = "<Transform:Hcl," + node.Key + ",##P##>";
      }

      if (hackAddress)
        result.Expression = "<eval:" + result.Expression +  ">";
      return result;
    }
    
    /// <summary>
    /// Makes unified transformation form e.g. <Range:##M##,##M+1,tag> where ##M## and ##M+1## - mappings.
    /// </summary>
    /// <param name="mapping">Mapping to unify</param>
    /// <returns>Unified from if it's possible.</returns>
    private static UnifiedForm MakeUnifiedForm(Dictionary<string, string> mapping)
    {
      // Every value must be a lambda form; one non-lambda value aborts unification.
      foreach (KeyValuePair<string, string> pair in mapping)
        if (!MetaText.IsLambda(pair.Value))
          return null;

      UnifiedForm uform = new UnifiedForm();
      List<Form> forms = new List<Form>();
      List<string> keys = new List<string>();

      foreach (KeyValuePair<string, string> pair in mapping)
      {
        Form form = ParseForm(pair.Value);
        if (form == null)
          return null;
        forms.Add(form);
        keys.Add(pair.Key);
      }

      // different[j] marks the argument positions where any form differs from the first one. All
      // forms must also share the first form's name and argument count.
      List<bool> different = new List<bool>();
      if (forms.Count > 0)
      {
        for (int idx = 0; idx < forms[0].Arguments.Count; ++idx)
          different.Add(false);
      }

      for (int i = 1; i < forms.Count; ++i)
      {
        if (forms[0].FormName != forms[i].FormName)
          return null;
        if (forms[0].Arguments.Count != forms[i].Arguments.Count)
          return null;
        for (int j = 0; j < forms[0].Arguments.Count; ++j)
          if (forms[0].Arguments[j] != forms[i].Arguments[j])
            different[j] = true;
      }

      // Exactly one varying position is allowed. With none there is nothing to map, and with two
      // or more a single mapping cannot express the change.
      int candidate = -1;
      for (int i = 0; i < different.Count; ++i)
      {
        if (different[i])
        {
          if (candidate == -1)
            candidate = i;
          else
            return null;        
        }
      }

      if (candidate == -1)
        return null;

      // Each key is mapped to the varying argument of its own form. keys and forms were filled in
      // the same order, so index i pairs them.
      uform.Mapping = new Dictionary<string, string>();
      for (int i = 0; i < forms.Count; ++i)
      {        
        uform.Mapping.Add(keys[i], forms[i].Arguments[candidate]);
      }

      // The expression is rebuilt from the first form, with the varying argument replaced by ##M##
      // and the arguments joined by commas. For example, name Range with arguments 1, 5, t and
      // candidate 0 gives <Range:##M##,5,t>.
      string expression = "<" + forms[0].FormName + ":";
      for (int i = 0; i < forms[0].Arguments.Count; ++i)
      {
        if (candidate != i)
          expression += forms[0].Arguments[i];
        else
          expression += "##M##";

        if (i < forms[0].Arguments.Count - 1)
        {
          expression += ",";
        }
      }
      expression += ">";
      uform.Expression = expression;

      return uform;
    }

    /// <summary>
    /// Parses such as <Multiply:2,1/3.760450,*> - actually does not analyze if form is known form
    /// </summary>
    /// <param name="value">String to analysis</param>
    /// <returns>Created Form or null</returns>
    private static Form ParseForm(string value)
    {
      value = value.Trim();
      Form form = new Form();
      // The value is assumed to be wrapped as <Name:args>. The name runs from the second character
      // up to the first colon, and the arguments from after the colon to just before the last
      // character. For example, "<Add:1,2>" gives name Add and argument text "1,2", which
      // H.ParseInstructions splits. With no colon, or a colon at index 0, the result is null.
      int idx = value.IndexOf(":", StringComparison.Ordinal);
      if (idx > 0)
      {
        form.FormName = value.Substring(1, idx - 1);
        form.Arguments = new List<string>();
        form.Arguments.AddRange(H.ParseInstructions(value.Substring(idx + 1, value.Length-idx-2)));
        return form;
      }

      return null;
    }

    /// <summary>
    /// Cuts off such as <type. in the end of value
    /// </summary>
    /// <param name="sType">Type to delete</param>
    /// <param name="value">Value where type deleting is required</param>
    private static string MakeValue(string sType, string value)
    {
      // Only an expression starting with "<type." is unwrapped. For type int, "<int.5>" loses
      // "<int." and becomes "5>", then the last character is dropped, leaving "5". Any other value
      // is returned unchanged.
      if (MetaText.IsExpression(value))
      {
        if (value.StartsWith("<" + sType + "."))
        {
          value = value.Replace("<" + sType + ".", "");
          value = value.Substring(0, value.Length - 1);
        }
      }
      return value;
    }

    /// <summary>
    /// The "*" key is skipped because the default key carries no type. Mixed types, or no keys at
    /// all, give an empty string.
    /// </summary>
    private static string DetectType1(Dictionary<string, string> mapping)
    {
      HashSet<string> types = new HashSet<string>();
      foreach (var pair in mapping)
      {
        if(pair.Key != "*")
          types.Add(DetectType(pair.Key));
      }

      if (types.Count == 1)
        return types.First();
      return string.Empty;
    }

    /// <summary>
    /// The checks run in order: lambdas give no type, a leading "$" means address, and for other
    /// expressions the text before the first dot of the unwound expression names the type. An
    /// unwound expression without a dot counts as an address. After that come quoted strings, ints,
    /// True/False and byte vectors; anything else is untyped.
    /// </summary>
    private static string DetectType(string s)
    {
      if (MetaText.IsLambda(s))
        return string.Empty;

      if (s.StartsWith("$"))
        return "address";

      if (MetaText.IsExpression(s))
      {
        s = MetaText.UnwindExpression(s);
        int idx = s.IndexOf(".", StringComparison.Ordinal);
        if (idx == -1)
          return "address";
        return s.Substring(0, idx);
      }

      if (MetaText.IsString(s))
        return "string";

      int value;
      if (int.TryParse(s, out value))
        return "int";

      if(s == "True" || s == "False")
        return "bool";

      if(MetaText.IsByteVector(s))
        return "bytevector";

      return string.Empty;
    }

    /// <summary>
    /// Unlike DetectType1, the "*" value is included, so the default value must share the same type
    /// as the other values.
    /// </summary>
    private static string DetectType2(Dictionary<string, string> mapping)
    {
      HashSet<string> types = new HashSet<string>();
      foreach (var pair in mapping)
      {
        types.Add(DetectType(pair.Value));
      }

      if (types.Count == 1)
        return types.First();
      return string.Empty;
    }

    /// <summary>
    /// Each top-level line of l1 must have a line with the same key in l2. Null means the shapes do
    /// not match, and callers treat null as "not reducible". Each difference records a path such as
    /// "\Store\x" with both values; callers strip the leading backslash with Substring(1).
    /// </summary>
    private static List<Difference> FindDifferences(string root, List<MetaTextLine> l1, List<MetaTextLine> l2)
    {
      List<Difference> result = new List<Difference>();
      foreach (MetaTextLine line in l1)
      {
        MetaTextLine other = Find(l2, line.Key);
        if (other == null)
          return null;
        if(line.KeyValue != other.KeyValue)
          result.Add(new Difference(root+"\\"+line.Key, line.KeyValue, other.KeyValue));
        List<Difference> diffs = FindDifferences(root + "\\" + line.Key, line, other);
        if (diffs == null)
          return null;
        result.AddRange(diffs);
      }
      return result;
    }

    /// <summary>
    /// Below the top level, both nodes must have the same number of children, and every child key
    /// of l1 must exist in l2. The comparison recurses down to the leaves.
    /// </summary>
    private static List<Difference> FindDifferences(string root, MetaTextLine l1, MetaTextLine l2)
    {
      if (l1.NodesCount != l2.NodesCount)
        return null;

      List<Difference> result = new List<Difference>();
      foreach(MetaTextLine line in l1.Nodes)
      {
        MetaTextLine other = l2.QueryNode(line.Key);
        if (other == null)
          return null;
        if(line.KeyValue != other.KeyValue)
          result.Add(new Difference(root+"\\"+line.Key, line.KeyValue, other.KeyValue));
        List<Difference> sub = FindDifferences(root + "\\" + line.Key, line, other);
        if (sub == null)
          return null;
        result.AddRange(sub);
      }
      return result;
    }

    /// <summary>
    /// Handles Verify sections that are all "-". Each section must split into one activator with no
    /// children plus keyword reactions, and all activators must share a key. The activator's value
    /// becomes the mapping key, and the activator key itself replaces ##P## in the new body.
    /// </summary>
    private static bool CanExtendedVerifyBeReducedWithMapping(MetaTextLine verify, out List<MetaTextLine> mappings, out MetaTextLine body)
    {
      body = null;
      mappings = new List<MetaTextLine>();

      List<ReceiveSection> sections = new List<ReceiveSection>();
      ReceiveSection section;
      foreach (MetaTextLine verifySection in verify.Nodes)
      {
        // A single section not written as "-" rejects the whole reduction.
        if(verifySection.KeyValue != "-")
          return false;

        section = ParseReceiveSection(verifySection);
        if (section == null)
          return false;

        sections.Add(section);
      }

      foreach (ReceiveSection sec in sections)
      {
        if (sec.Activator.NodesCount > 0)
          return false;
      }

      // Every section must test the same activator key. Each reaction tree must also contain the
      // shape of the first section's reaction tree.
      for (int idx = 1; idx < verify.Nodes.Count; ++idx)
      {
        if (sections[idx].Activator.Key != sections[0].Activator.Key)
          return false;
        if (!CompareTrees(sections[0].Reaction, sections[idx].Reaction))
          return false;
      }

      // Collects the union of leaf paths whose values differ from section 0 in any other section.
      // Each path gets one mapping.
      HashSet<string> diffings = new HashSet<string>();
      List<Difference> diff;
      for (int idx = 1; idx < verify.Nodes.Count; ++idx)
      {
        diff = FindDifferences("", sections[0].Reaction, sections[idx].Reaction);
        if (diff == null)
          return false;

        foreach (Difference difference in diff)
        {
          diffings.Add(difference.Root);
        }
      }

      // new body
      string activator = sections[0].Activator.Key;

      // The body starts as a clone of section 0's reactions. Only the differing leaves are
      // overwritten below, so the sections themselves stay untouched.
      body = new MetaTextLine(0, "");
      foreach (MetaTextLine line in sections[0].Reaction)
        body.AddChild(line.Clone());

      // for each unique Difference make mapping
      foreach (string difference in diffings)
      {
        UnifiedDifference ufDiff = new UnifiedDifference();
        ufDiff.Root = difference;
        MetaTextLine diffValue;
        foreach (ReceiveSection set in sections)
        {
          // Values are gathered in section order, so ufDiff.Values[idx] lines up with
          // sections[idx] in the loop below.
          diffValue = set.QueryReactionNode(difference.Substring(1)); 
          if (diffValue == null)
            return false;
          ufDiff.Values.Add(diffValue.KeyValue);
        }

        Dictionary<string, string> diffDescriptor = new Dictionary<string, string>();
        // Two sections with the same activator value make Dictionary.Add throw an
        // ArgumentException.
        for (int idx = 0; idx < verify.Nodes.Count; ++idx)
        {
          if (sections[idx].Activator != null)
          {
            diffDescriptor.Add(sections[idx].Activator.KeyValue, ufDiff.Values[idx]);
          }
          else
            diffDescriptor.Add("*", ufDiff.Values[idx]);
        }

        // Paths under \Store\ are generated with lockEval, so address-typed values there refuse
        // the mapping.
        MappingDescriptor descriptor = GenerateMapping(diffDescriptor, difference.StartsWith("\\Store\\"));
        if (descriptor != null)
        {
          // The cloned leaf is found by its path without the leading backslash. It receives the
          // expression with ##P## replaced by the activator key; for example, key K gives
          // <Transform:Hcl,name,K>.
          MetaTextLine newValue = body.Select(ufDiff.Root.Substring(1));
          newValue.KeyValue = descriptor.Expression.Replace("##P##",activator);
          if (descriptor.Mapping != null)
            mappings.Add(descriptor.Mapping);
        }
        else
          return false;
      }

      return true;
    }

    /// <summary>
    /// Checks if mapping node means identity
    /// </summary>
    /// <param name="m">Mapping node to check</param>
    /// <returns>True - if node corresponds to identity function</returns>
    private static bool IsDirectMapping(MetaTextLine m)
    {
      // Reads Type1 and Type2 nodes, which GenerateMapping adds before it calls this method.
      string type1 = m.QueryNode("Type1").KeyValue;
      string type2 = m.QueryNode("Type2").KeyValue;

      // Only bool to bool counts, with exactly the two Map rows True→True and False→False. A
      // Default entry sits outside Map, so it does not change the row count.
      if (type1 == type2 && type2 == "bool")
      {
        MetaTextLine map = m.QueryNode("Map");
        if (map.NodesCount != 2)
          return false;

        return map.CheckSubKeyValue("True", "True") && map.CheckSubKeyValue("False", "False");
      }

      return false;
    }

    /// <summary>
    /// Finds mergable sections in some handler and replaces these sections with sum-mapping,
    /// does it only once.
    /// </summary>
    /// <param name="handler">Handler to rework.</param>
    /// <param name="mappings">Mappings that replaces verify sections.</param>
    /// <returns>True - sum merging happened.</returns>
    private static bool MergeVerifySectionsWithMapping(MetaTextLine handler, out List<MetaTextLine> mappings, out MetaTextLine body)
    {
      body = null;
      mappings = new List<MetaTextLine>();

      // find common parts of each verify section
      MetaTextLine verify = handler.QueryNode("Verify");
      if (verify == null)
        return false;

      if (verify.Nodes.Count <= 1)
        return false; // single Verify section - just remove mapping of variable

      // find two mergable sections
      List<MetaTextLine> mergable = FindMergableSections(verify);
      foreach (var pair in mergable)
      {
        
      }

      return false;
    }

    private static List<MetaTextLine> FindMergableSections(MetaTextLine verify)
    {
      List<MetaTextLine> result = new List<MetaTextLine>();

      return result;
    }
    
    /// <summary>
    /// Checks something like < validate ... //> verify section if it can be
    /// reduced to the form {<activator> : <map index,<...>,value>; }
    /// </summary>
    /// <param name="handler">Hcl handler which contains < verify //> section</param>
    /// <param name="mappings">Resulting mappings</param>
    /// <param name="body">New 'verify' body</param>
    /// <returns>True - if can, false - if cannot</returns>
    private static bool CanVerifyBeReducedWithMapping(MetaTextLine handler, out List<MetaTextLine> mappings, out MetaTextLine body)
    {
      body = null;
      mappings = new List<MetaTextLine>();

      // find common parts of each verify section
      MetaTextLine verify = handler.QueryNode("Verify");
      if (verify == null)
        return false;

      if (verify.Nodes.Count <= 1)
        return false; // single Verify section - just remove mapping of variable

      // each verify section must have eqal numbers of sub-sections
      int verifySectionSize = verify.Nodes[0].NodesCount;
      for (int idx = 1; idx < verify.Nodes.Count; ++idx)
      {
        if (verify.Nodes[idx].NodesCount != verifySectionSize)
          return false;

        if (verify.Nodes[idx].KeyValue != verify.Nodes[0].KeyValue)
          return false; // coll handler is not possible
      }

      List<ReceiveSection> sections = new List<ReceiveSection>();
      foreach (MetaTextLine verifySection in verify.Nodes)
      {
        // A "-" value hands the whole Verify node to the extended variant, whose result and out
        // values are returned as is.
        if (verifySection.KeyValue == "-")
          return CanExtendedVerifyBeReducedWithMapping(verify, out mappings, out body);

        ReceiveSection section = ParseReceiveSection(verifySection);
        if (section == null)
          return false;

        sections.Add(section);
      }

      // The first activator must have exactly one child. That child's key is the tested argument
      // (arg0), and the child values of all activators become the mapping keys.
      if (sections[0].Activator.NodesCount != 1)
        return false;

      // each != 0 must have some activator
      bool unnamed = false; // Allows only one 0-activator
      // Each later section must match the first activator's key and value. It must either test the
      // same argument key or have no argument child. A section without one is accepted only as the
      // last section, and it becomes the "*" default.
      for (int idx = 1; idx < verify.Nodes.Count; ++idx)
      {
        if (sections[idx].Activator == null)
          return false;
        if (sections[idx].Activator.Key != sections[0].Activator.Key || sections[idx].Activator.KeyValue != sections[0].Activator.KeyValue)
          return false;
        if (sections[idx].Activator.NodesCount != sections[0].Activator.NodesCount)
        {
          if (sections[idx].Activator.NodesCount != 0 || idx != verify.Nodes.Count - 1)
            return false; // allows null activator only in last sections
          
          if (unnamed)
            return false; // not more than one unnamed section
          unnamed = true;
        }
        else if (sections[idx].Activator.Nodes[0].Key != sections[0].Activator.Nodes[0].Key)
          return false; // each section must test the same argument
        if (!CompareTrees(sections[0].Reaction, sections[idx].Reaction))
          return false;
      }

      // trying to reduce section
      HashSet<string> diffings = new HashSet<string>();
      for (int idx = 1; idx < verify.Nodes.Count; ++idx)
      {
        List<Difference> differences = FindDifferences("", sections[0].Reaction, sections[idx].Reaction);
        if (differences == null)
          return false;

        foreach (Difference difference in differences)
          diffings.Add(difference.Root);
      }

      // new body
      body = new MetaTextLine(0, "");
      foreach (MetaTextLine line in sections[0].Reaction)
        body.AddChild(line.Clone());

      // for each unique Difference make mapping
      foreach (string difference in diffings)
      {
        UnifiedDifference ufDiff = new UnifiedDifference();
        ufDiff.Root = difference;
        MetaTextLine diffValue;
        foreach (ReceiveSection set in sections)
        {
          diffValue = set.QueryReactionNode(difference.Substring(1));
          if (diffValue == null)
            return false;
          ufDiff.Values.Add(diffValue.KeyValue);
        }

        // arg0 is the argument every section tests; it is bound once in Store to a local variable.
        string arg0 = sections[0].Activator.Nodes[0].Key;
        Dictionary<string, string> diffDescriptor = new Dictionary<string, string>();
        for (int idx = 0; idx < verify.Nodes.Count; ++idx)
        {
          if (sections[idx].Activator.Nodes.Count > 0)
          {
            diffDescriptor.Add(sections[idx].Activator.Nodes[0].KeyValue, ufDiff.Values[idx]);
          }
          else
            diffDescriptor.Add("*", ufDiff.Values[idx]);
        }

        // A <oneof:...> key is expanded, so each listed name maps to the same value before types
        // are detected.
        diffDescriptor = ExpandOneOfInMapping(diffDescriptor);

        MappingDescriptor descriptor = GenerateMapping(diffDescriptor, difference.StartsWith("\\Store\\"));
        if(descriptor != null)
        {
          // new store section
          MetaTextLine store = body.QueryOrCreateNode("Store");
          MetaTextLine set = store.QueryNode(arg0);
          string localVarialeName;
          if (set == null)
          {
            FCounter++;
            localVarialeName = "?x" + FCounter;
            set = store.AddChildren(arg0, localVarialeName);
          }

          // The differing leaf now reads the mapping expression applied to the local, for example
          // <Transform:Hcl,name,?x8>.
          MetaTextLine newValue = body.Select(ufDiff.Root.Substring(1));
          newValue.KeyValue = descriptor.Expression.Replace("##P##", set.KeyValue);
          if (descriptor.Mapping != null)
            mappings.Add(descriptor.Mapping);
        }
        else
          return false;
      }
      
      return true;
    }

    /// <summary>
    /// Tests for negation: a True key must map to False, and a False key must map to True. Keys
    /// other than True, False and "*" are ignored.
    /// </summary>
    private static bool IsNotFunction(Dictionary<string, string> descriptor)
    {
      bool hasTrue = false;
      bool hasFalse = false;
      foreach (var pair in descriptor)
      {
        switch (pair.Key)
        {
          case "True":
            {
              hasTrue = true;
              if(pair.Value != "False")
                return false;
              break;
            }
          case "False":
            {
              hasFalse = true;
              if (pair.Value != "True")
                return false;
              break;
            }
          // The default is checked only against keys already enumerated: after True it must be
          // True, after False it must be False, and after both it cannot pass. For example, {True:
          // False, *: True} passes.
          case "*":
            {
              if(hasTrue && pair.Value != "True") 
                return false;
              if(hasFalse)
                if (pair.Value != "False")
                  return false;
              break;
            }
        }
      }

      return true;
    }

    private static Dictionary<string, string> ExpandOneOfInMapping(Dictionary<string, string> mapping)
    {
      Dictionary<string, string> result = new Dictionary<string, string>();
      foreach (var pair in mapping)
      {
        // Substring(7, length-8) strips "<oneof:" and the closing ">". So "<oneof:a,b>" gives
        // "a,b", which is split into a and b, each mapped to the same value. A name that repeats
        // an existing key makes Add throw.
        if (MetaText.IsLambda(pair.Key) && pair.Key.StartsWith("<oneof:"))
        {
          var inner = pair.Key.Substring(7, pair.Key.Length - 8);
          var names = H.ParseInstructions(inner);
          foreach (var name in names)
          {
            result.Add(name, pair.Value);
          }
        }
        else
          result.Add(pair.Key, pair.Value);
      }

      return result;
    }

    /// <summary>
    /// Compares 'e' trees one-by-one
    /// </summary>
    private static bool CompareTrees(List<MetaTextLine> r1, List<MetaTextLine> r2)
    {
      // Compares shape only. Every key in r1 must exist in r2 at each depth, while values are not
      // compared and extra nodes in r2 are ignored.
      foreach (MetaTextLine l1 in r1)
      {
        MetaTextLine l2 = Find(r2, l1.Key);
        if (l2 == null || !CompareTrees(l1, l2))
          return false;
      }

      return true;
    }

    private static bool CompareTrees(MetaTextLine l1, MetaTextLine l2)
    {
      foreach (MetaTextLine l3 in l1.Nodes)
      {
        MetaTextLine l4 = l2.QueryNode(l3.Key);
        if (l4 == null || !CompareTrees(l3, l4))
          return false;
      }

      return true;
    }
    
    /// <summary>
    /// Returns the first node with a matching key, or null if none matches.
    /// </summary>
    private static MetaTextLine Find(IEnumerable<MetaTextLine> l, string key)
    {
      foreach(MetaTextLine node in l)
      {
        if(node.Key == key)
          return node;
      }

      return null;
    }
    
    /// <summary>
    /// Finds activator as Node(0) or condition and returns split reaction
    /// </summary>
    /// <param name="node">'e' Node to slit</param>
    /// <returns>Split node or null</returns>
    private static ReceiveSection ParseReceiveSection(MetaTextLine node)
    {
      ReceiveSection sec = new ReceiveSection();

      // Keyword children form the reaction. At most one non-keyword child is allowed as the
      // activator, and a second one makes the result null. A section with no non-keyword child
      // keeps a null Activator, which callers must handle.
      foreach (MetaTextLine child in node.Nodes)
      {
        if (H.IsKeyword(child.Key))
          sec.Reaction.Add(child);
        else
        {
          if (sec.Activator != null)
            return null;
          sec.Activator = child;
        }
      }

      return sec;
    }

    private static bool TryRemoveRedundantSections(MetaTextLine h)
    {
      MetaTextLine verify = h.QueryNode("Verify");
      if (verify == null)
        return false;

      bool result = false;
      // The loop bound is re-read each pass because removals shrink Nodes. The last section is
      // never a starting point, since it has no later sections to compare with.
      for (int i = 0; i < verify.Nodes.Count - 1; i++)
      {
        MetaTextLine current = verify.Nodes[i];
        // Only a section with exactly one activator node can make later sections redundant.
        var clist = H.FindActivatorNodesInSection(current);
        if(clist.Count!=1)
          continue;
        
        List<MetaTextLine> deleting = new List<MetaTextLine>();
        // When the first section's value is "*", every later section is compared. Otherwise only
        // later sections with the same value as the current one are compared.
        if (verify.Nodes[0].KeyValue == "*")
        {
          for (int j = i + 1; j < verify.Nodes.Count; j++)
          {
            var jlist = H.FindActivatorNodesInSection(verify.Nodes[j]);
            if (jlist.Count == 1 && MetaTextLine.IsEqual(clist[0], jlist[0]))
              deleting.Add(verify.Nodes[j]);
          }
        }
        else
        {
          for (int j = i + 1; j < verify.Nodes.Count; j++)
          {
            if (verify.Nodes[j].KeyValue == verify.Nodes[i].KeyValue)
            {
              var jlist = H.FindActivatorNodesInSection(verify.Nodes[j]);
              if (jlist.Count == 1 && MetaTextLine.IsEqual(clist[0], jlist[0]))
                deleting.Add(verify.Nodes[j]);
            }
          }
        }

        // Removing the later duplicates keeps the earlier section, which is matched first. The
        // result becomes true once anything is removed.
        verify.RemoveNodes(deleting);
        result |= (deleting.Count > 0);
      }

      return result;
    }

    /// <summary>
    /// Some Hcl handlers have only one condition according to event's kind
    /// This method removes this condition from the verify-section
    /// </summary>
    /// <param name="h">Hcl handler with verify.</param>
    /// <param name="activator">Event.Kind to remove.</param>
    private static void TryCompressConditionEvent(MetaTextLine h, string activator)
    {
      MetaTextLine verify = h.QueryNode("Verify");
      if (verify == null)
        return;

      // Only "-" sections carry this condition. A ?event.Kind node is removed when its value is
      // exactly the activator wrapped in angle brackets; for activator X, that is "<X>".
      foreach(MetaTextLine line in verify.Nodes)
      {
        if (line.KeyValue == "-")
        {
          MetaTextLine node = line.QueryNode("?event.Kind");
          if (node != null)
          {
            if (node.KeyValue == "<" + activator + ">")
              line.RemoveNode(node);
          }
        }
      }
    }


    private static void TryCompressConditionActivator(MetaTextLine h, string activator)
    {
      MetaTextLine verify = h.QueryNode("Verify");
      if (verify == null)
        return;

      // Same rule as the event variant, applied to ?activator.Kind nodes in "-" sections.
      foreach (MetaTextLine line in verify.Nodes)
      {
        if (line.KeyValue == "-")
        {
          MetaTextLine node = line.QueryNode("?activator.Kind");
          if (node != null)
          {
            if(node.KeyValue == "<" + activator + ">")
              line.RemoveNode(node);
          }
        }
      }
    }

    /// <summary>
    /// Trying to make common part from 'e' reactions. Operates simple cases only.
    /// </summary>
    /// <param name="h">Hcl handler to check for reduction rule.</param>
    /// <param name="machine">State machine.</param>
    private static IEnumerable<MetaTextLine> TryDisjoinCommonPart(MetaTextLine h, MetaTextLine machine)
    {
      // An empty result means the handler is left unchanged.
      List<MetaTextLine> result = new List<MetaTextLine>();

      // find common parts of each verify section
      MetaTextLine verify = h.QueryNode("Verify");
      if (verify == null)
        return result; // no verify section
      if (verify.Nodes.Count < 2)
        return result; // single Verify section - nothing to disjoin

      List<MetaTextLine> reactions = new List<MetaTextLine>();
      // Every section must be a named one (not "-" and not Default) with a Receive reaction;
      // otherwise no split is attempted.
      foreach (MetaTextLine verifySection in verify.Nodes)
      {
        if (verifySection.KeyValue == "-")
          return result;

        if (verifySection.Key == "Default")
          return result;

        MetaTextLine reaction = QueryReceiveFromReaction(verifySection);
        if(reaction == null)
          return result;

        reactions.Add(reaction);
      }

      // Only two or three distinct reactions are handled; any other count leaves the result empty.
      var uniq = MetaTextLine.FindUniqueNodes(reactions);
      switch (uniq.Count)
      {
        case 2: return TryDisjoinCommonPart2Parts(h, machine, uniq, result);
        case 3: return TryDisjoinCommonPart3Parts(h, machine, uniq, result);
      }

      return result;
    }

    private static IEnumerable<MetaTextLine> TryDisjoinCommonPart2Parts(MetaTextLine h, MetaTextLine machine, IList<MetaTextLine> reactions, List<MetaTextLine> result)
    {
      MetaTextLine innerReaction, outerReaction;
      // The reaction that passes as the first argument of IsAllReceivePathsContainsSection becomes
      // the outer one, and the other becomes the inner one. If neither order passes, nothing is
      // split.
      if (IsAllReceivePathsContainsSection(reactions[0], reactions[1]))
      {
        innerReaction = reactions[1];
        outerReaction = reactions[0];
      }
      else if (IsAllReceivePathsContainsSection(reactions[1], reactions[0]))
      {
        innerReaction = reactions[0];
        outerReaction = reactions[1];
      }
      else
        return result;

      // here we must ensure that section names are disjoint
      HashSet<string> hset1 = new HashSet<string>();
      foreach (MetaTextLine line in innerReaction.Nodes)
      {
        hset1.UnionWith(H.FindActivatorsInSection(line));
      }
      HashSet<string> hset2 = new HashSet<string>();
      foreach (MetaTextLine line in outerReaction.Nodes)
      {
        hset2.UnionWith(H.FindActivatorsInSection(line));
      }

      var inter = Intersect(hset1, hset2);
      if (inter.Count > 0)
        return result;

      // now we have innerReaction and outerReaction
      // we need to build chain of handlers
      MetaTextLine handler = h.Clone();
      handler.Key = QueryNewHandlerName();
      RemoveReceiveFromReactionsInAllSections(handler.QueryNode("Verify"));

      MetaTextLine outerVerify = new MetaTextLine(0, "H : 2");
      outerVerify.Key = QueryNewHandlerName();
      outerVerify.AddChildren(outerReaction.Clone());
      outerVerify.Nodes[0].Key = "Verify";
      RemoveReceiveFromReactionsInAllSections(outerVerify.Nodes[0]);

      MetaTextLine innerVerify = new MetaTextLine(0, "H : 2");
      innerVerify.Key = QueryNewHandlerName();
      innerVerify.AddChildren(innerReaction.Clone());
      innerVerify.Nodes[0].Key = "Verify";

      // The machine is rewired under the old handler key, using the activator sets to route events
      // between the new handlers.
      MakeLoopAndChainInMachine(machine, h.Key, handler.Key, innerVerify.Key, outerVerify.Key, hset1, hset2);

      // Handlers are returned in the order clone, outer, inner.
      result.Add(handler);
      result.Add(outerVerify);
      result.Add(innerVerify);

      return result;
    }
  }
}
