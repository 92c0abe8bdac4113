/*
 * Turns a folder of .utx definitions into a packed build. Run picks one of three paths: a handler
 * protocol when handlers.utx exists, a scheme when a Templates folder or scheme file exists, and a
 * plain protocol otherwise. It copies the sources into Debug/obj, rewrites the copies there, then
 * launches the executable given as CorePath to pack obj into the output. The passes work on
 * MetaTextLine trees, mostly depth-first, expanding Call templates, Try/Except blocks, arrow
 * assignments and per-instance links. Static state ties them together: FExitCode sets the exit code,
 * FSections numbers generated steps and links, and FCounter with FVariables drives variable
 * renaming across calls.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Zalnovel.Ai;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using Zalnovel.Refactoring;

#endregion

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        /// <summary>
        /// Joins tokens back into one comma-separated string before handing it to
        /// H.ParseInstructions, gluing adjacent quoted tokens into a single quoted string. For
        /// ["\"ab\"", "\"cd\"", "x"] the first token gives "\"ab\"", the second drops the closing
        /// quote and appends cd" to give "\"abcd\"", and x is added after a comma, giving
        /// "\"abcd\",x".
        /// </summary>
        static string[] MergeStrings(string[] p)
        {
            string r = "";
            // True while the previous token was quoted, so the next quoted token is fused with it
            // rather than comma-separated.
            bool wasConcat = false;
            for (int i = 0; i < p.Length; i++)
            {
                if (p[i].StartsWith("\"") && p[i].EndsWith("\""))
                {
                    // Likely a string
                    if (wasConcat)
                    {
                        // Cuts the trailing quote of the accumulated text and the leading quote of
                        // this token, so the two literals become one.
                        r = r.Substring(0, r.Length - 1)
                            + p[i].Substring(1);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(r))
                        {
                            r += ",";
                        }
                        r += p[i];
                        // Set only in this branch, so a run of three or more quoted tokens keeps
                        // fusing into the same literal.
                        wasConcat = true;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(r))
                    {
                        r += ",";
                    }
                    r += p[i];
                    wasConcat = false;
                }
            }
            return H.ParseInstructions(r);
        }

        /// <summary>
        /// Validates every state-machine node under sm except the "&lt;root&gt;" entry and returns
        /// the last one validated, or null when there are none.
        /// </summary>
        static MetaTextLine ValidateHandlersUsage(MetaTextLine sm)
        {
            MetaTextLine result = null;
            foreach (MetaTextLine n in sm.Nodes)
            {
                if (n.Key != "<root>")
                {
                    ValidateStateMachine(n);
                    result = n;
                }
            }
            return result;
        }

        /// <summary>
        /// Cross-checks transition handlers against FHandlers in both directions: a transition
        /// naming an unknown handler is an error, and so is a defined handler that no transition
        /// of any machine in the file uses.
        /// </summary>
        static void ValidateStateMachine(MetaTextLine line)
        {

            // Collects every handler name that a transition references and that passed the check;
            // the second loop uses it to find handlers nobody references.
            HashSet<string> ss = new HashSet<string>();

            MetaTextLine states = line.QueryNode("States");

            // Without a States section no handler is marked as used, so skipping the
            // unused-handler pass here avoids reporting every handler as unattached.
            if (states == null)
            {
                RegisterError("E0020002 Нарушение формата - требуется секция States");
                return;
            }

            foreach (MetaTextLine state in states.Nodes)
            {
                // The children of a state's Transitions section are the individual transitions; an
                // end state may have no such section.
                MetaTextLine transitions = state.QueryNode("Transitions");
                if (transitions == null)
                    continue;

                foreach (MetaTextLine tran in transitions.Nodes)
                {
                    MetaTextLine handler = tran.QueryNode("Handler");

                    // Handler is optional... No use for message
                    if (handler != null)
                    {
                        // When FHandlers is empty, any handler name is accepted and only recorded;
                        // the check against known names applies only once handlers have been
                        // loaded.
                        if (FHandlers.Count > 0 && !FHandlers.ContainsKey(handler.KeyValue))
                        {
                            RegisterError("E0020003 Такой обработчик не определен " + handler.KeyValue);
                        }
                        else
                            ss.Add(handler.KeyValue);
                    }
                }
            }

            foreach (KeyValuePair<string, MetaTextLine> kvp in FHandlers)
            {
                if (!ss.Contains(kvp.Key) && !line.Parent.Nodes.Exists(m => m.CheckOnTree(x => x.Key == "Handler" && x.KeyValue == kvp.Key)))
                {
                    RegisterError("E0020004 Такой обработчик не привязан к переходам " + kvp.Key);
                    // Besides the error, the name is queued in FHandlersToDelete so later
                    // processing can drop the unattached handler.
                    FHandlersToDelete.Add(kvp.Key);
                }
            }

        }

        /// <summary>
        /// Errors do not stop processing; they are printed and FExitCode is set to 1, which Run returns
        /// as the exit code after the packer has run.
        /// </summary>
        static void RegisterError(string p)
        {
            Console.WriteLine("[ERROR] " + p);
            FExitCode = 1;
        }

        /// <summary>
        /// Replaces a Call node under line with the body of a template file and recurses,
        /// depth-first, through the whole tree. Among line's children, the last one whose key
        /// starts with "Call" is expanded first, and line is then walked again for the others.
        /// </summary>
        static void ExpandCall(string root, MetaTextLine line)
        {
            MetaTextLine call = null;
            foreach (MetaTextLine n in line.Nodes)
            {
                string kv = n.Key;
                if (kv.StartsWith("Call"))
                {
                    // The Call node is only remembered here, because expanding it changes
                    // line.Nodes, which cannot happen while the loop enumerates them.
                    call = n;
                    continue;
                }
                ExpandCall(root, n);
            }

            if (call != null)
            {
                string kv = call.Key;
                // Strips the "Call" prefix and optional angle brackets, so "Call <Login>" loads
                // Templates/Login.utx under root.
                string name = kv.Substring(4).Trim();
                if (name.StartsWith("<") && name.EndsWith(">"))
                    name = name.Substring(1, name.Length - 2);

                if (string.IsNullOrEmpty(name))
                {
                    RegisterError("Не указано имя процедуры: " + call.Key + ", line: " + line.Key);
                    return;
                }
                MetaTextLine n;

                n = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar + name + ".utx");
                if (n == null)
                {
                    RegisterError("Неизвестная процедура: " + name + ", line: " + line.Key);
                    return;
                }

                MetaTextLine procedure = n.QueryNode("Procedure");
                if (procedure == null)
                {
                    throw new Exception("Ошибка обработки " + root + Path.DirectorySeparatorChar + "handlers.utx : Процедура " + name + " не определена.");
                }

                // Parameter values start as the Procedure node's defaults, and the call's own
                // children then override them key by key. A repeated key inside Procedure makes
                // Add throw.
                Dictionary<string, string> keyValues = new Dictionary<string, string>();
                foreach (MetaTextLine m in procedure.Nodes)
                {
                    keyValues.Add(m.Key, m.KeyValue);
                }
                foreach (MetaTextLine m in call.Nodes)
                {
                    keyValues[m.Key] = m.KeyValue;
                }

                MetaTextLine ttt = n.QueryNode("Template");

                // Interpolated strings in the template are processed before parameters are
                // substituted by Refactor.UpdateProcedureBody.
                ProcessInterpolatedStrings(ttt);

                Refactor.UpdateProcedureBody(ttt, keyValues);

                call.Clear();
                // If line already has a node with the same key as the template's first node, the
                // template is merged into that node instead of creating a second one.
                MetaTextLine existing = line.QueryNode(ttt.Nodes[0].Key);
                if (existing == null)
                {
                    // The emptied Call node is reused in place to become the template's first
                    // node, which keeps its position among its siblings.
                    call.Key = ttt.Nodes[0].Key;
                    call.KeyValue = ttt.Nodes[0].KeyValue;
                    if (ttt.Nodes.Count > 1)
                    {
                        // Template nodes after the first are appended to the parent's end rather
                        // than placed next to the call.
                        for (int i = 1; i < ttt.Nodes.Count; i++)
                            call.Parent.AddChildren(ttt.Nodes[i]);
                    }

                    call.AddRange(ttt.Nodes[0].Nodes);
                }
                else
                {
                    DslTemplate.Merge(existing, ttt.Nodes[0]);
                    if (ttt.Nodes.Count > 1)
                    {
                        for (int i = 1; i < ttt.Nodes.Count; i++)
                            call.Parent.AddChildren(ttt.Nodes[i]);
                    }

                    // In the merge case the Call node has nothing left to carry, so it is removed
                    // after the extra template nodes are attached.
                    call.Parent.RemoveNode(call);
                }

                // A second pass over line itself expands the Call siblings left before this one
                // and any Call nodes that the inserted template brought in.
                ExpandCall(root, line);
            }
        }

        /// <summary>
        /// Applies updater to every key and value in the subtree and records into FGlobalVariables
        /// the names that Set and SetTo assign.
        /// </summary>
        static void RefreshLocalVariableNames(MetaTextLine l, Func<string, string> updater)
        {
            // The original key is kept in lk, so the "Set" test below sees the name before updater
            // changed it.
            string lk = l.Key;
            string uv = updater(lk);
            if (uv != lk)
                l.Key = uv;

            if (lk == "Set")
            {
                foreach (MetaTextLine lx in l.Nodes)
                {
                    // Names already in variable form are recorded as they are; bare names that
                    // H.IsLocalVariable rejects are recorded wrapped in angle brackets, so both
                    // end up in the same form.
                    if (MetaText.IsVariable(lx.Key))
                    {
                        FGlobalVariables.Add(lx.Key);
                    }
                    else
                    {
                        if (!H.IsLocalVariable(lx.Key))
                        {
                            FGlobalVariables.Add("<" + lx.Key + ">");
                        }
                    }
                }
            }

            // A value is treated as an assignment target when the node is SetTo or sits directly
            // under a Store node. l.Parent is read here, so the node passed in must have a parent.
            bool setTo = (lk == "SetTo" || l.Parent.Key == "Store");
            lk = l.KeyValue;
            uv = updater(lk);
            if (uv != lk)
                l.KeyValue = uv;


            // The target is recorded under its name before updater was applied, since lk still
            // holds the original value.
            if (MetaText.IsVariable(lk) && setTo)
            {
                FGlobalVariables.Add(lk);
            }

            foreach (MetaTextLine n in l.Nodes)
            {
                RefreshLocalVariableNames(n, updater);
            }
        }

        /// <summary>
        /// Finds each ?-prefixed variable in s, gives any variable not seen before a register or a
        /// new local name in FVariables, and then runs the string through Update.
        /// </summary>
        static string UpdateVariable(string s)
        {
            int i = 0;
            while (i != -1)
            {
                // The scan restarts one character past each '?', so every '?' in the string is
                // examined, including ones inside longer tokens.
                int ii = s.IndexOf("?", i, StringComparison.Ordinal);
                if (ii >= 0)
                {
                    int i1 = s.IndexOf(".", ii, StringComparison.Ordinal);
                    int i2 = s.IndexOf(" ", ii, StringComparison.Ordinal);
                    int j;
                    if (i1 >= 0)
                    {
                        if (i2 >= 0)
                        {
                            // The token ends at the nearest '.' or space, and below also at the
                            // nearest ',', '[' or '>'. For "?user.Name, ?x" the first token is
                            // "?user" (the '.' at 5 comes before the ',' at 10), and the second,
                            // with no terminator after it, runs to the end as "?x".
                            j = i1 > i2 ? i2 : i1;
                        }
                        else
                            j = i1;
                    }
                    else
                    {
                        j = i2;
                    }

                    // IndexOf starts at the '?' itself, so j is either past it or -1; -1 means no
                    // terminator, and the token then runs to the end of s.
                    if (j <= 0)
                        j = s.Length;

                    i2 = s.IndexOf(",", ii, StringComparison.Ordinal);
                    if (i2 >= 0)
                        j = Math.Min(j, i2);

                    i2 = s.IndexOf("[", ii, StringComparison.Ordinal);
                    if (i2 >= 0)
                        j = Math.Min(j, i2);

                    i2 = s.IndexOf(">", ii, StringComparison.Ordinal);
                    if (i2 >= 0)
                        j = Math.Min(j, i2);

                    string v = s.Substring(ii, j - ii);

                    // Tokens containing a quote or '=' are not treated as variable names.
                    if (!v.Contains("\"") && !v.Contains("="))
                    {
                        // ?activator and ?event are never renamed, and a name already in
                        // FVariables keeps its first mapping.
                        if (!FVariables.ContainsKey(v) && v != "?activator" && v != "?event")
                        {
                            // FCounter is shared static state and only grows, so numbering
                            // continues across calls and across the other renaming methods.
                            FCounter++;

                            // The first variables, up to FMaxLocalVariableIndex, go to registers
                            // when FUseRegisters is set; later ones get a generated local name.
                            if (FCounter < FMaxLocalVariableIndex && FUseRegisters)
                                SendToRegister(v, FCounter);
                            else
                            {
                                // A name that IsHashed accepts gets no entry, but it has still
                                // used up a counter value.
                                if (!IsHashed(v))
                                    FVariables.Add(v, "?" + MakeLocalVariableName(v));
                            }
                        }
                    }
                }

                if (ii >= 0)
                    i = ii + 1;
                else
                    i = ii;
            }

            s = Update(s);
            return s;
        }

        /// <summary>
        /// Maps the variable to the register that FDistributor returns for this index and keeps
        /// FMaxUsedRegister at the highest index handed out.
        /// </summary>
        private static void SendToRegister(string v, int counter)
        {
            FVariables.Add(v, FDistributor.GetRegister(counter));
            FMaxUsedRegister = Math.Max(FMaxUsedRegister, counter);
        }

        /// <summary>
        /// Accepts one fixed name, or a '?' followed by 32 or 33 characters that
        /// HexString.IsHexString accepts. var must be non-empty; the scanners always pass tokens
        /// that start with '?'.
        /// </summary>
        private static bool IsHashed(string var)
        {
            if (var == "?45edd4479c968233ce97adc20f6d7d9ar")
                return true;

            if (var[0] != '?')
                return false;

            if (var.Length != 33 && var.Length != 34)
                return false;

            return HexString.IsHexString(var.Substring(1));
        }

        /// <summary>
        /// Uses the same token scan as UpdateVariable but only assigns registers. Variables past
        /// the register limit, or all of them when FUseRegisters is off, stay unmapped while still
        /// using up counter values.
        /// </summary>
        static string IntroduceRegisters(string s)
        {
            int i = 0;
            while (i != -1)
            {
                int ii = s.IndexOf("?", i, StringComparison.Ordinal);
                if (ii >= 0)
                {
                    int i1 = s.IndexOf(".", ii, StringComparison.Ordinal);
                    int i2 = s.IndexOf(" ", ii, StringComparison.Ordinal);
                    int j;
                    if (i1 >= 0)
                    {
                        if (i2 >= 0)
                        {
                            j = i1 > i2 ? i2 : i1;
                        }
                        else
                            j = i1;
                    }
                    else
                    {
                        j = i2;
                    }

                    if (j <= 0)
                        j = s.Length;

                    i2 = s.IndexOf(",", ii, StringComparison.Ordinal);
                    if (i2 >= 0)
                        j = Math.Min(j, i2);

                    i2 = s.IndexOf("[", ii, StringComparison.Ordinal);
                    if (i2 >= 0)
                        j = Math.Min(j, i2);

                    i2 = s.IndexOf(">", ii, StringComparison.Ordinal);
                    if (i2 >= 0)
                        j = Math.Min(j, i2);

                    string v = s.Substring(ii, j - ii);

                    if (!v.Contains("\"") && !v.Contains("="))
                    {
                        if (!FVariables.ContainsKey(v) && v != "?activator" && v != "?event")
                        {
                            FCounter++;

                            if (FCounter < FMaxLocalVariableIndex && FUseRegisters)
                                SendToRegister(v, FCounter);
                        }
                    }
                }

                if (ii >= 0)
                    i = ii + 1;
                else
                    i = ii;
            }

            s = Update(s);
            return s;
        }

        /// <summary>
        /// Uses the same token scan as UpdateVariable but gives every new variable a short
        /// sequential name: with FCounter at 0 the first new variable becomes "?v1", the next
        /// "?v2".
        /// </summary>
        static string MinimizeVariableNames(string s)
        {
            int i = 0;
            while (i != -1)
            {
                int ii = s.IndexOf("?", i, StringComparison.Ordinal);
                if (ii >= 0)
                {
                    int i1 = s.IndexOf(".", ii, StringComparison.Ordinal);
                    int i2 = s.IndexOf(" ", ii, StringComparison.Ordinal);
                    int j;
                    if (i1 >= 0)
                    {
                        if (i2 >= 0)
                        {
                            j = i1 > i2 ? i2 : i1;
                        }
                        else
                            j = i1;
                    }
                    else
                    {
                        j = i2;
                    }

                    if (j <= 0)
                        j = s.Length;

                    i2 = s.IndexOf(",", ii, StringComparison.Ordinal);
                    if (i2 >= 0)
                        j = Math.Min(j, i2);

                    i2 = s.IndexOf("[", ii, StringComparison.Ordinal);
                    if (i2 >= 0)
                        j = Math.Min(j, i2);

                    i2 = s.IndexOf(">", ii, StringComparison.Ordinal);
                    if (i2 >= 0)
                        j = Math.Min(j, i2);

                    string v = s.Substring(ii, j - ii);

                    if (!v.Contains("\"") && !v.Contains("="))
                    {
                        if (!FVariables.ContainsKey(v) && v != "?activator" && v != "?event")
                        {
                            FCounter++;
                            FVariables.Add(v, "?v" + FCounter);
                        }
                    }
                }

                if (ii >= 0)
                    i = ii + 1;
                else
                    i = ii;
            }

            s = Update(s);
            return s;
        }

        /// <summary>
        /// Splits "expression -&gt; target" values into the expression plus a SetTo child holding
        /// the target, across the whole subtree.
        /// </summary>
        static void ExpandSetTo(MetaTextLine line)
        {
            if (!string.IsNullOrEmpty(line.Value))
            {
                string s = line.KeyValue;
                int i = FindArrow(s);

                // An arrow at the very start has no expression before it, so "*" stands in as the
                // line's value. For "->?r" the line becomes "*" with a SetTo "?r" child.
                if (i == 0)
                {
                    // x->y=()
                    string left = "*";
                    string right = s.Substring(i + 2).Trim();
                    line.KeyValue = left;
                    line.AddChildren("SetTo", right);
                }
                else if (i > 0)
                {
                    // x->y=()
                    string left = s.Substring(0, i).Trim();
                    // For "Get(a) -> ?res" the arrow is at 7, so the line keeps "Get(a)" and gains
                    // SetTo "?res".
                    string right = s.Substring(i + 2).Trim();
                    line.KeyValue = left;
                    line.AddChildren("SetTo", right);
                }
            }
            // The new SetTo child is visited too; if its target still holds a top-level arrow, it
            // is split again.
            foreach (MetaTextLine n in line.Nodes)
            {
                ExpandSetTo(n);
            }
        }

        /// <summary>
        /// Returns the index of the first "-&gt;" that lies outside &lt;&gt;, () and {} groups, or
        /// -1 if there is none. For "F(a-&gt;b) -&gt; c" the arrow inside the parentheses is passed
        /// over and 8 is returned.
        /// </summary>
        static int FindArrow(string x)
        {
            int index = 0;

            int a = 0, l = 0, s = 0;
            while (index < x.Length)
            {
                switch (x[index])
                {
                    case '-':
                        if (a == 0 && l == 0 && s == 0)
                        {
                            if (index + 1 < x.Length && x[index + 1] == '>')
                            {
                                return index;
                            }
                        }
                        break;
                    case '<':
                        a++;
                        break;
                    case '>':
                        // Closing counters never go below zero, so a stray closing bracket does
                        // not make later arrows look nested.
                        if (a > 0) a--;
                        break;
                    case '(':
                        l++;
                        break;
                    case ')':
                        if (l > 0) l--;
                        break;
                    case '{':
                        s++;
                        break;
                    case '}':
                        if (s > 0) s--;
                        break;
                }
                index++;
            }

            // An arrow that exists only inside brackets is reported as skipped, but -1 is still
            // returned and the line is left unsplit.
            int q = x.IndexOf("->", StringComparison.Ordinal);
            if (q != -1)
            {
                Console.WriteLine("Skipped: " + x);
            }

            return -1;
        }

        /// <summary>
        /// Renames the steps under Receive, Verify and value-less Send nodes to zero-padded
        /// sequence numbers, throughout the subtree.
        /// </summary>
        static void UpdateStepNumbers(MetaTextLine line)
        {
            if (line.Key == "Receive" || line.Key == "Verify")
            {
                int cnt = line.Nodes.Count;
                // The width comes from the full child count, including the nodes skipped below.
                // Twelve children give width 2 and keys "00", "01" and so on.
                int width = cnt.ToString().Length;
                int i = 0;
                foreach (MetaTextLine n in line.Nodes)
                {
                    // Default, Ignore and Set entries keep their keys and do not use up a number.
                    if (n.Key != "Default" && n.Key != "Ignore" && n.Key != "Set")
                    {
                        n.Key = i.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
                        i++;
                    }
                    foreach (MetaTextLine nn in n.Nodes)
                    {
                        // Inside each step's children, childless nodes whose value is "*" are
                        // removed.
                        List<MetaTextLine> ll = nn.FilterNodes(L => L.KeyValue == "*" && L.Nodes.Count == 0);
                        nn.RemoveNodes(ll);
                    }
                }
            }
            else if (line.Key == "Send" && string.IsNullOrEmpty(line.KeyValue))
            {
                int cnt = line.Nodes.Count;
                int width = cnt.ToString(CultureInfo.InvariantCulture).Length;
                int i = 0;
                foreach (MetaTextLine n in line.Nodes)
                {
                    // Under a Send sequence only Receive children keep their names; everything
                    // else is renumbered in order.
                    if (n.Key != "Receive")
                    {
                        n.Key = i.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
                        i++;
                    }
                }
            }

            foreach (MetaTextLine n in line.Nodes)
            {
                UpdateStepNumbers(n);
            }
        }

        /// <summary>
        /// Collapses a value-less Send that holds a single numbered step into a Send carrying that
        /// step directly. It looks up the step as "0", so it depends on UpdateStepNumbers having
        /// run first.
        /// </summary>
        static void CollapseSend(MetaTextLine line)
        {
            if (line.Key == "Send")
            {
                if (string.IsNullOrEmpty(line.KeyValue))
                {
                    int cnt = line.Nodes.Count;
                    // Set and Receive children are not steps, so one of each is taken out of the
                    // count before checking for a single step.
                    if (line.QueryNode("Set") != null) cnt--;
                    if (line.QueryNode("Receive") != null) cnt--;

                    if (cnt == 1)
                    {
                        MetaTextLine n = line.QueryNode("0");
                        line.KeyValue = n.KeyValue;
                        line.RemoveNode(n);
                        foreach (MetaTextLine l in n.Nodes)
                        {
                            // Each child is inserted at its own index, so the moved children keep
                            // their order: A, B stays A, B ahead of the existing nodes.
                            line.Insert(n.Nodes.IndexOf(l), l);
                        }
                    }
                }
                // A Send addressed to ?activator.TargetId has its Value replaced with "Raise".
                if (line.KeyValue == "?activator.TargetId")
                    line.Value = "Raise";
            }
            foreach (MetaTextLine n in line.Nodes)
            {
                CollapseSend(n);
            }
        }

        /// <summary>
        /// Replaces each Try/Except pair among a node's children with the chain built by
        /// InstrumentTry, appended at the end, and recurses into all children, including the new
        /// chains.
        /// </summary>
        static void ExpandTryExcept(string root, MetaTextLine line)
        {
            MetaTextLine tr = line.QueryNode("Try");
            MetaTextLine cat = line.QueryNode("Except");

            while (tr != null)
            {
                MetaTextLine x = InstrumentTry(root, tr, cat);
                line.RemoveNode(tr);
                line.RemoveNode(cat);
                line.AddChildren(x);
                tr = line.QueryNode("Try");
                cat = line.QueryNode("Except");
            }

            foreach (MetaTextLine n in line.Nodes)
            {
                ExpandTryExcept(root, n);
            }
        }

        /// <summary>
        /// Builds a chain rooted at a node keyed "Verify" and returns that root, not the last node
        /// reached. The first Send or Raise step renames the root to "Send" or "Raise". FSections
        /// restarts at 0, so step numbers count from 1 within each Try.
        /// </summary>
        static MetaTextLine InstrumentTry(string root, MetaTextLine pTry, MetaTextLine pExcept)
        {
            if (pTry == null) return null;
            FSections = 0;

            MetaTextLine tmp = new MetaTextLine(0, "Verify");
            MetaTextLine active = tmp;
            active = Instrument(root, ref active, pTry, pExcept);
            return tmp;
        }

        /// <summary>
        /// Walks the Try body by each child's value prefix (Receive, Send, foreach, Call, Raise),
        /// growing the chain from active and returning the node where later steps should attach.
        /// Nested Try or Except children are skipped, and values with any other prefix are dropped.
        /// </summary>
        static MetaTextLine Instrument(string root, ref MetaTextLine active, MetaTextLine pTry, MetaTextLine except)
        {
            foreach (MetaTextLine n in pTry.Nodes)
            {
                if (n.Key == "Try" || n.Key == "Except") continue;

                string kv = n.KeyValue.Trim();
                if (kv.StartsWith("Receive"))
                {
                    kv = kv.Substring(7);
                    if (active.Key != "Verify")
                    {
                        // Once the root has become Send or Raise, or after an earlier reply, a
                        // Receive group is opened under the current node to hold the reply
                        // branches.
                        active = active.AddNode("Receive");
                    }
                    FSections++;
                    // Reply steps are keyed "number:condition", numbered by the shared FSections
                    // counter.
                    MetaTextLine item = new MetaTextLine(0, FSections + ":" + kv);
                    item.AddRange(n.Nodes);
                    active.AddChildren(item);

                    // Except branches are added only once per Receive group, when no Default entry
                    // is present yet.
                    MetaTextLine d = active.QueryNode("Default");
                    if (d == null)
                    {
                        if (except != null)
                        {
                            // An Except with several entries becomes one branch per entry. A
                            // Default entry is rebuilt with its Value as the key; every other
                            // entry is numbered as "N : text". All children are cloned so the same
                            // Except can be reused for every Receive.
                            if (except.Nodes.Count != 1)
                            {
                                foreach (MetaTextLine n1 in except.Nodes)
                                {
                                    MetaTextLine n1n;
                                    if (n1.Key == "Default")
                                    {
                                        n1n = new MetaTextLine(0, n1.Value);
                                    }
                                    else
                                    {
                                        FSections++;
                                        n1n = new MetaTextLine(0, FSections + " : " + n1.KeyValue);
                                    }
                                    foreach (MetaTextLine n2 in n1.Nodes)
                                    {
                                        n1n.AddChildren(n2.Clone());
                                    }
                                    active.AddChildren(n1n);
                                }
                            }
                            else
                            {
                                // An Except with a single entry becomes a Default branch holding a
                                // clone of that entry.
                                MetaTextLine exc = new MetaTextLine(0, "Default");
                                foreach (MetaTextLine n1 in except.Nodes)
                                {
                                    exc.AddChildren(n1.Clone());
                                }
                                active.AddChildren(exc);
                            }
                        }
                    }

                    // Later steps nest under this reply, so each Receive opens a deeper level of
                    // the chain.
                    active = item;
                }
                else if (kv.StartsWith("Send"))
                {
                    kv = kv.Substring(4).Trim();
                    if (active.Key != "Send")
                    {
                        // Consecutive Send steps collect as numbered siblings under one Send node,
                        // because active is not moved to the new step.
                        if (active.Key == "Verify")
                            active.Key = "Send";
                        else
                        {
                            active = active.AddNode("Send");
                        }
                    }

                    FSections++;
                    MetaTextLine si = active.AddChildren(FSections.ToString(), kv);
                    si.AddRange(n.Nodes);
                }
                else if (kv.StartsWith("foreach"))
                {
                    // Expects "foreach (x in [..])". The loop variable is everything before the
                    // first occurrence of " in ", and the list after it is split by
                    // MetaText.ParseArray. Without " in " an error is registered and the step is
                    // skipped.
                    string p = kv.Substring(7).Trim();
                    if (p.StartsWith("(") && p.EndsWith(")"))
                        p = p.Substring(1, p.Length - 2);

                    int i = p.IndexOf(" in ");
                    if (i < 0)
                    {
                        RegisterError("Неверный формат foreach: " + kv);
                        continue;
                    }
                    string pp = p.Substring(0, i).Trim();
                    string pv = p.Substring(i + 4).Trim();

                    foreach (string v in MetaText.ParseArray(pv))
                    {
                        Dictionary<string, string> keyValues = new Dictionary<string, string>();
                        keyValues.Add(pp, v);

                        // Each value gets its own clone of the foreach node, with the variable
                        // substituted, and the clone's children are instrumented in turn, so steps
                        // repeat once per value.
                        MetaTextLine l = n.Clone();

                        Refactor.UpdateProcedureBody(l, keyValues);

                        active = Instrument(root, ref active, l, except);
                    }
                }
                else if (kv.StartsWith("Call"))
                {
                    string name = kv.Substring(4).Trim();
                    if (name.StartsWith("<") && name.EndsWith(">"))
                        name = name.Substring(1, name.Length - 2);

                    // Loads and substitutes the template the same way as ExpandCall, but its
                    // Template children are instrumented into the chain instead of being inserted
                    // into the tree.
                    MetaTextLine n1 = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar + name + ".utx");
                    if (n1 == null)
                    {
                        RegisterError("Неизвестная процедура: " + name + ", line: " + n.Value);
                        continue;
                    }

                    MetaTextLine t = n1.QueryNode("Procedure");
                    if (t != null)
                    {
                        Dictionary<string, string> keyValues = new Dictionary<string, string>();
                        foreach (MetaTextLine m in t.Nodes)
                        {
                            keyValues.Add(m.Key, m.KeyValue);
                        }
                        foreach (MetaTextLine m in n.Nodes)
                        {
                            keyValues[m.Key] = m.KeyValue;
                        }
                        MetaTextLine template = n1.QueryNode("Template");

                        Refactor.UpdateProcedureBody(template, keyValues);

                        active = Instrument(root, ref active, template, except);
                    }
                    else
                    {
                        throw new Exception("Ошибка обработки " + root + Path.DirectorySeparatorChar + "handlers.utx : Процедура " + name + " не определена.");
                    }
                }
                else if (kv.StartsWith("Raise"))
                {
                    // Raise uses the same rule as Send, and the step's children are copied onto
                    // the Raise node itself rather than under a numbered entry.
                    if (active.Key != "Raise")
                    {
                        if (active.Key == "Verify")
                        {
                            active.Key = "Raise";
                        }
                        else
                        {
                            active = active.AddNode("Raise");
                        }
                    }
                    active.AddRange(n.Nodes);
                }
            }
            return active;
        }

        /// <summary>
        /// Copies every .utx file from root into obj and runs RewriteModuleUtx once for each
        /// module.utx found, with FindGoal(root) as the goal.
        /// </summary>
        static void ConvertProtocol(string root, string debug, string obj)
        {
            List<string> files = new List<string>();

            foreach (string s in Directory.EnumerateFiles(root, "*.utx"))
            {
                string s1 = Path.GetFileName(s);
                string d = obj + Path.DirectorySeparatorChar + s1;

                try
                {
                    // A copy that fails with IOException is retried once after 800 ms; a second
                    // failure propagates to Run, which then returns -1.
                    LongFile.Copy(s, d);
                }
                catch (IOException)
                {
                    Console.WriteLine("[WARNING] Проблема доступа к файлу: " + s);
                    System.Threading.Thread.Sleep(800);
                    LongFile.Copy(s, d, true);
                }

                if (s1.ToLower() == "module.utx")
                    files.Add(d);
            }

            foreach (string s in files)
            {
                Console.WriteLine("Processing protocol: {0}", s);
                RewriteModuleUtx(root, obj, FindGoal(root));
            }
        }

        /// <summary>
        /// Registers the transform and optimizer rules in a fixed order, chooses a conversion path
        /// from the files in the input folder, runs the external packer on obj and returns FExitCode,
        /// or -1 if anything throws.
        /// </summary>
        static int Run(CommandLineArguments args)
        {
            FTransformator.AddRule(new RaiseActivatorTransform());
            FTransformator.AddRule(new RaiseEventTransform());
            FTransformator.AddRule(new AnswerTransform());
            FTransformator.AddRule(new AnswerShortTransform());
            FTransformator.AddRule(new SentToTargetTransform());
            FTransformator.AddRule(new SentSelfTargetTransform());
            FTransformator.AddRule(new SentSelfRegisterTransform());

            FOptimizer.AddRule(new MinimizeVerificationsTransform());
            FOptimizer.AddRule(new MinimizeVerificationsTransformDual());


            try
            {
                string sourcePath = args.Input;
                string resultPath = args.Output;
                string text = args.CorePath;
                // Surrounding quotes on the input path are stripped one at a time, so a path
                // quoted on only one side is also accepted.
                if (sourcePath.StartsWith("\""))
                    sourcePath = sourcePath.Substring(1);

                if (sourcePath.EndsWith("\""))
                    sourcePath = sourcePath.Substring(0, sourcePath.Length - 1);

                // The packer executable's directory is kept as the toolchain root for the rest of
                // the conversion.
                FToolchainRoot = Path.GetDirectoryName(text);


                var process = new System.Diagnostics.Process();
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;

                // The handlers.utx path goes through Convert, where the Native argument selects
                // the options: "-native" and "-hnext" each set one flag, and any other value sets
                // neither.
                if (File.Exists(sourcePath + Path.DirectorySeparatorChar + "handlers.utx"))
                {
                    string debugPath = sourcePath + Path.DirectorySeparatorChar + "Debug";
                    string objPath = sourcePath + Path.DirectorySeparatorChar + "Debug" + Path.DirectorySeparatorChar + "obj";

                    PrepareTemporaryFolder(debugPath, objPath);

                    bool native = args.Native == "-native";
                    bool generateHNext = args.Native == "-hnext";

                    Convert(sourcePath, debugPath, objPath, native, generateHNext);

                    if (FExitCode == 0)
                        Console.WriteLine("Conversion completed.");
                    else
                        Console.WriteLine("[FATAL] Conversion failed.");

                    // The packer still runs after a failed conversion; the failure shows only in
                    // the message and in the returned FExitCode.
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.Arguments = "-main Eldavel.Framework.UtxTransformer.Scheme -mode \"pack\" -inputdir \"" + objPath + "\" -output \"" + resultPath + "\"";
                }
                else
                {
                    string debugPath = sourcePath + Path.DirectorySeparatorChar + "Debug";
                    string objPath = sourcePath + Path.DirectorySeparatorChar + "Debug" + Path.DirectorySeparatorChar + "obj";

                    PrepareTemporaryFolder(debugPath, objPath);

                    // Without handlers.utx, a Templates folder or a scheme file selects the scheme
                    // path, and anything else is treated as a plain protocol.
                    if (Directory.Exists(sourcePath + Path.DirectorySeparatorChar + "Templates")
                        || File.Exists(sourcePath + Path.DirectorySeparatorChar + "scheme.utx")
                        || File.Exists(sourcePath + Path.DirectorySeparatorChar + "Scheme.utx"))
                    {
                        ConvertScheme(sourcePath, debugPath, objPath);
                    }
                    else
                    {
                        ConvertProtocol(sourcePath, debugPath, objPath);
                    }

                    // This path prints the completion message whatever FExitCode holds.
                    Console.WriteLine("Conversion completed.");

                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.Arguments = "-main Eldavel.Framework.UtxTransformer.Scheme -mode \"pack\" -inputdir \"" + objPath + "\" -output \"" + resultPath + "\"";
                }
                // CorePath names the executable that packs obj into resultPath.
                process.StartInfo.FileName = text;

                Console.WriteLine("Starting : {0}", text);

                if (process.Start())
                {
                    // ReadToEnd returns only when the child closes its output, so the packer's
                    // output is echoed as it ends.
                    string s = process.StandardOutput.ReadToEnd();
                    Console.Write(s);
                    process.WaitForExit();
                }

                // 0 when no error was registered and 1 otherwise; the packer's own exit code is
                // not used.
                return FExitCode;
            }
            catch (Exception ex1)
            {
                Console.WriteLine(ex1);
                return -1;
            }
        }

        /// <summary>
        /// Copies every .utx file into obj, rewrites the scheme copies in place, then rewrites
        /// module.utx once. Module, watermark and ui files are copied unchanged, with names
        /// compared case-insensitively.
        /// </summary>
        static void ConvertScheme(string root, string debug, string obj)
        {
            List<string> files = new List<string>();

            foreach (string s in Directory.GetFiles(root, "*.utx"))
            {
                string s1 = Path.GetFileName(s);

                LongFile.Copy(s, obj + Path.DirectorySeparatorChar + s1);

                string s2 = s1.ToLower();
                if (s2 != "module.utx"
                    && s2 != "watermark.utx"
                    && s2 != "ui.utx")
                {
                    files.Add(obj + Path.DirectorySeparatorChar + s1);
                }
            }

            foreach (string s in files)
            {
                Console.WriteLine("Processing scheme: {0}", s);
                UpdateScheme(root, s);
            }

            RewriteModuleUtx(root, obj, FindGoal(root));
        }

        /// <summary>
        /// Parses one copied scheme file and rewrites each hive under every top-level node except
        /// "&lt;root&gt;". Unparsable files are left exactly as copied.
        /// </summary>
        static void UpdateScheme(string root, string s)
        {
            MetaTextLine mtl = MetaTextParser.ParseFile(s);

            if (mtl == null)
                return;

            foreach (MetaTextLine m in mtl.Nodes)
            {
                if (m.Key != "<root>")
                {
                    foreach (MetaTextLine sm in m.Nodes)
                    {
                        // Each hive is updated before its links are expanded, so link expansion
                        // sees the updated hive.
                        UpdateSchemeHive(root, sm);

                        ExpandSchemeLinks(sm);
                    }
                }
            }

            Console.WriteLine("Writing file: {0}", s);

            string processed = mtl.Serialize("").TrimStart();
            // The tree is serialized with leading whitespace trimmed and written back over the
            // copy in code page 1251.
            File.WriteAllBytes(s, Encoding.GetEncoding(1251).GetBytes(processed));
        }

        /// <summary>
        /// Moves each instance's own Links entries into the hive's Links section as numbered
        /// directed links, then renumbers the whole section. Both Instances and Links sections must
        /// exist.
        /// </summary>
        static void ExpandSchemeLinks(MetaTextLine l)
        {
            MetaTextLine instances = l.QueryNode("Instances");
            MetaTextLine links = l.QueryNode("Links");

            // Numbering continues after the links already present, so new keys never collide with
            // existing ones before the final renumbering.
            FSections = links.Nodes.Count;

            List<MetaTextLine> list = new List<MetaTextLine>();


            foreach (MetaTextLine n in instances.Nodes)
            {
                MetaTextLine ln = n.QueryNode("Links");

                if (ln != null)
                {
                    list.Add(n);

                    foreach (MetaTextLine m in ln.Nodes)
                    {
                        if (m.Key == "Create")
                            continue;
                        FSections++;
                        MetaTextLine link = links.AddChildren(FSections.ToString(), "directed");
                        link.AddChildren("To", m.Key);
                        link.AddChildren("From", n.Key);

                        // The role is the entry's value when present, else its key, so a bare
                        // target name doubles as the role.
                        string mk = !string.IsNullOrEmpty(m.KeyValue) ? m.KeyValue : m.Key;
                        link.AddChildren("Role", mk);

                        // The Create setting is read from the instance's Links section and copied
                        // onto every link produced from that section.
                        MetaTextLine crl = ln.QueryNode("Create");
                        if (crl != null)
                            link.AddChildren("Create", crl.KeyValue);
                    }
                }
            }
            // Instance Links sections are removed only after all links are built, once every link
            // has been read from them.
            foreach (MetaTextLine n in list)
            {
                n.RemoveNode("Links");
            }

            int c = 0;
            int width = 2;

            // Keys are padded to two digits, or three above 99. Five links become "01" to "05",
            // and 120 become "001" to "120".
            if (links.Nodes.Count > 99)
                width = 3;

            foreach (MetaTextLine x in links.Nodes)
            {
                c++;
                x.Key = c.ToString().PadLeft(width, '0');
            }

            // Both sections had nodes added, removed or re-keyed, so their parent links are reset
            // last.
            FixParents(instances);
            FixParents(links);
        }
    }
}
