/*
 * Rewrites a state machine and its handlers, both held as MetaTextLine trees, into a smaller form
 * by merging states, transitions and handlers. RewriteStateMachine drops transitions that repeat a
 * state's Default handler. It then merges "@es" states, first by exact equality and then by a
 * looser test that also checks incoming links. Last, it merges Kernel.Pulse transitions that share
 * a target, patching the affected handlers through FHandlers. RunOptimization and
 * RunHNextOptimization run a fixed sequence of passes over every handler group except "<root>",
 * removing replaced handlers from main and returning a count of changes, with FixParents called
 * between stages that restructure nodes.
 */
using Zalnovel.Core;
using Zalnovel.Model;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        private static void RewriteStateMachine(MetaTextLine machine)
        {
            MetaTextLine states = machine.QueryNode("States");
            if (states == null)
                return;

            // Removes a transition when its Handler has the same KeyValue as the Default
            // transition's Handler. Transitions without a Handler are left as they are, and so are
            // states without a Default Handler.
            foreach (MetaTextLine state in states.Nodes)
            {
                MetaTextLine transitions = state.QueryNode("Transitions");
                MetaTextLine defaultTransition = (transitions != null) ? transitions.QueryNode("Default") : null;
                MetaTextLine defaultHandler = (defaultTransition != null) ? defaultTransition.QueryNode("Handler") : null;
                if (defaultHandler == null)
                    continue;

                // Collect disjoined transitions
                List<MetaTextLine> disjoinedTransitions = new List<MetaTextLine>();
                foreach (MetaTextLine transition in transitions.Nodes)
                {
                    if (transition.Key == "Default")
                        continue;

                    MetaTextLine transitionHandler = transition.QueryNode("Handler");
                    if (transitionHandler == null)
                        continue;

                    if (transitionHandler.KeyValue == defaultHandler.KeyValue)
                        disjoinedTransitions.Add(transition);
                }

                // Matching transitions are collected first and removed after the inner loop, so
                // transitions.Nodes is not changed while it is being enumerated.
                transitions.RemoveNodes(disjoinedTransitions);
            }

            // Parent references are rebuilt after the removals, before the state comparisons walk
            // the tree.
            FixParents(machine);

            // compatibleLines holds (kept, removed) state pairs. The outer loop repeats until the
            // looser comparison at the end of an iteration finds no pair.
            List<KeyValuePair<MetaTextLine, MetaTextLine>> compatibleLines = new List<KeyValuePair<MetaTextLine, MetaTextLine>>();
            do
            {
                compatibleLines.Clear();

                List<MetaTextLine> equalStateCandidates = new List<MetaTextLine>();
                // Exact-match phase: every "@es" state is compared pairwise with the two-argument
                // CompareStates. At most 100 pairs are gathered per pass, and the pass repeats
                // whenever the cap was reached, since more duplicates may remain. For example, a
                // pass that gathers 100 pairs is followed by another, while one that gathers 37
                // ends the loop.
                while (true)
                {
                    foreach (MetaTextLine state in states.Nodes)
                    {
                        if (state.Key.StartsWith("@es"))
                            equalStateCandidates.Add(state);
                    }

                    for (int i = 0; i < equalStateCandidates.Count - 1 && compatibleLines.Count < 100; i++)
                    {
                        for (int j = (i + 1); j < equalStateCandidates.Count && compatibleLines.Count < 100; j++)
                        {
                            if (CompareStates(equalStateCandidates[i], equalStateCandidates[j]))
                            {
                                compatibleLines.Add(new KeyValuePair<MetaTextLine, MetaTextLine>(equalStateCandidates[i], equalStateCandidates[j]));
                            }
                        }
                    }

                    foreach (var pair in compatibleLines)
                    {
                        // The second state of each pair is removed and all links to it are
                        // redirected to the first. When RemoveNode returns false because the state
                        // was already removed through an earlier pair, the redirect is skipped, so
                        // a state matching several others is handled once.
                        if (states.RemoveNode(pair.Value))
                        {
                            Console.WriteLine("[AI] Удаляется состояние {0}", pair.Value.Key);
                            ChangeLinksTo(pair.Value.Key, pair.Key.Key, states);
                        }
                    }

                    equalStateCandidates.Clear();
                    // Candidates are cleared here because the list is rebuilt from the current
                    // states at the top of each pass.
                    if (compatibleLines.Count != 100)
                    {
                        break;
                    }

                    compatibleLines.Clear();
                }

                // Loose phase: candidates are rebuilt from the states left after exact merging and
                // compared with the three-argument CompareStates, which also inspects incoming
                // links.
                foreach (MetaTextLine state in states.Nodes)
                {
                    if (state.Key.StartsWith("@es"))
                        equalStateCandidates.Add(state);
                }

                // Parents are rebuilt after the exact-phase removals and before the loose
                // comparison.
                FixParents(machine);

                // Clears the leftover exact-phase pairs (fewer than 100) so that the loop
                // condition reflects only the loose comparison; otherwise leftover pairs would
                // keep the do-while running.
                compatibleLines.Clear();
                for (int i = 0; i < equalStateCandidates.Count - 1; i++)
                {
                    for (int j = (i + 1); j < equalStateCandidates.Count; j++)
                    {
                        if (CompareStates(equalStateCandidates[i], equalStateCandidates[j], states))
                        {
                            compatibleLines.Add(new KeyValuePair<MetaTextLine, MetaTextLine>(equalStateCandidates[i], equalStateCandidates[j]));
                        }
                    }
                }

                // Only the first compatible pair is merged per iteration. Merging copies outgoing
                // links and redirects incoming ones, which can change the result of every other
                // comparison, so the whole search, exact phase included, reruns on the next
                // iteration.
                foreach (var pair in compatibleLines)
                {
                    // Outgoing transitions of the state being removed are copied into the kept
                    // state before the removal.
                    MergeOutputLinks(pair.Key, pair.Value);
                    if (states.RemoveNode(pair.Value))
                        ChangeLinksTo(pair.Value.Key, pair.Key.Key, states);
                    break;
                }
            }
            while (compatibleLines.Count > 0);

            // Final stage: within each state, pairs of Kernel.Pulse transitions leading to the
            // same target are merged one at a time. The handlers leading into this state are
            // rewritten first, then the second key is removed. The search restarts after every
            // removal because the node list has changed.
            foreach (MetaTextLine state in states.Nodes)
            {
                MetaTextLine transitions = state.QueryNode("Transitions");
                if (transitions == null)
                    continue;
                Tuple<string, string> path = FindMergebleTransitions(transitions);
                while (path != null)
                {
                    MergeTransitions(path.Item1, path.Item2, state, states);
                    transitions.RemoveNode(path.Item2);
                    path = FindMergebleTransitions(transitions);
                }
            }
        }

        /// <summary>
        /// Finds every transition, in any state, that leads into the given state. For each one with
        /// a Handler, it rewrites the named handler through ReplaceMessageInHandler; transitions
        /// without a Handler are skipped.
        /// </summary>
        private static void MergeTransitions(string m1, string m2, MetaTextLine state, MetaTextLine states)
        {
            List<MetaTextLine> transitions = FindTransitionsTo(state.Key, states);
            foreach (var transition in transitions)
            {
                MetaTextLine handlerNode = transition.QueryNode("Handler");
                if (handlerNode != null)
                {
                    ReplaceMessageInHandler(handlerNode.KeyValue, m1, m2);
                }
            }
        }

        /// <summary>
        /// Looks the handler name up in FHandlers and calls Replace on its node with m2 first and
        /// m1 second. A name not found in FHandlers does nothing.
        /// </summary>
        private static void ReplaceMessageInHandler(string handler, string m1, string m2)
        {
            MetaTextLine handlerNode;
            if (FHandlers.TryGetValue(handler, out handlerNode))
            {
                handlerNode.Replace(m2, m1);
            }
        }

        /// <summary>
        /// Collects incoming links: every transition, in any state's Transitions node, whose
        /// KeyValue equals the given state name. They come in state order, then transition order,
        /// and the list is empty when none match.
        /// </summary>
        private static List<MetaTextLine> FindTransitionsTo(string state, MetaTextLine states)
        {
            List<MetaTextLine> result = new List<MetaTextLine>();
            foreach (MetaTextLine s in states.Nodes)
            {
                MetaTextLine transitions = s.QueryNode("Transitions");
                if (transitions != null)
                {
                    foreach (var t in transitions.Nodes)
                    {
                        if (t.KeyValue == state)
                            result.Add(t);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the keys of the first pair, in index order i &lt; j, of Kernel.Pulse transitions
        /// that share a target (KeyValue), or null when there is no such pair, including lists with
        /// fewer than two nodes. For example, with Kernel.Pulse.A→S1, Kernel.Pulse.B→S2 and
        /// Kernel.Pulse.C→S1 it returns (Kernel.Pulse.A, Kernel.Pulse.C).
        /// </summary>
        private static Tuple<string, string> FindMergebleTransitions(MetaTextLine transitions)
        {
            for (int i = 0; i < transitions.Nodes.Count - 1; i++)
            {
                for (int j = (i + 1); j < transitions.Nodes.Count; j++)
                {
                    if ((transitions.Nodes[i].KeyValue == transitions.Nodes[j].KeyValue) &&
                        transitions.Nodes[i].Key.StartsWith("Kernel.Pulse") &&
                        transitions.Nodes[j].Key.StartsWith("Kernel.Pulse"))
                    {
                        return new Tuple<string, string>(transitions.Nodes[i].Key, transitions.Nodes[j].Key);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds each transition of toRemove whose key toStore lacks to toStore, then empties
        /// toRemove's Transitions node; keys present in both keep toStore's version. Both states
        /// must have a Transitions node, which the three-argument CompareStates requires before a
        /// pair reaches here.
        /// </summary>
        private static void MergeOutputLinks(MetaTextLine toStore, MetaTextLine toRemove)
        {
            MetaTextLine linksStore = toStore.QueryNode("Transitions");
            MetaTextLine linksRemove = toRemove.QueryNode("Transitions");
            foreach (var l in linksRemove.Nodes)
            {
                if (linksStore.QueryNode(l.Key) == null)
                {
                    linksStore.AddChildren(l);
                }
            }
            linksRemove.Clear();
        }

        /// <summary>
        /// Every transition, in any state, whose target (KeyValue) is oldName is retargeted to
        /// newName. Transition keys and handlers stay unchanged.
        /// </summary>
        private static void ChangeLinksTo(string oldName, string newName, MetaTextLine states)
        {
            foreach (MetaTextLine state in states.Nodes)
            {
                MetaTextLine transitions = state.QueryNode("Transitions");
                if (transitions == null)
                    continue;

                foreach (var transition in transitions.Nodes)
                {
                    if (transition.KeyValue == oldName)
                        transition.KeyValue = newName;
                }
            }
        }

        /// <summary>
        /// Looser equivalence used for merging. Both states need equal IsEndState values and
        /// Transitions nodes with equal KeyValue, and all transitions of both must lead to one
        /// common target. They must share at least one transition key with equal content, no
        /// Default transition may overlap a key family of the other state, and incoming links to
        /// the two states must not conflict.
        /// </summary>
        private static bool CompareStates(MetaTextLine s1, MetaTextLine s2, MetaTextLine states)
        {
            MetaTextLine isEndState1 = s1.QueryNode("IsEndState");
            MetaTextLine isEndState2 = s2.QueryNode("IsEndState");
            // A missing IsEndState on either side makes the states incomparable, so the method
            // returns false.
            if (!(isEndState1 != null && isEndState2 != null) || isEndState1.KeyValue != isEndState2.KeyValue)
                return false;

            MetaTextLine transitions1 = s1.QueryNode("Transitions");
            MetaTextLine transitions2 = s2.QueryNode("Transitions");
            // Both states need a Transitions node, and the two nodes' own KeyValues must also be
            // equal.
            if (transitions1 == null || transitions2 == null)
                return false;
            if (transitions1.KeyValue != transitions2.KeyValue)
                return false;

            // targetState records the target of the first transition with a non-empty KeyValue. An
            // empty KeyValue does not fix it, and any later transition with a different target
            // returns false.
            string targetState = "";
            bool hasIntersections = false;

            foreach (MetaTextLine t1 in transitions1.Nodes)
            {
                if (string.IsNullOrEmpty(targetState))
                    targetState = t1.KeyValue;
                else if (targetState != t1.KeyValue)
                    return false;

                // A transition key present in both states must match exactly under
                // MetaTextLine.IsEqual. A state whose Transitions node is empty never sets
                // hasIntersections, so it is rejected below.
                MetaTextLine t2 = transitions2.QueryNode(t1.Key);
                if (t2 != null)
                {
                    if (!MetaTextLine.IsEqual(t2, t1))
                    {
                        return false;
                    }

                    hasIntersections = true;
                }

                // ".Default" is 8 characters, so the Substring strips it: Kernel.Pulse.Default
                // gives the prefix Kernel.Pulse, which clashes with Kernel.Pulse.Up in the other
                // state. The prefix also matches the Default key itself, so two states that both
                // have the same Default key are never merged.
                foreach (var t2i in transitions2.Nodes)
                {
                    if ((t1.Key.EndsWith(".Default")) && (t2i.Key.StartsWith(t1.Key.Substring(0, t1.Key.Length - 8))))
                        return false;
                    if ((t2i.Key.EndsWith(".Default")) && (t1.Key.StartsWith(t2i.Key.Substring(0, t2i.Key.Length - 8))))
                        return false;
                }
            }

            // Пересечений нет
            if (!hasIntersections || string.IsNullOrEmpty(targetState))
                return false;

            // Не все обработчики одинаковые
            foreach (var pt2 in transitions2.Nodes)
            {
                // s2's transitions must all lead to the same target as s1's, so both states go to
                // one place whatever message is handled.
                if (targetState != pt2.KeyValue)
                    return false;
            }

            // Проверим, можно ли просто переместить ссылки на одно состояние в ссылки на другое состояние
            // Для этого нам нужно убедиться, что переходы по таким ссылкам не являются нарушением порядка следования
            // Для этого нужно, чтобы не было таких обработчиков, которые нельзя провести в произвольном порядке

            // Сначала нам нужно собрать обработчики для нод на которые ссылаемся
            List<MetaTextLine> transitions1b = new List<MetaTextLine>();
            // transitions1b and transitions2b gather the incoming links to s1 and to s2, taken
            // from every state, s1 and s2 included.
            List<MetaTextLine> transitions2b = new List<MetaTextLine>();

            // Соберем переходы, использующие одно или другое состояние
            foreach (var oldState in states.Nodes)
            {
                if (oldState.QueryNode("Transitions") == null)
                    continue;
                foreach (var oldStateLink in oldState.QueryNode("Transitions").Nodes)
                {
                    if (oldStateLink.KeyValue == s1.Key)
                        transitions1b.Add(oldStateLink);
                    else if (oldStateLink.KeyValue == s2.Key)
                        transitions2b.Add(oldStateLink);
                }
            }

            // Any incoming link to s1 that conflicts with an incoming link to s2 blocks the merge,
            // since after ChangeLinksTo both sets would be links into one state.
            foreach (var transition1 in transitions1b)
            {
                if (FindConflict(transitions2b, transition1))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reports a conflict when some link in the set has the same key as the given link but a
        /// Handler that MetaTextLine.IsEqual rejects. It also reports one when either link is a
        /// ".Default" link and the other's key starts with that Default's prefix. For example,
        /// Kernel.Pulse.Default against Kernel.Pulse.Down conflicts, while Kernel.Pulse.Up against
        /// Kernel.Pulse.Down does not.
        /// </summary>
        private static bool FindConflict(IEnumerable<MetaTextLine> transitions, MetaTextLine transition)
        {
            foreach (var oldTransition in transitions)
            {
                if (oldTransition.Key == transition.Key)
                {
                    MetaTextLine handlerOld = oldTransition.QueryNode("Handler");
                    MetaTextLine handlerNode = transition.QueryNode("Handler");
                    if (!MetaTextLine.IsEqual(handlerOld, handlerNode))
                        return true;
                }

                // Если может быть переход по умолчанию, то независимость проверить нельзя
                if (oldTransition.Key.EndsWith(".Default"))
                {
                    if (transition.Key.StartsWith(oldTransition.Key.Substring(0, oldTransition.Key.Length - 8)))
                        return true;
                }

                // Если может быть переход по умолчанию, то независимость проверить нельзя
                if (transition.Key.EndsWith(".Default"))
                {
                    if (oldTransition.Key.StartsWith(transition.Key.Substring(0, transition.Key.Length - 8)))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Exact equivalence for the first merge phase: both states have the same number of child
        /// nodes, IsEndState values that are present and equal, and Transitions nodes of equal size
        /// that MetaTextLine.IsEqual accepts. Other children are only counted, not compared.
        /// </summary>
        private static bool CompareStates(MetaTextLine s1, MetaTextLine s2)
        {
            if (s1.Nodes.Count != s2.Nodes.Count)
                return false;

            MetaTextLine isEndState1 = s1.QueryNode("IsEndState");
            MetaTextLine isEndState2 = s2.QueryNode("IsEndState");
            if (!(isEndState1 != null && isEndState2 != null) || isEndState1.KeyValue != isEndState2.KeyValue)
                return false;

            MetaTextLine transitions1 = s1.QueryNode("Transitions");
            MetaTextLine transitions2 = s2.QueryNode("Transitions");
            if (!(transitions1 != null && transitions2 != null) || (transitions1.Nodes.Count != transitions2.Nodes.Count))
                return false;

            return MetaTextLine.IsEqual(transitions1, transitions2);
        }

        /// <summary>
        /// Runs two handler passes in order, Set compression and then Verify condition compression.
        /// Each pass applies only to handlers its predicate accepts, and the method returns the sum
        /// of the counts RunOnAllHandlers reports.
        /// </summary>
        private static int RunHNextOptimization(MetaTextLine handlers, MetaTextLine main, MetaTextLine machine)
        {
            int count = 0;

            // Optimize vectorized sequences
            count += RunOnAllHandlers(handlers, "Компрессия секций Set", CanGlobalizeSet, h => GlobalizeSet(h, main, machine));
            count += RunOnAllHandlers(handlers, "Компрессия проверок в Verify", CanReduceVerifyConditions, h => ReduceVerifyConditions(h, main, machine));

            return count;
        }

        /// <summary>
        /// Accepts a handler whose Verify node has exactly two sections. Each section must have
        /// KeyValue "-" and exactly one activator node holding a boolean value, and both sections
        /// must name the same indicator key. Any other shape returns false.
        /// </summary>
        private static bool CanReduceVerifyConditions(MetaTextLine h)
        {
            MetaTextLine verify = h.QueryNode("Verify");
            if (verify == null)
                return false;
            if (verify.Nodes.Count != 2)
                return false;

            MetaTextLine bestIndicator = null;
            // Условие: все проверки должны ссылаться на один индикатор и ничего больше
            foreach (var vn in verify.Nodes)
            {
                if ("-" != vn.KeyValue)
                    return false;
                var ia = H.FindActivatorNodesInSection(vn);
                if (ia.Count != 1)
                    return false;
                if (!MetaText.IsBool(ia[0].KeyValue))
                    return false;
                if (bestIndicator == null)
                {
                    bestIndicator = ia[0];
                }
                else
                {
                    if (bestIndicator.Key != ia[0].Key)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps the indicator check in the first Verify section and removes that key from every
        /// later section, then returns 1. For example, sections (X=true, …) and (X=false, …) become
        /// (X=true, …) and (…). It relies on CanReduceVerifyConditions having passed, so Verify
        /// exists and its first section has exactly one activator.
        /// </summary>
        private static int ReduceVerifyConditions(MetaTextLine h, MetaTextLine handlers, MetaTextLine machine)
        {
            MetaTextLine verify = h.QueryNode("Verify");
            var ia = H.FindActivatorNodesInSection(verify.Nodes[0]);
            MetaTextLine indicatorNode = ia[0];
            for (int i = 1; i < verify.Nodes.Count; i++)
                verify.Nodes[i].RemoveNode(indicatorNode.Key);

            return 1;
        }

        /// <summary>
        /// Runs only when exactly one activator uses the handler. It computes Intersect over the
        /// Set nodes of all Verify sections, merges that result into the handler and removes its
        /// keys from each section's Set, returning 1. It returns 0 without changes for zero or
        /// several activators, or for a null or empty intersection. Verify and every section's Set
        /// must exist, as CanGlobalizeSet checks.
        /// </summary>
        private static int GlobalizeSet(MetaTextLine h, MetaTextLine handlers, MetaTextLine machine)
        {
            var activators = GetActivatorsListForHandler(h.Key, machine);
            if (activators.Count != 1)
                return 0;

            List<MetaTextLine> sets = new List<MetaTextLine>();
            MetaTextLine verify = h.QueryNode("Verify");
            foreach (var v in verify.Nodes)
                sets.Add(v.QueryNode("Set"));
            MetaTextLine setIntersections = Intersect(sets);
            if ((setIntersections == null) || (setIntersections.Nodes.Count == 0))
                return 0;
            h.AddOrMergeChildren(setIntersections);
            foreach (var s in sets)
            {
                foreach (var i in setIntersections.Nodes)
                    s.RemoveNode(i.Key);
            }

            return 1;
        }

        /// <summary>
        /// True when the handler has a Verify node and every Verify section has a Set; a Verify
        /// with no sections also passes.
        /// </summary>
        private static bool CanGlobalizeSet(MetaTextLine h)
        {
            MetaTextLine verify = h.QueryNode("Verify");
            if (verify == null)
                return false;
            foreach (var vn in verify.Nodes)
            {
                MetaTextLine setN1 = vn.QueryNode("Set");
                if (setN1 == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the handler pipeline in a fixed order over every handler in every group except
        /// "&lt;root&gt;", updating main and machine along the way. It returns the number of
        /// counted changes; ExtractIgnore, activator simplification, RemoveRedundantVerify,
        /// DetectRedundantHandlers and condition compression are not counted. bSmallOptimization
        /// affects only the last pass.
        /// </summary>
        private static int RunOptimization(MetaTextLine handlers, MetaTextLine main, MetaTextLine machine, bool bSmallOptimization)
        {
            int count = 0;

            // Correct background actions
            RunOnAllHandlers(handlers, x => ExtractIgnore(x, machine));

            // Удалить проверку по умолчанию: TakeOff, Cancel

            RunOnAllHandlers(handlers, x =>
            {
                // count is captured by the lambda and incremented for each handler whose default
                // Verify section was removed.
                if (RemoveDefaultSectionInVerify(x, machine))
                    ++count;
            });

            // Удалить проверку по умолчанию: Advance,Pulse,*
            // например: Advance,Pulse,Up => Advance,Pulse => Up
            foreach (MetaTextLine handler1 in handlers.Nodes)
            {
                // Every per-group pass in this method skips the "<root>" group.
                if (handler1.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler1.Nodes)
                {
                    SimplifyActivatorUsage(h);
                    SimplifyActivatorUsageInSendRaise(h);
                    ExtractIgnore(h, machine);
                }
            }

            // Parent references are refreshed before the splitting passes.
            FixParents(handlers);

            // Вариант 1: разделить весь обработчик
            count += RunOnAllHandlers(handlers, "Разделение обработчика", CanDisjoinHandler, h => SplitHandler(h, main, machine));

            // Вариант 1b: разделить весь обработчик
            count += RunOnAllHandlers(handlers, "Принудительное разделение обработчиков", CanDisjoinComplexVerifyHandler, h => SplitComplexHandler(h, main, machine));

            // Вариант 2: разделить обработчик со сложным заголовком и остатком по умолчанию (или по результату CanDisjoinHandlerWithDefaultSection)
            List<KeyValuePair<MetaTextLine, HashSet<string>>> handlersDisjoined = new List<KeyValuePair<MetaTextLine, HashSet<string>>>();
            // Handlers that can be split by their Default section are gathered first, together
            // with their excluded arguments, and the machine is checked for each one. Splitting
            // happens only after the scan, so the groups being enumerated are not modified.
            foreach (MetaTextLine handler1 in handlers.Nodes)
            {
                if (handler1.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler1.Nodes)
                {
                    HashSet<string> excludeArguments = CanDisjoinHandlerWithDefaultSection(h);
                    if (excludeArguments.Count > 0)
                    {
                        Console.WriteLine("[AI] Разделение обработчика с секцией Default : " + h.Key);
                        handlersDisjoined.Add(new KeyValuePair<MetaTextLine, HashSet<string>>(h, excludeArguments));
                        VerifyStateMachineForDisjoin(h, excludeArguments, machine); // убеждаемся, что диаграмма состояний может быть корректно скомпилирована
                    }
                }
            }
            // Each recorded handler is split, then the original is removed from main by key.
            foreach (var h in handlersDisjoined)
            {
                SplitHandler(h, main, machine);
                main.RemoveNode(h.Key);
                ++count;
            }

            // Вариант 3: разделить обработчик Send/Receive
            var h3 = new List<MetaTextLine>();
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    if (CanSplitSendReceiveHandler(h))
                    {
                        Console.WriteLine("[AI] Разделение обработчика : " + h.Key);
                        h3.Add(h);
                    }
                }
            }
            foreach (var h in h3)
            {
                // When SplitSendReceiveHandler returns false, the original is removed from main;
                // the change is counted in both cases.
                if (!SplitSendReceiveHandler(h, main, machine))
                {
                    main.RemoveNode(h);
                }
                ++count;
            }

            // Вариант 4: упростить обработчик
            h3.Clear();
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    if (CanSimplifyHandler(h))
                    {
                        Console.WriteLine("[AI] Разделение обработчика по линии Send/Receive : " + h.Key);
                        h3.Add(h);
                    }
                }
            }
            foreach (var h in h3)
            {
                SimplifyHandler(h, main, machine);
                main.RemoveNode(h);
                ++count;
            }

            // Variant 5: simplify handler (based on verify)
            RunOnAllHandlers(handlers, x => ExtractIgnore(x, machine));
            // ExtractIgnore runs again and TrySimplifyVerify prepares every handler before the
            // CanSimplifyVerifyHandler scan.
            h3.Clear();
            RunOnAllHandlers(handlers, x => TrySimplifyVerify(x));
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    if (CanSimplifyVerifyHandler(h))
                    {
                        Console.WriteLine("[AI] Упрощение обработчика : " + h.Key);
                        h3.Add(h);
                    }
                }
            }
            foreach (var h in h3)
            {
                SimplifyVerifyHandler(h, main, machine);
                main.RemoveNode(h);
                ++count;
            }

            // Correct background actions
            RunOnAllHandlers(handlers, x => ExtractIgnore(x, machine));

            // Update parents reference
            FixParents(handlers);

            // Remove do we really need verify sections after all transformations?
            RemoveRedundantVerify(handlers);

            // Проверка одинаковых обработчиков
            var handlersToFix = new Dictionary<string, string>();
            // Within each group, each handler i that is not yet marked is compared with every
            // later handler. A match maps the later key to i's key and marks the later handler, so
            // it is never used as a base. If B and C both match A, the map gets B→A and C→A. A key
            // can be added only once, since Dictionary.Add throws on a repeated key.
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                var used = new List<bool>();
                for (int i = 0; i < handler.Nodes.Count; i++)
                    used.Add(false);

                for (int i = 0; i < handler.Nodes.Count; i++)
                {
                    if (used[i] == true)
                        continue;

                    for (int j = i + 1; j < handler.Nodes.Count; j++)
                    {
                        if (CompareHandlers(handler.Nodes[i], handler.Nodes[j]))
                        {
                            handlersToFix.Add(handler.Nodes[j].Key, handler.Nodes[i].Key);
                            used[j] = true;
                        }
                    }
                }
            }

            // Optimize merged handlers
            foreach (var pair in handlersToFix)
            {
                // ChangeHandlerTo receives the kept name first and the duplicate's name second;
                // the duplicate is then removed from main.
                ChangeHandlerTo(machine, pair.Value, pair.Key);
                Console.WriteLine("[AI] Удаление ненужного обработчика : " + pair.Key);
                main.RemoveNode(pair.Key);
                ++count;
            }


            // Remove default options in Verify section
            h3.Clear();
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    if (CanDisjoinDefaultSection(h))
                    {
                        Console.WriteLine("[AI] Splitting default section in handler : " + h.Key);
                        h3.Add(h);
                    }
                }
            }
            // Each handler whose Default section can be split is rewritten by
            // SimplifyVerifyHandlerWithDefault and the original removed from main.
            foreach (var h in h3)
            {
                SimplifyVerifyHandlerWithDefault(h, main, machine);
                main.RemoveNode(h);
                ++count;
            }

            // Миним убираем совпадающие секции и объединяем их если есть порядок срабатывания
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    // Every successful MergeVerifySections call on a handler adds one to count.
                    if (MergeVerifySections(h))
                    {
                        ++count;
                    }
                }
            }

            // Update parents reference
            FixParents(handlers);

            // Remove do we really need verify sections after all transformations?
            RemoveRedundantVerify(handlers);

            FixParents(handlers);

            // Обновить имена шагов и обновить таблицу меток (номера переходов будут устаревать начиная с этой точки)
            UpdateStepNumbers(handlers);

            RunOnAllHandlers(handlers, DetectRedundantHandlers);

            // For every name in FHandlersToDelete, the Handler child is removed from each
            // transition that names it, while the transition itself stays. Nothing happens when
            // the machine has no States node.
            MetaTextLine states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (string handlerForDelete in FHandlersToDelete)
                {
                    foreach (MetaTextLine state in states.Nodes)
                    {
                        MetaTextLine transitions = state.QueryNode("Transitions");
                        if (transitions != null)
                        {
                            foreach (MetaTextLine transition in transitions.Nodes)
                            {
                                MetaTextLine handler = transition.QueryNode("Handler");
                                if (handler != null)
                                {
                                    if (handler.KeyValue == handlerForDelete)
                                    {
                                        transition.RemoveNode("Handler");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            FixLengthOnRegister(handlers);

            RunOnAllHandlers(handlers, x =>
            {
                if (TryMergeVerifySections(x))
                    ++count;
            });

            // Update parents reference
            FixParents(handlers);

            #region Send/Receive params optimization

            // Receive disjoining: originals and their replacements are collected over all groups
            // and applied in one step afterwards.
            var newHandlers = new List<MetaTextLine>();
            var handlersToDelete = new List<MetaTextLine>();
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    MetaTextLine disjoined = CanReceiveBeDisjoined(h);
                    if (disjoined != null)
                    {
                        Console.WriteLine("[AI] Disjoining receive sections from {0} handler", h.Key);
                        newHandlers.AddRange(DisjoinReceiveFromHandler(h, disjoined, machine));
                        handlersToDelete.Add(h);
                        ++count;
                    }
                }
            }
            // Only the first group that is not "<root>" receives the changes. The originals are
            // removed from it, all new handlers are appended to it, and the loop stops.
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                handler.RemoveNodes(handlersToDelete);
                handler.AddRange(newHandlers);
                break;
            }

            // The lists are reused for the Verify chain split, which follows the same
            // collect-then-apply pattern into the first non-root group.
            newHandlers.Clear();
            handlersToDelete.Clear();
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    if (CanVerifyBeSplitted(h))
                    {
                        Console.WriteLine("[AI] Splitting verify in handler {0}", h.Key);
                        newHandlers.AddRange(MakeChainFromHandler(h, machine));
                        handlersToDelete.Add(h);
                        ++count;
                    }
                }
            }
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                handler.RemoveNodes(handlersToDelete);
                handler.AddRange(newHandlers);
                break;
            }

            FixParents(handlers);

            // остальные случаи

            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    // For handlers with KeyValue "1" and exactly one activator, Verify section
                    // types are simplified and redundant sections removed; every "1" handler then
                    // gets activator and Set minimization. Other handlers only have redundant
                    // Verify sections removed, and only when they have a single activator.
                    if (h.KeyValue == "1")
                    {
                        var activators = GetActivatorsListForHandler(h.Key, machine);
                        if (activators.Count == 1)
                        {
                            MetaTextLine verify = h.QueryNode("Verify");
                            if (verify != null)
                            {
                                if (SimplifyVerifySectionsType(verify, activators.First()))
                                {
                                    ++count;
                                }

                                if (RemoveRedundantVerifySections(verify, activators.First()))
                                {
                                    Console.WriteLine("[AI] Удаление пустой секции в verify в обработчике " + h.Key);
                                    ++count;
                                }
                            }
                        }
                        SimplifyActivatorUsage(h);
                        MinimizeSetSections(h);
                    }
                    else
                    {
                        var activators = GetActivatorsListForHandler(h.Key, machine);
                        if (activators.Count == 1)
                        {
                            MetaTextLine verify = h.QueryNode("Verify");
                            if (verify != null)
                            {
                                if (RemoveRedundantVerifySections(verify, activators.First()))
                                {
                                    ++count;
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            // SimplifyMachine runs on the States node fetched earlier, both before and after
            // common-part extraction.
            SimplifyMachine(states);

            #region Вариант 4 : Генерировать специальный код для общих частей обработчиков
            newHandlers.Clear();
            handlersToDelete.Clear();
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    // A handler is replaced only when TryDisjoinCommonPart returned at least one
                    // new handler, which shows as growth of newHandlers.
                    var currentCount = newHandlers.Count;
                    newHandlers.AddRange(TryDisjoinCommonPart(h, machine));
                    if (newHandlers.Count != currentCount)
                        handlersToDelete.Add(h);
                }
            }
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                handler.RemoveNodes(handlersToDelete);
                handler.AddRange(newHandlers);
                break;
            }

            SimplifyMachine(states);
            #endregion

            #region Вариант 5 : Попытка переобъявления условий в активаторах
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    // Single-activator handlers get TryCompressConditionActivator when their
                    // KeyValue is "1" and TryCompressConditionEvent otherwise.
                    // TryRemoveRedundantSections runs on every handler, and its successes are
                    // counted.
                    if (h.KeyValue == "1")
                    {
                        var activators = GetActivatorsListForHandler(h.Key, machine);
                        if (activators.Count == 1)
                        {
                            TryCompressConditionActivator(h, activators.First());
                        }
                    }
                    else
                    {
                        var activators = GetActivatorsListForHandler(h.Key, machine);
                        if (activators.Count == 1)
                        {
                            TryCompressConditionEvent(h, activators.First());
                        }
                    }
                    if (TryRemoveRedundantSections(h))
                    {
                        ++count;
                    }
                }

                // КОСТЫЛЬ - еще раз меняется длина регистра, так как объявление условий могло проиходить при генерировании констант
                FixLengthOnRegister(handlers);
            }
            #endregion

            #region Variant 6 : Формулы обработчиков

            // sections and newHandler receive the out results of both mapping checks below.
            List<MetaTextLine> sections = null;
            MetaTextLine newHandler = null;
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;
                foreach (MetaTextLine h in handler.Nodes)
                {
                    // When Verify can be reduced through mappings, each produced section is
                    // registered in FHclMappings and the handler's children are replaced by
                    // newHandler's, keeping the handler node itself.
                    // MergeVerifySectionsWithMapping is then tried on the rewritten handler, so
                    // both rewrites can apply to one handler.
                    if (CanVerifyBeReducedWithMapping(h, out sections, out newHandler))
                    {
                        foreach (var newSection in sections)
                        {
                            Console.WriteLine("[AI] Определение трансформации: " + newSection.Key);
                            FHclMappings.AddChild(newSection);
                        }
                        Console.WriteLine("[AI] Внедрение трансформаций в обработчик: " + h.Key);
                        h.Clear();
                        h.AddRange(newHandler.Nodes);

                        ++count;
                    }

                    if (MergeVerifySectionsWithMapping(h, out sections, out newHandler))
                    {
                        foreach (var newSection in sections)
                        {
                            Console.WriteLine("[AI] Определение трансформации: " + newSection.Key);
                            FHclMappings.AddChild(newSection);
                        }
                        Console.WriteLine("[AI] Слияние секций Verify через внедрение трансформаций в обработчик: " + h.Key);
                        h.Clear();
                        h.AddRange(newHandler.Nodes);

                        ++count;
                    }
                }
            }

            #endregion

            #region Оптимизировать кэшируемые вычисления по формулам
            foreach (MetaTextLine handler in handlers.Nodes)
            {
                if (handler.Key == "<root>")
                    continue;

                foreach (MetaTextLine h in handler.Nodes)
                {
                    // FCounter is saved and restored around each call, so caching leaves the
                    // counter as it was. The second argument is true unless bSmallOptimization is
                    // set.
                    int previousCounter = FCounter;
                    CacheFormsCalculationResult(h, !bSmallOptimization);
                    FCounter = previousCounter;
                }
            }
            #endregion

            return count;
        }
    }
}
