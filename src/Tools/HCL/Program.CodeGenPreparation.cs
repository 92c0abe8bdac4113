/*
 * Prepares parsed machine descriptions (MetaTextLine trees) for the external generators and
 * launches them; hncl.exe, mvmgen.exe, mvmasm.exe and mvmsegm.exe are run from FToolchainRoot.
 * Most passes rewrite a tree in place by changing one node and then calling InvokeOnNodes with the
 * same method. They cover meta variables, interpolated strings, .Length paths, static byte
 * lambdas, local variable renaming and inlining, and ?activator.SourceId substitution. Handlers
 * are also grouped into chains reachable through '@' states and given a numeric type mask. Static
 * fields carry state between calls: FVisited for chain building, FVariables for renaming,
 * FActivatorRule for SourceId substitution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalnovel.Model;
using Zalnovel.Refactoring;
using Zalnovel.Core;
using Zalnovel.Platform;

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        /// <summary>
        /// With a Verify section, each of its rules that mentions ?activator anywhere in its
        /// subtree gets a Store node valued "1". Without Verify, the whole tree is checked and the
        /// Store goes at top level. A Verify section with no such rule marks nothing, even if
        /// ?activator appears elsewhere. Any marking sets FNeedRegisterForActivator.
        /// </summary>
        private static void MarkActivators(MetaTextLine h)
        {
            var verify = h.QueryNode("Verify");
            if (verify != null)
            {
                foreach (var rule in verify.Nodes)
                {
                    if (rule.CheckOnTree(x => x.Value.Contains("?activator")))
                    {
                        var store = rule.QueryOrCreateNode("Store");
                        store.KeyValue = "1";
                        FNeedRegisterForActivator = true;
                    }
                }
            }
            else if (h.CheckOnTree(x => x.Value.Contains("?activator")))
            {
                var store = h.QueryOrCreateNode("Store");
                store.KeyValue = "1";
                FNeedRegisterForActivator = true;
            }
        }

        /// <summary>
        /// Returns "#" followed by the file's bytes in uppercase hex; for example, bytes 0x1A 0x05
        /// give "#1A05". A missing file, or one of zero or one byte, gives the empty string.
        /// </summary>
        private static string LoadSegment(string path)
        {
            if (File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length > 1)
                    return "#" + ByteArrayToHex(bytes);
            }
            return "";
        }

        /// <summary>
        /// Writes two characters per byte, high nibble first. Nibbles 0..9 add 0x30 to reach
        /// '0'..'9'; nibbles 10..15 add 0x37 to reach 'A'..'F' (10 + 0x37 = 0x41 = 'A'). Example:
        /// 0xAF becomes "AF".
        /// </summary>
        private static string ByteArrayToHex(byte[] barray)
        {
            var c = new char[barray.Length * 2];
            for (var i = 0; i < barray.Length; ++i)
            {
                var b = (byte) (barray[i] >> 4);
                c[i*2] = (char) (b > 9 ? b + 0x37 : b + 0x30);
                b = (byte) (barray[i] & 0xF);
                c[i*2+1] = (char) (b > 9 ? b + 0x37 : b + 0x30);
            }
            return new string(c);
        }

        private static void GenerateCodeSegment(IEnumerable<string> sources, string target)
        {
            // The target is written inside quotes, and under standard Windows command-line parsing
            // a backslash right before the closing quote escapes that quote; the trailing
            // separator is dropped for that reason.
            if (target.EndsWith(string.Format("{0}", Path.DirectorySeparatorChar)))
                target = target.Substring(0, target.Length - 1);
            // Each source becomes its own quoted argument followed by a space, placed after the
            // quoted target.
            var files = "";
            foreach (var h in sources)
                files += string.Format("\"{0}\" ", h);

            Tool.Execute(FToolchainRoot + string.Format("{0}mvmasm.exe", Path.DirectorySeparatorChar), string.Format("\"{0}\" {1}", target, files));
        }

        private static void GenerateMessagesSegment(string source, string target)
        {
            Tool.Execute(FToolchainRoot + string.Format("{0}mvmsegm.exe", Path.DirectorySeparatorChar), string.Format("\"{0}\" \"{1}\"", source, target));
        }

        private static void Compile(string source, string target, string references)
        {
            // Uses the same trailing-separator trim as GenerateCodeSegment. The references string
            // is passed as a single quoted argument.
            if (target.EndsWith(string.Format("{0}", Path.DirectorySeparatorChar)))
                target = target.Substring(0, target.Length - 1);
            Tool.Execute(FToolchainRoot + string.Format("{0}hncl.exe", Path.DirectorySeparatorChar), string.Format("\"{0}\" \"{1}\" \"{2}\"", source, target, references));
        }

        private static void Generate(string source, IEnumerable<string> libraries, string target)
        {
            // Unlike Compile, each library becomes a separately quoted argument. An empty list
            // leaves only a trailing space.
            var references = libraries.Aggregate("", (current, library) => current + string.Format("\"{0}\" ", library));
            Tool.Execute(FToolchainRoot + string.Format("{0}mvmgen.exe", Path.DirectorySeparatorChar), string.Format("\"{0}\" \"{1}\" {2}", source, target, references));
        }

        /// <summary>
        /// Builds one handler set for each event of main whose value is an odd integer (see
        /// IsActivatorCode). Each set holds the event's handler plus every handler reachable from
        /// it through '@' states. Sets are then merged where they share a handler that has local
        /// variables.
        /// </summary>
        private static List<HashSet<string>> ConstructHandlerChains(MetaTextLine main, MetaTextLine machine)
        {
            var chains = new List<HashSet<string>>();
            foreach (var evt in main.Nodes)
            {
                if (IsActivatorCode(evt.KeyValue))
                {
                    // BuildHandlersChain records visited states in FVisited. Clearing it per event
                    // lets each chain revisit states an earlier chain already walked; without the
                    // clear, later chains would come out truncated.
                    FVisited.Clear();
                    chains.Add(BuildHandlersChain(evt.Key, machine));
                }
            }

            var result = new List<HashSet<string>>();
            // Sets are folded in one at a time, so each new set is merged against every chain
            // accumulated so far.
            foreach (var chain in chains)
            {
                result = MergeChains(main, result, chain);
            }
            return result;
        }

        /// <summary>
        /// Adds set to the chain list data. If set overlaps a chain and a handler in their
        /// intersection has local variables in main, that chain is united into set (set itself is
        /// mutated). The merge then restarts on the remaining chains, because the larger set may
        /// now overlap others. Overlaps made only of variable-free handlers keep chains apart.
        /// Example: data [{A,B},{C}], set {B,D}, and B's node in main holds "?x": the call recurses
        /// with [{C}] and {A,B,D} and returns [{C},{A,B,D}].
        /// </summary>
        private static List<HashSet<string>> MergeChains(MetaTextLine main, List<HashSet<string>> data, HashSet<string> set)
        {
            var result = new List<HashSet<string>>();
            for (var i = 0; i < data.Count; i++)
            {
                if (data[i].Overlaps(set))
                {
                    var handlers = new HashSet<string>(data[i]);
                    handlers.IntersectWith(set);
                    if (HaveLocalVariables(main, handlers))
                    {
                        for (var j = 0; j < data.Count; j++)
                            if (i != j) result.Add(data[j]);
                        set.UnionWith(data[i]);
                        return MergeChains(main, result, set);
                    }
                }
            }
            result.AddRange(data);
            result.Add(set);
            return result;
        }

        private static bool HaveLocalVariables(MetaTextLine main, HashSet<string> handlers)
        {
            foreach (var handler in handlers)
                if (HaveLocalVariables(main, handler))
                    return true;
            return false;
        }

        private static bool HaveLocalVariables(MetaTextLine main, string handler)
        {
            var node = main.QueryNode(handler);
            return node != null && HaveLocalVariables(node);
        }

        /// <summary>
        /// True when any node in the subtree has '?' in its key or value. The string overload
        /// returns false for a handler name that is absent from main.
        /// </summary>
        private static bool HaveLocalVariables(MetaTextLine l)
        {
            if (l.Key.Contains("?") || l.KeyValue.Contains("?"))
                return true;
            foreach (var node in l.Nodes)
                if (HaveLocalVariables(node))
                    return true;
            return false;
        }

        /// <summary>
        /// First pass: targets beginning with '@' of transitions whose Handler is this handler seed
        /// localStates, each state claimed once in FVisited. The loop then processes states round
        /// by round. Transitions that have a handler recurse through the three-argument overload.
        /// Transitions without a handler whose key starts with Kernel.Pulse queue their target for
        /// the next round. The loop stops when a round queues nothing.
        /// </summary>
        private static HashSet<string> BuildHandlersChain(string handler, MetaTextLine machine)
        {
            var set = new HashSet<string> {handler};
            var localStates = new HashSet<string>();
            var bundle = machine.QueryNode("States");
            foreach (var state in bundle.Nodes)
            {
                if (state.QueryNode("Transitions") == null)
                    continue;
                foreach (var transition in state.QueryNode("Transitions").Nodes)
                {
                    var h = transition.QueryNode("Handler");
                    if (h != null)
                    {
                        if (h.KeyValue == handler)
                        {
                            if (transition.KeyValue.StartsWith("@"))
                            {
                                if (!FVisited.Contains(transition.KeyValue))
                                {
                                    FVisited.Add(transition.KeyValue);
                                    localStates.Add(transition.KeyValue);
                                }
                            }
                        }
                    }
                }
            }

            var newStates = new HashSet<string>();

            do
            {
                // localStates holds only the current round: newStates is moved in here, and
                // localStates is cleared at the end of each pass. On the first pass newStates is
                // empty, so only the seeds are processed.
                localStates.UnionWith(newStates);
                newStates.Clear();
                foreach (var stateName in localStates)
                {
                    var state = bundle.QueryNode(stateName);
                    if (state.QueryNode("Transitions") == null)
                        continue;
                    foreach (var transition in state.QueryNode("Transitions").Nodes)
                    {
                        var h = transition.QueryNode("Handler");
                        if (h != null)
                        {
                            var subSet = BuildHandlersChain(h.KeyValue, transition.KeyValue, machine);
                            set.UnionWith(subSet);
                        }
                        else
                        {
                            if (transition.Key.StartsWith("Kernel.Pulse"))
                            {
                                // HashSet.Add returns false for a state already seen, so each
                                // pulse target is expanded at most once per chain and pulse cycles
                                // terminate.
                                if (FVisited.Add(transition.KeyValue))
                                    newStates.Add(transition.KeyValue);
                            }
                        }
                    }
                }
                localStates.Clear();
            } while (newStates.Count > 0);

            return set;
        }

        /// <summary>
        /// Depth-first helper. The handler is added unless it is empty; pulse transitions pass "".
        /// The state is expanded only if it begins with '@' and is not yet in FVisited; any other
        /// target contributes just the handler. Marking the state before recursing keeps cyclic
        /// transitions from recursing forever.
        /// </summary>
        private static HashSet<string> BuildHandlersChain(string handler, string state, MetaTextLine machine)
        {
            var set = new HashSet<string>();
            if (!string.IsNullOrEmpty(handler))
                set.Add(handler);
            if (!FVisited.Contains(state) && state.StartsWith("@"))
            {
                FVisited.Add(state);
            }
            else return set;
            var states = machine.QueryNode("States");
            var s = states.QueryNode(state);
            if (s.QueryNode("Transitions") == null)
                return set;
            foreach (var transition in s.QueryNode("Transitions").Nodes)
            {
                var h = transition.QueryNode("Handler");
                if (h != null)
                {
                    var subSet = BuildHandlersChain(h.KeyValue, transition.KeyValue, machine);
                    set.UnionWith(subSet);
                }
                else
                {
                    if (transition.Key.StartsWith("Kernel.Pulse"))
                    {
                        var subSet = BuildHandlersChain("", transition.KeyValue, machine);
                        set.UnionWith(subSet);
                    }
                }
            }
            return set;
        }

        /// <summary>
        /// Collects names that H.IsLocalVariable accepts from Store values and Set keys. Each is
        /// renamed throughout the handler to "?" plus MakeLocalVariableName("hcl0"), "hcl1" and so
        /// on, numbered in the set's enumeration order. A name present in both sections gets a
        /// single number, because the set drops duplicates.
        /// </summary>
        private static void UpdateLocalVariableNamesInTerminalHandler(MetaTextLine handler)
        {
            var set = new HashSet<string>();
            var store = handler.QueryNode("Store");
            if (store != null)
            {
                foreach (var variable in store.Nodes)
                {
                    if (H.IsLocalVariable(variable.KeyValue))
                    {
                        set.Add(variable.KeyValue);
                    }
                }
            }

            var set2 = handler.QueryNode("Set");
            if (set2 != null)
            {
                foreach (var variable in set2.Nodes)
                {
                    if (H.IsLocalVariable(variable.Key))
                    {
                        set.Add(variable.Key);
                    }
                }
            }

            if (set.Count > 0)
            {
                // FVariables is copied and then replaced by the new mapping only while
                // RenameVariables runs. Afterwards it is refilled from the copy, so the caller's
                // map holds the same entries after the call.
                var tempVariables = new Dictionary<string, string>(FVariables);
                FVariables.Clear();
                var i = 0;
                foreach (var variable in set)
                {
                    FVariables.Add(variable, "?" + MakeLocalVariableName("hcl" + i));
                    ++i;
                }
                RenameVariables(handler);
                FVariables.Clear();
                foreach (var variable in tempVariables)
                    FVariables.Add(variable.Key, variable.Value);
            }
        }

        /// <summary>
        /// Passes each key and value in the subtree through Update, and assigns back only when the
        /// text changed.
        /// </summary>
        private static void RenameVariables(MetaTextLine l)
        {
            var s = l.Key;
            var u = Update(s);
            if (s != u) l.Key = u;
            s = l.KeyValue;
            u = Update(s);
            if (u != s) l.KeyValue = u;
            l.InvokeOnNodes(RenameVariables);
            return;
        }

        /// <summary>
        /// True unless some transition using handler h leads to a state beginning with '@'. A
        /// handler that no transition uses counts as terminal.
        /// </summary>
        private static bool IsTerminalHandler(string h, MetaTextLine machine)
        {
            var bundle = machine.QueryNode("States");
            foreach (var state in bundle.Nodes)
            {
                if (state.QueryNode("Transitions") == null)
                    continue;
                foreach (var transition in state.QueryNode("Transitions").Nodes)
                {
                    var h2 = transition.QueryNode("Handler");
                    if (h2 != null)
                    {
                        if (h2.KeyValue == h)
                        {
                            if (transition.KeyValue.StartsWith("@"))
                                return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Stricter than IsTerminalHandler: a transition using h also disqualifies it when the key
        /// of the state it leaves begins with '@'.
        /// </summary>
        private static bool IsMonoliteHandler(string h, MetaTextLine machine)
        {
            var bundle = machine.QueryNode("States");
            foreach (var state in bundle.Nodes)
            {
                if (state.QueryNode("Transitions") == null)
                    continue;
                foreach (var transition in state.QueryNode("Transitions").Nodes)
                {
                    var h2 = transition.QueryNode("Handler");
                    if (h2 != null)
                    {
                        if (h2.KeyValue == h)
                        {
                            if (state.Key.StartsWith("@") || transition.KeyValue.StartsWith("@"))
                                return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// "$Machine" becomes the quoted machine name. "$" followed by an even-length hex string
        /// becomes a brace list; for example, "$0AFF" gives "{0x0A, 0xFF}".
        /// </summary>
        private static void ProcessMetaVariables(MetaTextLine l, string machine)
        {
            if (l.KeyValue == "$Machine")
                l.KeyValue = "\"" + machine + "\"";
            if (l.KeyValue.StartsWith("$") && IsHexConstant(l.KeyValue.Substring(1)))
                l.KeyValue = "{" + MakeHexArray(l.KeyValue.Substring(1)) + "}";
            l.InvokeOnNodes(ProcessMetaVariables, machine);
        }

        [Obsolete("Platform.Hex")]
        private static bool IsHexConstant(string s)
        {
            // Requires whole pairs of hex digits from start to end, so the length is even and at
            // least 2. MakeHexArray relies on this, because it reads two characters per step.
            return s.Length > 1 && System.Text.RegularExpressions.Regex.IsMatch(s, "\\A\\b([0-9a-fA-F][0-9a-fA-F])+\\b\\Z");
        }

        [Obsolete("Platform.Hex")]
        private static string MakeHexArray(string s)
        {
            // Each pair appends ", 0x" and both digits; Substring(2) then drops the leading ", ".
            // Trace for "0AFF": ", 0x0A, 0xFF" becomes "0x0A, 0xFF".
            var r = "";
            for (int i = 0, n = s.Length; i < n; ++i)
            {
                r += ", 0x";
                r += s[i];
                ++i;
                r += s[i];
            }
            return r.Substring(2);
        }

        private static void ProcessInterpolatedStrings(MetaTextLine l)
        {
            if (H.IsInterpolatedString(l.KeyValue))
                l.KeyValue = InterpolatedStringToLambda(l.KeyValue);
            l.InvokeOnNodes(ProcessInterpolatedStrings);
        }

        /// <summary>
        /// Drops the first two characters and the last character of value, then emits a
        /// &lt;concat:...&gt; form. Runs of literal text become quoted items, and each {expression}
        /// goes through TranslateFormat. For content a{x:X2}b the result is
        /// &lt;concat:,"a",&lt;ToHex:x&gt;,"b"&gt;. A value with no braces is returned with only
        /// its first character removed. An unclosed '{' takes the rest of the content as its
        /// expression.
        /// </summary>
        private static String InterpolatedStringToLambda(string value)
        {
            var content = value.Substring(2, value.Length - 3);
            var r = "<concat:";
            var i = 0;
            var n = content.Length;
            var haveExpressions = false;
            var stringOpened = false;
            while (i < n)
            {
                if (content[i] == '{')
                {
                    ++i;
                    // Closes any open literal before the expression. Resetting stringOpened forces
                    // a fresh opening quote for the next literal character.
                    if (stringOpened)
                        r += "\",";
                    else
                        r += ",";
                    stringOpened = false;
                    var expression = "";
                    while (i < n && content[i] != '}')
                    {
                        expression += content[i];
                        ++i;
                    }
                    r += TranslateFormat(expression);
                    haveExpressions = true;
                }
                else
                {
                    if (!stringOpened) r += ",\"";
                    stringOpened = true;
                    r += content[i];
                }
                ++i;
            }
            if (stringOpened) r += "\"";
            r += ">";
            if (!haveExpressions) return value.Substring(1);
            return r;
        }

        private static string TranslateFormat(string expression)
        {
            // "$Machine" becomes the quoted FMachineName. A ":X2" suffix becomes <ToHex:...>
            // wrapped around the expression without that suffix. Anything else passes through
            // unchanged.
            if (expression == "$Machine")
                return "\"" + FMachineName + "\"";
            else if (expression.EndsWith(":X2"))
            {
                return "<ToHex:" + expression.Substring(0, expression.Length - 3) + ">";
            }
            return expression;
        }

        private static void FixLength(MetaTextLine l)
        {
            l.KeyValue = FixLength(l.KeyValue);
            l.InvokeOnNodes(FixLength);
        }

        /// <summary>
        /// Finds the first ".Length" at an index above 0 and scans back to a space, comma, colon or
        /// '&lt;'. If a '.' lay in between, the text from there up to ".Length" is wrapped as
        /// &lt;G:...&gt;, the 7 characters of ".Length" are removed, and the method recurses to
        /// handle further matches. Trace for "x, a.b.Length": the scan stops at the space at index
        /// 2 and the result is "x, &lt;G:a.b&gt;". A path without an extra dot, such as "x,
        /// a.Length", is left as is and the scan moves on to the next ".Length".
        /// </summary>
        private static string FixLength(string p)
        {
            var i = p.IndexOf(".Length", StringComparison.Ordinal);
            if (i > 0)
            {
                var end = i;
                var hasDot = false;
                --i;
                // Index 0 is never examined, so a path that starts at the very beginning of the
                // string is returned unchanged.
                while (i > 0)
                {
                    switch (p[i])
                    {
                        case '.':
                            hasDot = true;
                            --i;
                            break;
                        case ' ':
                        case ',':
                        case ':':
                        case '<':
                            if (hasDot)
                            {
                                var name = p.Substring(i + 1, end - i - 1);
                                p = p.Substring(0, i + 1) + "<G:" + name + ">" + p.Substring(end + 7);
                                return FixLength(p);
                            }
                            i = p.IndexOf(".Length", end + 1, StringComparison.Ordinal);
                            end = i;
                            --i;
                            break;
                        default:
                            --i;
                            break;
                    }
                }
            }
            return p;
        }

        /// <summary>
        /// Applies every FForms replacement to the whole line text first. It then removes the space
        /// after "&lt;K:", "&lt;O:", "&lt;G:", "&lt;D:", "&lt;E:", "&lt;h:" and "&lt;g:", so the
        /// tightening also covers text the replacements produced. The pass recurses over all nodes.
        /// </summary>
        private static void OptimizeForms(MetaTextLine i)
        {
            foreach (var form in FForms)
            {
                i.Value = i.Value.Replace(form.Key, form.Value);
            }
            i.Value = i.Value.Replace("<K: ", "<K:");
            i.Value = i.Value.Replace("<O: ", "<O:");
            i.Value = i.Value.Replace("<G: ", "<G:");
            i.Value = i.Value.Replace("<D: ", "<D:");
            i.Value = i.Value.Replace("<E: ", "<E:");
            i.Value = i.Value.Replace("<h: ", "<h:");
            i.Value = i.Value.Replace("<g: ", "<g:");
            i.InvokeOnNodes(OptimizeForms);
        }

        /// <summary>
        /// Replaces ?activator.SourceId with a variable in handlers whose value is "1"; handlers
        /// holds states, and each state holds handlers. Without Verify, the handler's Store gets a
        /// SourceId entry: an existing one is reused, otherwise a new "?" plus
        /// MakeLocalVariableName("gvHCLSourceId") is added. The whole handler is then rewritten
        /// through FActivatorRule.
        /// </summary>
        private static void RemoveActivatorSourceId(MetaTextLine handlers)
        {
            foreach (var state in handlers.Nodes)
            {
                foreach (var handler in state.Nodes)
                {
                    if (DetectActivatorSourceId(handler) && handler.KeyValue == "1")
                    {
                        var verify = handler.QueryNode("Verify");
                        if (verify != null)
                        {
                            // A Verify with any option valued "-" leaves the whole handler
                            // unchanged.
                            if (verify.Nodes.Exists(node => node.KeyValue == "-"))
                                continue;

                            // Each option is handled on its own. FActivatorRule is overwritten per
                            // option, so each rewrite has to run right after its rule is set. An
                            // option whose Set assigns ?activator.SourceId to a key maps it to
                            // H.MakeGlobalVariableName of that key and skips Set subtrees, which
                            // keeps that assignment intact. Other options fall back to a Store
                            // SourceId as in the no-Verify branch.
                            foreach (var target in verify.Nodes)
                            {
                                var set = target.QueryNode("Set");
                                if (set != null)
                                {
                                    var found = false;
                                    foreach (var item in set.Nodes)
                                    {
                                        if (item.KeyValue == "?activator.SourceId")
                                        {
                                            FActivatorRule["?activator.SourceId"] = H.MakeGlobalVariableName(item.Key);
                                            RemoveActivatorSourceIdInCodeTreeExceptSet(target);
                                            found = true;
                                        }
                                    }
                                    if (found)
                                    {
                                        continue;
                                    }
                                }
                                // Store is created empty when missing, so the SourceId entry
                                // always has a parent.
                                var store = target.QueryNode("Store") ?? target.AddChildren("Store", "");
                                if (store.QueryNode("SourceId") != null)
                                {
                                    FActivatorRule["?activator.SourceId"] = store.QueryNode("SourceId").KeyValue;
                                }
                                else
                                {
                                    var variable = "?" + MakeLocalVariableName("gvHCLSourceId");
                                    store.AddChildren("SourceId", variable);
                                    FActivatorRule["?activator.SourceId"] = variable;
                                }
                                RemoveActivatorSourceIdInCodeTree(target);
                            }
                        }
                        else
                        {
                            var store = handler.QueryNode("Store") ?? handler.AddChildren("Store", "");
                            if (store.QueryNode("SourceId") != null)
                            {
                                FActivatorRule["?activator.SourceId"] = store.QueryNode("SourceId").KeyValue;
                            }
                            else
                            {
                                var variable = "?" + MakeLocalVariableName("gvHCLSourceId");
                                store.AddChildren("SourceId", variable);
                                FActivatorRule["?activator.SourceId"] = variable;
                            }
                            RemoveActivatorSourceIdInCodeTree(handler);
                        }
                    }
                }
            }
        }

        private static bool DetectActivatorSourceId(MetaTextLine h)
        {
            if (h.Value.Contains("?activator.SourceId"))
                return true;
            foreach (var node in h.Nodes)
            {
                if (DetectActivatorSourceId(node))
                    return true;
            }
            return false;
        }

        private static void RemoveActivatorSourceIdInCodeTree(MetaTextLine l)
        {
            l.KeyValue = Refactor.UpdateValue(l.KeyValue, FActivatorRule);
            l.InvokeOnNodes(RemoveActivatorSourceIdInCodeTree);
        }

        /// <summary>
        /// Stops at any node keyed Set, leaving that node and all its children unchanged.
        /// </summary>
        private static void RemoveActivatorSourceIdInCodeTreeExceptSet(MetaTextLine l)
        {
            if (l.Key != "Set")
            {
                l.KeyValue = Refactor.UpdateValue(l.KeyValue, FActivatorRule);
                l.InvokeOnNodes(RemoveActivatorSourceIdInCodeTreeExceptSet);
            }
        }

        /// <summary>
        /// Folds &lt;MakeByteVector:...&gt; and &lt;GetBytes:...&gt; lambdas whose argument is a
        /// literal into brace byte lists. All other lambdas stay as they are.
        /// </summary>
        private static void EvaluateStaticLambdas(MetaTextLine l)
        {
            if (MetaText.IsLambda(l.KeyValue))
            {
                if (l.KeyValue.StartsWith("<MakeByteVector:"))
                {
                    TryEvalMakeByteVectorStatic(l);
                }
                if (l.KeyValue.StartsWith("<GetBytes:"))
                {
                    TryEvalGetBytesStatic(l);
                }
            }
            l.InvokeOnNodes(EvaluateStaticLambdas);
        }

        private static void TryEvalGetBytesStatic(MetaTextLine l)
        {
            var text = l.KeyValue.Trim();
            // Substring(10) drops "<GetBytes:" and the next step drops the closing '>'. Any
            // remaining '<', '>' or '?' means the argument is not a plain literal, and the value
            // is kept. The unwound text is encoded with code page 1251, one byte per character; if
            // it unwinds to AB, the value becomes {0x41,0x42}.
            text = text.Substring(10);
            text = text.Substring(0, text.Length - 1).Trim();
            if (!(text.IndexOf("<", StringComparison.Ordinal) == -1)) return;
            if (!(text.IndexOf(">", StringComparison.Ordinal) == -1)) return;
            if (!(text.IndexOf("?", StringComparison.Ordinal) == -1)) return;
            var b = System.Text.Encoding.GetEncoding(1251).GetBytes(MetaText.UnwindString(text));
            var value = "{";
            for (var i = 0; i < b.Length; ++i)
            {
                if (i != 0) value += ",";
                value += "0x" + b[i].ToString("X2");
            }
            value += "}";
            l.KeyValue = value;
        }

        private static void TryEvalMakeByteVectorStatic(MetaTextLine l)
        {
            var text = l.KeyValue.Trim();
            // Substring(16) drops "<MakeByteVector:". After the same literal checks, only an
            // even-length unwound string is converted; an odd-length one stays unchanged.
            text = text.Substring(16);
            text = text.Substring(0, text.Length - 1);
            if (!(text.IndexOf("<", StringComparison.Ordinal) == -1)) return;
            if (!(text.IndexOf(">", StringComparison.Ordinal) == -1)) return;
            if (!(text.IndexOf("?", StringComparison.Ordinal) == -1)) return;
            var value = MetaText.UnwindString(text);
            if (value.Length % 2 == 0)
            {
                l.KeyValue = MakeByteArray(value);
            }
        }

        /// <summary>
        /// Copies the text two characters at a time behind "0x", without checking the digits.
        /// "0A1B" gives {0x0A,0x1B}, and empty text gives {}.
        /// </summary>
        private static string MakeByteArray(string text)
        {
            var r = "{";
            for (int i = text.Length / 2, j = 0; j < i; ++j)
            {
                r += "0x" + text.Substring(j*2, 2);
                if (j != i - 1) r += ",";
            }
            r += "}";
            return r;
        }

        /// <summary>
        /// A Raise with an empty value becomes a Send addressed to H.Registers.Self. The walk then
        /// continues into all nodes.
        /// </summary>
        private static void RemoveRaise(MetaTextLine l)
        {
            var raise = l.QueryNode("Raise");
            if (raise != null && raise.KeyValue == "")
            {
                raise.Key = "Send";
                raise.KeyValue = H.Registers.Self;
            }
            l.InvokeOnNodes(RemoveRaise);
            return;
        }

        /// <summary>
        /// True only for an odd integer: "3" is true, while "2" and "abc" are false.
        /// </summary>
        private static bool IsActivatorCode(string value)
        {
            int code;
            return int.TryParse(value, out code) && ((code & 1) == 1);
        }

        /// <summary>
        /// Replaces each caller's value with a type mask. Bits: 1 when the old value is empty or
        /// "1", 2 for Verify or Receive, 4 for Send, 8 for Raise, 16 for Store, 32 for Set, 128 for
        /// ?event anywhere in the tree. Bit 64 is added when a check below allows the optimized
        /// form. Example: value "1" with Store and Send "x" gives 21, which becomes 85 if
        /// CheckOptimizedSendStore passes.
        /// </summary>
        private static void CalculateHandlerTypes(MetaTextLine l, MetaTextLine machine, bool bGenerateAsm)
        {
            foreach (var caller in l.Nodes)
            {
                var mask = string.IsNullOrEmpty(caller.KeyValue) || caller.KeyValue == "1" ? 1 : 0;

                if (caller.QueryNode("Verify") != null || caller.QueryNode("Receive") != null)
                    mask |= 2;
                if (caller.QueryNode("Send") != null)
                {
                    mask |= 4;
                }
                if (caller.QueryNode("Raise") != null)
                    mask |= 8;
                if (caller.QueryNode("Store") != null)
                    mask |= 16;
                if (caller.QueryNode("Set") != null)
                    mask |= 32;
                if (caller.CheckOnTree(x => x.Value.Contains("?event")))
                    mask |= 128;

                // Send-only case. A non-empty target without a comma adds 64. An empty target,
                // with no Receive under Send and no comma in any child value, adds 64 and 8, so 4
                // becomes 76.
                if (mask == 4 || mask == 5)
                {
                    var v = caller.QueryNode("Send").KeyValue;
                    if (!string.IsNullOrEmpty(v) && !v.Contains(","))
                    {
                        mask |= 64;
                    }
                    if (string.IsNullOrEmpty(caller.QueryNode("Send").KeyValue))
                    {
                        if (caller.QueryNode("Send").QueryNode("Receive") == null)
                        {
                            var ok = true;
                            foreach (var v2 in caller.QueryNode("Send").Nodes)
                            {
                                if (v2.KeyValue.Contains(","))
                                {
                                    ok = false;
                                    break;
                                }
                            }
                            if (ok)
                            {
                                mask |= 64;
                                mask |= 8;
                            }
                        }
                    }
                }

                // Verify-or-Receive-only case; CheckOptimizedVerify decides whether bit 64 is set.
                if (mask == 2 || mask == 3)
                {
                    if (CheckOptimizedVerify(caller, caller.QueryNode("Verify"), machine))
                    {
                        mask |= 64;
                    }
                }

                // Applies to a handler that only raises and whose old value was neither empty nor
                // "1". Without assembly output, its children are replaced by the Raise's children
                // and the mask becomes 1.
                if (mask == 8)
                {
                    if (!bGenerateAsm)
                    {
                        mask = 1;
                        var raise = caller.QueryNode("Raise");
                        caller.Clear();
                        caller.AddRange(raise.Nodes);
                    }
                }

                // 25 means Raise, Store and bit 1 together; the test below checks 21, which is
                // Send, Store and bit 1.
                if (mask == (16 | 8 | 1))
                {
                    if (CheckOptimizedRaiseStore(caller))
                    {
                        mask |= 64;
                    }
                }

                if (mask == (16 | 4 | 1))
                {
                    if (CheckOptimizedSendStore(caller))
                    {
                        mask |= 64;
                    }
                }

                // The mask overwrites the old value, which was read above to decide bit 1.
                caller.KeyValue = mask.ToString();
            }
        }

        /// <summary>
        /// A Send needs a non-empty target and no Receive, and Store keys containing '.' or '['
        /// fail. A missing Send or Store does not fail the check.
        /// </summary>
        private static bool CheckOptimizedSendStore(MetaTextLine handler)
        {
            var send = handler.QueryNode("Send");
            if (send != null)
            {
                if (string.IsNullOrEmpty(send.KeyValue)) return false;
                if (send.QueryNode("Receive") != null) return false;
            }
            var store = handler.QueryNode("Store");
            if (store != null)
            {
                foreach (var entry in store.Nodes)
                {
                    if (entry.Key.Contains(".")) return false;
                    if (entry.Key.Contains("[")) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same Store rule as CheckOptimizedSendStore; a Raise fails only when it holds a
        /// Receive.
        /// </summary>
        private static bool CheckOptimizedRaiseStore(MetaTextLine handler)
        {
            var raise = handler.QueryNode("Raise");
            if (raise != null)
            {
                if (raise.QueryNode("Receive") != null) return false;
            }
            var store = handler.QueryNode("Store");
            if (store != null)
            {
                foreach (var entry in store.Nodes)
                {
                    if (entry.Key.Contains(".")) return false;
                    if (entry.Key.Contains("[")) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Passes only when all of these hold: the handler has exactly one activator from
        /// GetActivatorsListForHandler, and Verify has no Default and no option valued "-". Every
        /// check except those whose key H.IsKeyword accepts must have a non-negative integer value
        /// and a key equal to that activator, not ending in ".Default". Conditions must be plain:
        /// none valued "*", none with IsSet, IsNotSet or SetTo, and no key starting with '?' or '$'
        /// or enclosed in '&lt;' and '&gt;'.
        /// </summary>
        private static bool CheckOptimizedVerify(MetaTextLine handler, MetaTextLine verify, MetaTextLine machine)
        {
            var receives = GetActivatorsListForHandler(handler.Key, machine);
            if (receives.Count != 1) return false;
            var activator = receives.First();
            if (verify.QueryNode("Default") != null) return false;
            foreach (var option in verify.Nodes)
            {
                if (option.KeyValue == "-") return false;
                foreach (var check in option.Nodes)
                {
                    if (H.IsKeyword(check.Key)) continue;
                    if (!IsGenerationValid(check.KeyValue)) return false;
                    if (check.Key != activator || check.Key.EndsWith(".Default")) return false;
                    foreach (var condition in check.Nodes)
                    {
                        if (condition.KeyValue == "*") return false;
                        if (condition.QueryNode("IsSet") != null) return false;
                        if (condition.QueryNode("IsNotSet") != null) return false;
                        if (condition.QueryNode("SetTo") != null) return false;
                        if (condition.Key.StartsWith("?")) return false;
                        if (condition.Key.StartsWith("$")) return false;
                        if (condition.Key.StartsWith("<") && condition.Key.EndsWith(">")) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// "0" and "12" pass; "-1" and non-numeric text fail.
        /// </summary>
        private static bool IsGenerationValid(string p)
        {
            int result;
            return int.TryParse(p, out result) && (result >= 0);
        }

        /// <summary>
        /// Removes each Set entry that H.IsLocalVariable accepts when FindVariableInBlock finds it
        /// in none of the Set's sibling nodes. The Set itself is removed once it has no entries and
        /// no value. Removals are collected first because the Nodes list is being enumerated.
        /// Recursion continues into the children that remain.
        /// </summary>
        private static void RemoveUnusedLocalVariables(MetaTextLine line)
        {
            var variablesForRemoving = new List<MetaTextLine>();
            var section = line.QueryNode("Set");
            if (section != null)
            {
                foreach (var variable in section.Nodes)
                {
                    if (H.IsLocalVariable(variable.Key))
                    {
                        var used = false;
                        foreach (var reaction in line.Nodes)
                        {
                            if (reaction == section) continue;

                            if (FindVariableInBlock(reaction, variable.Key))
                            {
                                used = true;
                                break;
                            }
                        }
                        if (!used)
                            variablesForRemoving.Add(variable);
                    }
                }
                section.RemoveNodes(variablesForRemoving);
                if (section.Nodes.Count == 0 && string.IsNullOrEmpty(section.KeyValue))
                    line.RemoveNode(section);
            }
            line.InvokeOnNodes(RemoveUnusedLocalVariables);
        }

        /// <summary>
        /// When CanBeInlined allows, substitutes each local Set variable's value into the Send, or
        /// into the Raise if there is no Send, through Refactor.UpdateProcedureBody. The Set entry
        /// stays; RemoveUnusedLocalVariables is the pass that drops entries no sibling still uses.
        /// </summary>
        private static void TryMinimizeSetSections(MetaTextLine line)
        {
            var section = line.QueryNode("Set");
            var reaction = line.QueryNode("Send") ?? line.QueryNode("Raise");
            if (section != null && reaction != null)
            {
                foreach (var variable in section.Nodes)
                {
                    if (H.IsLocalVariable(variable.Key))
                    {
                        if (CanBeInlined(variable.Key, line))
                        {
                            InlineVariable(reaction, variable.Key, variable.KeyValue);
                        }
                    }
                }
            }
            line.InvokeOnNodes(TryMinimizeSetSections);
        }

        private static void InlineVariable(MetaTextLine reaction, string variable, string value)
        {
            var variables = new Dictionary<string, string> {{variable, value}};
            Refactor.UpdateProcedureBody(reaction, variables);
        }

        private static bool CanBeInlined(string p, MetaTextLine reaction)
        {
            return (!IsLocalVariableUsedInSecondLevelBlock(reaction, p));
        }

        /// <summary>
        /// Returns true, which blocks inlining, in three cases. First, there is no Send or Raise
        /// but an Invoke exists. Second, the reaction has no Receive but has an Await and the
        /// variable occurs in the reaction. Third, the reaction's Receive contains the variable.
        /// With no Send, Raise or Invoke it returns false.
        /// </summary>
        private static bool IsLocalVariableUsedInSecondLevelBlock(MetaTextLine instr, string variable)
        {
            var reaction = instr.QueryNode("Send") ?? instr.QueryNode("Raise");
            if (reaction == null)
            {
                reaction = instr.QueryNode("Invoke");
                return (reaction != null);
            }
            var request = reaction.QueryNode("Receive");
            if (request == null)
                return (
                    reaction.QueryNode("Await") != null &&
                    FindVariableInBlock(reaction, variable));
            return FindVariableInBlock(request, variable);
        }
    }
}
