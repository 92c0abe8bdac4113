/*
 * Restructures a tree of MetaTextLine nodes that holds dialog handlers and a state machine whose
 * States contain Transitions with Handler references. One group of passes splits a handler that
 * both sends and receives into a send copy and a receive copy. It does this by redirecting each
 * transition that used the handler to a new "@esN" state, whose own transitions route the replies.
 * Other passes drop verify branches that repeat the Default reaction and rewrite ?activator.X
 * references into Store variables with hashed names. The split methods share FNewHandlers, which
 * is cleared on entry so each copy is made once per call, and FGeneratedHandlersCount, which keeps
 * new state names unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;
using Zalnovel.Core;
using System.Text;
using System.Security.Cryptography;

namespace Zalnovel.Tools.HCL
{
  public partial class Program
  {
    /// <summary>
    /// Keeps only the children whose key ends with ".Default" and that have no children of their
    /// own, so a ".Default" line carrying its own reaction is excluded. Empty input gives an empty
    /// list.
    /// </summary>
    private static List<MetaTextLine> FindDefaultMessage(IEnumerable<MetaTextLine> conditions)
    {
      var defaults = new List<MetaTextLine>();
      foreach (var node in conditions)
      {
        if (node.Key.EndsWith(".Default") && node.Nodes.Count == 0) defaults.Add(node);
      }
      return defaults;
    }

    /// <summary>
    /// Compares keys only, with ordinal string equality; values and children of the lines are
    /// ignored.
    /// </summary>
    private static bool DetectConflict(IEnumerable<MetaTextLine> included, MetaTextLine l)
    {
      foreach (var metaTextLine in included)
      {
        if (metaTextLine.Key == l.Key) return true;
      }
      return false;
    }

    /// <summary>
    /// Two missing blocks count as equal and one missing block as different, so
    /// MetaTextLine.IsEqual is only reached with two non-null lines.
    /// </summary>
    private static bool CompareBlock(MetaTextLine a, MetaTextLine b)
    {
      if (a == null && b == null) return true;
      if (a == null || b == null) return false;
      return MetaTextLine.IsEqual(a, b);
    }

    /// <summary>
    /// The reactions match only when all four blocks (Send, Raise, Set and Store) match pairwise;
    /// any other children are not looked at.
    /// </summary>
    private static bool CompareReactions(MetaTextLine section1, MetaTextLine section2)
    {
      return CompareBlock(section1.QueryNode("Send"), section2.QueryNode("Send")) &&
             CompareBlock(section1.QueryNode("Raise"), section2.QueryNode("Raise")) &&
             CompareBlock(section1.QueryNode("Set"), section2.QueryNode("Set")) &&
             CompareBlock(section1.QueryNode("Store"), section2.QueryNode("Store"));
    }

    /// <summary>
    /// Rewrites register length references into the "&lt;G:...&gt;" form throughout the subtree,
    /// taking the register as "$" plus exactly one character. Example: "x &gt; $1.Length" gives p =
    /// 4 and Substring(6,7) = ".Length", so ps = "$1" and the value becomes "x &gt; &lt;G:$1&gt;".
    /// Each "$" is tested in turn, and Replace then rewrites every "$1.Length" in the value.
    /// </summary>
    private static void FixLengthOnRegister(MetaTextLine line)
    {
      var c = line.KeyValue;
      var p = -1;
      while (!string.IsNullOrEmpty(c) && c.Length > 2 && c.Contains("Length") && (p = c.IndexOf("$", p + 1, StringComparison.Ordinal)) >= 0)
      {
        // p + 9 is p + 2 for the register plus 7 for ".Length", so the Substring call has enough
        // characters.
        if (c.Length >= p + 9 && c.Substring(p + 2, 7) == ".Length")
        {
          var ps = c.Substring(p, 2);
          c = c.Replace(ps + ".Length", "<G:" + ps + ">");
          line.KeyValue = c;
        }
      }
      // Children are visited whether or not this line changed.
      foreach (var kid in line.Nodes) FixLengthOnRegister(kid);
    }

    /// <summary>
    /// Adds a handler key to FHandlersToDelete in two cases. The first is when the handler has no
    /// children at all. The second is when its Verify has one branch holding one childless line
    /// whose key H.IsKeyword does not accept. Any other shape returns without adding anything.
    /// </summary>
    private static void DetectRedundantHandlers(MetaTextLine d)
    {
      if (d.Nodes.Count == 0)
      {
        FHandlersToDelete.Add(d.Key);
      }
      else
      {
        var ver = d.QueryNode("Verify");
        if (ver == null) return;
        if (ver.Key == "Verify")
        {
          if (ver.Nodes.Count != 1) return;
          var q = ver.Nodes[0];
          if (q.Nodes.Count != 1) return;
          var r = q.Nodes[0];
          if (r.Nodes.Count != 0) return;

          if (H.IsKeyword(r.Key)) return;

          FHandlersToDelete.Add(ver.Parent.Key);
        }
      }
    }

    /// <summary>
    /// Finds transitions whose key ends with ".Default" and whose Handler names this handler. For
    /// each one, it adds a transition per matching activator with the same value and Handler
    /// target, skipping keys already present. Example: "Ask.Default" with activators {"Ask.Yes",
    /// "Ask.No", "Tell.X"} adds "Ask.Yes" and "Ask.No".
    /// </summary>
    private static void VerifyStateMachineForDisjoin(MetaTextLine handler, HashSet<string> activators, MetaTextLine machine)
    {
      var states = machine.QueryNode("States");
      if (states != null)
      {
        
        foreach (var state in states.Nodes)
        {
          var transitions = state.QueryNode("Transitions");
          if (transitions != null)
          {
            var add = new List<MetaTextLine>();
            foreach (var transition in transitions.Nodes)
            {
              if (transition.Key.EndsWith(".Default"))
              {
                var nexthandler = transition.QueryNode("Handler");
                if (nexthandler != null)
                {
                  if (nexthandler.KeyValue == handler.Key)
                  {
                    var newactivators = FilterActivators(activators, transition.Key);
                    foreach (var newactivator in newactivators)
                    {
                      if (transitions.QueryNode(newactivator) == null)
                      {
                        var newTransition = new MetaTextLine(0, newactivator + " : " + transition.KeyValue);
                        newTransition.AddChildren("Handler", nexthandler.KeyValue);
                        add.Add(newTransition);
                      }
                    }
                  }
                }
              }
            }
            // New transitions are collected and appended after the loop, because transitions.Nodes
            // is being enumerated inside it.
            transitions.AddRange(add);
          }
        }
        

      }
    }

    /// <summary>
    /// Removes the last 7 characters, the length of "Default", so "Ask.Default" becomes "Ask.". The
    /// match is a plain prefix test, so "Ask.Yes" is kept but "Asked.X" is not.
    /// </summary>
    private static HashSet<string> FilterActivators(IEnumerable<string> activators, string p)
    {
      p = p.Substring(0, p.Length - 7);
      HashSet<string> result = new HashSet<string>();

      foreach (var activator in activators)
      {
        if (activator.StartsWith(p)) result.Add(activator);
      }

      

      return result;
    }

    /// <summary>
    /// The null-conditional makes a handler without Send return false rather than throw.
    /// </summary>
    private static bool CanSplitSendReceiveHandler(MetaTextLine l)
    {
      if (l.QueryNode("Verify") != null) return false;
      var sendSection = l.QueryNode("Send");
      var rcvSection = sendSection?.QueryNode("Receive");
      return rcvSection != null;
    }

    /// <summary>
    /// Removes verify branches whose reaction equals the Default branch's reaction. Any branch with
    /// value "-" cancels the whole pass. A candidate is removed only if no later sibling names any
    /// of its activators. Returns true only when at least one branch was removed.
    /// </summary>
    private static bool MergeVerifySections(MetaTextLine h)
    {
      if (h.Nodes.Count != 1) return false;
      if (h.Nodes[0].Key != "Verify") return false;
      var dfltSection = h.Nodes[0].QueryNode("Default");

      if (dfltSection == null) return false;

      List<MetaTextLine> tomerge = new List<MetaTextLine>();

      foreach (var node in h.Nodes[0].Nodes)
      {
        if (node.KeyValue == "-") return false;
        if (node.Key == "Default") continue;

        if (CompareReaction(node, dfltSection))
        {
          tomerge.Add(node);
        }
      }

      // Removal is done in a second loop so the first loop never edits the collection it
      // enumerates. Each IsLastSection check sees the list as already shortened by earlier
      // removals.
      int counter = 0;
      foreach (var section in tomerge)
      {
        if (IsLastSection(h.Nodes[0].Nodes, section))
        {
          h.Nodes[0].RemoveNode(section);
          counter++;
        }
      }

      if (counter == 0) return false;

      return true;
    }

    /// <summary>
    /// Locates l by reference, then tests every later sibling for shared activators. Example: for
    /// branches A{x}, B{y}, C{x}, A fails because C shares x, while B and C pass. The search
    /// expects l to be in list.
    /// </summary>
    private static bool IsLastSection(IList<MetaTextLine> list, MetaTextLine l)
    {
      var count = list.Count;
      var i = 0;
      while (!ReferenceEquals(list[i], l)) i++;
      i++;

      var myActivators = H.FindActivatorsInSection(l);

      while (i < count)
      {
        var itsActivators = H.FindActivatorsInSection(list[i]);
        if (itsActivators.Intersect(myActivators).Any()) return false;
        i++;
      }

      return true;
    }

    /// <summary>
    /// Every child of the Default section must have a same-keyed child in section1 that IsEqual
    /// accepts. After that, section1's leftover children are acceptable only if none has a key that
    /// H.IsKeyword accepts. Extra non-keyword lines therefore do not prevent a match.
    /// </summary>
    private static bool CompareReaction(MetaTextLine section1, MetaTextLine dfltSection)
    {
      List<MetaTextLine> left = new List<MetaTextLine>();

      foreach (var node in section1.Nodes)
      {
        left.Add(node);
      }

      foreach (var node in dfltSection.Nodes)
      {
        var s1 = section1.QueryNode(node.Key);
        if (s1 == null) return false;
        if (!MetaTextLine.IsEqual(s1, node)) return false;
        // Removing matched children leaves only the unmatched ones for the keyword check below.
        left.Remove(s1);
      }

      foreach (var metaTextLine in left)
      {
        if (H.IsKeyword(metaTextLine.Key)) return false;
      }

      return true;
    }

    /// <summary>
    /// Applies only to handlers with value "1" or empty whose single child is Verify. Each
    /// non-default branch with exactly one activator and a Send or Raise has its ?activator
    /// references moved into Store variables. Any Set block in that branch is then updated to use
    /// those variables.
    /// </summary>
    private static void SimplifyActivatorUsage(MetaTextLine l)
    {
      if (l.KeyValue.Trim() != "1" && l.KeyValue.Trim() != "") return;
      if (l.Nodes.Count != 1) return;
      if (l.Nodes[0].Key != "Verify") return;

      foreach (var n in l.Nodes[0].Nodes)
      {
        if (n.Key == "Default" || n.KeyValue == "-") continue;

        var activators = new List<string>(H.FindActivatorsInSection(n));

        if (activators.Count != 1) continue;

          var reaction = (n.QueryNode("Send") ?? n.QueryNode("Raise"));
          if (reaction == null) continue;

          // tostore maps an activator field to its replacement text. Its count is compared with
          // istore afterwards to tell whether RemoveActivatorInCodeTree found new fields.
          var tostore = new Dictionary<string, string>();
          var store = n.QueryNode("Store");
          var istore = 0;

          if (store != null)
          {
            foreach (var item in store.Nodes)
            {
              // Existing Store entries are seeded with MakeVariableName of their value.
              tostore.Add(item.Key, MakeVariableName(item.KeyValue));
            }

            istore = store.Nodes.Count;
          }
          RemoveActivatorInCodeTree(reaction, tostore, 0);

        if (tostore.Count > istore)
        {
          // Only keys missing from Store are added, so existing entries keep their values.
          if (store == null) store = n.AddNode("Store");
          foreach (var ts in tostore)
          {
            if (store.QueryNode(ts.Key) == null) store.AddChildren(ts.Key, ts.Value);
          }
        }

        if (store != null)
        {
          // This resolves the remaining "?activator.X" and "?activator.X.Y" forms against the
          // Store entries.
          UpdateCodeTree(reaction, store);

          var @set = n.QueryNode("Set");
          if (@set != null)
          {
            UpdateCodeTree(@set, store);

            // istore is reset to the current Store size, so the next comparison only detects
            // fields that first appear in Set.
            istore = store.Nodes.Count;
            RemoveActivatorInCodeTree(@set, tostore, 0);

            if (tostore.Count > istore)
            {
              foreach (var ts in tostore)
              {
                if (store.QueryNode(ts.Key) == null) store.AddChildren(ts.Key, ts.Value);
              }

              // When Set introduced new fields, both trees are processed again so the reaction and
              // Set agree with the final Store.
              RemoveActivatorInCodeTree(reaction, tostore, 0);
              UpdateCodeTree(@set, store);
            }
          }
        }
      }

    }

    /// <summary>
    /// Performs the same rewrite for a handler whose Send or Raise is a direct child. Existing
    /// Store entries enter tostore with their raw values, and MakeVariableName is applied only to
    /// entries written now. UpdateCodeTreeSet then replaces reaction values that equal a Set value
    /// with the name of that Set item.
    /// </summary>
    private static void SimplifyActivatorUsageInSendRaise(MetaTextLine l)
    {
      if (l.KeyValue.Trim() != "1" && l.KeyValue.Trim() != "") return;

      var store = l.QueryNode("Store");
      var @set = l.QueryNode("Set");
      var reaction = l.QueryNode("Send") ?? l.QueryNode("Raise");

      if (reaction == null) return;

      var tostore = new Dictionary<string, string>();
      var istore=0;
      if (store != null)
      {
        foreach (var item in store.Nodes)
        {
          tostore.Add(item.Key, item.KeyValue);
        }
        istore = store.Nodes.Count;
      }
      

      RemoveActivatorInCodeTree(reaction, tostore, 0);

      if (tostore.Count > istore)
      {
        if (store == null)
        {
          store = l.AddNode("Store");
        }

        foreach (var ts in tostore)
        {
          if (store.QueryNode(ts.Key) == null)
          { 
            store.AddChildren(ts.Key, MakeVariableName(ts.Value));
          }
        }
      }

      if (store != null)
      {
        UpdateCodeTree(reaction, store);
        if (@set != null) UpdateCodeTree(@set, store);   
      }

      // This runs after UpdateCodeTree, so Set values are compared with the already rewritten
      // expressions.
      if (@set != null)
      {
        UpdateCodeTreeSet(reaction, @set);
      }
    }

    /// <summary>
    /// Walks l's subtree, looking for lines whose trimmed value equals a Set item's value. A lambda
    /// or expression is replaced by the item key if H.IsRegister accepts it, otherwise by
    /// H.MakeGlobalVariableName of the key. Other matches only print a warning. Example: a Set item
    /// "Total" with value "&lt;Sum:a,b&gt;" turns a Send line "&lt;Sum:a,b&gt;" into the name
    /// chosen for "Total".
    /// </summary>
    private static void UpdateCodeTreeSet(MetaTextLine l, MetaTextLine @set)
    {
      var expression = l.KeyValue.Trim();
      foreach (var storeItem in @set.Nodes)
      {
        if (expression == storeItem.KeyValue)
        {
                    if (IsLambdaOrExpression(expression))
                    {
                        if (H.IsRegister(storeItem.Key)) l.KeyValue = storeItem.Key;

                        else l.KeyValue = H.MakeGlobalVariableName(storeItem.Key);
                    }
                    else Console.WriteLine("[Warning] Not replaced: " + storeItem.KeyValue);

          // Only the first Set item with the matching value is used.
          break;
        }
      }

      foreach (var kid in l.Nodes)
      {
       UpdateCodeTreeSet(kid, @set);
      }
    }

    /// <summary>
    /// "?x" or anything wrapped in "&lt;...&gt;" qualifies, while plain text such as "hello" does
    /// not and gets only the warning.
    /// </summary>
    private static bool IsLambdaOrExpression(string expression)
    {
        return expression.StartsWith("?") || (expression.StartsWith("<") && expression.EndsWith(">"));
    }

    /// <summary>
    /// Each line in the subtree keeps its original, untrimmed value unless TransformExpression
    /// reports a change.
    /// </summary>
    private static void UpdateCodeTree(MetaTextLine l, MetaTextLine store)
    {
      var expression = l.KeyValue.Trim();
      string newval;

      if (TransformExpression(expression, store, out newval))
      {
        l.KeyValue = newval;
      }

      foreach (var kid in l.Nodes)
      {
        UpdateCodeTree(kid, store);
      }
    }

    /// <summary>
    /// With a Store item "Name : ?v1", "?activator.Name" becomes "?v1" and "?activator.Name.First"
    /// becomes "?v1.First". The 11 is the length of "?activator.". For "&lt;f:args&gt;", each
    /// argument is transformed and the lambda is reassembled. Anything else returns false and
    /// echoes the input.
    /// </summary>
    private static bool TransformExpression(string expr, MetaTextLine store, out string newval)
    {
      if (string.IsNullOrEmpty(expr))
      {
        newval = "";
        return false;
      }

      foreach (var storeItem in store.Nodes)
      {
        if (expr.Trim() == "?activator." + storeItem.Key)
        {
          newval = storeItem.KeyValue;
          return true;
        }

        if (expr.Trim().StartsWith("?activator." + storeItem.Key + "."))
        {
          newval = storeItem.KeyValue + expr.Trim().Substring(storeItem.Key.Length + 11);
          return true;
        }
      }

      if (expr.StartsWith("<") && expr.EndsWith(">"))
      {
        var k = expr.IndexOf(':');
        if (k > 0)
        {
          var n = expr.Substring(1, k - 1);
          // The text between the first ':' and the final '>' is split into arguments by
          // H.ParseInstructions.
          var p = H.ParseInstructions(expr.Substring(k + 1, expr.Length - k - 2));
          var s = "<" + n + ":";
          foreach (var instr1 in p)
          {
            string newvalue;
            if (!TransformExpression(instr1, store, out newvalue)) newvalue = instr1;
            s += newvalue;
            s += ",";
          }
          // Drops the comma after the last argument. With no arguments, s stays "<n:" and only ">"
          // is appended.
          if (s.EndsWith(","))
          {
            s = s.Substring(0, s.Length - 1);
          }
          s += ">";
          newval = s;
          // A rebuild that reproduces the input reports false.
          return newval != expr;
        }
      }

      newval = expr;
      return false;
    }

    /// <summary>
    /// Returns the MD5 digest of the name's UTF-8 bytes as 32 lowercase hex characters, two per
    /// byte via "x2". The same input always gives the same name, so one field maps to one variable
    /// across handlers.
    /// </summary>
    private static string MakeLocalVariableName(string varname)
    {
        // create byte array from string
        byte[] temp = Encoding.UTF8.GetBytes(varname);
        // MD5 is a 128-bit message digest algorithm.
        MD5 algo = new MD5CryptoServiceProvider();
        byte[] hash = algo.ComputeHash(temp);
        string value = "";
        foreach (var b in hash)
        {
            value += b.ToString("x2");
        }
        return value;

    }

    /// <summary>
    /// Replaces a "?activator.X" line with "?" plus the hash of "gvHCL" + X and records X in
    /// tostore. Lambdas containing "?activator." are rebuilt by CompressLambda. New entries are
    /// created only at depth 0 to 2; deeper lines reuse existing entries or stay unchanged. The
    /// whole remainder is the key, so "?activator.Name.First" records "Name.First".
    /// </summary>
    private static void RemoveActivatorInCodeTree(MetaTextLine l, Dictionary<string, string> tostore, int depth)
    {
      var expression = l.KeyValue.Trim();
      if (expression.StartsWith("?activator."))
      {
        var fn = expression.Substring(11);
        if (!string.IsNullOrEmpty(fn))
            {
                if (!tostore.ContainsKey(fn) && depth < 3)
                {
                    var x = "?" + MakeLocalVariableName("gvHCL" + fn);
                    tostore.Add(fn, x);
                    
                }
                // Even when the depth limit blocks a new entry, a field already in tostore is
                // still substituted.
                if (tostore.ContainsKey(fn)) l.KeyValue = tostore[fn];
            }
      }
        else if (expression.Contains("?activator.") && expression.StartsWith("<") && expression.EndsWith(">"))
        {
            var k = expression.IndexOf(':');
            if (k > 0) l.KeyValue = CompressLambda(tostore, depth, expression, k);
        }


      // Children are visited with depth + 1 whether or not this line changed.
      foreach (var kid in l.Nodes)
      {
        RemoveActivatorInCodeTree(kid, tostore, depth + 1);
      }
    }

    /// <summary>
    /// Rebuilds "&lt;n:args&gt;" argument by argument. An argument "?activator.X" whose X has no
    /// dot is swapped for its tostore value, creating the hashed name if needed; the depth limit
    /// does not apply here. Dotted fields stay as written, and nested lambdas recurse with the same
    /// depth. Example: "&lt;Join:?activator.Name,x&gt;" becomes "&lt;Join:?hash,x&gt;" and tostore
    /// gains "Name".
    /// </summary>
    private static string CompressLambda(IDictionary<string, string> tostore, int depth, string expression, int k)
    {
      var n = expression.Substring(1, k - 1);
      var p = H.ParseInstructions(expression.Substring(k + 1, expression.Length - k - 2));
      var s = "<" + n + ":";
      foreach (var instr1 in p)
      {
        if (instr1.StartsWith("?activator.")) 
        {
          var fn = instr1.Substring(11);
          if (!string.IsNullOrEmpty(fn) && !fn.Contains("."))
          {
            if (!tostore.ContainsKey(fn))
            {
                var x = "?" + MakeLocalVariableName("gvHCL" + fn);
                tostore.Add(fn, x);

            }
            if (tostore.ContainsKey(fn)) s += tostore[fn];

            else s += instr1;
          }
          else s += instr1;
        }
        else
        {
          if (instr1.Contains("?activator.") && instr1.StartsWith("<") && instr1.EndsWith(">"))
          {
            var k1 = instr1.IndexOf(':');
            if (k1 > 0) s += CompressLambda(tostore, depth, instr1, k1);
            else s += instr1;
          }
          else s += instr1;
        }
        s += ",";
      }
      // Removes the comma after the last argument, as in TransformExpression.
      if (s.EndsWith(","))
      {
        s = s.Substring(0, s.Length - 1);
      }
      s += ">";
      return s;
    }

    /// <summary>
    /// Every transition whose Handler names this handler is pointed at the result of
    /// RegenerateHandlerWithDefault for that transition's key, and FixParents runs after each
    /// change.
    /// </summary>
    private static void SimplifyVerifyHandlerWithDefault(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
    {
      FNewHandlers.Clear();
      var states = machine.QueryNode("States");
      if (states != null)
      {
        foreach (var state in states.Nodes)
        {
          var transitions = state.QueryNode("Transitions");
          if (transitions != null)
          {
            foreach (var tr in transitions.Nodes)
            {
              var node = tr.QueryNode("Handler");
              if (node != null)
              {
                if (node.KeyValue == handler.Key)
                {
                  node.KeyValue = RegenerateHandlerWithDefault(handlers, handler, tr.Key);
                  FixParents(handlers);
                }
              }
            }
          }
          
        }

      }
    }

    /// <summary>
    /// Needs a single Verify with one branch that is not "-" and has exactly two children. A
    /// childless child other than Send, Raise, Set or Continue is removed; if both qualify, the
    /// later one goes. Example: a branch holding an "Ask.Yes" leaf and a Send keeps only the Send.
    /// </summary>
    private static void TrySimplifyVerify(MetaTextLine h)
    {
      if (h.Nodes.Count != 1 || h.Nodes[0].Key != "Verify") return;
      if (h.Nodes[0].Nodes.Count != 1) return;
      var branch = h.Nodes[0].Nodes[0];
      if (branch.KeyValue == "-" || branch.Nodes.Count != 2) return;

      MetaTextLine ifBlock = null;

      for (var i = 0; i < branch.Nodes.Count; i++)
      {
        if (branch.Nodes[i].Key != "Send" && branch.Nodes[i].Key != "Raise" &&
            branch.Nodes[i].Key != "Set" && branch.Nodes[i].Key != "Continue")
        {
          if (branch.Nodes[i].Nodes.Count==0) ifBlock = branch.Nodes[i];
        }
      }

      if (ifBlock != null) branch.RemoveNode(ifBlock);
    }

    private static void SimplifyVerifyHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
    {
      FNewHandlers.Clear();
      List<MetaTextLine> recvhandlers = new List<MetaTextLine>();
      var states = machine.QueryNode("States");
      if (states != null)
      {
        foreach (var state in states.Nodes)
        {
          var transitions = state.QueryNode("Transitions");
          if (transitions != null)
          {
            foreach (var tr in transitions.Nodes)
            {
              var node = tr.QueryNode("Handler");
              if (node != null)
              {
                if (node.KeyValue == handler.Key)
                {
                  node.KeyValue = GetVerifySection(handlers, handler);
                  recvhandlers.Add(tr); 
                }
              }
            }
          }
        }

          // The new states are added only after states.Nodes has been fully enumerated. The copies
          // are cached in FNewHandlers, so all the new states share one receive copy.
          foreach (var tr in recvhandlers)
          {
            string recvh = tr.KeyValue;
            string newStateName = "@es" + FGeneratedHandlersCount;
            FGeneratedHandlersCount++;
            tr.KeyValue = newStateName;
            var newstate = states.AddNode(newStateName);

            newstate.AddChildren("IsEndState", "False");
            var newTransitionBlock = newstate.AddChildren("Transitions", "1");
            newTransitionBlock.AddChildren("Kernel.Shift", recvh);

          string recvhandler = GetVerifyReceiveSection(handlers, handler);
            var activators = GetVerifyReceiveActivatorsSection(handler);

          foreach (var kid in activators)
          {
            var newTransition = newTransitionBlock.AddChildren(kid, recvh);
            newTransition.AddChildren("Handler", recvhandler);
          }
          }

      }
    }

    /// <summary>
    /// Reads the Receive under the Send of the first verify branch, skipping Ignore and "-"
    /// branches. The literal key "Default" is added when a Default branch exists. The shape is the
    /// one CanSimplifyVerifyHandler accepts.
    /// </summary>
    private static IEnumerable<string> GetVerifyReceiveActivatorsSection(MetaTextLine handler)
    {
      HashSet<String> result = new HashSet<string>();
      var send = handler.Nodes[0].Nodes[0];
      var receive = send.QueryNode("Send").QueryNode("Receive");
      foreach (var node in receive.Nodes)
      {
        if (node.Key != "Ignore" && node.KeyValue != "-") result.UnionWith(H.FindActivatorsInSection(node));
      }
      
      if (receive.QueryNode("Default") != null) result.Add("Default");

      return result;
    }

    private static string GetVerifyReceiveSection(MetaTextLine handlers, MetaTextLine handler)
    {
      // The cache key is handler.Key + "V", separate from GetVerifySection's key, so both copies
      // of one handler are cached side by side.
      if (FNewHandlers.ContainsKey(handler.Key + "V")) return FNewHandlers[handler.Key + "V"];
      var handlerCopy = handler.Clone();
      handlerCopy.Value = QueryNewHandlerName() + " : 2";
      handlers.AddChildren(handlerCopy);

      var sndrcv = handlerCopy.Nodes[0].Nodes[0].QueryNode("Send").QueryNode("Receive");

      // sndrcv is fetched before Clear, then re-added as the copy's only child and renamed Verify,
      // so each received reply becomes a verify branch.
      handlerCopy.Clear();
      handlerCopy.AddChildren(sndrcv);
      sndrcv.Key = "Verify";

      FNewHandlers.Add(handler.Key + "V", handlerCopy.Key);
      return handlerCopy.Key;
    }

    private static string GetVerifySection(MetaTextLine handlers, MetaTextLine handler)
    {
      // The copy keeps everything except Receive. An original value of "1" stays "1", and any
      // other value becomes "2".
      if (FNewHandlers.ContainsKey(handler.Key)) return FNewHandlers[handler.Key];
      var handlerCopy = handler.Clone();

      if (handler.KeyValue != "1")
        handlerCopy.Value = QueryNewHandlerName() + " : 2";
      else
        handlerCopy.Value = QueryNewHandlerName() + " : 1";
      Console.WriteLine("[AI] Выделение секции verify в {0}", handlerCopy.Key);
      handlers.AddChildren(handlerCopy);
      handlerCopy.Nodes[0].Nodes[0].QueryNode("Send").RemoveNode("Receive");
      FNewHandlers.Add(handler.Key, handlerCopy.Key);
      return handlerCopy.Key;
    }

    /// <summary>
    /// Accepts one Verify with one branch that has a Send with a Receive. The Verify must have no
    /// Ignore, and the branch must have no Continue.
    /// </summary>
    private static bool CanSimplifyVerifyHandler(MetaTextLine l)
    {
      if (l.Nodes.Count != 1 || l.Nodes[0].Key != "Verify") return false;
      if (l.Nodes[0].Nodes.Count != 1) return false;
      if (l.Nodes[0].QueryNode("Ignore") != null) return false;
      if (l.Nodes[0].Nodes[0].QueryNode("Send") == null) return false;

      if (l.Nodes[0].Nodes[0].QueryNode("Send").QueryNode("Receive") == null) return false;

      foreach (var kid  in l.Nodes[0].Nodes)
      {
        if (kid.QueryNode("Continue") != null) return false;
      }
      return true;
    }

    /// <summary>
    /// Only Handler values that equal toRemove change. States without Transitions and transitions
    /// without a Handler are skipped.
    /// </summary>
    private static void ChangeHandlerTo(MetaTextLine machine, string newHandler, string toRemove)
    {
      var states = machine.QueryNode("States");
      if (states != null)
      {

        foreach (var state in states.Nodes)
        {
          var transitions = state.QueryNode("Transitions");
          if (transitions != null)
          {
            foreach (var tr in transitions.Nodes)
            {
              var node = tr.QueryNode("Handler");
              if (node != null)
              {
                if (node.KeyValue == toRemove)
                  node.KeyValue = newHandler;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Children are matched by key through QueryNode rather than by position, so child order does
    /// not affect the result; child count and value must match exactly.
    /// </summary>
    private static bool CompareHandlers(MetaTextLine h1, MetaTextLine h2)
    {
      if (h1.Nodes.Count != h2.Nodes.Count) return false;
      if (h1.KeyValue != h2.KeyValue) return false;
      foreach (var kid in h1.Nodes)
      {
        var kid2 = h2.QueryNode(kid.Key);
        if (kid2 == null || !MetaTextLine.IsEqual(kid, kid2)) return false;
      }
      return true;


    }

    private static void SimplifyHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
    {
      FNewHandlers.Clear();
      List<MetaTextLine> recvhandlers = new List<MetaTextLine>();
      var states = machine.QueryNode("States");
      if (states != null)
      {
        foreach (var state in states.Nodes)
        {
          var transitions = state.QueryNode("Transitions");
          if (transitions != null)
          {
            foreach (var tr in transitions.Nodes)
            {
              var node = tr.QueryNode("Handler");
              if (node != null)
              {
                if (node.KeyValue == handler.Key )
                {
                  node.KeyValue = GetSendSection(handlers, handler);
                  FixParents(handlers);
                  recvhandlers.Add(tr);
                }
              }
            }
          }
        }

          foreach (var tr in recvhandlers)
          {
            string recvh = tr.KeyValue;
            string newStateName = "@es" + FGeneratedHandlersCount;
            FGeneratedHandlersCount++;
            tr.KeyValue = newStateName;
            var newstate = states.AddNode(newStateName);

            newstate.AddChildren("IsEndState", "False");
            var newTransitionBlock = newstate.AddChildren("Transitions", "1");
            newTransitionBlock.AddChildren("Kernel.Shift", recvh);

           
            string recvhandler = GetReceiveSection(handlers, handler);
            var activators = GetReceiveActivatorsSection(handler);

            foreach (var kid in activators)
            {
              var newTransition = newTransitionBlock.AddChildren(kid, recvh);
              newTransition.AddChildren("Handler", recvhandler);
            }
          }
      }
    }

    /// <summary>
    /// As in the verify variant, Ignore and "-" branches are skipped. "Default" is added as a
    /// literal key when that branch exists.
    /// </summary>
    private static IEnumerable<string> GetReceiveActivatorsSection(MetaTextLine handler)
    {
      HashSet<String> result = new HashSet<string>();
      var rcv = handler.Nodes[0];
      var receive = rcv.QueryNode("Receive");
      foreach (var node in receive.Nodes)
      {
        if (node.Key != "Ignore" && node.KeyValue != "-") result.UnionWith(H.FindActivatorsInSection(node));
      }

      if (receive.QueryNode("Default") != null) result.Add("Default");

      return result;
    }

    private static string GetSendSection(MetaTextLine handlers, MetaTextLine handler)
    {
      // Caching under handler.Key makes every transition that used the original share one send
      // copy.
      if (FNewHandlers.ContainsKey(handler.Key)) return FNewHandlers[handler.Key];
      var handlerCopy = handler.Clone();

      if (handler.KeyValue != "1")
        handlerCopy.Value = QueryNewHandlerName() + " : 2";
      else
        handlerCopy.Value = QueryNewHandlerName() + " : 1";
      handlers.AddChildren(handlerCopy);
      handlerCopy.Nodes[0].RemoveNode("Receive");
      FNewHandlers.Add(handler.Key, handlerCopy.Key);
      return handlerCopy.Key;
    }

    /// <summary>
    /// The Receive block becomes the copy's only child, renamed Verify, and the copy's value is
    /// always "2".
    /// </summary>
    private static string GetReceiveSection(MetaTextLine handlers, MetaTextLine handler)
    {
      if (FNewHandlers.ContainsKey(handler.Key + "V")) return FNewHandlers[handler.Key + "V"];
      var handlerCopy = handler.Clone();
      handlerCopy.Value = QueryNewHandlerName() + " : 2";
      handlers.AddChildren(handlerCopy);
      var send = handlerCopy.Nodes[0].QueryNode("Receive");

      handlerCopy.Clear();
      handlerCopy.AddChildren(send);
      send.Key = "Verify";

      FNewHandlers.Add(handler.Key + "V", handlerCopy.Key);
      return handlerCopy.Key;
    }

    /// <summary>
    /// Accepts a single Send or Raise whose Receive exists, contains no Ignore, and has no branch
    /// with Continue.
    /// </summary>
    private static bool CanSimplifyHandler(MetaTextLine l)
    {
      if (l.Nodes.Count != 1) return false;
      if (l.Nodes[0].Key != "Send" && l.Nodes[0].Key != "Raise") return false;

      var rec = l.Nodes[0].QueryNode("Receive");
      if (rec == null || rec.QueryNode("Ignore") != null) return false;

      foreach (var kid in rec.Nodes)
      {
        if (kid.QueryNode("Continue") != null) return false;
      }
      return true;
    }

    /// <summary>
    /// Splits only the first transition found that uses this handler and returns true, or returns
    /// false if none is found. Fresh first and second handlers are created on each call because
    /// nothing is cached here.
    /// </summary>
    private static bool SplitSendReceiveHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
    {
      FNewHandlers.Clear();
      
      var states = machine.QueryNode("States");
      if (states != null)
      {
        foreach (var state in states.Nodes)
        {
          var transitions = state.QueryNode("Transitions");
          if (transitions != null)
          {
            foreach (var tr in transitions.Nodes)
            {
              var node = tr.QueryNode("Handler");
              if (node != null)
              {
                if (node.KeyValue == handler.Key)
                {
                  node.KeyValue = GetFirstHandler(handlers, handler);
                  string recvh = tr.KeyValue;
                  string newStateName = "@es" + FGeneratedHandlersCount;
                  FGeneratedHandlersCount++;
                  // The transition's own key becomes the new state name, and the old key survives
                  // in recvh as the target of the reply transitions.
                  tr.KeyValue = newStateName;
                  var newstate = states.AddNode(newStateName);
                  // Unlike the other split passes, no Kernel.Shift transition is added to the new
                  // state.
                  var newTransitionBlock = newstate.AddChildren("Transitions", "1");
                  newstate.AddChildren("IsEndState", "False");
                  IEnumerable<string> activators;
                  string recvhandler = GetSecondHandler(handlers, handler, out activators);
                  foreach (var kid in activators)
                  {
                    var newTransition = newTransitionBlock.AddChildren(kid, recvh);
                    newTransition.AddChildren("Handler", recvhandler);
                  }
                    FixParents(handlers);
                    FixParents(states);
                   FCounter++;
                  // Returning right after states.AddNode stops the enumeration of states.Nodes
                  // once it has been modified.
                  return true;
                }
              }
            }

          }
        }
      }
      return false;
    }

    private static string GetFirstHandler(MetaTextLine handlers, MetaTextLine handler)
    {
      // The new handler's value is "1" only when the original's value is "1", and "2" otherwise.
      var handlerCopy = handler.KeyValue != "1" ? handlers.AddChildren(QueryNewHandlerName(), "2") : handlers.AddChildren(QueryNewHandlerName(), "1");
      handlerCopy.AddRange(CloneSectionsWithoutReceive(handler));
      return handlerCopy.Key;
    }

    /// <summary>
    /// The second handler always gets value "2" and holds the extracted receive section. Its
    /// Default branches contribute the literal "Default", "-" branches are skipped, and every other
    /// branch contributes its activators as found by H.FindActivatorsInSection.
    /// </summary>
    private static string GetSecondHandler(MetaTextLine handlers, MetaTextLine handler, out IEnumerable<string> activators)
    {
      var handlerCopy = handlers.AddChildren(QueryNewHandlerName(), "2");
      HashSet<string> result = new HashSet<string>();

      var sendSection = ExtractReceiveSection(handler);

      handlerCopy.AddChildren(sendSection);

      foreach (var node in sendSection.Nodes)
      {
        if (node.Key == "Default") result.Add("Default");
        else if (node.KeyValue != "-") result.UnionWith(H.FindActivatorsInSection(node));
      }

      activators = result;

      return handlerCopy.Key;
    }

  }
}
