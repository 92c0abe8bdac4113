/*
 * Reshapes handler trees and the state-machine tree, both built from MetaTextLine nodes. Receive
 * parts of a handler's Verify sections are cut off into separate chained handlers, Verify sections
 * are merged, reordered or rewritten into * form, and duplicate @es intermediate states are
 * removed. Splitting methods first build renamed handler copies, then call MakeChainInMachine or a
 * MakeLoopAndChainInMachine overload. Those find every transition naming the old handler key,
 * point it at the first new handler and insert an @es state whose transitions run the later
 * handlers, so they must run while the machine still names the original handler. Handler names and
 * @es state names share the static FGeneratedHandlersCount counter.
 */
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Refactoring;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        #region Try disjoin H of 3 parts

        /// <summary>
        /// попытить разбить обработчик на три составные части
        /// </summary>
        /// <param name="h"></param>
        /// <param name="machine"></param>
        /// <param name="reactions"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private static IEnumerable<MetaTextLine> TryDisjoinCommonPart3Parts(MetaTextLine h, MetaTextLine machine, IList<MetaTextLine> reactions, List<MetaTextLine> result)
        {
            // reactions must hold at least three entries. The four tests choose which entry plays
            // custom1, custom2 and common; IsAllReceivePathsContainsSection(a, b) means every
            // section of a receives b. Example: if every section of reactions[0] receives
            // reactions[1], then custom1 = reactions[1], custom2 = reactions[0] and common =
            // reactions[2]. When no test matches, result is returned unchanged, as at every early
            // exit below.
            MetaTextLine custom1, custom2, common;

            // только  если в секциях стоят разные реакции

            if (IsAllReceivePathsContainsSection(reactions[0], reactions[1]))
            {
                custom1 = reactions[1];
                custom2 = reactions[0];
                common = reactions[2];
            }
            else if (IsAllReceivePathsContainsSection(reactions[1], reactions[0]))
            {
                custom1 = reactions[0];
                custom2 = reactions[1];
                common = reactions[2];
            }
            else if (IsAllReceivePathsContainsSection(reactions[0], reactions[2]))
            {
                custom1 = reactions[2];
                custom2 = reactions[0];
                common = reactions[1];
            }
            else if (IsAllReceivePathsContainsSection(reactions[2], reactions[0]))
            {

                custom1 = reactions[0];
                custom2 = reactions[2];
                common = reactions[1];
            }
            else
                return result;

            // Besides the pair chosen above, every section of common must also receive custom1, or
            // nothing is split.
            if (!IsAllReceivePathsContainsSection(common, custom1))
                return result;

            // раскладываем

            HashSet<string> Activators1 = new HashSet<string>();

            // Activator sets are pooled per part from each section with H.FindActivatorsInSection.
            // The three sets must be pairwise disjoint because each becomes its own group of
            // transitions out of one intermediate state, and a shared activator would give that
            // state two transitions with the same key.
            foreach (var s in custom1.Nodes)
            {
                Activators1.UnionWith(H.FindActivatorsInSection(s));
            }

            HashSet<string> Activators2 = new HashSet<string>();

            foreach (var s in custom2.Nodes)
            {
                Activators2.UnionWith(H.FindActivatorsInSection(s));
            }

            if (Intersect(Activators1, Activators2).Count > 0)
            {

                return result;
            }


            HashSet<string> ActivatorsC = new HashSet<string>();

            foreach (var s in common.Nodes)
            {
                ActivatorsC.UnionWith(H.FindActivatorsInSection(s));
            }

            if (Intersect(Activators1, ActivatorsC).Count > 0)
                return result;
            if (Intersect(Activators2, ActivatorsC).Count > 0)
                return result;


            //   надо убедиться, что в ReceiveFrom указывает на состояние, котрое НЕ содержит остальных
            //     либо это состояние содержит все три части, но в ReceiveFrom флаг отключен

            var handler1 = h.Clone();
            // handler1 is the original handler under a fresh name with every Receive removed from
            // its Verify sections. Each of those sections must carry Send or Raise, as
            // RemoveReceiveFromReactionsInAllSections requires.
            handler1.Key = QueryNewHandlerName();
            var verify = handler1.QueryNode("Verify");
            RemoveReceiveFromReactionsInAllSections(verify);

            // handler2 and handler3 each hold a copy of one part, custom2 and common, as their
            // single node renamed Verify, with that copy's own Receive parts stripped.
            var handler2 = new MetaTextLine(0, "H : 2") { Key = QueryNewHandlerName() };
            handler2.AddChildren(custom2.Clone());
            handler2.Nodes[0].Key = "Verify";
            RemoveReceiveFromReactionsInAllSections(handler2.Nodes[0]);

            var handler3 = new MetaTextLine(0, "H : 2") { Key = QueryNewHandlerName() };
            handler3.AddChildren(common.Clone());
            handler3.Nodes[0].Key = "Verify";
            RemoveReceiveFromReactionsInAllSections(handler3.Nodes[0]);

            // создаем три цепочки обработчиков

            var custom1Handler = new MetaTextLine(0, "H : 2") { Key = QueryNewHandlerName() };
            // custom1Handler wraps a copy of custom1 as Verify; unlike handler2 and handler3, its
            // Receive parts are kept.
            custom1Handler.AddChildren(custom1.Clone());
            custom1Handler.Nodes[0].Key = "Verify";


            // теперь надо сделать ответвления в состояниях на созданные обработчики с учетом проверяемых генераций

            // у нас есть обработчик h, который можно разбить на два обработчика h1 и h2
            // в машину состояний надо внести состояния состояния
            // ++ переход из h в состояния НОВОЕ1 по 
            // ++ в состоянии правила перехода переобразуем в H1
            // ++ в состоянии создаем переходы из Н на новое состояние НОВОЕ2 с генерацией
            // ++ в состояниии Новое2 создаем переход на Novoe1 (то есть "селф")
            // ++ создаем цепоцку переходов из состояния новое1 в НОвое2 


            MakeLoopAndChainInMachine(machine, h.Key,  handler1.Key, custom1Handler.Key, handler2.Key, handler3.Key,
                Activators1, Activators2, ActivatorsC);

            // In the machine wiring above, Activators1 leave the new intermediate state for the
            // old target through custom1Handler, while Activators2 and ActivatorsC loop back into
            // that state through handler2 and handler3.
            result.Add(handler1);
            result.Add(handler2);
            result.Add(handler3);
            result.Add(custom1Handler);

            return result;
        }

        /// <summary>
        /// Returns the items of s1 that are also in s2, keeping s1's order and any repeats it has.
        /// Each lookup uses Enumerable.Contains, so a plain sequence s2 is scanned once per item of
        /// s1. Callers here only test whether the count is zero.
        /// </summary>
        private static IList<string> Intersect(IEnumerable<string> s1, IEnumerable<string> s2)
        {
            var list = new List<string>();
            foreach (var s in s1)
                if (s2.Contains(s))
                    list.Add(s);

            return list;
        }

        /// <summary>
        /// True only when section has at least one child and every child has a Receive, found
        /// through QueryReceiveFromReaction, that MetaTextLine.IsEqual judges equal to part. An
        /// empty section, or any child without a Receive, gives false.
        /// </summary>
        private static bool IsAllReceivePathsContainsSection(MetaTextLine section, MetaTextLine part)
        {
            if (section.Nodes.Count == 0)
                return false;

            foreach (var s in section.Nodes)
            {
                var receive = QueryReceiveFromReaction(s);
                if (receive == null)
                    return false;
                if (!MetaTextLine.IsEqual(receive, part))
                    return false;
            }

            return true;
        }
#endregion

        #region Simplify machine

        /// <summary>
        /// удаление дублирующихся сигналов
        /// </summary>
        private static void SimplifyMachine(MetaTextLine states)
        {
            // Only states whose key starts with @es, the kind the chain builders below generate,
            // are compared. Each pass collects up to 100 matching pairs, removes the second state
            // of each pair and redirects links from its key to the first. Passes repeat until one
            // finds no pair, so pairs beyond the cap and matches that appear after a merge are
            // handled in later passes.
            var targets = new List<KeyValuePair<MetaTextLine, MetaTextLine>>();

            // вычленяем только промежуточные состояния для сравнения

            do
            {
                targets.Clear();
                var counterparts = new List<MetaTextLine>();

                foreach (var s in states.Nodes)
                {
                    if (s.Key.StartsWith("@es"))
                        counterparts.Add(s);
                }

                // Each pair i < j is compared once with CompareStates, and both loops stop as soon
                // as 100 pairs are collected.
                for (int i = 0; i < counterparts.Count - 1 && targets.Count < 100; i++)
                {
                    for (int j = i + 1; j < counterparts.Count && targets.Count<100; j++)
                    {
                        if (CompareStates(counterparts[i], counterparts[j]))
                        {
                            targets.Add(new KeyValuePair<MetaTextLine, MetaTextLine>(counterparts[i], counterparts[j]));
                        }
                    }
                }

                // теперь удаляем все найденное

                foreach (var pair in targets)
                {
                    // Links are redirected to the kept state only after RemoveNode reports that
                    // the duplicate was removed.
                    if (states.RemoveNode(pair.Value))
                    {
                        Console.WriteLine("[AI] Удаление состояния {0}", pair.Value.Key);
                        ChangeLinksTo(pair.Value.Key, pair.Key.Key, states);
                    }
                }

                counterparts.Clear();

            } while (targets.Count > 0);
        }
#endregion

        #region Standartizing sections on verify

        /// <summary>
        /// Rewrites every section that CanStandartizeSection accepts. A new child named activator
        /// with value 0 receives one child per ?activator.X condition, keyed X and keeping its
        /// value. The original conditions are then removed and the section's value changes from -
        /// to *. Example: a - section holding ?activator.Foo = 1 becomes a * section holding
        /// activator = 0, whose child is Foo = 1. Returns true if any section changed.
        /// </summary>
        private static bool SimplifyVerifySectionsType(MetaTextLine verify, string activator)
        {
            var changed = false;

            foreach(var section in verify.Nodes)
            {
                if(CanStandartizeSection(section))
                {
                    var newSection = section.AddChildren(activator, "0");

                    var forRemove = new List<MetaTextLine>();

                    foreach ( var node in section.Nodes)
                    {
                        if (node.Key.StartsWith("?activator."))
                        {
                            // Substring(11) drops the 11-character ?activator. prefix. Only the
                            // key and value are copied, which loses nothing because
                            // CanStandartizeSection admits only childless conditions.
                            newSection.AddChildren(node.Key.Substring(11), node.KeyValue);
                            forRemove.Add(node);
                        }
                    }

                    // Removal waits until the loop ends, so section.Nodes is not changed while it
                    // is being enumerated.
                    section.RemoveNodes(forRemove);

                    section.KeyValue = "*";
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Nothing is removed when verify has one section or fewer, or when any * section lacks a
        /// child named activator. Otherwise only the last section can go, and only if it is a *
        /// section that is empty or holds nothing but activator = 1. Returns whether a section was
        /// removed.
        /// </summary>
        private static bool RemoveRedundantVerifySections(MetaTextLine verify, string activator)
        {
            var toRemove = new List<MetaTextLine>();

            if (verify.Nodes.Count > 1)
            {
                // если нет DEFAULT и  * не содержат активатора...

                foreach (var section in verify.Nodes)
                {
                    if (section.KeyValue == "*")
                    {
                        if (section.QueryNode(activator) == null)
                            return false;

                    }
                }

                // Every section is inspected, but only the one at the last index can be added to
                // toRemove.
                for (int i = 0; i < verify.Nodes.Count; i++)
                {
                    var section = verify.Nodes[i];

                    if (section.KeyValue == "*")
                    {
                        if ((section.NodesCount == 1 && section.Nodes[0].Key == activator && section.Nodes[0].KeyValue == "1") || section.NodesCount == 0)
                        {
                            if (i == verify.Nodes.Count - 1)
                                toRemove.Add(section);
                        }
                    
                    }
                }

                verify.RemoveNodes(toRemove);
            }

            return toRemove.Count > 0;
        }

        /// <summary>
        /// Accepts only - sections whose non-keyword children all start with ?activator. and have
        /// no children of their own. Children that H.IsKeyword recognises are ignored, and a -
        /// section with no children is accepted.
        /// </summary>
        private static bool CanStandartizeSection(MetaTextLine section)
        {
            if (section.KeyValue != "-")
                return false;

            // проверяем, состоит ли секция только из ?. и $.
            foreach ( var node in section.Nodes)
            {
                if (!H.IsKeyword(node.Key))
                {
                    if (!node.Key.StartsWith("?activator."))
                        return false;
                    if(node.Nodes.Count >0)
                        return false;
                }
                
            }
            return true;
        }

        #endregion

        #region Disjoin Receive

        /// <summary>
        /// Returns a renamed copy of handler with every Receive stripped from its Verify sections,
        /// followed by a new chain handler whose child is receive itself rather than a copy. The
        /// machine is then rewired so that transitions which ran handler now run the copy and pass
        /// through a new intermediate state. In that state, each activator found in receive runs
        /// the chain handler.
        /// </summary>
        private static IEnumerable<MetaTextLine> DisjoinReceiveFromHandler(MetaTextLine handler, MetaTextLine receive, MetaTextLine machine)
        {
            var list = new List<MetaTextLine>();

            // создаем обработчик-оригинал, но без получки

            var newHandler = handler.Clone();
            newHandler.Key = QueryNewHandlerName();

            var verify = newHandler.QueryNode("Verify");
            RemoveReceiveFromReactionsInAllSections(verify);

            var chainHandler = new MetaTextLine(0, "H : 2") { Key = QueryNewHandlerName() };
            chainHandler.AddChildren(receive);

            Console.WriteLine("[AI] Disjoining {0} to {1} -> {2}", handler.Key, newHandler.Key, chainHandler.Key);

            // Activators from all sections of receive are pooled into a set, so each one becomes a
            // single transition key.
            var activators = new HashSet<string>();
            foreach ( var section in receive.Nodes)
            {
                foreach( var activator in H.FindActivatorsInSection(section))
                    activators.Add(activator);
            }

            // в машине состояний создаем цепочку для всех активаторов в новой части

            MakeChainInMachine(machine, handler.Key, newHandler.Key, chainHandler.Key, activators);

            list.Add(newHandler);
            list.Add(chainHandler);

            return list;
        }

        /// <summary>
        /// Each section's reaction is its Send node, or Raise when Send is absent, and the Receive
        /// child of that reaction is removed. Every section must carry Send or Raise, because the
        /// reaction is used without a null check.
        /// </summary>
        private static void RemoveReceiveFromReactionsInAllSections(MetaTextLine verify)
        {
            foreach (var section in verify.Nodes)
            {
                var react = section.QueryNode("Send") ?? section.QueryNode("Raise");

                react.RemoveNode("Receive");
            }
        }
        #endregion

        #region Can receive be disjoined

        /// <summary>
        /// проверяет, можно ли получку множественного фронта отделить от обработчика в цепочку
        /// </summary>
        /// <param name="h"></param>
        /// <returns></returns>
        private static MetaTextLine CanReceiveBeDisjoined(MetaTextLine h)
        {
            // Returns a new Verify node that unites the Receive parts of every section, or null
            // when they cannot be united. Null is returned when there is no Verify, when Verify is
            // empty (also logged as fatal), when any section is Default or has no Receive, and
            // when a Receive holds a Default child or a child valued -.
            var verify = h.QueryNode("Verify");
            if (verify == null)
                return null;

            if (verify.Nodes.Count == 0)
            {
                Console.WriteLine("[FATAL] Error in handler {0}. Empty verify", h.Key);
                return null;
            }

            var list = new List<MetaTextLine>();

            // Собираем активаторы
            foreach (var section in verify.Nodes)
            {
                if (section.Key == "Default")
                    return null;

                var receive = QueryReceiveFromReaction(section);
                if (receive == null)
                    return null;

                foreach (var node in receive.Nodes)
                {
                    if (node.Key == "Default")
                        return null;

                    if (node.KeyValue == "-")
                        return null;
                }

                list.Add(receive);
            }

            // формируем обработчик

            var toAppend = new MetaTextLine(0, "Verify");
            // first counts the Receive parts already processed. Sections of the first Receive are
            // attached directly without any check; sections of later ones go through the conflict
            // and duplicate checks.
            int first = 0;

            foreach (var receive in list)
            {
                // verifyClone snapshots the union before this Receive's sections are added. Each
                // section of a later Receive is therefore checked only against sections from
                // earlier Receives, not against its own siblings.
                var verifyClone = toAppend.Clone();

                foreach (var section in receive.Nodes)
                {
                    if (first == 0)
                        toAppend.AddChild(section);
                    else
                    {
                        // проверяем, если уже есть такие генерации
                        var verii = verifyClone.Clone();
                        bool needAdd;
                        // A section equal to one already in the snapshot is skipped. A section
                        // sharing an activator with an earlier non-equal section makes the whole
                        // union fail. Otherwise a copy is added under the next index that
                        // Refactor.QueryNextSectionIndex gives.
                        if (DetectSectionsConflict(verii, section, out needAdd))
                            return null;

                        if (needAdd)
                        {
                            var toAdd = section.Clone();
                            toAdd.Key = Refactor.QueryNextSectionIndex(toAppend);
                            toAppend.AddChildren(toAdd);
                        }
                    }
                }
                first++;
            }

            // сортируем возможные условия, у у которых есть Default в конце

            SortSections(toAppend);

            return toAppend;
        }

        /// <summary>
        /// Moves every section with an activator ending in .Default to the end, keeping the
        /// relative order of those sections. They are removed, detached by clearing Parent, and
        /// re-added under fresh indices from Refactor.QueryNextSectionIndex. Example: in sections
        /// 1, 2, 3 where only 1 has X.Default, section 1 is re-added after 2 and 3 under a new
        /// index.
        /// </summary>
        private static void SortSections(MetaTextLine unified)
        {
            var list = new List<MetaTextLine>();

            // формируем список секций, содержащий Default. они в конце должны быть, и нулевая первой

            foreach (var section in unified.Nodes)
            {
                var activators = H.FindActivatorsInSection(section);

                foreach (var activator in activators)
                    if (activator.EndsWith(".Default"))
                    {
                        list.Add(section);
                        break;
                    }
            }

            foreach (var s in list)
            {
                unified.RemoveNode(s.Key);
                s.Parent = null;
            }

            foreach (var s in list)
            {
                s.Key = Refactor.QueryNextSectionIndex(unified);
                unified.AddChildren(s);
            }
        }

        /// <summary>
        /// Returns false on an activator conflict with unified. If an equal section is already
        /// present, unified is left unchanged and true is returned. Otherwise a copy of s is
        /// appended under the next section index and true is returned.
        /// </summary>
        private static bool MergeSectionInto(MetaTextLine unified, MetaTextLine s)
        {


            // проверяем

            bool needAdd;
            if (DetectSectionsConflict(unified, s, out needAdd))
                return false;

            if (needAdd)
            {
                var toAdd = s.Clone();
                toAdd.Key = Refactor.QueryNextSectionIndex(unified);
                unified.AddChildren(toAdd);
            }
            return true;
        }

        /// <summary>
        /// Допускается: повторение секций; 
        /// </summary>
        /// <param name="unified"></param>
        /// <param name="s"></param>
        /// <param name="needAdd"></param>
        /// <returns></returns>
        private static bool DetectSectionsConflict(MetaTextLine unified, MetaTextLine s, out bool needAdd)
        {
            // Sections of unified are checked in order, and the first decision wins: an equal
            // section means no conflict with needAdd false, while a section sharing any activator
            // with s means conflict. Example: if unified holds A, which shares an activator with
            // s, before B, which equals s, the result is a conflict. With no equal and no
            // overlapping section, including an empty unified, needAdd is true.
            foreach (var h in unified.Nodes)
            {
                if (IsSectionsEqual(h, s))
                {
                    needAdd = false;
                    return false;
                }


                var activators1 = H.FindActivatorsInSection(h);
                var activators2 = H.FindActivatorsInSection(s);

                if (DetectConditionsConflict(activators1, activators2))
                {
                    needAdd = false;
                    return true;
                }

            }
            needAdd = true;
            return false;
        }

        /// <summary>
        /// True when the two activator sequences share at least one name.
        /// </summary>
        private static bool DetectConditionsConflict(IEnumerable<string> s1a, IEnumerable<string> s2A)
        {
            var hashSet = new HashSet<string>(s1a);

            foreach (var a in s2A)
                if (hashSet.Contains(a))
                    return true;

            return false;
        }

        #endregion

        #region Details of seeking and building receive & handler chains

        /// <summary>
        /// Sections are equal when they have the same value and the same child count, and every
        /// child of h1 has a child of h2 with the same key that MetaTextLine.IsEqual accepts. Child
        /// order does not matter.
        /// </summary>
        private static bool IsSectionsEqual(MetaTextLine h1, MetaTextLine h2)
        {
            if (h1.KeyValue != h2.KeyValue)
                return false;

            if (h1.Nodes.Count != h2.Nodes.Count)
                return false;

            foreach (var s in h1.Nodes)
            {
                var lt = h2.QueryNode(s.Key);
                if (lt == null)
                    return false;
                if (!MetaTextLine.IsEqual(s, lt))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Send takes precedence. When a Send node exists, its Receive is returned even if that is
        /// null, and Raise is not looked at.
        /// </summary>
        private static MetaTextLine QueryReceiveFromReaction(MetaTextLine section)
        {
            var react = section.QueryNode("Send");
            if (react != null)
                return react.QueryNode("Receive");

            react = section.QueryNode("Raise");
            return react?.QueryNode("Receive");
        }

        /// <summary>
        /// Builds a renamed copy of handler in which every Verify section can lead on. A Receive is
        /// cut out and kept as the chain part. A Send or Raise without a Receive gains a
        /// Kernel.Shift = 1 generation. A section with neither gains a new Raise carrying it,
        /// unless the section has Continue. When several sections have a Receive, the last one
        /// found becomes the chain. Returns the copy and a new chain handler, or an empty list when
        /// no Receive was found, in which case neither handler nor machine has been changed.
        /// </summary>
        private static List<MetaTextLine> MakeChainFromHandler(MetaTextLine handler, MetaTextLine machine)
        {
            var result = new List<MetaTextLine>();

            var newHandler = handler.Clone();
            newHandler.Key = QueryNewHandlerName();

            MetaTextLine chain = null;

            var verify = newHandler.QueryNode("Verify");
            foreach (var v in verify.Nodes)
            {
                var reaction = v.QueryNode("Send") ?? v.QueryNode("Raise");
                if (reaction != null)
                {
                    var receive = reaction.QueryNode("Receive");
                    if (receive != null)
                    {
                        reaction.RemoveNode(receive);
                        chain = receive;
                    }
                    else
                    {
                        // в строке с Send отсутствует Receive
                        // или add в Send
                        var send = v.QueryNode("Send");
                        if (send != null)
                        {
                            // A Send with an empty value gets one more indexed child addressed to
                            // H.Registers.Self, carrying Kernel.Shift = 1.
                            if (string.IsNullOrEmpty(send.KeyValue))
                            {
                                var nss = send.AddChildren(Refactor.QueryNextSectionIndex(send), H.Registers.Self);
                                nss.AddChildren("Kernel.Shift", "1");
                            }
                            else
                            {
                                // A Send with a value is wrapped. It is re-keyed 01 under a new
                                // empty Send, and a second target, 02 = H.Registers.Self with
                                // Kernel.Shift = 1, is added beside it.
                                v.RemoveNode(send);
                                var nss = v.AddChildren("Send", "");
                                send.Key = "01";
                                nss.AddChildren(send);
                                nss.AddChildren("02", H.Registers.Self).AddChildren("Kernel.Shift", "1");
                            }
                        }
                        else
                        {
                            // в строке с Raise отсутствует нормальное Send
                            // add in raise
                            send = v.QueryNode("Raise");
                            if ( send != null)
                            {
                                // This branch is reached with Raise present, since reaction was
                                // non-null while Send is absent; Kernel.Shift = 1 is added to that
                                // Raise.
                                send.AddChildren("Kernel.Shift", "1");
                            }
                            else
                            {
                                v.AddChildren("Raise", "").AddChildren("Kernel.Shift", "1");
                            }
                        }
                    }
                }
                else
                {
                    // отсутствуют получка и отсылка сигнала

                    var wait = v.QueryNode("Continue");
                    // Sections that end in Continue are left as they are; any other section
                    // without Send or Raise gets a Raise with Kernel.Shift = 1.
                    if (wait == null)
                    {
                        // создается raise

                        v.AddChildren("Raise", "").AddChildren("Kernel.Shift", "1");
                    }
                }
            }

            // проверяем наличие Default в verify

            if (verify.QueryNode("Default") == null)
            {
                // A Default section raising Kernel.Shift = 1 is added only when Verify has none
                // and its sections do not cover every activator of the original handler. The check
                // looks up handler.Key, which the machine still names because rewiring happens
                // further down.
                if (!IsVerifySectionsBalanced(verify, handler.Key, machine))
                    verify.AddChildren("Default", "").AddChildren("Raise", "").AddChildren<int>("Kernel.Shift", 1);
            }


            if (chain == null)
                return result;

            // создаем итоговый обработчик

            var chainHandler = new MetaTextLine(0, "H : 2") { Key = QueryNewHandlerName() };
            // The cut-out Receive is renamed Verify and becomes the chain handler's only child.
            chain.Key = "Verify";
            chainHandler.AddChildren(chain);

            // проигрываем, и отправляем в состояния

            var activators = new HashSet<string>();
            foreach (var section in chain.Nodes)
            {
                foreach (var a in H.FindActivatorsInSection(section))
                    activators.Add(a);
            }

            // The Kernel.Shift = 1 generations added above match the Kernel.Shift transition that
            // MakeChainInMachine gives the intermediate state, which leads straight on to the old
            // target.
            MakeChainInMachine(machine, handler.Key, newHandler.Key, chainHandler.Key, activators);

            result.Add(newHandler);
            result.Add(chainHandler);

            return result;
        }

        /// <summary>
        /// Returns false when any section is a - section. Otherwise every activator that leads to
        /// handler in the machine, after ShrinkActivators, must appear as a childless child of some
        /// section. Example: activators {A.Default, B.Y} are balanced when one section holds
        /// A.Default with no children and some section holds B.Y with no children.
        /// </summary>
        private static bool IsVerifySectionsBalanced(MetaTextLine verify, string handler, MetaTextLine machine)
        {
            foreach (var section in verify.Nodes)
                if (section.KeyValue == "-")
                    return false;

            var activators = GetActivatorsListForHandler(handler, machine);

            // схлопываем Default активаторы

            activators = ShrinkActivators(activators);

            int count = 0;

            foreach ( var activator in activators)
            {
                foreach (var section in verify.Nodes)
                    if (section.KeyValue != "-")
                    {
                        var node = section.QueryNode(activator);

                        if (node != null && node.Nodes.Count == 0 )
                        {
                            count++;
                            break;
                        }
                    }
            }

            return count == activators.Count;
        }

        /// <summary>
        /// Keeps every name ending in .Default and drops any other name that starts with such a
        /// name minus its .Default suffix. Example: {A.Default, A.X, B.Y} gives {A.Default, B.Y}.
        /// Input with no .Default names comes back as a new set holding the same names.
        /// </summary>
        private static HashSet<string> ShrinkActivators(HashSet<string> activators)
        {

            var defs = new HashSet<string>();
            foreach ( var check in activators)
            {
                if (check.EndsWith(".Default"))
                    defs.Add(check);
            }

            var s2 = new HashSet<string>();

            foreach (var check in defs)
                s2.Add(check);

            foreach ( var check in activators)
            {
                bool found = false;
                foreach(var def in defs)
                {
                    if (check.StartsWith(def.Replace(".Default", "")))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    s2.Add(check);
            }

            return s2;
        }
        #endregion

        #region Generate new names

        private static string QueryNewHandlerName()
        {
            var v = "Hlr" + FGeneratedHandlersCount;
            FGeneratedHandlersCount++;

            return v;
        }
        #endregion

        #region Details of making chain of handlers in machine

        /// <summary>
        /// Returns every (state, transition) pair in states whose transition has a Handler child
        /// valued handler; transitions without Handler are skipped. Every state must have a
        /// Transitions child, because it is dereferenced without a check.
        /// </summary>
        private static List<Tuple<MetaTextLine,MetaTextLine>> QueryLinks(string handler, MetaTextLine states)
        {
            var list = new List<Tuple<MetaTextLine, MetaTextLine>>();

            foreach (var st in states.Nodes)
            {

                if (st.QueryNode("Transitions") == null)
                    continue;
                foreach (var route in st.QueryNode("Transitions").Nodes)
                {
                    var h = route.QueryNode("Handler");
                    if (h != null)
                    {
                        if (h.KeyValue == handler)
                        {
                            list.Add(new Tuple<MetaTextLine, MetaTextLine>(st, route));
         
                        }
                    }

                }
            }

            return list;
        }

        /// <summary>
        /// Имея последовательность обработчиков h1,h2, .. nn, вставить в машину состояние для k
        /// </summary>
        /// <param name="machine"></param>
        /// <param name="handler"></param>
        /// <param name="handler1"></param>
        /// <param name="handler2"></param>
        /// <param name="activators"></param>
        private static void MakeChainInMachine(MetaTextLine machine, string handler, string handler1, string handler2, IEnumerable<string> activators)
        {
            // Each transition that ran handler now runs handler1 and goes to a new non-end state
            // @esN. That state gets one transition per activator to the old target, each running
            // handler2, plus a Kernel.Shift transition to the old target with no handler. Example:
            // S on X to T via h becomes S on X to @es5 via handler1, and @es5 goes to T on each
            // activator or on Kernel.Shift.
            var states = machine.QueryNode("States");

            var hasLink = QueryLinks(handler, states);

            // это скорее всего одна, но могут быть и несколько
            
            foreach ( var link in hasLink)
            {
                var transition = link.Item2;

                // Each link gets its own intermediate state, even when several links share one old
                // target.
                var newGen = "@es" + FGeneratedHandlersCount;
                FGeneratedHandlersCount++;

                var oldSt = transition.KeyValue;
                transition.KeyValue = newGen;
                transition.QueryNode("Handler").KeyValue = handler1;

                // изменяем переходы с этого обработчика так, чтобы они через одно состояоиниие завершали связь

                var newSt = states.AddChildren(newGen, "");
                newSt.AddChildren("IsEndState", "False");
                var trans = newSt.AddChildren("Transitions", "1");

                foreach (var re in activators)
                {
                    var rnext = trans.AddChildren(re, oldSt);
                    rnext.AddChildren("Handler", handler2);
                }

                // ставим возврат в состояние

                trans.AddChildren("Kernel.Shift", oldSt);
            }
        }

        /// <summary>
        /// Works like MakeChainInMachine, but the intermediate state splits its activators into two
        /// groups. commonActivators and Kernel.Shift lead on to the old target, the former via
        /// common. customActivators stay in the new state via custom, so any number of custom steps
        /// may come before the common one.
        /// </summary>
        private static void MakeLoopAndChainInMachine(MetaTextLine machine, string handler, string header, string common, string custom,
            IEnumerable<string> commonActivators, IEnumerable<string> customActivators)
        {
            var states = machine.QueryNode("States");

            var hasLink = QueryLinks(handler, states);

            // это скорее всего одна, но могут быть и несколько

            foreach (var link in hasLink)
            {

                {
                    // first 

                    var newGen = "@es" + FGeneratedHandlersCount;
                    FGeneratedHandlersCount++;

                    var transition = link.Item2;

                    // get oldstate
                    var oldSt = transition.KeyValue;
                    transition.KeyValue = newGen;
                    transition.QueryNode("Handler").KeyValue = header;

                    // create newst
                    var newSt = states.AddChildren(newGen, "");
                    newSt.AddChildren("IsEndState", "False");
                    var trans = newSt.AddChildren("Transitions", "1");
                    foreach (var re in commonActivators)
                        trans.AddChildren(re, oldSt).AddChildren("Handler", common);

                    trans.AddChildren("Kernel.Shift", oldSt);

                    foreach (var re in customActivators)
                    {
                        trans.AddChildren(re, newGen).AddChildren("Handler", custom);
                    }
                }

                
            }
        }


        /// <summary>
        /// Uses the same layout with two looping groups: customActivators1 run custom1 and
        /// customActivators2 run custom2, both returning to the intermediate state. Names must not
        /// repeat across the three groups, or the state would get two transitions with one key;
        /// TryDisjoinCommonPart3Parts checks this before calling.
        /// </summary>
        private static void MakeLoopAndChainInMachine(MetaTextLine machine, string handler, string header, string common, string custom1, string custom2,
            IEnumerable<string> commonActivators, IEnumerable<string> customActivators1, IEnumerable<string> customActivators2)
        {
            var states = machine.QueryNode("States");

            var hasLink = QueryLinks(handler, states);

            // это скорее всего одна, но могут быть и несколько

            foreach (var link in hasLink)
            {

                {
                    // first 

                    var newGen = "@es" + FGeneratedHandlersCount;
                    FGeneratedHandlersCount++;

                    var transition = link.Item2;

                    // get oldstate
                    var oldSt = transition.KeyValue;
                    transition.KeyValue = newGen;
                    transition.QueryNode("Handler").KeyValue = header;

                    // create newst
                    var newSt = states.AddChildren(newGen, "");
                    newSt.AddChildren("IsEndState", "False");
                    var trans = newSt.AddChildren("Transitions", "1");
                    foreach (var re in commonActivators)
                        trans.AddChildren(re, oldSt).AddChildren("Handler", common);

                    trans.AddChildren("Kernel.Shift", oldSt);

                    // Вместо одного для нового и для custom2  шага - два при общем 

                    foreach (var re in customActivators1)
                    {
                        trans.AddChildren(re, newGen).AddChildren("Handler", custom1);
                    }

                    foreach (var re in customActivators2)
                    {
                        trans.AddChildren(re, newGen).AddChildren("Handler", custom2);
                    }
                }


            }
        }

        #endregion
        #region Dissolving

        /// <summary>
        /// True only when Verify has at least two sections and exactly one of them has a Receive
        /// whose children are neither valued - nor hold Continue. A second Receive, or none at all,
        /// gives false; the flag receiveFound records that a Receive was seen.
        /// </summary>
        private static bool CanVerifyBeSplitted(MetaTextLine h)
        {
            var verify = h.QueryNode("Verify");
            if (verify == null)
                return false;

            if (verify.Nodes.Count < 2)
                return false;

            var receiveFound = false;

            foreach (var section in verify.Nodes)
                {
                    var rcv = QueryReceiveFromReaction(section);
                    if (rcv != null)
                    {
                        if (receiveFound)
                            return false;

                        receiveFound = true;

                        foreach (var n in rcv.Nodes)
                        {
                            if (n.KeyValue == "-")
                                return false;

                            if (n.QueryNode("Continue") != null)
                                return false;
                        }
                    }
                }

            return receiveFound;
        }

        /// <summary>
        /// Turns the Default section into an ordinary * section under the next free index, then
        /// gives it one condition per activator that leads to h in the machine. The rename happens
        /// after the activator check, so a false return from that check leaves the section as it was.
        /// </summary>
        private static bool RemoveDefaultSectionInVerify(MetaTextLine h, MetaTextLine machine)
        {
            var verify = h.QueryNode("Verify");
            if (verify == null)
                return false;

            var section = verify.QueryNode("Default");
            if (section == null)
                return false;

            var activator = h.Key;

            var activatorList = GetActivatorsListForHandler(activator, machine);
            if (activatorList.Contains("Default"))
                return false;

            string next = Refactor.QueryNextSectionIndex(verify);
            section.Value = next + " : *";
            foreach (var c in activatorList)
            {
                // Each activator gets the single value that all sections agree on, and 0
                // otherwise. Example: sections giving X = 1 and X = 1 yield X = 1, while X = 1 and
                // X = 2, or no X at all, yield X = 0.
                var list = DetectGenerations(c, verify);
                if (list.Count != 1)
                    section.AddChildren(c, "0");
                else
                {
                    foreach (var item in list)
                        section.AddChildren(c, item);
                }
            }

            return true;
        }

        /// <summary>
        /// Collects the distinct values that verify's sections assign to a child keyed activator;
        /// sections without that child add nothing.
        /// </summary>
        private static HashSet<string> DetectGenerations(string activator, MetaTextLine verify)
        {
            var result = new HashSet<string>();

            foreach (var section in verify.Nodes)
            {
                var activate = section.QueryNode(activator);
                if (activate != null)
                    result.Add(activate.KeyValue);
            }

            return result;
        }

        /// <summary>
        /// Collects the keys of all transitions, across all states, whose Handler child names
        /// handleName. Like QueryLinks, it needs a Transitions child in every state.
        /// </summary>
        private static HashSet<string> GetActivatorsListForHandler(string handleName, MetaTextLine machine)
        {
            var list = new HashSet<string>();

            foreach (var st in machine.QueryNode("States").Nodes)
            {
                if (st.QueryNode("Transitions") == null)
                    continue;
                foreach (var trans in st.QueryNode("Transitions").Nodes)
                {
                    var react = trans.QueryNode("Handler");
                    if (react != null)
                    {
                        if (react.KeyValue == handleName)
                            list.Add(trans.Key);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Merges only the last two Verify sections of a handler whose sole child is Verify. Both
        /// must be * sections, CompareReactions must accept them, and their conditions must merge
        /// without conflict. The last section is then removed, and the one before it keeps its
        /// reactions with the merged condition list. Each call merges at most one pair.
        /// </summary>
        private static bool TryMergeVerifySections(MetaTextLine h)
        {
            if (h.Nodes.Count != 1)
                return false;
            if (h.Nodes[0].Key != "Verify")
                return false;

            var verify = h.Nodes[0];

            var index = verify.NodesCount;
            if (index < 2)
            {
                return false;
            }

            var section1 = verify.Nodes[index - 2];
            var section2 = verify.Nodes[index - 1];

            if (section1.KeyValue != "*" || section2.KeyValue != "*")
                return false;

            if (!CompareReactions(section1, section2))
                return false;

            var unifiedCheck = TryMergeConditionSections(section1, section2);
            if (unifiedCheck == null)
                return false;

            // запоминает логические выражения

            verify.RemoveNode(section2);

            // ChangeConditionSection replaces only non-keyword children, so section1 keeps its own
            // reactions.
            ChangeConditionSection(section1, unifiedCheck);

            Console.WriteLine("[HCL] Merging verify sections in handler {0}", h.Key);
            return true;
        }

        /// <summary>
        /// Children that H.IsKeyword recognises are kept; all other children are removed, and
        /// unifiedcheck is appended after the kept ones.
        /// </summary>
        private static void ChangeConditionSection(MetaTextLine section, IEnumerable<MetaTextLine> unifiedcheck)
        {
            var list = new List<MetaTextLine>();
            foreach (var h in section.Nodes)
                if (!H.IsKeyword(h.Key))
                    list.Add(h);
            section.RemoveNodes(list);

            section.AddRange(unifiedcheck);
        }

        /// <summary>
        /// Starts from the activator nodes of section1 and appends every non-keyword child of
        /// section2, returning null on the first conflict that DetectConflict reports. The list is
        /// then reduced once for each node FindDefaultMessage returns, using that node's key and
        /// value.
        /// </summary>
        private static IList<MetaTextLine> TryMergeConditionSections(MetaTextLine section1, MetaTextLine section2)
        {
            // проверяем, можно ли сшить две секции в одну последовательностью условий

            var checks = H.FindActivatorNodesInSection(section1);

            foreach (var node in section2.Nodes)
            {
                if (!H.IsKeyword(node.Key))
                {
                    if (DetectConflict(checks, node))
                        return null;
                    checks.Add(node);
                }
            }

            var nds = FindDefaultMessage(checks);

            foreach ( var df in nds)
            {
                checks = ReduceCondition(checks, df.Key, df.KeyValue);
            }

            return checks;
        }

        /// <summary>
        /// Drops the conditions in the defaultActivator's group that carry value gen, always
        /// keeping the group's Default node; defaultActivator X.Default becomes the prefix X. for
        /// this test. Example: with defaultActivator A.Default and gen 1, the list A.Default = 1,
        /// A.B = 1, A.C = 0, D = 1 keeps A.Default = 1, A.C = 0 and D = 1.
        /// </summary>
        private static List<MetaTextLine> ReduceCondition(IEnumerable<MetaTextLine> conditions, string defaultActivator, string gen)
        {
            var list = new List<MetaTextLine>();

            defaultActivator = defaultActivator.Replace(".Default", ".");

            foreach (var cond in conditions)
            {
                if (!(cond.Key.StartsWith(defaultActivator) && cond.KeyValue == gen) || cond.Key == (defaultActivator + "Default"))
                   list.Add(cond);
            }

            return list;
        }

#endregion
    }
}
