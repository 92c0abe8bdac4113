/*
 * Translates a tree of handler nodes into text for a stack-based assembly language, one block per
 * handler, and collects the message, transform-mapping and DFS tables that handlers reference.
 * ConvertHandler resets the per-handler state and picks one of three generators. Each generator
 * starts its body by popping the incoming message into local slot $00, appends Store, Set, Send
 * and Raise code, and finally prefixes a "local N" line holding the number of local slots used.
 * Local slots ($NN) come from the shared counter FCounter, while named registers (#NN) come from
 * the Distributor. Most state is static and shared by every instance, so handlers must be
 * converted one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Core;
using Zalnovel.Model;
using H = Zalnovel.Core.H;

namespace Zalnovel.Tools.HCL
{
    /// <summary>
    /// Generated labels lSS and the message segment belong to an instance, while register caches,
    /// label counters and the mapping and DFS tables are static.
    /// </summary>
    class HNextGenerator
    {
        /// <summary>
        /// Collects every message that InsertSendTo emits, and hands each one out as an id;
        /// GetMessagesSegment dumps the collection.
        /// </summary>
        readonly MessagesSegment Messages = new MessagesSegment();
        /// <summary>
        /// Numbers the lSS labels of conditional sends; it is never reset, so label names stay
        /// unique across every handler this instance converts.
        /// </summary>
        int FSends = 0;

        /// <summary>
        /// Only read by the W(separator) lambda in Convert.
        /// </summary>
        public static TargetPlatform Platform { get; set; }
        /// <summary>
        /// Has to be assigned before any conversion, because ConvertRegisterName asks it for the
        /// index of every named register.
        /// </summary>
        public static RegisterDistributor Distributor { get; set; }

        /// <summary>
        /// Paths of the form dfs/Mappings/mapping, indexed by the numbers that convert and invert
        /// instructions carry; the list only grows.
        /// </summary>
        public static readonly List<string>
        FMappings = new List<string>();
        /// <summary>
        /// Looks up an index in FMappings, keyed by dfs.mapping, so that repeated references to one
        /// pair share an index.
        /// </summary>
        public static readonly Dictionary<string, int>
        FMappingsIndex = new Dictionary<string, int>();

        /// <summary>
        /// DFS names as written in the source, indexed by the numbers that transform and recognize
        /// instructions carry.
        /// </summary>
        public static readonly List<string>
        FDfs = new List<string>();
        public static readonly Dictionary<string, int>
        FDfsIndex = new Dictionary<string, int>();

        /// <summary>
        /// Register operand used as the send target for Raise messages and for fast-raise handlers.
        /// </summary>
        public static string Self = "#25";
        /// <summary>
        /// Register that a Store node with value 1 fills with the current message, and that later
        /// reads of ?activator use when the handler itself is not an activator.
        /// </summary>
        public static string Activator = "#26";

        /// <summary>
        /// Set per handler by IsActivator; when true, ?activator refers to the current message $00
        /// rather than the Activator register.
        /// </summary>
        private static bool
        FIsActivator;

        /// <summary>
        /// Caches message-parameter reads: the key "message.param" maps to the local slot that
        /// already holds the value, so a later read just pushes that slot.
        /// </summary>
        private static readonly Dictionary<string, int>
        FIndex = new Dictionary<string, int>();
        /// <summary>
        /// Snapshot of the cache entries made before the first conditional jump in a verify
        /// handler; each verify section restores FIndex from it, because slots filled after a jump
        /// may not have run on the path reaching the next label.
        /// </summary>
        private static Dictionary<string, int>
        FIndexCopy = new Dictionary<string, int>();

        /// <summary>
        /// FBorder and FStoredBeforeJump together bound how many entries GenerateGetArgument copies
        /// into FIndexCopy. FOneOfLabels and FRangeCheckLabels number the lO and lrs labels and are
        /// never reset, so those labels are unique for the whole run.
        /// </summary>
        private static int
        FBorder = 0,
        FStoredBeforeJump = 0,
        FOneOfLabels = 0,
        FRangeCheckLabels = 0;

        /// <summary>
        /// Namespace prepended to unqualified lambda calls; it is taken from the handler's parent
        /// key.
        /// </summary>
        static string
        FMachineNamespace;

        /// <summary>
        /// Next free local slot; it starts at 1 for each handler because slot $00 holds the
        /// message, and its final value becomes the "local" count.
        /// </summary>
        static int
        FCounter;

        /// <summary>
        /// Returns the existing index for the pair, or appends a new one. For example, a first call
        /// with ("D","M") returns 0 and stores "D/Mappings/M".
        /// </summary>
        private static int QueryMappingId(string dfs,string mapping)
        {
            var id = dfs + "." + mapping;
            if (FMappingsIndex.TryGetValue(id,out var index))
                return index;
            index = FMappings.Count;
            FMappingsIndex.Add(id,index);
            FMappings.Add(dfs + "/Mappings/" + mapping);
            return index;
        }

        /// <summary>
        /// Register names are converted to their #NN form only for the lookup key, so two spellings
        /// of the same register share an index; FDfs still keeps the text as it was given.
        /// </summary>
        private static int QueryDfsId(string dfs)
        {
            var id = dfs;
            if (id.IsRegister())
                id = ConvertRegisterName(id);
            if (FDfsIndex.TryGetValue(id, out var index))
                return index;
            // FDfsIndex and FDfs always grow together, so the count of either is the next index.
            index = FDfsIndex.Count;
            FDfsIndex.Add(id,index);
            FDfs.Add(dfs);
            return index;
        }

        /// <summary>
        /// Clears the per-handler caches before choosing a generator; the lSS, lO and lrs label
        /// counters carry on, so label names never collide between handlers.
        /// </summary>
        public string ConvertHandler(MetaTextLine handler)
        {
            FMachineNamespace = handler.Parent.Key;
            FCounter = 0;
            // int.Parse inside IsActivator throws when the handler key value is not a number.
            FIsActivator = IsActivator(handler);
            FIndex.Clear();
            FIndexCopy.Clear();

            Console.WriteLine($"Processing {handler.Key}");

            var id = handler.KeyValue;

            // Key value 1 selects the fast-raise form, the listed key values select the verify
            // form, and every other value goes to the plain send form.
            switch (id)
            {
                case "1":
                    return ConvertFastRaiseHandler(handler);
                case "2":
                case "3":
                case "19":
                case "35":
                case "51":
                case "67":
                case "66":
                case "130":
                case "131":
                    return ConvertVerifyHandler(handler);
                default:
                    return ConvertSendHandler(handler);
            }
        }

        /// <summary>
        /// Sends every child message of the handler to Self, with no Store, Set or conditions.
        /// </summary>
        private string ConvertFastRaiseHandler(MetaTextLine handler)
        {
            var code = "";

            // Reserves slot $00 for the message that the next line pops.
            FCounter++;

            var body = "  pop\t$00\n";
            foreach (var msg in handler.Nodes)
            {
                body = InsertSendTo(body, Self, msg);
                body += "  send\n";
            }
            body += "  end\n";

            // The local count is written only after the body is built, so it covers every slot
            // that body generation allocated.
            code += $"  local\t{FCounter}\n";
            code += body;

            return code;
        }

        /// <summary>
        /// The steps run in a fixed order: Store copies message fields into registers, Set runs
        /// assignments that may read those registers, and then Send and Raise emit messages built
        /// from them.
        /// </summary>
        public string ConvertSendHandler(MetaTextLine handler)
        {
            var code = "";

            FCounter++;

            var body = "  pop\t$00\n";

            var store = handler.QueryNode("Store");
            if (store != null)
            {
                if (store.KeyValue == "1")
                {
                    body += "  push\t$00\n";
                    body += $"  pop\t{Activator}\n";
                }
            }

            // GenerateStore also writes the Activator store when the value is 1, so this handler
            // emits that push/pop pair twice.
            GenerateStore(handler,ref body);
            GenerateSet(handler,ref body);
            GenerateSend(handler,ref body);
            GenerateRaise(handler,ref body);

            body += "  end\n";

            code += $"  local\t{FCounter}\n";
            code += body;

            return code;
        }

        /// <summary>
        /// Each Raise child becomes a message sent to Self, in the order the children appear.
        /// </summary>
        private void GenerateRaise(MetaTextLine handler,ref string code)
        {
            var raise = handler.QueryNode("Raise");
            if (raise != null)
            {
                foreach (var msg in raise.Nodes)
                {
                    code = InsertSendTo(code, Self, msg);
                    code = code + "  send\n";
                }
            }
        }

        /// <summary>
        /// A Send with no value holds target nodes whose value names the target, optionally written
        /// as three comma-separated parts where the third is a condition; a Send with a value
        /// applies that one target to all its children.
        /// </summary>
        private void GenerateSend(MetaTextLine handler,ref string code)
        {
            var send = handler.QueryNode("Send");
            if (send != null)
            {
                if (string.IsNullOrEmpty(send.KeyValue))
                {
                    foreach (var snd in send.Nodes)
                    {
                        foreach (var msg in snd.Nodes)
                        {
                            // Each message gets its own label, so the njump of the message before
                            // it lands here when its condition fails.
                            code = code + $"lSS{FSends:D2}:\n";
                            var attrs = snd.KeyValue.Split(',');
                            // Only one-part and three-part targets generate a send; any other part
                            // count leaves just the label.
                            switch (attrs.Length)
                            {
                                case 1:
                                    code = InsertSendTo(code, snd.KeyValue, msg);
                                    code = code + "  send\n";
                                    break;
                                case 3:
                                    var expr = attrs[2].Trim();
                                    // A leading "!" negates the condition: the rest is converted
                                    // and "not 1" inverts the result.
                                    if (expr.StartsWith("!"))
                                    {
                                        code = code + Convert(expr.Substring(1).Trim());
                                        code = code + "  not\t1\n";
                                    }
                                    else
                                    {
                                        code = code + Convert(expr);
                                    }
                                    // Skips this message's send when the condition is false. For
                                    // example, with FSends at 3 this emits njump lSS04, and the
                                    // FSends++ below makes the next label lSS04.
                                    code = code + $"  njump\tlSS{FSends + 1:D2}\n";
                                    code = InsertSendTo(code, attrs[0].Trim(), msg);
                                    code = code + "  send\n";
                                    break;
                            }
                            FSends++;
                        }
                        // Closing label that the last message's njump may target, so every jump
                        // target is emitted.
                        code = code + $"lSS{FSends:D2}:\n";
                        FSends++;
                    }
                }
                else
                {
                    // Here the one condition guards all messages together, so a single njump skips
                    // the whole group.
                    var attrs = send.KeyValue.Split(',');
                    switch (attrs.Length)
                    {
                        case 1:
                            foreach (var msg in send.Nodes)
                            {
                                code = InsertSendTo(code, send.KeyValue, msg);
                                code = code + "  send\n";
                            }
                            break;
                        case 3:
                            var expr = attrs[2].Trim();
                            if (expr.StartsWith("!"))
                            {
                                code = code + Convert(expr.Substring(1).Trim());
                                code = code + "  not\t1\n";
                            }
                            else
                            {
                                code = code + Convert(expr);
                            }
                            // For example, with FSends at 5: njump lSS06, the sends, then FSends
                            // becomes 6 and lSS06 is emitted.
                            code = code + $"  njump\tlSS{FSends + 1:D2}\n";
                            foreach (var msg in send.Nodes)
                            {
                                code = InsertSendTo(code, attrs[0].Trim(), msg);
                                code = code + "  send\n";
                            }
                            FSends++;
                            code = code + $"lSS{FSends:D2}:\n";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Odd key values mark an activator handler; for example, key 3 gives true and key 2 gives
        /// false.
        /// </summary>
        static bool IsActivator(MetaTextLine handler)
            => (int.Parse(handler.KeyValue) & 1) == 1;

        /// <summary>
        /// With a Set value, that object is pushed and loaded first; then each child converts its
        /// value and stores it, either into the register named by the child key or, for the key $%,
        /// through stt.
        /// </summary>
        private static void GenerateSet(MetaTextLine handler,ref string code)
        {
            var set = handler.QueryNode("Set");
            if (set != null)
            {
                if (!string.IsNullOrEmpty(set.KeyValue))
                {
                    // Under this exact value the Properties field is read from the message itself
                    // in an activator handler, and from the saved Activator register in any other.
                    if (set.KeyValue == "?activator.Properties")
                    {
                        if (FIsActivator)
                            code = code + "  push\t$00\n";
                        else
                            code = code + $"  push\t{Activator}\n";
                        code = code + "  lds\tProperties\n";
                        code = code + "  get\n";
                    }
                    else
                        code = code + $"  push\t{ConvertRegisterName(set.KeyValue)}\n";
                    code = code + "  load\n";
                }
                foreach (var oset in set.Nodes)
                {
                    code = code + Convert(oset.KeyValue);
                    if (oset.Key == "$%") code = code + "  stt\t\n"; else code = code + $"  pop\t{ConvertRegisterName(oset.Key)}\n";
                }
            }
        }
        /// <summary>
        /// Value 1 saves the current message into Activator; each child reads the message parameter
        /// named by its key and pops it into the register named by its value.
        /// </summary>
        private static void GenerateStore(MetaTextLine handler, ref string code)
        {
            var store = handler.QueryNode("Store");
            if (store != null)
            {
                if (store.KeyValue == "1")
                {
                    code = code + "  push\t$00\n";
                    code = code + $"  pop\t{Activator}\n";
                }
                foreach (var ost in store.Nodes)
                {
                    // GenerateGetArgument leaves the value on the stack, so the pop here consumes
                    // it.
                    code = code + GenerateGetArgument("$00", ost.Key);
                    code = code + $"  pop\t{ConvertRegisterName(ost.KeyValue)}\n";
                }
            }
        }

        /// <summary>
        /// Emits code that leaves message.param on the stack, and caches the slot it used, so the
        /// next read of the same key is a single push. Any slot allocated here also raises the
        /// handler's local count.
        /// </summary>
        private static string GenerateGetArgument(string message, string param)
        {
            var key = $"{message}.{param}";
            // The cache key uses the parameter text before the renaming below, so SourceId and -2
            // are cached separately.
            if (FIndex.TryGetValue(key,out var reg))
            {
                return $"  push\t${reg:D2}\n";
            }
            // SourceId and Generation are rewritten to the parameter names -2 and -4, which
            // MessageParamToAsm emits unquoted.
            if (param == "SourceId")
                param = "-2";
            if (param == "Generation")
                param = "-4";
            // For "X.Length", X is fetched (cached) and its length is taken and cached under the
            // full key; 7 is the length of ".Length".
            if (param.EndsWith(".Length"))
            {
                param = param.Substring(0, param.Length - 7);
                var code2 = GenerateGetArgument(message, param);
                code2 += "  length\n";
                code2 += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(key, FCounter);
                FCounter++;
                return code2;
            }
            // For "X[i]", X is fetched, the index expression is evaluated and get selects the
            // element, e.g. "Data[2]" reads Data and then lds 2 before get.
            if (param.IsIndexAccessExpression())
            {
                var l = param.IndexOf("[", StringComparison.Ordinal);
                var pe = param.Substring(l + 1, param.Length - l - 2);
                param = param.Substring(0, l);
                var code2 = GenerateGetArgument(message, param);
                code2 += GenerateExpression(pe);
                code2 += "  get\n";
                code2 += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(key, FCounter);
                FCounter++;
                return code2;
            }
            else
            {
                // peek stores the value in the new slot while leaving it on the stack, which
                // matches the bare push a cache hit returns.
                var code = $"  push\t{message}\n";
                code += $"  lds\t{MessageParamToAsm(param)}\n";
                code += "  get\n";
                code += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(key, FCounter);
                // In a verify handler the copy only takes entries while it is under FBorder plus
                // FStoredBeforeJump, so reads made after the first conditional jump are not kept
                // for later sections.
                if (FIndexCopy.Count < (FBorder + FStoredBeforeJump))
                    FIndexCopy.Add(key, FCounter);
                FCounter++;
                return code;
            }
        }

        /// <summary>
        /// Parameter names -1 to -7 pass through as numbers; any other name is quoted, e.g. Amount
        /// becomes "Amount".
        /// </summary>
        static string MessageParamToAsm(string param)
        {
            if ((param == "-1") || (param == "-2") || (param == "-3") || (param == "-4") || (param == "-5") || (param == "-6") || (param == "-7"))
                return param;
            return $"\"{param}\"";
        }


        /// <summary>
        /// Emits Store and Set for the handler, then one block per Verify section, labelled l00,
        /// l01 and so on. Each block checks its conditions with njump to a later section label,
        /// copies captured values, runs the section's own Store, Set, Send and Raise, and ends.
        /// After the last section a label lNN with NN equal to the section count is emitted.
        /// </summary>
        public string ConvertVerifyHandler(MetaTextLine handler)
        {
            var code = "";

            FCounter++;

            var body = "  pop\t$00\n";

            // A large bound while Store and Set run lets every cached read enter FIndexCopy, since
            // all of them run before any jump.
            FBorder = 1000;

            GenerateStore(handler,ref body);

            var store = handler.QueryNode("Store");
            if (store != null)
            {
                if (store.KeyValue == "1")
                {
                    body += "  push\t$00\n";
                    body += $"  pop\t{Activator}\n";
                }
            }

            GenerateSet(handler,ref body);


            // From here, the copy grows only until the first conditional jump resets
            // FStoredBeforeJump to 0.
            FBorder = FIndexCopy.Count;
            FStoredBeforeJump = 1000;

            var verify = handler.QueryNode("Verify");
            var count = 0;
            var maxcount = 0;

            if (verify != null)
            {
                // Generation checks are only emitted when the conditions under "*" sections carry
                // differing values.
                var hasGenerationCheck = IsGenerationCheckNeeded(verify);

                // Holds the source filter checked most recently; the SourceId check is emitted
                // only when a section's filter differs from it, because a failed check already
                // jumped past all following sections with the same filter.
                var objFilter = "hclhcl";
                foreach (var section in verify.Nodes)
                {
                    // Section i gets label l{i}; count then points at the next section, which is
                    // what the jump-target searches start from.
                    body = body + $"l{count:D2}:\n";
                    count++;

                    var set = new Dictionary<string, string>();

                    // Drops cache entries made inside earlier sections, whose code may not have
                    // run when control jumps here.
                    if (FIndex.Count > FBorder)
                    {
                        FIndex.Clear();
                        foreach (var pair in FIndexCopy)
                            FIndex.Add(pair.Key, pair.Value);
                    }

                    if (section.KeyValue == "-")
                    {
                        foreach (var oexpr in section.Nodes)
                        {
                            if (oexpr.Key.IsKeyword())
                                continue;

                            // A condition with no value is an assignment written as "dst <- src";
                            // the key must contain "<-", otherwise Substring throws.
                            if (string.IsNullOrEmpty(oexpr.KeyValue))
                            {
                                var dlm = oexpr.Key.IndexOf("<-", StringComparison.Ordinal);
                                var dst = oexpr.Key.Substring(0, dlm).Trim();
                                var src = oexpr.Key.Substring(dlm + 2).Trim();
                                body = body + Convert(src);
                                body = body + $"  pop\t{ConvertRegisterName(dst)}\n";
                                continue;
                            }

                            // The left side is evaluated first so that the expected value, or the
                            // verificator lambda, can be applied to it on the stack.
                            body = body + Convert(oexpr.Key);
                            if (oexpr.KeyValue == "") oexpr.KeyValue = "null";
                            var setTo = oexpr.QueryNode("SetTo");
                            // pop followed by push saves the tested value into the register and
                            // still leaves it for the comparison.
                            if (setTo != null)
                            {
                                body = body + $"  pop\t{ConvertRegisterName(setTo.KeyValue)}\n";
                                body = body + $"  push\t{ConvertRegisterName(setTo.KeyValue)}\n";
                            }
                            // A value of * accepts anything, so no check or jump is emitted.
                            if (oexpr.KeyValue != "*")
                            {
                                // Before the first jump, a verificator value swaps the large bound
                                // for the copy's count plus one.
                                if (IsVerificator(oexpr.KeyValue) && FStoredBeforeJump > 0) FStoredBeforeJump = FIndexCopy.Count + 1;
                                body = body + Convert(oexpr.KeyValue);
                                // L and M verificators already leave a boolean, so only plain
                                // values need the "eq 2" comparison.
                                if (!IsVerificator(oexpr.KeyValue))
                                    body = body + "  eq\t2\n";
                                body = body + $"  njump\tl{FindNextDashSectionLabel(count, verify, oexpr):D2}\n";
                                FStoredBeforeJump = 0;
                                FBorder = FIndexCopy.Count;
                            }
                            maxcount = Math.Max(maxcount, count);
                        }
                    }
                    else
                    {
                        //
                        // Look for source identifier filter first
                        //
                        if (section.KeyValue != "*" && objFilter != section.KeyValue)
                        {
                            // Reads the SourceId (-2) parameter of the message and compares it
                            // with the section's filter value.
                            body = body + GenerateGetArgument("$00", "SourceId");
                            body = body + Convert(section.KeyValue);
                            body = body + "  eq\t2\n";
                            // Jumps to the first later section with a different filter; e.g.
                            // sections with filters A, A, B seen from section 0 give l02.
                            var ln = FindNextSectionLabelOnSourceFilter(count, verify, section);
                            body = body + $"  njump\tl{ln:D2}\n";
                            maxcount = Math.Max(maxcount, ln);
                            objFilter = section.KeyValue;
                            FStoredBeforeJump = 0;
                            FBorder = FIndexCopy.Count;
                        }

                        foreach (var cond in section.Nodes)
                        {
                            if (cond.Key.IsKeyword())
                                continue;

                            // A failed generation check jumps to the next section; a condition
                            // value of 0 never emits this check.
                            if (hasGenerationCheck && (cond.KeyValue != "0"))
                            {
                                body = body + GenerateGetArgument("$00", "Generation");
                                body = body + Convert(cond.KeyValue);
                                body = body + "  eq\t2\n";
                                body = body + $"  njump\tl{count:D2}\n";
                                maxcount = Math.Max(maxcount, count);
                                FStoredBeforeJump = 0;
                                FBorder = FIndexCopy.Count;
                            }

                            // Each expression key names a message parameter to read, and its value
                            // is the expected value or a verificator.
                            foreach (var oexpr in cond.Nodes)
                            {
                                body = body + GenerateGetArgument("$00", oexpr.Key);

                                // The value is copied into a fresh slot and only assigned to its
                                // target after all checks pass, so a section that fails never
                                // changes the target.
                                var setTo = oexpr.QueryNode("SetTo");
                                if (setTo != null)
                                {
                                    body = body + $"  peek\t${FCounter:D2}\n";
                                    set.Add($"${FCounter:D2}", setTo.KeyValue);
                                    FCounter++;
                                }

                                if (oexpr.KeyValue == "") oexpr.KeyValue = "null";

                                // Same bound narrowing as in the dash case before the first jump
                                // of the handler.
                                if (IsVerificator(oexpr.KeyValue) && FStoredBeforeJump > 0) FStoredBeforeJump = FIndexCopy.Count + 1;

                                body = body + Convert(oexpr.KeyValue);
                                if (!IsVerificator(oexpr.KeyValue)) body = body + "  eq\t2\n";
                                // The target skips later sections that would fail the same way;
                                // maxcount records the furthest label jumped to.
                                var ln = FindNextSectionLabel(count, verify, oexpr);
                                body = body + $"  njump\tl{ln:D2}\n";
                                maxcount = Math.Max(maxcount, ln);
                                FStoredBeforeJump = 0;
                                FBorder = FIndexCopy.Count;
                            }
                        }
                    }

                    // Runs only after every check in the section has passed; register targets go
                    // through ConvertRegisterName, and other targets are used as written.
                    foreach (var p in set)
                    {
                        body = body + $"  push\t{p.Key}\n";
                        if (p.Value.IsRegister())
                            body = body + $"  pop\t{ConvertRegisterName(p.Value)}\n";
                        else
                            body = body + $"  pop\t{p.Value}\n";
                    }

                    // Section-level Store, Set, Send and Raise reuse the handler-level generators,
                    // so their code reads the same slots and registers.
                    GenerateStore(section,ref body);
                    GenerateSet(section,ref body);
                    GenerateSend(section,ref body);
                    GenerateRaise(section,ref body);

                    body = body + "  end\n";
                }
                // Final label that a jump past the last section lands on; PadLeft gives the same
                // two digits as the D2 labels.
                body = body + $"l{count.ToString().PadLeft(2, '0')}:\n";
                // An extra end is emitted when no section exists or some jump reaches this label;
                // each section already ends itself.
                if ((verify.Nodes.Count == 0) || (maxcount == count))
                    body = body + "  end\n";
            }
            else
                body = body + "  end\n";

            code += $"  local\t{FCounter}\n";
            code += body;


            return code;
        }

        

        /// <summary>
        /// Looks at the children of every "*" section and returns true when two non-keyword
        /// children differ in value, e.g. values 1 and 2 give true and all 1 gives false.
        /// </summary>
        static bool IsGenerationCheckNeeded(MetaTextLine verify)
        {
            var lastGeneration = "";
            foreach (var cond in verify.Nodes)
            {
                if (cond.KeyValue != "*")
                    continue;

                foreach (var oexpr in cond.Nodes)
                {
                    if (oexpr.Key.IsKeyword())
                        continue;

                    if (string.IsNullOrEmpty(lastGeneration))
                        lastGeneration = oexpr.KeyValue;
                    else if (lastGeneration != oexpr.KeyValue)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only trimmed lambdas beginning with &lt;M: or &lt;L: count; these convert to range and
        /// one-of checks that consume the tested value and leave a boolean.
        /// </summary>
        static bool IsVerificator(string value)
        {
            if (value.IsLambda())
            {
                var t = value.Trim();
                return (t.StartsWith("<M:") || t.StartsWith("<L:"));
            }
            return false;
        }

        /// <summary>
        /// With counter already at the next section, returns the first section index whose filter
        /// differs, the section count if none differs, or counter when no sections remain.
        /// </summary>
        static int FindNextSectionLabelOnSourceFilter(int counter, MetaTextLine verify, MetaTextLine section)
        {
            if (counter < verify.Nodes.Count)
            {
                if (section.KeyValue == "*")
                    return counter;
                for (var i = counter; i < verify.Nodes.Count; i++)
                    if (verify.Nodes[i].KeyValue != section.KeyValue)
                        return i;
                return verify.NodesCount;
            }
            return counter;
        }

        /// <summary>
        /// Collects the conditions before cond in its section as name/value pairs, then looks for
        /// the first later section it can jump to: a section that is not a dash section, or a dash
        /// section that neither conflicts with the known pairs nor repeats cond's failed value.
        /// When no later section qualifies, it returns counter.
        /// </summary>
        int FindNextDashSectionLabel(int counter, MetaTextLine verify, MetaTextLine cond)
        {
            var known = new Dictionary<string, string>();
            for (var i = 0; (i < cond.Parent.Nodes.Count) && (cond.Parent.Nodes[i] != cond); i++)
            {
                var namedValue = UnpackCondition(cond.Parent.Nodes[i]);

                // Dictionary.Add throws if two earlier siblings unpack to the same name.
                known.Add(namedValue.Item1, namedValue.Item2);
            }

            if (counter < verify.Nodes.Count)
            {
                for (var i = counter; i < verify.Nodes.Count; i++)
                {
                    // Default section always has only one section node with triple dash
                    if (verify.Nodes[i].KeyValue != "-")
                        return i;

                    var inv = false;
                    // Project the section only one time
                    foreach (var scn in verify.Nodes[i].Nodes)
                    {
                        if (scn.Key.IsKeyword())
                            continue;

                        // The loop stops at the first conflicting condition, so inv reports
                        // whether any condition in that section conflicts.
                        inv = IsConditionInvalidated(scn,known);
                        if (inv) break;
                    }

                    // When the candidate tests the same key, only the value comparison decides: an
                    // equal value would fail the same way, so the section is skipped, and a
                    // different value may pass.
                    var q = verify.Nodes[i].QueryNode(cond.Key);
                    if (q != null)
                        inv = q.KeyValue == cond.KeyValue;

                    if (!inv)
                        return i;
                }
            }
            return counter;
        }

        /// <summary>
        /// A node keyed True or False is stored as (value, True/False), so the expression becomes
        /// the name and the truth value the expected value; any other node stays (key, value).
        /// </summary>
        static Tuple<string,string> UnpackCondition(MetaTextLine l)
        {
            return ((l.Key == "True") || (l.Key == "False")) ? 
                new Tuple<string, string>(l.KeyValue,l.Key) :
                new Tuple<string, string>(l.Key, l.KeyValue);
        }

        /// <summary>
        /// True only when the name was already tested earlier and the two values cannot both hold,
        /// as IsInvalidated decides.
        /// </summary>
        static bool IsConditionInvalidated(MetaTextLine l,Dictionary<string,string> known)
        {
            var condition = UnpackCondition(l);
            return known.TryGetValue(condition.Item1,out var value) && IsInvalidated(condition.Item2,value);
        }

        /// <summary>
        /// Uses the expressions tested before arg in its condition group as known values. A later
        /// section is skipped if it tests the same expression the same way or contradicts a known
        /// value; the first section that differs in its group key or value, or is not contradicted,
        /// is returned, otherwise the section count.
        /// </summary>
        static int FindNextSectionLabel(int counter, MetaTextLine verify, MetaTextLine arg) {
            var known = new Dictionary<string, string>();
            for (var i = 0; (i < arg.Parent.Nodes.Count) && (arg.Parent.Nodes[i] != arg); i++)
                known.Add(arg.Parent.Nodes[i].Key,arg.Parent.Nodes[i].KeyValue);

            if (counter < verify.Nodes.Count)
            {
                for (var i = counter; i < verify.Nodes.Count; i++)
                {
                    // Filter by mathing key must exists and be the same
                    var q = verify.Nodes[i].QueryNode(arg.Parent.Key);
                    // q is the later section's group with the same key; a missing group, or one
                    // with a different value, means that section is independent of the failed
                    // check.
                    if ((q == null) || (q.KeyValue != arg.Parent.KeyValue))
                        return i;

                    // Same expression muss exists and be equal
                    var e = q.QueryNode(arg.Key);
                    // An identical expression would fail again, so that section is skipped.
                    if ((e != null) && MetaTextLine.IsEqual(e, arg))
                        continue;

                    // Other expressions must not be invalidated 
                    var inv = false;
                    foreach (var pair in known)
                    {
                        var enm = q.QueryNode(pair.Key);
                        if (enm != null)
                        {
                            if (IsInvalidated(enm.KeyValue,pair.Value))
                            {
                                inv = true;
                                break;
                            }
                        }
                        else
                        {
                            // The scan stops at the first known name that the candidate does not
                            // test, and that candidate counts as not contradicted.
                            break;
                        }
                    }

                    if (!inv)
                        return i;
                }
                return verify.NodesCount;
            }
            return counter;
        }

        /// <summary>
        /// Decides whether a late value contradicts a known one. Where L lambdas share an argument,
        /// or where a plain value is one of an L lambda's arguments, the two can overlap and the
        /// result is false. In every other case it is plain inequality, so for example L(1,2)
        /// against 2 gives false and 3 against 4 gives true.
        /// </summary>
        private static bool IsInvalidated(string late,string known)
        {
            // _lambda(args...)
            if (late.IsLambda())
            {
                if (known.IsLambda())
                {
                    var lateCall = H.ParseFunctionCall(late);
                    var knownCall = H.ParseFunctionCall(known);
                    if ((lateCall.Function == "L") && (knownCall.Function == "L"))
                    {
                        foreach (var s in lateCall.Arguments)
                            if (knownCall.Arguments.Contains(s))
                                return false;
                    }
                }
                else
                {
                    var f = H.ParseFunctionCall(late);
                    if (f.Function == "L")
                    {
                        foreach (var s in f.Arguments)
                            if (s == known)
                                return false;
                    }
                }
            }
            else
            {
                if (known.IsLambda())
                {
                    var f = H.ParseFunctionCall(known);
                    if (f.Function == "L")
                    {
                        foreach (var s in f.Arguments)
                            if (s == late)
                                return false;
                    }
                }
            }

            // Reached whenever no overlap was found; with at least one non-L lambda this is a
            // plain text comparison.
            return late != known;
        }

        /// <summary>
        /// Pushes the converted target and then the message: a childless register is pushed as it
        /// is, ?event and ?activator resend a stored message, and anything else is registered with
        /// Messages and then has its non-constant parameters set at run time.
        /// </summary>
        private string InsertSendTo(string code, string target, MetaTextLine msg)
        {
            code = code + Convert(target);
            if (msg.Key.IsRegister() && (msg.NodesCount == 0))
                code = code + $"  push\t{ConvertRegisterName(msg.Key)}\n";
            else if (msg.Key == "?event")
            {
                code = code + "  resend\t$00\n";
            }
            else if (msg.Key == "?activator")
            {
                if (FIsActivator)
                    code = code + "  resend\t$00\n";
                else
                    code = code + $"  resend\t{Activator}\n";
            }
            else
            {
                code = code + $"  message\t{Messages.RegisterMessage(msg)}\n";
                foreach (var par in msg.Nodes)
                {
                    // Constant parameter values emit no code here; only values that need run-time
                    // evaluation are converted and set.
                    if (!IsConstant(par.KeyValue))
                    {
                        code = code + Convert(par.KeyValue);
                        var setTo = par.QueryNode("SetTo");
                        if (setTo != null)
                        {
                            // peek keeps the computed value on the stack for the following set
                            // while also copying it into the SetTo register; non-register SetTo
                            // values emit nothing.
                            if (setTo.KeyValue.IsRegister())
                                code = code + $"  peek\t{ConvertRegisterName(setTo.KeyValue)}\n";
                        }
                        code = code + $"  lds\t{MessageParamToAsm(par.Key)}\n";
                        code = code + "  set\n";
                    }
                }
            }
            return code;
        }

        /// <summary>
        /// The text comes from everything InsertSendTo registered on this instance.
        /// </summary>
        public string GetMessagesSegment()
        {
            return Messages.DumpSegment();
        }

        /// <summary>
        /// Writes a header, the context text, then one "index : path" line per mapping; the lists
        /// are static and never cleared here, so the output covers every handler converted so far.
        /// </summary>
        public static string GetTransformIndex(string context)
        {
            var ret = "<root> : Kernel/TransformIndex\n";
            ret += context;
            ret += "\n";

            for (var i = 0; i < FMappings.Count; i++)
            {
                ret += $"  {i} : \"{FMappings[i]}\"\n";
            }

            return ret;
        }

        /// <summary>
        /// Same layout as GetTransformIndex, listing DFS names in index order.
        /// </summary>
        public static string GetDfsIndex(string context)
        {
            var ret = "<root> : Kernel/DfsIndex\n";
            ret += context;
            ret += "\n";

            for (var i = 0; i < FDfs.Count; i++)
            {
                ret += $"  {i} : \"{FDfs[i]}\"\n";
            }

            return ret;
        }

        /// <summary>
        /// Walks a dotted path from an object already on the stack, with lds and get for each
        /// segment. Only the first segment goes through MessageParamToAsm; e.g. Properties.Name
        /// gives lds "Properties", get, lds Name, get, and a final Length segment becomes a length
        /// instruction instead.
        /// </summary>
        private static string GenerateGet(string expr,bool isMessage)
        {
            var dot = expr.IndexOf(".", StringComparison.InvariantCulture);

            if (dot > 0)
            {
                string code;
                if (isMessage)
                    code = $"  lds\t{MessageParamToAsm(expr.Substring(0, dot))}\n";
                else
                    code = $"  lds\t{expr.Substring(0, dot)}\n";
                code = code + "  get\n";
                code = code + GenerateGet(expr.Substring(dot + 1),false);
                return code;
            }

            if (expr == "Length")
            {
                return "  length\n";
            }

            {
                string code;
                if (isMessage)
                    code = $"  lds\t{MessageParamToAsm(expr)}\n";
                else
                    code = $"  lds\t{expr}\n";
                code = code + "  get\n";
                return code;
            }
        }

        /// <summary>
        /// Converts the arguments from last to first, so the first argument ends up on top of the
        /// stack; e.g. [a, b] emits b's code and then a's.
        /// </summary>
        private static string EvalArguments(IList<string> arguments)
        {
            var code = "";
            for (var i = arguments.Count - 1; i >= 0; i--)
            {
                var arg = arguments[i];
                code = code + Convert(arg);
            }
            return code;
        }

        /// <summary>
        /// Turns one source value into code that pushes it; the checks run in order and the first
        /// match wins, and any text matching no rule is loaded as a literal with lds.
        /// </summary>
        static string Convert(string data)
        {
            if (data.IsChar())
                return $"  push\t{data.UnpackChar()}\n";

            if (data.IsRegister())
                return $"  push\t{ConvertRegisterName(data)}\n";

            // Text starting with # is already a register operand and is pushed as written.
            if (data.StartsWith("#"))
                return $"  push\t{data}\n";

            if (data == "<Empty>")
                return "  lds\tnull\n";

            if (data == "<master>")
                return "  lds\t\"master\"\n";

            // Checked before index access, so "X[1].Length" takes the length of the element.
            if (data.EndsWith(".Length"))
            {
                var code2 = Convert(data.Substring(0, data.Length - 7));
                code2 += "  length\n";
                return code2;
            }

            // Expects the text to end with ']': the part between the first '[' and the last
            // character is the index expression.
            if (data.IsIndexAccessExpression())
            {
                var l = data.IndexOf("[", StringComparison.Ordinal);
                var pe = data.Substring(l + 1, data.Length - l - 2);
                data = data.Substring(0, l);
                var code2 = Convert(data);
                code2 += GenerateExpression(pe);
                code2 += "  get\n";
                return code2;
            }
            if (data.StartsWith("?event."))
            {
                return GenerateGetArgument("$00", data.Substring(7));
            }
            if (data == "?event")
                return "  push\t$00\n";

            if (data == "?activator")
            {
                if (FIsActivator)
                    return "  push\t$00\n";
                return $"  push\t{Activator}\n";
            }
            
            // In an activator handler the field comes from the current message and is cached;
            // otherwise it is read from the saved Activator message along the dotted path; 11 is
            // the length of "?activator.".
            if (data.StartsWith("?activator."))
            {
                string code;
                if (FIsActivator)
                {
                    code = GenerateGetArgument("$00", data.Substring(11));
                }
                else
                {
                    code = $"  push\t{Activator}\n";
                    code = code + GenerateGet(data.Substring(11), true);
                }
                return code;
            }

            if (data.IsLambda())
            {
                var fncall = H.ParseFunctionCall(data);
                if (fncall != null)
                {
                    switch (fncall.Function)
                    {
                        // The empty string is an extra operand, so the count is the argument count
                        // plus one.
                        case "A":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code += "  lds\t\"\"\n";
                                code += $"  add\t{fncall.Arguments.Count + 1}\n";
                                return code;
                            }
                        case "And":
                            return GenerateFunctionCall("and",fncall);
                        case "Mul":
                            return GenerateFunctionCall("mul",fncall);
                        case "C":
                            return GenerateFunctionCall("append",fncall);
                        case "Crypt":
                            return GenerateFunctionCall("crypt",fncall);
                        case "DateTimeToString":
                            return GenerateFunctionCall("dtts",fncall);
                        case "DateToBcd":
                            return GenerateFunctionCall("dtb",fncall);
                        case "TimeToBcd":
                            return GenerateFunctionCall("ttb",fncall);
                        case "DateTimeToBcd":
                            return GenerateFunctionCall("dttb",fncall);
                        case "Now":
                            return GenerateFunctionCall("now",fncall);

                        // Pushes the arguments in the order given, then one get.
                        case "F":
                            {
                                var code = "";
                                foreach (var n in fncall.Arguments)
                                    code = code + Convert(n);
                                code = code + "  get\n";
                                return code;
                            }
                        case "G":
                            {
                                var code = "";
                                foreach (var n in fncall.Arguments)
                                    code = code + Convert(n);
                                code = code + "  length\n";
                                return code;
                            }
                        // Pushes the step (second argument, default 1) and then the value, and
                        // adds them; E below subtracts the same way.
                        case "D":
                            {
                                var code = "";
                                if (fncall.Arguments.Count > 1)
                                    code = code + Convert(fncall.Arguments[1]);
                                else
                                    code = code + "  lds\t1\n";
                                code = code + Convert(fncall.Arguments[0]);
                                code = code + "  add\t2\n";
                                return code;
                            }
                        case "E":
                            {
                                var code = "";
                                if (fncall.Arguments.Count > 1)
                                    code = code + Convert(fncall.Arguments[1]);
                                else
                                    code = code + "  lds\t1\n";
                                code = code + Convert(fncall.Arguments[0]);
                                code = code + "  sub\t2\n";
                                return code;
                            }
                        // With two or three arguments each conversion is prepended, so the last
                        // argument runs first; with four, the code pushes the fourth, second and
                        // first arguments in that order.
                        case "H":
                            {
                                var code = "";
                                switch (fncall.Arguments.Count)
                                {
                                    case 2:
                                        foreach (var n in fncall.Arguments)
                                            code = Convert(n) + code;
                                        code = code + "  scall\tSystem.Vector.Copy\n";
                                        break;
                                    case 3:
                                        foreach (var n in fncall.Arguments)
                                            code = Convert(n) + code;
                                        code = code + "  scall\tSystem.Vector.Copy@1\n";
                                        break;
                                    case 4:
                                        code = Convert(fncall.Arguments[0]) + code;
                                        code = Convert(fncall.Arguments[1]) + code;
                                        code = Convert(fncall.Arguments[3]) + code;
                                        code = code + "  scall\tSystem.Vector.Shrink\n";
                                        break;
                                }
                                return code;
                            }
                        case "I":
                            {
                                var code = "";
                                switch (fncall.Arguments.Count)
                                {
                                    // Two arguments divide, with the second pushed first; three
                                    // arguments call Substring@1 with the arguments in reverse
                                    // order.
                                    case 2:
                                        code = Convert(fncall.Arguments[1]);
                                        code = code + Convert(fncall.Arguments[0]);
                                        code = code + "  div\t2\n";
                                        break;
                                    case 3:
                                        foreach (var n in fncall.Arguments)
                                            code = Convert(n) + code;
                                        code = code + "  scall\tSystem.String.Substring@1\n";
                                        break;
                                }
                                return code;
                            }
                        case "J":
                            return GenerateFunctionCall("append",fncall);
                        case "K":
                            return GenerateFunctionCall("tobytes",fncall);
                        case "L":
                            return GenerateOneOfCheck(fncall.Arguments);
                        // Two arguments are one range, four arguments are two ranges joined by OR;
                        // any other count falls through to the lambdaM! text below.
                        case "M":
                            {
                                if (fncall.Arguments.Count == 2)
                                {
                                    var register = "";
                                    return GenerateRangeCheck(fncall.Arguments[0],fncall.Arguments[1],ref register);
                                }
                                if (fncall.Arguments.Count == 4)
                                {
                                    return GenerateRangeCheck(fncall.Arguments[0],fncall.Arguments[1],fncall.Arguments[2],fncall.Arguments[3]);
                                }
                                break;
                            }
                        case "O":
                            return GenerateFunctionCall("tostring",fncall);
                        // Used as an expected value: the tested value is masked by the bit from
                        // MakeMask, and 0 or the mask is pushed so the caller's eq 2 tests the
                        // bit. For example Q(3,1) emits lds 4, and 2, lds 4.
                        case "Q":
                            {
                                var code = "";
                                string msk = MakeMask(fncall.Arguments[0]);
                                code = code + $"  lds\t{msk}\n";
                                code = code + "  and\t2\n";
                                if (fncall.Arguments[1] == "0")
                                    code = code + "  lds\t0\n";
                                else
                                    code = code + $"  lds\t{msk}\n";
                                return code;
                            }
                        // startswith is followed by true so that the caller's eq 2 passes when the
                        // prefix matches; w below does the same with endswith.
                        case "R":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + "  startswith\t\n";
                                code = code + "  lds\ttrue\n";
                                return code;
                            }
                        case "S":
                            return GenerateFunctionCall("mod",fncall);
                        case "T":
                            return GenerateFunctionCall("tohex",fncall);
                        case "U":
                            {
                                var code = Convert(fncall.Arguments[0]);
                                code = code + "  toint\n";
                                return code;
                            }
                        case "Y":
                            return GenerateFunctionCall("lhs",fncall);
                        case "Z":
                            return GenerateFunctionCall("rhs",fncall);
                        // With one argument, a default of 1 is pushed before it.
                        case "V":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                if (fncall.Arguments.Count == 1)
                                    code = "  lds\t1\n" + code;
                                code = code + "  event\n";
                                return code;
                            }
                        // Anything other than W(separator) produces no code at all.
                        case "W":
                            if (fncall.Arguments.Count == 1 && fncall.Arguments[0] == "separator")
                                return $"  lds\t\"{Platform.Separator}\"\n";
                            return "";
                        // The digit count for tobcd is the second argument as written, or 6 when
                        // it is missing.
                        case "e":
                            {
                                var code = Convert(fncall.Arguments[0]);
                                if (fncall.Arguments.Count > 1)
                                    code = code + $"  tobcd\t{fncall.Arguments[1]}\n";
                                else
                                    code = code + "  tobcd\t6\n";
                                return code;
                            }
                        case "c":
                            {
                                var code = Convert(fncall.Arguments[0]);
                                code = code + "  not\n";
                                return code;
                            }
                        case "d":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + "  scall\tSystem.Emv.BcdToInt\n";
                                return code;
                            }
                        // Two arguments transform by a DFS table index; three arguments convert
                        // the third through a mapping index from the first two. h below builds
                        // recognize and invert the same way.
                        case "g":
                            if (fncall.Arguments.Count == 2)
                            {
                                var code = Convert(fncall.Arguments[0]) + Convert(fncall.Arguments[1]);
                                var idx = QueryDfsId(fncall.Arguments[0]);
                                code = code + $"  transform\t{idx}\n";
                                return code;
                            }
                            if (fncall.Arguments.Count == 3)
                            {
                                var code = Convert(fncall.Arguments[2]);
                                var idx = QueryMappingId(fncall.Arguments[0], fncall.Arguments[1]);
                                code = code + $"  convert\t{idx}\n";
                                return code;
                            }
                            break;
                        case "h":
                            if (fncall.Arguments.Count == 2)
                            {
                                var code = Convert(fncall.Arguments[0]) + Convert(fncall.Arguments[1]);
                                var idx = QueryDfsId(fncall.Arguments[0]);
                                code = code + $"  recognize\t{idx}\n";
                                return code;
                            }
                            if (fncall.Arguments.Count == 3)
                            {
                                var code = Convert(fncall.Arguments[2]);
                                var idx = QueryMappingId(fncall.Arguments[0], fncall.Arguments[1]);
                                code = code + $"  invert\t{idx}\n";
                                return code;
                            }
                            break;
                        case "l":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + "  scall\tSystem.Emv.GetPanCrc\n";
                                return code;
                            }
                        case "m":
                            return GenerateFunctionCall("mul",fncall);

                        // Each argument must be written as key=value; pairs are emitted from last
                        // to first, value before key, and toarray takes twice the pair count, e.g.
                        // 3 pairs give toarray 6.
                        case "n":
                            {
                                var code = "";
                                for (var i = fncall.Arguments.Count - 1; i >= 0; i--)
                                {
                                    var item = fncall.Arguments[i];
                                    var p = item.IndexOf("=", StringComparison.Ordinal);
                                    var k = item.Substring(0, p).Trim();
                                    var v = item.Substring(p + 1).Trim();
                                    code += ConvertMakeByteVectorMapItem(k,v);
                                }
                                code = code + $"  toarray\t{fncall.Arguments.Count * 2}\n";
                                return code;
                            }
                        case "o":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + $"  toarray\t{fncall.Arguments.Count}\n";
                                return code;
                            }
                        case "u":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + "  reflect\tenumitem\n";
                                return code;
                            }
                        case "v":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + "  bcdtostring\t\n";
                                return code;
                            }
                        case "w":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + "  endswith\t\n";
                                code = code + "  lds\ttrue\n";
                                return code;
                            }
                        case "ToInt8":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + $"  toint8\t{fncall.Arguments.Count}\n";
                                return code;
                            }
                        case "ToInt16":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + $"  toint16\t{fncall.Arguments.Count}\n";
                                return code;
                            }
                        case "ToInt32":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + $"  toint32\t{fncall.Arguments.Count}\n";
                                return code;
                            }
                        case "ToInt64":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + $"  toint64\t{fncall.Arguments.Count}\n";
                                return code;
                            }
                        case "Rand":
                            {
                                var code = EvalArguments(fncall.Arguments);
                                code = code + "  rand\t\n";
                                return code;
                            }
                        // Names starting with System. become system calls, names with a dot are
                        // called as written, and bare names are called inside the handler's
                        // machine namespace.
                        default:
                            {
                                var code = EvalArguments(fncall.Arguments);
                                if (fncall.Function.StartsWith("System."))
                                    code = code + $"  scall\t{fncall.Function}\n";
                                else
                                    //The dot is now the namespace separator, 
                                    if (fncall.Function.IndexOf(".") > 0)
                                        code = code + $"  call\t{fncall.Function}\n";
                                    else
                                        code = code + $"  call\t{FMachineNamespace}.{fncall.Function}\n";
                                return code;
                            }
                    }
                    // A lambda whose case broke out without returning yields marker text naming
                    // the function, not an exception.
                    return $"lambda{fncall.Function}!\n";
                }
                return "lambda!\n";
            }

            return $"  lds\t{data}\n";
        }

        /// <summary>
        /// Pushes the arguments with the first on top, then emits the operation with the argument
        /// count, e.g. mul 2 for two factors.
        /// </summary>
        private static string GenerateFunctionCall (string func,FunctionCall fcall)
        {
            var code = EvalArguments(fcall.Arguments);
            code += $"  {func}\t{fcall.Arguments.Count}\n";
            return code;
        }

        /// <summary>
        /// Emits the value and then the key for one map entry; keys are quoted unless already
        /// strings, and a bracketed value is unwrapped, quoted unless it is an expression or starts
        /// with $, and followed by append 1.
        /// </summary>
        private static string ConvertMakeByteVectorMapItem(string key,string val)
        {
            var code = "";

            if (!key.IsString())
                key = $"\"{key}\"";

            if (val.StartsWith("[") && val.EndsWith("]"))
            {
                val = val.Substring(1,val.Length-2);
                if (!val.IsExpression() && !val.StartsWith("$"))
                    val = $"\"{val}\"";
                code += Convert(val);
                code += $"  append\t1\n";
            }
            else
                code += Convert(val);

            code += Convert(key);

            return code;
        }

        /// <summary>
        /// Maps bit numbers 1 to 8 to their single-bit masks, e.g. 4 gives 8; any other input gives
        /// 0.
        /// </summary>
        static string MakeMask(string bit)
        {
            switch (bit)
            {
                case "1":
                    return "1";
                case "2":
                    return "2";
                case "3":
                    return "4";
                case "4":
                    return "8";
                case "5":
                    return "16";
                case "6":
                    return "32";
                case "7":
                    return "64";
                case "8":
                    return "128";
            }
            return "0";
        }

        /// <summary>
        /// Handles index text of the form a-b or a+b, with minus checked first, against the
        /// collection that is already on the stack. The collection is parked in slot $FCounter, the
        /// right operand is pushed, and the left side is rebuilt from the collection, e.g. Length-1
        /// gives the length minus one. Text without an operator is loaded as it is.
        /// </summary>
        private static string GenerateExpression(string idx)
        {
            var code = "";
            if (idx.Contains("-"))
            {
                var p = idx.IndexOf("-", StringComparison.InvariantCulture);
                var e1 = idx.Substring(0, p);
                // FCounter is not incremented here, so the parked slot is only used until the next
                // allocation takes the same number.
                code = code + $"  peek\t${FCounter:D2}\n";
                code = code + Convert(idx.Substring(p + 1));
                code = code + $"  push\t${FCounter:D2}\n";
                if (e1 == "Length")
                {
                    code = code + "  length\n";
                }
                else
                {
                    code = code + Convert(e1);
                    code = code + "  get\n";
                }
                code = code + "  sub\t2\n";
            }
            else if (idx.Contains("+"))
            {
                var p = idx.IndexOf("+", StringComparison.InvariantCulture);
                var e1 = idx.Substring(0, p);
                code = code + $"  peek\t${FCounter:D2}\n";
                code = code + Convert(idx.Substring(p + 1));
                code = code + $"  push\t${FCounter:D2}\n";
                if (e1 == "Length")
                {
                    code = code + "  length\n";
                }
                else
                {
                    code = code + Convert(e1);
                    code = code + "  get\n";
                }
                code = code + "  add\t2\n";
            }
            else
                code = code + $"  lds\t{idx}\n";
            return code;
        }

        public static bool HasTransformIndex()
        {
            return FMappings.Count > 0;
        }

        public static bool HasDfsIndex()
        {
            return FDfs.Count > 0;
        }

        /// <summary>
        /// Pops the tested value into a slot and compares it with each candidate; the first match
        /// jumps to the true label, otherwise False is loaded. For example, starting at label 0
        /// with three candidates, the true label is lO03, the end label is lO04, and the counter
        /// moves on to 5.
        /// </summary>
        private static string GenerateOneOfCheck (IList<string> values)
        {
            var code = $"  pop\t${FCounter:D2}\n";
            var prev = FOneOfLabels;
            foreach (var cc in values)
            {
                code += $"lO{FOneOfLabels:D2}:\n";
                code += $"  push\t${FCounter:D2}\n";
                code += Convert(cc);
                code += "  eq\t2\n";
                // After the loop FOneOfLabels equals prev plus the candidate count, so this target
                // is exactly the True label emitted below.
                code += $"  cjump\tlO{prev + values.Count:D2}\n";
                FOneOfLabels++;
            }

            code += $"  lds\tFalse\n";
            code += $"  jump\tlO{FOneOfLabels + 1:D2}\n";
            code += $"lO{FOneOfLabels:D2}:\n";
            code += $"  lds\tTrue\n";
            code += $"lO{FOneOfLabels + 1:D2}:\n";

            FOneOfLabels += 2;
            FCounter++;

            return code;
        }

        /// <summary>
        /// Evaluates the first range; if it holds, cjump goes to the label that loads true,
        /// otherwise the second range's result stays on the stack and the jump skips that label, so
        /// the result is the OR of the two ranges.
        /// </summary>
        private static string GenerateRangeCheck (string l1,string u1,string l2,string u2)
        {
            // The checked value is kept in a register, since each range reads it again.
            var register = $"{FCounter:D2}";
            FCounter++;
            var code = $"  pop\t${register}\n" + GenerateRangeCheck(l1,u1,ref register);

            code += $"  cjump\tlrs{FRangeCheckLabels:D2}\n";

            code += GenerateRangeCheck(l2,u2,ref register);

            code += $"  jump\tlrs{FRangeCheckLabels + 1:D2}\n";

            code += $"lrs{FRangeCheckLabels:D2}:\n";
            code += $"  lds\ttrue\n";
            code += $"lrs{FRangeCheckLabels + 1:D2}:\n";

            FRangeCheckLabels += 2;

            return code;
        }

        /// <summary>
        /// A lower bound starts with [ (inclusive) or ( (exclusive) and an upper bound ends with ]
        /// or ). An open end is written "..". When register is empty the value is expected on the
        /// stack, and a register is allocated only if the value must be read twice.
        /// </summary>
        private static string GenerateRangeCheck (string l, string u, ref string register)
        {
            var code = "";


            // First case - just check if value is greater than the lower limit
            if (u == "..)" || u == "..]")
            {
                // Lower bound only: e.g. "[5" with "..)" pushes the value and 5, then ge.
                if (!string.IsNullOrEmpty(register))
                {
                    code += $"  push\t${register}\n";
                }
                code += Convert(l.Substring(1));
                if (l.StartsWith("["))
                {
                    code += "  ge\n";
                }
                else
                {
                    code += "  gr\n";
                }
            }
            else
            {
                // Second case - check if value is both greater than the lower limit and less than the upper limit
                var need_mul = false;
                // Both bounds: e.g. "[1" and "10)" emit peek into a new slot, lds 1, ge, push the
                // slot, lds 10, ls, then mul 2.
                if (l != "(.." && l != "[..")
                {
                    need_mul = true;
                    if (string.IsNullOrEmpty(register))
                    {
                        register = $"{FCounter:D2}";
                        FCounter++;
                        code += $"  peek\t${register}\n";
                    }
                    else
                        code += $"  push\t${register}\n";
                    code += Convert(l.Substring(1));
                    if (l.StartsWith("["))
                    {
                        code += "  ge\n";
                    }
                    else
                    {
                        code += "  gr\n";
                    }
                    code += $"  push\t${register}\n";
                }
                else
                {
                    // performance optimization - use register instead of stack
                    if (!string.IsNullOrEmpty(register))
                    {
                        code += $"  push\t${register}\n";
                    }
                }
                code += Convert(u.Substring(0, u.Length - 1));
                if (u.EndsWith("]"))
                {
                    code += "  le\n";
                }
                else
                {
                    code += "  ls\n";
                }
                // Multiplying the two comparison results joins them as an AND.
                if (need_mul) code += "  mul\t2\n";
            }
            return code;
        }

        /// <summary>
        /// Pads the index to at least two digits, e.g. index 7 gives #07; larger indexes keep all
        /// their digits.
        /// </summary>
        private static string ConvertRegisterName(string data)
        {
            var index = Distributor.GetRegisterIndex(data);
            return "#" + index.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// Anything that is not an ?activator field, an index access, a register or a lambda counts
        /// as constant, so InsertSendTo emits no set code for it.
        /// </summary>
        public static bool IsConstant(string value)
        {
            if (value.StartsWith("?activator.")) return false;
            if (value.IsIndexAccessExpression()) return false; 
            if (value.IsRegister()) return false;
            if (value.IsLambda()) return false;
            return true;
        }
    }
}
