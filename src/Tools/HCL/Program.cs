/*
 * Converts one machine directory: copies its .utx sources into the object directory, parses
 * handlers.utx into a MetaTextLine tree and runs a long, fixed sequence of rewrite passes over it,
 * calling FixParents after most passes that restructure nodes. It then renames local and global
 * variables, giving the most used globals registers from a RegisterDistributor, and optimizes
 * handlers against the machine configuration. When assembly generation is on, each handler becomes
 * hasm text through HNextGenerator and its body is replaced by a code offset. Steps share state
 * through static fields such as FVariables, FCounter, FHandlers and FUseRegisters, so the order of
 * calls in Convert matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Zalnovel.Ai;
using Zalnovel.Core;
using Zalnovel.Diagnostics;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;

namespace Zalnovel.Tools.HCL {
    public partial class Program {
        /// <summary>
        /// Set during Convert after meta-variable processing and read later when the transform and
        /// DFS index files are written.
        /// </summary>
        static string FMachineName;
        /// <summary>
        /// Replaced on each Convert call, so register assignments never carry over from one machine
        /// to the next.
        /// </summary>
        static RegisterDistributor FDistributor;
        /// <summary>
        /// Turned off while each section's variables are first renamed and back on before global
        /// counting and register introduction; the renaming callbacks read it.
        /// </summary>
        static bool FUseRegisters;
        static string FToolchainRoot;

        /// <summary>
        /// Hands f to InvokeOnNodes of every top-level section except the one keyed "&lt;root&gt;".
        /// </summary>
        static void RunOnAllHandlers(MetaTextLine handlers, Action<MetaTextLine> f) {
            foreach (var key in handlers.Nodes) {
                if (key.Key == "<root>") {
                    continue;
                }
                key.InvokeOnNodes(f);
            }
        }

        /// <summary>
        /// Works in two phases: it first collects every child of each non-"&lt;root&gt;" section
        /// that matches predicate, logging title and key, and only then runs transformator on the
        /// collected nodes. The transformator therefore never runs while the section lists are
        /// being enumerated. It returns the sum of the transformator results, which callers treat
        /// as a change count; for three matches returning 1, 0 and 2 the result is 3.
        /// </summary>
        static int RunOnAllHandlers(MetaTextLine handlers, string title, Func<MetaTextLine, bool> predicate, Func<MetaTextLine, int> transformator) {
            var list = new List<MetaTextLine>();
            foreach (var key in handlers.Nodes) {
                if (key.Key == "<root>") {
                    continue;
                }
                foreach (var machine in key.Nodes) {
                    if (predicate(machine)) {
                        Console.WriteLine("[AI] {0} : {1}", title, machine.Key);
                        list.Add(machine);
                    }
                }
            }
            var n = 0;
            foreach (var machine in list) {
                n += transformator(machine);
            }
            return n;
        }

        /// <summary>
        /// bSmallOptimization skips usage-based register assignment for globals, and bGenerateAsm
        /// turns on hasm generation, which the machine section can also force on.
        /// </summary>
        static void Convert(string root, string output, string obj, bool bSmallOptimization, bool bGenerateAsm) {
            foreach (var file in Directory.GetFiles(root, "*.utx")) {
                // A locked file gets exactly one retry after a one second pause; a second
                // IOException is not caught and ends the conversion.
                try {
                    LongFile.Copy(file, obj + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
                }
                catch (IOException e) {
                    Console.WriteLine("[FATAL] " + e);
                    Console.WriteLine("[HCL] Ожидаем 1 секунду и повторяем попытку");
                    Thread.Sleep(1000);
                    LongFile.Copy(file, obj + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
                }
            }
            var handlers = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "handlers.utx", null);
            // Nothing beyond the copied sources is written when handlers.utx cannot be parsed.
            if (handlers == null) {
                return;
            }
            // The machine name is the last component of root, so ".../machines/Foo" gives "Foo";
            // it is used to find the machine section and to name the configuration file.
            var machineName = Path.GetFileName(root);
            Console.WriteLine($"[HCL] Machine {machineName}");
            HNextGenerator.Platform = new TargetPlatform();
            HNextGenerator.Platform.Detect(root, machineName);
            // references is the "references" directory two levels above root; it is passed to
            // compilation and checked later for system.def.
            var references = root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." +
                Path.DirectorySeparatorChar + "references";
            if (!bGenerateAsm) {
                // The section is looked up by machine name, falling back to the second top-level
                // node when there is more than one. A KeyValue of "1" on that section forces
                // assembly generation even when the caller did not request it.
                var machineSection = handlers.QueryNode(machineName) ?? (handlers.Nodes.Count > 1 ? handlers.Nodes[1] : null);
                if (machineSection != null && machineSection.KeyValue == "1") {
                    bGenerateAsm = true;
                }
            }
            FDistributor = new RegisterDistributor(bGenerateAsm ? 1 : 0);
            if (bGenerateAsm) {
                // Must run before any hasm is produced because it fills FAsmFiles with the
                // compiled CodeBase files that are assembled later.
                CompileHNextCode(root, obj, machineName, references);
            }
            LoadGlobalVariables(root);
            FixMultilineLambdaSelector(handlers);
            ExpandTryExcept(root, handlers);
            LoadDsl(root);
            // The loop runs only if FChanged is already true on entry; each round clears it first
            // and repeats while raise removal or the DSL, set-to or call expansions set it again.
            while (FChanged) {
                FChanged = false;
                handlers.InvokeOnNodes(RemoveRaise);
                ExpandDslTemplates(handlers);
                FixParents(handlers);
                ExpandSetTo(handlers);
                FixParents(handlers);
                ExpandCall(root, handlers);
                FixParents(handlers);
            }
            // One more set-to and call expansion always runs after the loop, even if the loop
            // never ran.
            ExpandSetTo(handlers);
            FixParents(handlers);
            ExpandCall(root, handlers);
            FixParents(handlers);
            ExpandAnswer(handlers);
            Console.WriteLine("[AI] Применение правил трансформации");
            var n = FTransformator.Fire(handlers);
            Console.WriteLine("[AI] Сработало правил: {0}", n);
            FixParents(handlers);
            ProcessMetaVariables(handlers, machineName);
            FMachineName = machineName;
            ProcessInterpolatedStrings(handlers);
            // FCounter is shared by several passes, so it is reset here to start fresh numbering
            // for ExpandOn.
            FCounter = 0;
            ExpandOn(handlers);
            FixParents(handlers);
            ExpandAsync(handlers);
            FixParents(handlers);
            ExpandAwait(handlers);
            FixParents(handlers);
            UpdateStartSection(handlers);
            ExpandSetTo(handlers);
            FixParents(handlers);
            TryMinimizeSetSections(handlers);
            FixParents(handlers);
            RemoveRedundandCalculations(handlers);
            FixParents(handlers);
            UpdateStepNumbers(handlers);
            ExpandSetTo(handlers);
            CollapseSend(handlers);
            MinimizeCalculations(handlers);
            FixParents(handlers);
            UpdateLambdas(handlers);
            FixParents(handlers);
            ExpandStoreSections(handlers);
            FixParents(handlers);
            OptimizeEventUsage(handlers);
            RemoveEventVariable(handlers);
            FixParents(handlers);
            MinimizeSetSections(handlers);
            FixParents(handlers);
            RemoveUnusedLocalVariables(handlers);
            FixParents(handlers);
            EvaluateStaticLambdas(handlers);
            FixParents(handlers);
            FixLength(handlers);
            foreach (var key in handlers.Nodes) {
                if (key.Key == "<root>") {
                    continue;
                }
                foreach (var node in key.Nodes) {
                    SimplifyActivatorUsage(node);
                    SimplifyActivatorUsageInSendRaise(node);
                    // ExpandStore runs only for handlers whose KeyValue is "1" or empty; other
                    // handlers keep their store sections as they are.
                    if (node.KeyValue == "1" || string.IsNullOrEmpty(node.KeyValue)) {
                        ExpandStore(node);
                    }
                }
            }
            FixParents(handlers);
            // Ends up as the last non-"<root>" section processed by the loop below; it stays null
            // when there is no such section, which is why later uses go through "?.".
            MetaTextLine main = null;
            foreach (var key in handlers.Nodes) {
                if (key.Key == "<root>") {
                    continue;
                }
                FUseRegisters = false;
                main = key;
                // In this first pass FVariables is cleared only once per section, so names
                // accumulate across handlers; every handler is also indexed in FHandlers and
                // marked "1".
                FVariables.Clear();
                foreach (var node in key.Nodes) {
                    FHandlers.Add(node.Key, node);
                    FCounter = 0;
                    RefreshLocalVariableNames(node, UpdateVariable);
                    node.KeyValue = "1";
                }
                // Second pass renames again, this time with FVariables and FCounter reset for each
                // handler independently.
                foreach (var node in key.Nodes) {
                    FVariables.Clear();
                    FCounter = 0;
                    RefreshLocalVariableNames(node, UpdateVariable);
                }
                FUseRegisters = true;
                FixParents(handlers);
                // Self and the state timeout variable are removed from the global tables so they
                // are never counted or given a register.
                FGlobalVariables.Remove("Self");
                FGlobalVariables.Remove("<$StateTimeOut>");
                FGlobalVariablesUsage.Remove("<$StateTimeOut>");
                key.InvokeOnNodes(CountGlobalVariables);
                FVariables.Clear();
                if (!bSmallOptimization) {
                    // Sorting ascending by usage and dropping from the front keeps the most used
                    // globals. For usages a:2, b:9, c:5 with MaxAvailable 2, the order a, c, b
                    // loses a, so c and b get registers.
                    var ls = FGlobalVariablesUsage.ToList();
                    ls.Sort((firstPair, nextPair) => firstPair.Value.CompareTo(nextPair.Value));
                    while (ls.Count > FDistributor.MaxAvailable) {
                        ls.RemoveAt(0);
                    }
                    foreach (var x in ls) {
                        FDistributor.Assign(x.Key);
                    }
                    FDistributor.Export(FVariables);
                } else {
                    FDistributor.Export(FVariables);
                }
                // Each key is removed before Add so Add cannot fail on a duplicate; both spellings
                // of the state timeout then map to "$%".
                FVariables.Remove("<$StateTimeOut>");
                FVariables.Remove("$StateTimeOut");
                FVariables.Add("<$StateTimeOut>", "$%");
                FVariables.Add("$StateTimeOut", "$%");
                // FUsedRegisters keeps this section's count for later local numbering, while
                // FMaxUsedRegister keeps the largest across all sections.
                FUsedRegisters = FDistributor.MaxUsedRegister;
                FMaxUsedRegister = Math.Max(FMaxUsedRegister, FDistributor.MaxUsedRegister);
                key.InvokeOnNodes(OptimizeGlobalVariables);
                RewriteModuleUtx(root, obj, FindGoal(root));
            }
            if (bGenerateAsm) {
                Console.WriteLine("[HCL] Подготовка к генерации кода");
                RunOnAllHandlers(handlers, MarkActivators);
            }
            // When this configuration file is missing, the whole optimization and code replacement
            // block is skipped and only handlers.utx, plus module output in asm mode, is written.
            var cfgFile = root + Path.DirectorySeparatorChar + machineName + ".utx";
            if (File.Exists(cfgFile)) {
                var machineCfg = MetaTextParser.ParseFile(cfgFile, null);
                var machine = ValidateHandlersUsage(machineCfg);
                // Handlers collected in FHandlersToDelete are removed again after each
                // optimization stage, since later stages can add more.
                main?.RemoveNodes(FHandlersToDelete);
                RemoveActivatorSourceId(handlers);
                FixParents(handlers);
                // Optimization is repeated until a round reports no changes, with a forced
                // collection between rounds.
                while (RunOptimization(handlers, main, machine, bSmallOptimization) > 0) {
                    GC.Collect();
                }
                main?.RemoveNodes(FHandlersToDelete);
                if (bGenerateAsm) {
                    int n2;
                    // The outer loop repeats while receive removal or the first optimization round
                    // changed something; each pass also drives the general and HNext optimizations
                    // to their own fixed points.
                    do {
                        n2 =
                            RunOnAllHandlers(handlers, "Подготовка к преобразованию в байт-код", CanRemoveReceiveSections,
                                h => RemoveReceive(h, main, machine));
                        n2 += RunOptimization(handlers, main, machine, bSmallOptimization);
                        FixParents(machine);
                        while (RunOptimization(handlers, main, machine, bSmallOptimization) > 0) {
                            GC.Collect();
                        }
                        while (RunHNextOptimization(handlers, main, machine) > 0) {
                            GC.Collect();
                        }
                    } while (n2 > 0);
                    main?.RemoveNodes(FHandlersToDelete);
                }
                foreach (var key in handlers.Nodes) {
                    if (key.Key == "<root>") {
                        continue;
                    }
                    Console.WriteLine("[AI] Оптимизация обработчиков");
                    n = FOptimizer.Fire(key.Nodes);
                    Console.WriteLine("[AI] Сработало правил: {0}", n);
                    CalculateHandlerTypes(key, machine, bGenerateAsm);
                }
                FixParents(machine);
                // Rebuilt here because handlers were removed since the index was first filled.
                MakeHandlersIndex(main);
                RewriteStateMachine(machine);
                if (main != null) {
                    FUseRegisters = true;
                    FMaxLocalVariableIndex = FDistributor.MaxAvailable;
                    FVariables.Clear();
                    // Local registers start just below the section's used-register count, so with
                    // FUsedRegisters 4 counting resumes from 3, presumably above the globals'
                    // registers.
                    FCounter = FUsedRegisters - 1;
                    var counter = FCounter;
                    foreach (var handler in main.Nodes) {
                        // Monolithic activator handlers are renamed on their own with a fresh
                        // FVariables, while terminal handlers use their dedicated renaming.
                        if (IsActivatorCode(handler.KeyValue) && IsMonoliteHandler(handler.Key, machine)) {
                            FVariables.Clear();
                            FCounter = counter;
                            RefreshLocalVariableNames(handler, IntroduceRegisters);
                        } else if (IsTerminalHandler(handler.Key, machine)) {
                            UpdateLocalVariableNamesInTerminalHandler(handler);
                        }
                    }
                    FCounter = counter;
                    FVariables.Clear();
                    FixParents(machine);
                    FixParents(handlers);
                    // All handlers in a chain share one FVariables and FCounter, so a variable
                    // keeps the same register along the chain. Monolithic activators are skipped
                    // because they were renamed above, and a chain entry without a handler is
                    // logged but does not stop the run.
                    var chains = ConstructHandlerChains(main, machine);
                    foreach (var chain in chains) {
                        FCounter = counter;
                        FVariables.Clear();
                        foreach (var node in chain) {
                            var handler = main.QueryNode(node);
                            if (handler != null) {
                                if (!IsActivatorCode(handler.KeyValue) || !IsMonoliteHandler(handler.Key, machine)) {
                                    RefreshLocalVariableNames(handler, IntroduceRegisters);
                                }
                            } else {
                                Console.WriteLine($"[FATAL] Handler corruption {node}");
                            }
                        }
                    }
                    // Without asm output, names are shortened instead; FCounter is reset once, so
                    // numbering runs on across all handlers.
                    if (!bGenerateAsm) {
                        FCounter = 0;
                        foreach (var handler in main.Nodes) {
                            RefreshLocalVariableNames(handler, MinimizeVariableNames);
                        }
                    }
                    main.InvokeOnNodes(OptimizeForms);
                }
                FixLengthOnRegister(handlers);
                FixParents(machine);
                // The handler index and state machine are rebuilt again because renaming and form
                // optimization changed the handlers.
                MakeHandlersIndex(main);
                RewriteStateMachine(machine);
                if (bGenerateAsm) {
                    RunOnAllHandlers(handlers, BuildUnifiedStore);
                    // When a register is still free, Self is moved into the next one; with
                    // FMaxUsedRegister 5 and 8 available, Self is renamed to register 6.
                    if (FMaxUsedRegister < FDistributor.MaxAvailable) {
                        FVariables.Clear();
                        FMaxUsedRegister++;
                        FVariables.Add(H.Registers.Self, FDistributor.GetRegister(FMaxUsedRegister));
                        RunOnAllHandlers(handlers, RenameVariables);
                    }
                    // Formats register numbers with two digits, so 6 becomes "#06"; the load
                    // function pops into that register and Activator takes the following number.
                    var text = $"function HlrUnitLoad\n  pop\t#{FMaxUsedRegister:D2}\n  end\n";
                    var hNextGenerator = new HNextGenerator();
                    HNextGenerator.Self = $"#{FMaxUsedRegister:D2}";
                    HNextGenerator.Activator = $"#{FMaxUsedRegister + 1:D2}";
                    HNextGenerator.Distributor = FDistributor;
                    if (FNeedRegisterForActivator) {
                        FMaxUsedRegister++;
                    }
                    // Handlers whose generated code matches an earlier handler's are not emitted
                    // again; duplicates maps them to that earlier handler so they can reuse its
                    // code offset below.
                    var handlerByCode = new Dictionary<string, string>();
                    var duplicates = new Dictionary<string, string>();
                    foreach (var handler in main.Nodes) {
                        var code = hNextGenerator.ConvertHandler(handler);
                        if (handlerByCode.TryGetValue(code, out var sameAsHandler)) {
                            duplicates.Add(handler.Key, sameAsHandler);
                            continue;
                        }
                        text += "function " + handler.Key + "\n";
                        text += code;
                        handlerByCode.Add(code, handler.Key);
                    }
                    handlerByCode.Clear();
                    File.WriteAllText(obj + Path.DirectorySeparatorChar + "handlers.hasm", text);
                    // The messages definition is written as Windows-1251 text and then turned into
                    // messages.segment.
                    File.WriteAllText(obj + Path.DirectorySeparatorChar + "messages.hdef", hNextGenerator.GetMessagesSegment(), Encoding.GetEncoding(1251));
                    GenerateMessagesSegment(obj + Path.DirectorySeparatorChar + "messages.hdef",
                        obj + Path.DirectorySeparatorChar + "messages.segment");
                    // handlers.hasm goes first in FAsmFiles so it precedes the compiled CodeBase
                    // files; handlers.htx keeps the tree as it stands before bodies are replaced
                    // by offsets.
                    FAsmFiles.Insert(0, obj + Path.DirectorySeparatorChar + "handlers.hasm");
                    LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + "handlers.htx",
                        Encoding.GetEncoding(1251).GetBytes(handlers.Serialize("").TrimStart()));
                    var systemDef = references + Path.DirectorySeparatorChar + "system.def";
                    if (File.Exists(systemDef)) {
                        FAsmFiles.Add(systemDef);
                    }
                    GenerateCodeSegment(FAsmFiles, obj + Path.DirectorySeparatorChar);
                    // The list is cleared after assembling, so the assembly step at the end runs
                    // only for files added later, such as when this block was skipped.
                    FAsmFiles.Clear();
                    if (HNextGenerator.HasTransformIndex()) {
                        LongFile.WriteAllText(obj + Path.DirectorySeparatorChar + "transform.index.utx",
                            HNextGenerator.GetTransformIndex(FMachineName), Encoding.GetEncoding(1251));
                    }
                    if (HNextGenerator.HasDfsIndex()) {
                        LongFile.WriteAllText(obj + Path.DirectorySeparatorChar + "dfs.index.htx", HNextGenerator.GetDfsIndex(FMachineName),
                            Encoding.GetEncoding(1251));
                    }
                    // For every handler, including duplicates via the earlier handler's key, an
                    // entry in code.def replaces the body with a single child "0" holding the code
                    // offset.
                    var tree = MetaTextParser.ParseFile(obj + Path.DirectorySeparatorChar + "code.def", Terminator.Instance);
                    foreach (var handler in main.Nodes) {
                        if (!duplicates.TryGetValue(handler.Key, out var value)) {
                            value = handler.Key;
                        }
                        var codeOffset = tree.QueryNode(value);
                        if (codeOffset != null) {
                            handler.Nodes.Clear();
                            handler.AddChildren("0", codeOffset.KeyValue);
                        }
                    }
                    var options = machine.QueryNode("Options");
                    options.KeyValue = "1";
                    // Registers records FMaxUsedRegister + 1 and Options is set to "1" in the
                    // machine configuration.
                    options.AddChildren("Registers", FMaxUsedRegister + 1);
                }
                var machineText = machineCfg.Serialize("").TrimStart();
                LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + machineName + ".utx",
                    Encoding.GetEncoding(1251).GetBytes(machineText));
            }
            var serialized = handlers.Serialize("").TrimStart();
            LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + "handlers.utx",
                Encoding.GetEncoding(1251).GetBytes(serialized));
            // The DFS file begins with a "<root>: Kernel/DFS/<machine>" line followed by the
            // serialized transforms.
            if (FHclMappings.NodesCount > 0) {
                serialized = "<root>: Kernel/DFS/" + machineName + Environment.NewLine +
                    FHclTransforms.Serialize("").TrimStart();
                LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + "hcl.dfs.utx", Encoding.GetEncoding(1251).GetBytes(serialized));
            }
            if (bGenerateAsm) {
                if (FAsmFiles.Count > 0) {
                    GenerateCodeSegment(FAsmFiles, obj + Path.DirectorySeparatorChar);
                    // The produced code.def is also copied to include/system.def two levels above
                    // root.
                    if (File.Exists(obj + Path.DirectorySeparatorChar + "code.def")) {
                        LongFile.Copy(obj + Path.DirectorySeparatorChar + "code.def",
                            root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar +
                            "include" + Path.DirectorySeparatorChar + "system.def", true);
                    }
                }
                // Adds a Segments node holding only those of the Code, Data and Messages segments
                // that are non-empty, and drops CodeBase from the written module.
                var module = MetaTextParser.ParseFile(obj + Path.DirectorySeparatorChar + "module.utx", Terminator.Instance);
                var moduleMachine = module.QueryNode(machineName);
                if (moduleMachine != null) {
                    var segments = moduleMachine.AddChildren("Segments", "");
                    var codeSegment = LoadSegment(obj + Path.DirectorySeparatorChar + "code.segment");
                    var dataSegment = LoadSegment(obj + Path.DirectorySeparatorChar + "data.segment");
                    var messagesSegment = LoadSegment(obj + Path.DirectorySeparatorChar + "messages.segment");
                    if (!string.IsNullOrEmpty(codeSegment)) {
                        segments.AddChildren("Code", codeSegment);
                    }
                    if (!string.IsNullOrEmpty(dataSegment)) {
                        segments.AddChildren("Data", dataSegment);
                    }
                    if (!string.IsNullOrEmpty(messagesSegment)) {
                        segments.AddChildren("Messages", messagesSegment);
                    }
                    moduleMachine.RemoveNode("CodeBase");
                }
                var moduleText = module.Serialize("").TrimStart();
                File.WriteAllBytes(obj + Path.DirectorySeparatorChar + "module.utx", Encoding.GetEncoding(1251).GetBytes(moduleText));
                // Library and reference files from the object directory are copied into the shared
                // include directory.
                CopyLibraryFiles(obj, root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." +
                    Path.DirectorySeparatorChar + "include");
            }
        }

        /// <summary>
        /// Clears and refills FHandlers from main's children, keyed by handler name, so later
        /// lookups see only current handlers.
        /// </summary>
        static void MakeHandlersIndex(MetaTextLine main) {
            FHandlers.Clear();
            foreach (var handler in main.Nodes) {
                FHandlers.Add(handler.Key, handler);
            }
        }

        /// <summary>
        /// Copies every .hlib and then every .href file from root to target, retrying each failed
        /// copy once after a one second pause.
        /// </summary>
        static void CopyLibraryFiles(string root, string target) {
            var files = Directory.GetFiles(root, "*.hlib");
            foreach (var file in files) {
                try {
                    LongFile.Copy(file, target + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
                }
                catch (IOException e) {
                    Console.WriteLine("[FATAL] " + e);
                    Console.WriteLine("[HCL] Ожидаем 1 секунду и повторяем попытку");
                    Thread.Sleep(1000);
                    LongFile.Copy(file, target + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
                }
            }
            files = Directory.GetFiles(root, "*.href");
            foreach (var file in files) {
                try {
                    LongFile.Copy(file, target + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
                }
                catch (IOException e) {
                    Console.WriteLine("[FATAL] " + e);
                    Console.WriteLine("[HCL] Ожидаем 1 секунду и повторяем попытку");
                    Thread.Sleep(1000);
                    LongFile.Copy(file, target + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
                }
            }
        }

        /// <summary>
        /// Reads the module copy in the object directory and, for each CodeBase entry (a source
        /// path relative to root), compiles it to &lt;name&gt;.object and generates
        /// &lt;name&gt;.hasm against the available libraries. It returns silently when the module,
        /// machine or CodeBase node is absent.
        /// </summary>
        static void CompileHNextCode(string root, string obj, string machineName, string references) {
            var module = MetaTextParser.ParseFile(obj + Path.DirectorySeparatorChar + "module.utx", Terminator.Instance);
            var machine = module.QueryNode(machineName);
            var codeBase = machine?.QueryNode("CodeBase");
            if (codeBase == null) {
                return;
            }
            for (var j = 0; j < codeBase.NodesCount; j++) {
                Console.WriteLine($"Компиляция: {codeBase.Nodes[j].Key}");
                var fn = Path.GetFileNameWithoutExtension(codeBase.Nodes[j].Key);
                var objectFile = obj + Path.DirectorySeparatorChar + fn + ".object";
                Compile(root + Path.DirectorySeparatorChar + codeBase.Nodes[j].Key, objectFile, references);
                var asmFile = obj + Path.DirectorySeparatorChar + fn + ".hasm";
                Generate(objectFile, GetLibraries(obj, root), asmFile);
                FAsmFiles.Add(asmFile);
            }
        }

        /// <summary>
        /// Libraries from the first directory come before those from the references directory two
        /// levels above root.
        /// </summary>
        static IList<string> GetLibraries(string s, string root) {
            var libraries = GetLibraries(s);
            libraries.AddRange(
                GetLibraries(root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar +
                    "references"));
            return libraries;
        }

        /// <summary>
        /// Collects .hlib files from the top level of root only; Directory.GetFiles throws if the
        /// directory does not exist.
        /// </summary>
        static List<string> GetLibraries(string root) {
            var result = new List<string>();
            var hlibs = Directory.GetFiles(root, "*.hlib");
            result.AddRange(hlibs);
            return result;
        }

        /// <summary>
        /// Moves Store entries shared by every Verify branch up into a handler-level Store. It
        /// gives up if any branch is marked "-", if a non-Default branch has no activator list,
        /// more than one activator or a different activator name, if no branch is mandatory, if
        /// there is only one branch, or if any branch, including Default, lacks a Store.
        /// </summary>
        static void BuildUnifiedStore(MetaTextLine handler) {
            var verify = handler.QueryNode("Verify");
            if (verify == null) {
                return;
            }
            var name = "";
            var bHasMandatory = false;
            foreach (var node in verify.Nodes) {
                if (node.KeyValue == "-") {
                    return;
                }
                if (node.Key == "Default") {
                    continue;
                }
                var activators = H.FindActivatorNodesInSection(node);
                if (activators == null) {
                    return;
                }
                if (activators.Count > 1) {
                    return;
                }
                if (activators.Count == 0) {
                    // A branch counts as mandatory when it has no activator or its single
                    // activator has no children; without one such branch nothing is hoisted.
                    bHasMandatory = true;
                    continue;
                }
                if (activators[0].Nodes.Count == 0) {
                    bHasMandatory = true;
                }
                if (string.IsNullOrEmpty(name)) {
                    name = activators[0].Key;
                } else if (name != activators[0].Key) {
                    return;
                }
            }
            if (!bHasMandatory) {
                return;
            }
            var stores = new List<MetaTextLine>();
            if (verify.Nodes.Count <= 1) {
                return;
            }
            foreach (var node in verify.Nodes) {
                var store = node.QueryNode("Store");
                if (store == null) {
                    return;
                }
                stores.Add(store);
            }
            var common = Intersect(stores);
            if (common == null) {
                return;
            }
            // When the common Store is marked "1", the mark moves to the handler-level Store and
            // each branch Store is cleared.
            if (common.KeyValue == "1") {
                for (var j = 0; j < stores.Count; j++) {
                    stores[j].KeyValue = "";
                }
            }
            var unified = handler.QueryOrCreateNode("Store");
            unified.KeyValue = common.KeyValue;
            // Each common entry is cloned into the unified Store and removed from every branch;
            // with branch Stores {x:1, y:2} and {x:1, z:3}, x moves up and each branch keeps its
            // own remaining entry.
            foreach (var entry in common.Nodes) {
                unified.AddChildren(entry.Clone());
                foreach (var store in stores) {
                    store.RemoveNode(entry.Key);
                }
            }
        }

        /// <summary>
        /// Returns null for no nodes and a clone for one. Otherwise all nodes must share Key and
        /// KeyValue with the first, and only child keys present in all of them are kept.
        /// </summary>
        static MetaTextLine Intersect(IList<MetaTextLine> nodes) {
            switch (nodes.Count) {
                case 0:
                    return null;
                case 1:
                    return nodes[0].Clone();
            }
            var commonKeys = new HashSet<string>();
            commonKeys.UnionWith(nodes[0].GetChildKeyNames());
            for (var i = 1; i < nodes.Count; i++) {
                if (nodes[0].Key != nodes[i].Key) {
                    return null;
                }
                if (nodes[0].KeyValue != nodes[i].KeyValue) {
                    return null;
                }
                commonKeys.IntersectWith(nodes[i].GetChildKeyNames());
            }
            var result = new MetaTextLine(0, nodes[0].Key, nodes[0].KeyValue);
            foreach (var key in commonKeys) {
                var list = new List<MetaTextLine>();
                for (var j = 0; j < nodes.Count; j++) {
                    list.Add(nodes[j].QueryNode(key));
                }
                // A shared key whose children differ aborts the whole intersection rather than
                // skipping that key, so x:1 in both with y:2 against y:5 yields null and nothing
                // is hoisted.
                if (!MetaTextLine.IsEqual(list)) {
                    return null;
                }
                result.AddChildren(list[0].Clone());
            }
            return result;
        }
    }

}
