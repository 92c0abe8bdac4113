/*
 * Rewrites parsed behaviour trees made of MetaTextLine nodes in place, with a set of mostly
 * recursive passes that share static state through the partial Program class. LoadDsl fills
 * FDslTemplates and LoadGlobalVariables fills FGlobalVariables and FGlobalVariableTypes from
 * module.utx; ExpandDslTemplates reads both and sets FChanged when it rewrites a node. ExpandOn
 * and the other expansion passes turn shorthand nodes into explicit Send, Receive and Verify
 * structures. The Minimize, Remove and Store passes move values between Set and Store sections and
 * substitute repeated or constant expressions. RewriteModuleUtx then adds the collected FVariables
 * and the goal name to the object's module description and writes it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        /// <summary>
        /// Returns true as soon as the variable is found anywhere below data, either as a whole
        /// value or inside a lambda value; it returns false only after the whole subtree has been
        /// searched.
        /// </summary>
        private static bool FindVariableInBlock(MetaTextLine data, string variable)
        {
            // A Verify node gets special handling: its children are matched on their values only,
            // and the children of each "-" case are matched on both key and value.
            if (data.Key == "Verify")
            {
                foreach (var d in data.Nodes)
                {
                    if (d.KeyValue == variable)
                        return true;
                    if (d.KeyValue == "-")
                    {
                        foreach (var d1 in d.Nodes)
                        {
                            // Key and value are compared only for children whose key fails
                            // H.IsKeyword; every child is still searched recursively on the next
                            // line.
                            if (!H.IsKeyword(d1.Key))
                            {
                                if( d1.KeyValue == variable || IsLamdaContainsVariable(d1.KeyValue, variable))
                                    return true;
                                if (d1.Key == variable || IsLamdaContainsVariable(d1.Key, variable))
                                    return true;
                            }
                            if (FindVariableInBlock(d1, variable))
                                return true;
                        }
                    }
                    else
                    {
                        if (FindVariableInBlock(d, variable))
                            return true;
                    }
                }
                return false;
            }
            
            // For any other node, only the node's own value is compared, and then each child is
            // searched.
            if (data.KeyValue == variable || IsLamdaContainsVariable(data.KeyValue, variable))
                return true;

            foreach (var d in data.Nodes)
            {
                if (FindVariableInBlock(d, variable))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only values wrapped in angle brackets count; the variable must be followed by '&gt;' or
        /// ',' at a position after the opening bracket. For example, "&lt;Sum:x,y&gt;" contains "x"
        /// (found as "x,") and "y" (found as "y&gt;"). Any text that ends that way matches, so
        /// "&lt;Sum:ax&gt;" also counts as containing "x".
        /// </summary>
        private static bool IsLamdaContainsVariable(string lambda, string variable)
        {
            if (!lambda.StartsWith("<") || !lambda.EndsWith(">"))
                return false;

            if (lambda.IndexOf(variable + ">", StringComparison.InvariantCulture) > 0)
                return true;

            return lambda.IndexOf(variable + ",", StringComparison.InvariantCulture) > 0;
        }

        /// <summary>
        /// Templates from root/Templates are added before those from root/../../references/dsl.
        /// ExpandDslTemplates uses the first template in the list that applies, so a local template
        /// takes precedence over a shared one for the same node. A missing folder is skipped.
        /// </summary>
        private static void LoadDsl(string root)
        {
            var dslDir = root + Path.DirectorySeparatorChar + "Templates";
            if (Directory.Exists(dslDir))
            {
                foreach (var d1 in Directory.GetFiles(dslDir, "*.dsl"))
                {
                    FDslTemplates.Add(DslTemplate.Load(d1));
                }
            }
            dslDir = root
                     + Path.DirectorySeparatorChar + ".."
                     + Path.DirectorySeparatorChar + ".."
                     + Path.DirectorySeparatorChar + "references"
                     + Path.DirectorySeparatorChar + "dsl";
            if (Directory.Exists(dslDir))
            {
                foreach (var d1 in Directory.GetFiles(dslDir, "*.dsl"))
                {
                    FDslTemplates.Add(DslTemplate.Load(d1));
                }
            }
        }

        /// <summary>
        /// Children are visited from the last one to the first. The first template in FDslTemplates
        /// that applies to a child transforms it. If Transform returns true, the template has used
        /// up the following sibling, which is then removed. That sibling is null for the last
        /// child.
        /// </summary>
        private static void ExpandDslTemplates(MetaTextLine handlers)
        {
            var c = handlers.Nodes.Count;
            for (var j = c - 1; j >= 0; j--)
            {
                var node = handlers.Nodes[j];
                var nextNode = j + 1 < c ? handlers.Nodes[j+1] : null;
                foreach (var d in FDslTemplates)
                {
                    if (d.IsApplicable(node, FGlobalVariableTypes))
                    {
                        // After a transformation the method returns straight away, so each call
                        // changes at most one node per sibling list. FChanged records that a
                        // change was made.
                        if (d.Transform(node, nextNode))
                            handlers.RemoveNode(nextNode);
                        FChanged = true;
                        return;
                    }
                }
                // A child is descended into only when no template applied to it.
                ExpandDslTemplates(node);
            }
        }

        /// <summary>
        /// Joins a selector or dictionary whose lines were split across child nodes back into one
        /// value. For example, "&lt;MakeSelector:" with children "a," and "b&gt;" becomes
        /// "&lt;MakeSelector:a,b&gt;". Comments are stripped from selector parts but not from
        /// dictionary parts.
        /// </summary>
        private static void FixMultilineLambdaSelector(MetaTextLine l)
        {
            if (l.KeyValue.Trim() == "<MakeSelector:")
            {
                var val = "<MakeSelector:";
                foreach (var d in l.Nodes)
                {
                    val += MetaTextLine.RemoveComments( d.Value).Trim();
                    d.Parent = null;
                }
                l.Clear();
                l.KeyValue = val;
            }
            if (l.KeyValue.Trim() == "<MakeDictionary:")
            {
                var val = "<MakeDictionary:";
                foreach (var d in l.Nodes)
                {
                    val += d.Value.Trim();
                    d.Parent = null;
                }
                l.Clear();
                l.KeyValue = val;
            }
            // Recursion runs after the merge, so a merged line has no children left to visit.
            l.InvokeOnNodes(FixMultilineLambdaSelector);
        }

        /// <summary>
        /// Under a Verify whose parent has value "1", Set entries whose value starts with
        /// "?activator." are moved into a Store section of the same case. Under any Receive, the
        /// same is done for entries starting with "?event.". Default cases and "-" cases are
        /// skipped.
        /// </summary>
        private static void MinimizeSetSections(MetaTextLine handlers)
        {
            if (handlers.Key == "Verify" && handlers.Parent != null && handlers.Parent.KeyValue == "1")
            {
                foreach (var s in handlers.Nodes)
                {
                    if (s.Key != "Default" && s.KeyValue != "-")
                    {
                        var set = s.QueryNode("Set");
                        if (set != null)
                        {
                            var store = s.QueryNode("Store");
                            var nodes = new List<MetaTextLine>();
                            foreach (var d in set.Nodes)
                            {
                                // ExpandStore performs the same transfer for a single section.
                                if (d.KeyValue.StartsWith("?activator."))
                                    nodes.Add(d);
                            }
                            if (nodes.Count > 0)
                            {
                                if (store == null)
                                    store = s.AddNode("Store");
                                foreach (var n in nodes)
                                {
                                    // Substring(11) removes the "?activator." prefix, which is 11
                                    // characters long. A Set entry with key "Target" and value
                                    // "?activator.Id" becomes the Store entry "Id:<Target>".
                                    store.AddNode(n.KeyValue.Substring(11) + ":" + MakeVariableName(n.Key));
                                    set.RemoveNode(n);
                                }
                                // A Set left with no children and no value of its own is dropped
                                // entirely.
                                if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue))
                                    s.RemoveNode(set);

                            }
                        }
                    }
                    MinimizeSetSections(s);
                }
            }
                
            else if (handlers.Key == "Receive")
            {
                foreach (var s in handlers.Nodes)
                {
                    if (s.Key != "Default" && s.KeyValue != "-")
                    {
                        var set = s.QueryNode("Set");
                        if (set != null)
                        {
                            var store = s.QueryNode("Store");
                            var nodes = new List<MetaTextLine>();
                            foreach (var d in set.Nodes)
                            {
                                if (d.KeyValue.StartsWith("?event."))
                                    nodes.Add(d);
                            }
                            if (nodes.Count > 0)
                            {
                                if (store == null)
                                    store = s.AddNode("Store");
                                foreach (var n in nodes)
                                {
                                    // Substring(7) removes the 7-character "?event." prefix. For
                                    // example, value "?event.Code" with key "Code" becomes
                                    // "Code:<Code>".
                                    store.AddNode(n.KeyValue.Substring(7) + ":" + MakeVariableName(n.Key));
                                    set.RemoveNode(n);
                                }
                                if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue))
                                    s.RemoveNode(set);

                            }
                        }
                    }
                    MinimizeSetSections(s);
                }
            }
            else
                handlers.InvokeOnNodes(MinimizeSetSections);
        }

        /// <summary>
        /// Wraps a plain name in angle brackets, so "Count" becomes "&lt;Count&gt;". Names that are
        /// already bracketed, or that start with '?' or '$', are returned unchanged.
        /// </summary>
        private static string MakeVariableName(string p)
        {
            if (p.StartsWith("<") && p.EndsWith(">"))
                return p;
            if (p.StartsWith("?"))
                return p;
            if (p.StartsWith("$"))
                return p;
            return "<" + p + ">";
        }

        /// <summary>
        /// Performs the "?activator." Set-to-Store transfer of MinimizeSetSections on one section,
        /// without checking what kind of handler contains it.
        /// </summary>
        private static void ExpandStore(MetaTextLine section)
        {
            var set = section.QueryNode("Set");
            if (set != null)
            {
                var store = section.QueryNode("Store");
                var nodes = new List<MetaTextLine>();
                foreach (var d in set.Nodes)
                {
                    if (d.KeyValue.StartsWith("?activator."))
                        nodes.Add(d);
                }
                if (nodes.Count > 0)
                {
                    if (store == null)
                        store = section.AddNode("Store");
                    foreach (var n in nodes)
                    {
                        store.AddNode(n.KeyValue.Substring(11) + ":" + MakeVariableName(n.Key));
                        set.RemoveNode(n);
                    }
                    if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue))
                        section.RemoveNode(set);
                }
            }
        }

        /// <summary>
        /// Works only on a Send whose own value is empty.
        /// </summary>
        private static void MinimizeCalculations(MetaTextLine handlers)
        {
            var send = handlers.QueryNode("Send");
            var set = handlers.QueryNode("Set");
            if (send != null && string.IsNullOrEmpty(send.KeyValue))
            {

                // With no Set present, every lambda that BuildCalculationsMap counts more than
                // once is replaced in the Send by a new '?' variable, and a Set entry is added
                // that assigns the lambda to that variable.
                if (set == null)
                {
                    var map = BuildCalculationsMap(send);
                    foreach (var kv in map)
                        if (kv.Value > 1)
                        {
                            var varname = "?" + MakeLocalVariableName(kv.Key);
                            IntroduceVariable(send, varname, kv.Key);
                            if (set == null)
                                set = handlers.AddNode("Set");
                            set.AddChildren(varname, kv.Key);
                        }
                }
                else
                {
                    // With a Set present, each Set value that is a '?' variable or a bracketed
                    // expression is mapped to the variable name made from its key, and those
                    // values are renamed inside the Send. If two Set entries have the same value,
                    // the first one is used.
                    var renamings = new Dictionary<string, string>();
                    foreach (var node in set.Nodes)
                    {
                        if (node.KeyValue.StartsWith("?") || node.KeyValue.StartsWith("<"))
                            if (!renamings.ContainsKey(node.KeyValue))
                                renamings.Add(node.KeyValue, Refactor.MakeVariableName(node.Key));
                    }
                    foreach (var d in send.Nodes)
                    {
                        if (!H.IsKeyword(d.Key))
                        {
                            // Renaming is applied to the values of the Send's non-keyword children
                            // and their grandchildren. The children in between are left unchanged.
                            d.KeyValue = Refactor.UpdateValue(d.KeyValue, renamings);
                            foreach (var d1 in d.Nodes)
                            {
                                foreach (var d2 in d1.Nodes)
                                {
                                    d2.KeyValue = Refactor.UpdateValue(d2.KeyValue, renamings);
                                }
                                
                            }
                        }
                    }
                }
            }
            handlers.InvokeOnNodes(MinimizeCalculations);
        }

        /// <summary>
        /// Replaces the expression p with varname in every node three levels below send. These are
        /// the same nodes that BuildCalculationsMap counted.
        /// </summary>
        private static void IntroduceVariable(MetaTextLine send, string varname, string p)
        {
            foreach (var d1 in send.Nodes)
            {
                foreach (var d2 in d1.Nodes)
                {
                    foreach (var d3 in d2.Nodes)
                        d3.KeyValue = Refactor.Replace(d3.KeyValue, p, varname);
                }
            }
        }

        /// <summary>
        /// Counts each distinct lambda three levels below send. It then adds one for every other
        /// lambda that contains it as a substring. For example, "&lt;a&gt;" found once on its own
        /// and once inside "&lt;f:&lt;a&gt;&gt;" gets a count of 2.
        /// </summary>
        private static Dictionary<string, int> BuildCalculationsMap(MetaTextLine send)
        {
            var lambdas = new Dictionary<string, int>();
            foreach (var d1 in send.Nodes)
            {
                foreach (var d2 in d1.Nodes)
                {
                    foreach (var d3 in d2.Nodes)
                    {
                        if (MetaText.IsLambda(d3.KeyValue))
                        {
                            if (lambdas.ContainsKey(d3.KeyValue))
                                lambdas[d3.KeyValue]++;
                            else
                                lambdas[d3.KeyValue] = 1;
                        }
                    }
                }
            }
            // The loop runs over a copy because writing lambdas[key] while enumerating the same
            // dictionary throws InvalidOperationException.
            foreach (var kv in new Dictionary<string, int>(lambdas))
            {
                foreach (var d1 in send.Nodes)
                {
                    foreach (var d2 in d1.Nodes)
                    {
                        foreach (var d3 in d2.Nodes)
                        {
                            if (MetaText.IsLambda(d3.KeyValue))
                            {
                                if (d3.KeyValue != kv.Key)
                                {
                                    if (d3.KeyValue.Contains(kv.Key))
                                        lambdas[kv.Key]++;
                                }
                            }
                        }
                    }
                }
            }
            return lambdas;
        }


        /// <summary>
        /// Each handler inside each section starts with an empty table of known values, so
        /// substitutions never carry over from one handler to another.
        /// </summary>
        private static void RemoveRedundandCalculations(MetaTextLine handlers)
        {
            foreach (var section in handlers.Nodes)
            {
                foreach (var h in section.Nodes)
                {
                    var d = new Dictionary<string, string>();
                    RemoveRedundandCalculationsInHandler(h, d);
                }
            }
        }

        /// <summary>
        /// Replaces expressions whose value is known to be constant for the current case. A Verify
        /// case binds "?activator.&lt;key&gt;" and a Receive case binds "?event.&lt;key&gt;".
        /// </summary>
        private static void RemoveRedundandCalculationsInHandler(MetaTextLine handler, Dictionary<string, string> knownValues)
        {
            switch (handler.Key)
            {
                case "Verify":
                    foreach (var h1 in handler.Nodes)
                    {
                        // Default cases are skipped. Predicates that are keywords, or whose key is
                        // an "?activator." reference, give no constants.
                        if (h1.Key != "Default")
                        {
                            var kvs = new Dictionary<string, string>();
                            foreach (var predicat in h1.Nodes)
                            {
                                if (!H.IsKeyword(predicat.Key) && !predicat.Key.StartsWith("?activator.") )
                                {

                                    foreach (var p in predicat.Nodes)
                                    {
                                        if (IsConstant(p.KeyValue))
                                        {
                                            // Written with the indexer, so a later predicate with
                                            // the same key replaces an earlier one.
                                            kvs["?activator." + p.Key] = p.KeyValue;
                                        }
                                    }
                                }
                            }
                            foreach (var act in h1.Nodes)
                            {
                                if (H.IsKeyword(act.Key))
                                {
                                    // Only keyword children of a case are rewritten with the
                                    // constants collected for that case.
                                    RemoveRedundandCalculationsInHandler(act, kvs);
                                }
                            }
                        }
                    }
                    break;
                case "Receive":
                    foreach (var h1 in handler.Nodes)
                    {
                        if (h1.Key != "Default")
                        {
                            var kvs = new Dictionary<string, string>();
                            // A Receive case inherits only the "?activator." constants from the
                            // enclosing Verify case. Its own "?event." constants are written with
                            // the indexer, so a later predicate with the same key replaces an
                            // earlier one.
                            foreach (var kv in knownValues)
                            {
                                if (kv.Key.StartsWith("?activator."))
                                    kvs.Add(kv.Key,kv.Value);
                            }
                            foreach (var predicat in h1.Nodes)
                            {
                                if (!H.IsKeyword(predicat.Key))
                                {
                                    
                                    foreach (var p in predicat.Nodes)
                                    {
                                        if (IsConstant(p.KeyValue))
                                        {
                                            kvs["?event." + p.Key] = p.KeyValue;
                                        }
                                    }
                                }
                            }
                            foreach (var act in h1.Nodes)
                            {
                                if (H.IsKeyword(act.Key))
                                {
                                    RemoveRedundandCalculationsInHandler(act, kvs);
                                }
                            }
                        }
                    }
                    break;
                default:
                    // For any other node, the known values are substituted into its value, and the
                    // same table is passed down to its children.
                    var lambdas = handler.KeyValue;
                    handler.KeyValue = Refactor.UpdateValue(lambdas, knownValues);
                    foreach (var h in handler.Nodes)
                        RemoveRedundandCalculationsInHandler(h, knownValues);
                    break;
            }
        }

        /// <summary>
        /// A value is constant unless it contains ':' after its first character or is the wildcard
        /// "*". For example, "5" is constant, while "&lt;x:y&gt;" and " * " are not.
        /// </summary>
        private static bool IsConstant(string p)
        {
            if (p.IndexOf(":",StringComparison.Ordinal) > 0)
                return false;
            return p.Trim() != "*";
        }

        /// <summary>
        /// A Verify with exactly one case is removed when that case has no other section with
        /// children apart from Set, Store, Send and Raise. Its Raise and its Send, each one that is
        /// there, are merged into the parent, followed by Set and Store.
        /// </summary>
        private static void RemoveRedundantVerify(MetaTextLine handlers)
        {
            if (handlers.Key == "Verify")
            {
                // A Verify with zero or several cases is left as it is.
                if (handlers.Nodes.Count != 1)
                    return;
                var verifyCase = handlers.Nodes[0];
                foreach (var section in verifyCase.Nodes)
                {
                    switch (section.Key)
                    {
                        case "Set":
                        case "Store":
                        case "Send":
                        case "Raise":
                            break;
                        default:
                            if (section.Nodes.Count > 0)
                                return;
                            break;

                    }
                }
                var raise = verifyCase.QueryNode("Raise");
                if (raise != null)
                    handlers.Parent.AddOrMergeChildren(raise);
                var send = verifyCase.QueryNode("Send");
                if (send != null)
                    handlers.Parent.AddOrMergeChildren(send);
                var set = verifyCase.QueryNode("Set");
                if (set != null)
                {

                    handlers.Parent.AddOrMergeChildren(set);
                }
                var store = verifyCase.QueryNode("Store");
                if (store != null)
                {
                    handlers.Parent.AddOrMergeChildren(store);
                }
                handlers.Parent.RemoveNode("Verify");
            }
            else
            {
                // If a node has a Verify child, only that child is examined. Otherwise the pass
                // recurses into all children.
                var node = handlers.QueryNode("Verify");
                if (node != null)
                    RemoveRedundantVerify(node);
                else
                    handlers.InvokeOnNodes(RemoveRedundantVerify);
            }
        }

        /// <summary>
        /// Expands an Invoke into a Send that carries a Receive waiting for the reply. Its Await,
        /// Send, Raise, Invoke, Set and Select parts are detached first; they become the body of
        /// the reply handler. An Invoke that holds nothing but those parts is left as it is.
        /// </summary>
        private static void ExpandAsync(MetaTextLine line)
        {
            
            var send = line.QueryNode("Send");
            var invoke = line.QueryNode("Invoke");
            if (invoke != null && invoke.Nodes.Exists(n => !FReplyParts.Contains(n.Key)))
            {
                var awaitcondition = invoke.QueryNode("Await");
                var sends = invoke.QueryNode("Send");
                var raises = invoke.QueryNode("Raise");
                var invokes = invoke.QueryNode("Invoke");
                var sets = invoke.QueryNode("Set");
                var selects = invoke.QueryNode("Select");
                if (sends != null) invoke.RemoveNode(sends);
                if (raises != null) invoke.RemoveNode(raises);
                if (awaitcondition != null) invoke.RemoveNode(awaitcondition);
                if (invokes != null) invoke.RemoveNode(invokes);
                if (sets != null) invoke.RemoveNode(sets);
                if (selects != null) invoke.RemoveNode(selects);
                if (invoke.Nodes.Count == 0)
                    return;
                if (send != null)
                {
                    // A Send that already has a value of its own is rewritten as an empty-valued
                    // Send. Its old value and its single child move under a new "00" child. A Send
                    // with any other number of children throws.
                    if (send.KeyValue != string.Empty)
                    {
                        if (send.NodesCount != 1)
                            throw new Exception("Invalid Syntax Construction");
                        var backup = new List<MetaTextLine>();
                        backup.AddRange(send.Nodes);
                        send.Nodes.Clear();
                        var vb = send.AddChildren("00", send.KeyValue);
                        vb.AddRange(backup);
                        send.KeyValue = "";
                    }
                    line.RemoveNode(invoke);
                    // The Invoke becomes the next numbered section of the existing Send.
                    invoke.Key = Refactor.QueryNextSectionIndex(send);
                    send.AddChildren(invoke);
                }
                else
                {
                    // With no Send present, the Invoke node itself is renamed to Send.
                    send = invoke;
                    send.Key = "Send";
                }
                // The default reply pattern comes from the first remaining node. For example,
                // "Query : x" gives "QueryAnswer : x". An Await value replaces this pattern.
                var v = invoke.Nodes[0].Key;
                var templt = v + "Answer : " + invoke.Nodes[0].KeyValue;
                if (awaitcondition != null)
                    templt = awaitcondition.KeyValue;
                if (string.IsNullOrEmpty(templt))
                {
                    RegisterError("E0080044 Неверное оформление конструкции Await Образ не будет работоспособен");
                }
                var receive = new MetaTextLine(0, "Receive");
                // Without Select there is one rule, "01 : *". With Select, each option gets its
                // own rule numbered from 1. That rule's Verify also matches the Select value
                // against the option key, and the option's actions are cloned into the rule.
                if (selects == null)
                {
                    var rule = receive.AddChildren("01", "*");
                    var verify = new MetaTextLine(0, templt);
                    if (awaitcondition != null) 
                         verify.AddRange(awaitcondition.Nodes);
                    rule.AddChildren(verify);
                    if (sends != null) rule.AddChildren(sends);
                    if (raises != null) rule.AddChildren(raises);
                    if (invokes != null) rule.AddChildren(invokes);
                    if (sets != null) rule.AddChildren(sets);
                }
                else
                {
                    var i = 1;
                    foreach (var d in selects.Nodes)
                    {
                        var rule = receive.AddChildren(i.ToString(), "*");
                        var verify = new MetaTextLine(0, templt);
                        if( awaitcondition != null )
                            verify.AddRange(awaitcondition.Clone().Nodes);
                        verify.AddChildren(selects.KeyValue, d.Key);
                        rule.AddChildren(verify);
                        foreach (var act in d.Nodes)
                            rule.AddChildren(act.Clone());
                        if (sends != null) rule.AddChildren(sends.Clone());
                        if (raises != null) rule.AddChildren(raises.Clone());
                        if (invokes != null) rule.AddChildren(invokes.Clone());
                        if (sets != null) rule.AddChildren(sets.Clone());

                        i++;
                    }
                }
                // The Receive is attached to the Send. The recursion that follows also visits the
                // nodes just created.
                send.AddChildren(receive);
            }
            line.InvokeOnNodes(ExpandAsync);
        }

        /// <summary>
        /// Does the same as ExpandAsync for a Send that directly contains an Await. The reply
        /// pattern is always taken from the Await value.
        /// </summary>
        private static void ExpandAwait(MetaTextLine line)
        {

            foreach (var send in line.Nodes)
            {
                if (send.Key == "Send")
                {
                    var awaitcondition = send.QueryNode("Await");
                    // A Send that holds nothing but the parts below is left as it is.
                    if (awaitcondition!= null && send.Nodes.Exists(n => !FReplyParts.Contains(n.Key)))
                    {

                        var sends = send.QueryNode("Send");
                        var raises = send.QueryNode("Raise");
                        var invokes = send.QueryNode("Invoke");
                        var sets = send.QueryNode("Set");
                        var selects = send.QueryNode("Select");
                        if (sends != null) send.RemoveNode(sends);
                        if (raises != null) send.RemoveNode(raises);
                        send.RemoveNode(awaitcondition);
                        if (invokes != null) send.RemoveNode(invokes);
                        if (sets != null) send.RemoveNode(sets);
                        if (selects != null) send.RemoveNode(selects);
                        if (send.Nodes.Count == 0)
                            return;

                        var templt = awaitcondition.KeyValue;
                        if (string.IsNullOrEmpty(templt))
                        {
                            RegisterError("E0080044 Неверное оформление конструкции Await Образ не будет работоспособен");
                        }
                        var receive = new MetaTextLine(0, "Receive");
                        if (selects == null)
                        {
                            var rule = receive.AddChildren("01", "*");
                            var verify = new MetaTextLine(0, templt);
                            verify.AddRange(awaitcondition.Nodes);
                            rule.AddChildren(verify);
                            if (sends != null) rule.AddChildren(sends);
                            if (raises != null) rule.AddChildren(raises);
                            if (invokes != null) rule.AddChildren(invokes);
                            if (sets != null) rule.AddChildren(sets);
                        }
                        else
                        {
                            var i = 1;
                            foreach (var d in selects.Nodes)
                            {
                                var rule = receive.AddChildren(i.ToString(), "*");
                                var verify = new MetaTextLine(0, templt);
                                verify.AddRange(awaitcondition.Clone().Nodes);
                                verify.AddChildren(selects.KeyValue, d.Key);
                                rule.AddChildren(verify);
                                foreach (var act in d.Nodes)
                                    rule.AddChildren(act.Clone());
                                if (sends != null) rule.AddChildren(sends.Clone());
                                if (raises != null) rule.AddChildren(raises.Clone());
                                if (invokes != null) rule.AddChildren(invokes.Clone());
                                if (sets != null) rule.AddChildren(sets.Clone());

                                i++;
                            }
                        }
                        send.AddChildren(receive);
                    }
                }
                // Every child of line is searched, whether or not it is a Send.
                ExpandAwait(send);
            }
        }

        /// <summary>
        /// For each handler, two levels below handlers, the Receive returned by QueryNode is
        /// renamed Verify.
        /// </summary>
        private static void UpdateStartSection(MetaTextLine handlers)
        {
            foreach (var section in handlers.Nodes)
            {
                foreach (var h in section.Nodes)
                {
                    var start = h.QueryNode("Receive");
                    if (start != null)
                        start.Key = "Verify";
                }
            }
        }

        /// <summary>
        /// Converts each "On" node, or each node whose text starts with "On ", into a numbered "N :
        /// *" rule under a Receive. FCounter keeps rule numbers unique across all calls.
        /// </summary>
        private static void ExpandOn(MetaTextLine line)
        {
            var r = new List<MetaTextLine>();
            foreach (var h in line.Nodes)
            {
                if (h.Key == "On")
                {
                    var trigger = h.KeyValue.Trim();
                    FCounter ++;
                    var receive = new MetaTextLine(0, FCounter+" : *");
                    var verify = receive.AddNode(trigger);
                    foreach (var d1 in h.Nodes)
                    {
                        // Send, Raise, Set and Invoke children become the rule's actions; all
                        // other children become conditions under the trigger.
                        if (d1.Key == "Send" || d1.Key == "Raise" || d1.Key == "Set" || d1.Key == "Invoke")
                            receive.AddChildren(d1);
                        else
                            verify.AddChildren(d1);
                    }
                    h.Clear();
                    // If the parent has no Receive yet, the emptied On node is turned into it.
                    // Otherwise the On node is collected in r and removed after the loop, because
                    // removing it during foreach would break the enumeration.
                    var receiveHandler = h.Parent.QueryNode("Receive");
                    if (receiveHandler == null)
                    {
                        h.Value = "Receive";
                        receiveHandler = h;
                    }
                    else
                    {
                        r.Add(h);
                    }
                    receiveHandler.AddChildren(receive);
                    // The new rule is expanded as well, so nested On blocks are also converted.
                    ExpandOn(receive);
                }
                else if (h.Value.Trim().StartsWith("On "))
                {
                    // Substring(2) drops "On", so "On Timer" gives the trigger "Timer".
                    var trigger = h.Value.Trim().Substring(2).Trim();
                    
                    FCounter ++;
                    var receive = new MetaTextLine(0, FCounter+" : *");
                    var verify = receive.AddNode(trigger);
                    foreach (var d1 in h.Nodes)
                    {
                        if (d1.Key == "Send" || d1.Key == "Raise" || d1.Key == "Set" || d1.Key == "Invoke")
                            receive.AddChildren(d1);
                        else
                            verify.AddChildren(d1);
                    }
                    h.Clear();
                    var receiveHandler = h.Parent.QueryNode("Receive");
                    if (receiveHandler == null)
                    {
                        h.Value = "Receive";
                        receiveHandler = h;
                    }
                    else
                    {
                        r.Add(h);
                    }
                    receiveHandler.AddChildren(receive);
                    ExpandOn(receive);
                }
                else
                    ExpandOn(h);
            }
            line.RemoveNodes(r);
        }

        /// <summary>
        /// An Answer with no value of its own is turned into a Send to "?activator.SourceId" and
        /// merged into its parent line through DslTemplate.Merge.
        /// </summary>
        private static void ExpandAnswer(MetaTextLine line)
        {
            var node = line.QueryNode("Answer");
            if (node != null && string.IsNullOrEmpty(node.KeyValue))
            {
                node.Parent = null;
                line.RemoveNode(node);
                node.Key = "Send";
                node.KeyValue = "?activator.SourceId";
                DslTemplate.Merge(line, node);
            }
            line.InvokeOnNodes(ExpandAnswer);
        }

        /// <summary>
        /// Returns the name of root's grandparent folder. For example, "a/b/c/d" gives "b".
        /// </summary>
        private static string FindGoal(string root)
        {
            return Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(root)));
        }

        /// <summary>
        /// Reads root/module.utx and looks for the entry named after root's last folder. Each
        /// connection and property is registered as "&lt;Key&gt;" in FGlobalVariables. Connections
        /// also get their possible types recorded. FGlobalVariableTypes is cleared first, but
        /// FGlobalVariables is not.
        /// </summary>
        private static void LoadGlobalVariables(string root)
        {
            FGlobalVariableTypes.Clear();
            var obj = Path.GetFileName(root);
            var modul = root + Path.DirectorySeparatorChar + "module.utx";
            if (File.Exists(modul))
            {
                var tree = MetaTextParser.ParseFile(modul, null);
                var node = tree.QueryNode(obj);
                if (node != null)
                {
                    var cs = node.QueryNode("Connections");
                    var ps = node.QueryNode("Properties");
                    if (cs != null)
                    {
                        foreach (var con in cs.Nodes)
                        {
                            FGlobalVariables.Add("<" + con.Key + ">");
                            FGlobalVariableTypes["<" + con.Key + ">"] = DetectPossibleTypes(con);
                        }
                    }
                    if (ps != null)
                    {
                        foreach (var p in ps.Nodes)
                        {
                            FGlobalVariables.Add("<" + p.Key + ">");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the key names of the Type node's children, or an empty list when there is no
        /// Type node.
        /// </summary>
        private static IList<string> DetectPossibleTypes(MetaTextLine l)
        {
            var line = l.QueryNode("Type");
            if (line != null)
                return line.GetChildKeyNames();
            return new List<string>();
        }

        /// <summary>
        /// Reads module.utx from root and adds a Variable child to each connection or property that
        /// has an entry under "&lt;Key&gt;" in FVariables. It also adds a Goal child and writes the
        /// result to obj/module.utx. Nothing is written if the file or the object entry is missing.
        /// </summary>
        private static void RewriteModuleUtx(string root, string obj, string goal)
        {
            var name = Path.GetFileName(root);
            var modul = root + Path.DirectorySeparatorChar + "module.utx";
            if (File.Exists(modul))
            {
                var tree = MetaTextParser.ParseFile(modul, null);
                var node = tree.QueryNode(name);
                if (node != null)
                {
                    var cs = node.QueryNode("Connections");
                    var ps = node.QueryNode("Properties");
                    if (cs != null)
                    {
                        foreach (var con in cs.Nodes)
                        {
                            string variable;
                            if (FVariables.TryGetValue("<" + con.Key + ">", out variable))
                                con.AddChildren("Variable", variable);
                        }
                    }
                    if (ps != null)
                    {
                        foreach (var p in ps.Nodes)
                        {
                            string variable;
                            if (FVariables.TryGetValue("<" + p.Key + ">", out variable))
                                p.AddChildren("Variable", variable);
                        }
                    }
                    // FixParents runs before serialization, after the new children have been added
                    // to the tree.
                    FixParents(node);
                    node.AddChildren("Goal", goal);
                    var text = tree.Serialize("").TrimStart();
                    // The text is encoded with the Windows-1251 code page, and any existing file
                    // at that path is overwritten.
                    File.WriteAllBytes(obj+Path.DirectorySeparatorChar+"module.utx", Encoding.GetEncoding(1251).GetBytes(text));
                }
            }
        }
    }
}
