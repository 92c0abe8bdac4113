/*
 * Rewrites a state machine held as a MetaTextLine tree so that each transition's handler does
 * less. Handlers whose Verify sections serve several activators are split into per-activator
 * copies, and Receive blocks nested in Send or Raise reactions are moved out into generated
 * states. The split path walks every state's Transitions, asks a Regenerate method for a new
 * handler name per activator, and that method caches the name in FNewHandlers, builds a pruned
 * copy through a Shrink method and flattens it with SimplifyVerify. Further recursive passes move
 * ?event.* uses into Store variables, count and rename global variables, move SetTo values into
 * Store and normalise concat and Format expressions. FixParents is run after such edits to re-link
 * Parent pointers and rebuild indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Refactoring;


namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        /// <summary>
        /// Builds a list with a Clone of each child of handler and removes the child keyed Receive
        /// from each clone, not from the original section.
        /// </summary>
        private static List<MetaTextLine> CloneSectionsWithoutReceive(MetaTextLine handler)
        {
            var res = new List<MetaTextLine>();

            foreach (var section in handler.Nodes)
            {
                var newSection = section.Clone();
                newSection.RemoveNode("Receive");
                res.Add(newSection);
            }
            
            return res;
        }

        /// <summary>
        /// Takes the Receive block under handler's Send child and returns a clone of it re-keyed as
        /// Verify, giving it the shape of a handler body. Both lookups are dereferenced, so a
        /// handler without Send, or a Send without Receive, throws.
        /// </summary>
        private static MetaTextLine ExtractReceiveSection(MetaTextLine handler)
        {
            var verify = handler.QueryNode("Send");
            MetaTextLine receive = verify.QueryNode("Receive").Clone();
            receive.Key = "Verify";
            return receive;
        }

        /// <summary>
        /// Finds the first transition in any state whose Handler value names h and passes it to the
        /// five-argument overload, which rewrites that one transition. When no transition uses h, h
        /// is dropped from handlers instead. Returns 0 only when the machine has no States node and
        /// 1 otherwise, so the result does not tell which branch ran.
        /// </summary>
        private static int RemoveReceive(MetaTextLine h, MetaTextLine handlers, MetaTextLine machine)
        {
            var states = machine.QueryNode("States");
            if (states == null) return 0;

            foreach (var state in states.Nodes)
            {
                var transitions = state.QueryNode("Transitions");
                if (transitions != null)
                {
                    foreach (var transition in transitions.Nodes)
                    {
                        var hn = transition.QueryNode("Handler");
                        if (hn != null)
                        {
                            if (h.Key == hn.KeyValue)
                            {
                                RemoveReceive(h, handlers, states, state, transition);
                                // Stopping at the first match means later transitions that share h
                                // keep pointing at the original handler.
                                return 1;
                            }
                        }
                    }
                }
            }

            // Reached only when no transition references h.
            handlers.RemoveNode(h);
            return 1;
        }
        
        private static string NewState()
        {
            var res = $"@es{FGeneratedHandlersCount}";
            ++FGeneratedHandlersCount;
            return res;
        }

        /// <summary>
        /// Inserts an intermediate pulse state between the transition and its original target. The
        /// rewritten handler raises Kernel.PulseNN, NN being the reaction's position among all
        /// Verify children, for a reaction with a Receive block, and Kernel.Shift otherwise. The
        /// pulse state routes each PulseNN to a new receive state whose transitions, one per
        /// activator of the handler built from that Receive block, lead to the original target.
        /// Positions must match those in RemoveReceiveSectionsFromHandler, which walks the same
        /// Verify children in the same order.
        /// </summary>
        private static void RemoveReceive(MetaTextLine h, MetaTextLine handlers, MetaTextLine states, MetaTextLine state, MetaTextLine transition)
        {
            // The pulse state is not an end state; its Transitions node collects one entry per
            // Receive block plus at most one Kernel.Shift.
            var pulseState = states.AddChildren(NewState(), "");
            var pulseTransitions = pulseState.AddChildren("Transitions", "1");
            pulseState.AddChildren("IsEndState", "False");

            var reactions = h.QueryNode("Verify");

            bool needFixup = false;
            int idx = 0;

            if (reactions != null)
            {
                foreach (var reaction in reactions.Nodes)
                {
                    // A reaction's message node is its Send child, or its Raise child when there
                    // is no Send.
                    var r = reaction.QueryNode("Send") ?? reaction.QueryNode("Raise");
                    if (r != null)
                    {
                        var receive = r.QueryNode("Receive");
                        if (receive != null)
                        {
                            var receiveState = states.AddChildren(NewState(), "");
                            receiveState.AddChildren("IsEndState", "False");

                            // The Receive block becomes a standalone handler; its name is used
                            // both as the Handler of the receive state's transitions and to look
                            // up its activators.
                            var hn = MakeHandlerFromReceive(handlers, receive);

                            // D2 pads the index to two digits: idx 3 gives Kernel.Pulse03 and idx
                            // 12 gives Kernel.Pulse12, the same text the rewritten handler raises.
                            pulseTransitions.AddChildren($"Kernel.Pulse{idx:D2}", receiveState.Key);
                            var receiveTransitions = receiveState.AddChildren("Transitions", "1");

                            var activators = FindHandlerActivators(handlers.QueryNode(hn));
                            foreach (var activator in activators)
                            {
                                // Each activator of the extracted handler leads from the receive
                                // state to the original transition's target, carrying that
                                // handler.
                                receiveTransitions.AddChildren(activator, transition.KeyValue).AddChildren("Handler", hn);
                            }
                        }
                        else needFixup = true;
                    }
                    else needFixup = true;

                    // idx advances for every reaction, including those without Send, Raise or
                    // Receive, so pulse numbers follow positions in Verify rather than a count of
                    // Receive blocks.
                    ++idx;
                }

                // One Kernel.Shift entry serves every reaction without a Receive block, letting
                // the pulse state reach the original target for them.
                if (needFixup) pulseTransitions.AddChildren("Kernel.Shift", transition.KeyValue);
                // The original target is read as transition.KeyValue inside the loop and just
                // above, so redirecting the transition to the pulse state has to come after them.
                transition.KeyValue = pulseState.Key;

                // The transition's handler becomes a renamed copy of h that raises the pulse
                // events; h itself stays in handlers.
                transition.QueryNode("Handler").KeyValue = RemoveReceiveSectionsFromHandler(handlers, h);
            }
        }

        /// <summary>
        /// Clones handler under a new name, then in each Verify child removes the Receive block and
        /// appends a raise of Kernel.PulseNN, or of Kernel.Shift when there is no Receive;
        /// reactions with neither Send nor Raise get a new Raise node carrying Kernel.Shift. The
        /// clone is appended to handlers and its name returned. The clone must have a Verify node,
        /// since reactions is dereferenced without a check.
        /// </summary>
        private static string RemoveReceiveSectionsFromHandler(MetaTextLine handlers, MetaTextLine handler)
        {
            var clone = handler.Clone();
            clone.Key = QueryNewHandlerName();

            var reactions = clone.QueryNode("Verify");

            int idx = 0;

            foreach (var reaction in reactions.Nodes)
            {
                var r = reaction.QueryNode("Send") ?? reaction.QueryNode("Raise");
                if (r != null)
                {
                    var receive = r.QueryNode("Receive");
                    if (receive != null)
                    {
                        r.RemoveNode(receive);
                        AddRaiseToReaction(reaction, r, $"Kernel.Pulse{idx:D2}");
                    }
                    else
                    {
                        AddRaiseToReaction(reaction, r, "Kernel.Shift");
                    }
                }
                else
                {
                    // The new Raise has an empty value and holds Kernel.Shift valued "1", the same
                    // shape AddRaiseToReaction gives an existing Raise.
                    reaction.AddChildren("Raise", "").AddChildren("Kernel.Shift", "1");
                }
                ++idx;
            }

            handlers.AddChildren(clone);
            return clone.Key;
        }

        /// <summary>
        /// Appends a self-addressed message msg to reaction, a Send or Raise node inside section.
        /// Nodes with any other key are left unchanged.
        /// </summary>
        private static void AddRaiseToReaction(MetaTextLine section, MetaTextLine reaction, string msg)
        {
            switch (reaction.Key)
            {
                case "Send":
                    {
                        if (string.IsNullOrEmpty(reaction.KeyValue))
                        {
                            // A Send without a value gets a new numbered section from
                            // Refactor.QueryNextSectionIndex, valued H.Registers.Self, holding
                            // msg; its existing sections stay in place.
                            reaction.AddChildren(Refactor.QueryNextSectionIndex(reaction), H.Registers.Self).AddChildren(msg, "1");
                        }
                        else
                        {
                            // A Send with a value is detached and wrapped: a new empty Send takes
                            // the old node re-keyed as section "01" and then adds section "02"
                            // carrying msg, so the original target is listed before the self
                            // message.
                            section.RemoveNode(reaction);
                            var send = section.AddChildren("Send", "");
                            reaction.Key = "01";
                            send.AddChildren(reaction);
                            send.AddChildren("02", H.Registers.Self).AddChildren(msg, "1");
                        }

                        break;
                    }
                case "Raise":
                    // For Raise, msg is added as one more raised message valued "1".
                    reaction.AddChildren(msg, "1");
                    break;
            }
        }
        
        /// <summary>
        /// Collects the activators a handler reacts to into a set, so duplicates collapse. Sections
        /// keyed Ignore are skipped; sections valued "-" contribute the unwound values of their
        /// ?event.Kind and ?activator.Kind children, and other sections go through
        /// FindActivatorsInSection. The handler and its Verify node must both exist.
        /// </summary>
        private static HashSet<string> FindHandlerActivators(MetaTextLine handler)
        {
            HashSet<string> res = new HashSet<string>();
            
            var verify = handler.QueryNode("Verify");
            foreach (var node in verify.Nodes.Where(node => node.Key != "Ignore"))
            {
                if (node.KeyValue != "-")
                    res.UnionWith(H.FindActivatorsInSection(node));
                else
                {
                    foreach (var child in node.Nodes)
                    {
                        if (child.Key == "?event.Kind" || child.Key == "?activator.Kind")
                        {
                            res.Add(MetaText.UnwindExpression(child.KeyValue));
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Adds a handler valued "2" under a fresh name whose Verify is a clone of section, and
        /// returns that name.
        /// </summary>
        private static string MakeHandlerFromReceive(MetaTextLine handlers, MetaTextLine section)
        {
            var newName = QueryNewHandlerName();
            var newHandler = handlers.AddChildren(newName, "2");
            var verify = section.Clone();
            verify.Key = "Verify";
            newHandler.AddChildren(verify);
            return newName;
        }

        /// <summary>
        /// handler.Key is the handler node and handler.Value a set of activators. A transition
        /// using the handler whose key is in the set gets a copy reduced to that activator; any
        /// other such transition gets a copy without the sections whose activators all lie in the
        /// set. The original stays in handlers, and FixParents runs once after all transitions.
        /// </summary>
        private static void SplitHandler(KeyValuePair<MetaTextLine, HashSet<string>> handler, MetaTextLine handlers, MetaTextLine machine)
        {
            // The cache maps activator keys only, so without clearing, names from an earlier
            // handler's split would be reused for this one.
            FNewHandlers.Clear();
            
            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var hn = transition.QueryNode("Handler");
                            if (hn != null)
                            {
                                if (hn.KeyValue == handler.Key.Key)
                                {
                                    if (handler.Value.Contains(transition.Key))
                                    {
                                        hn.KeyValue = RegenerateHandler(handlers, handler.Key, transition.Key);
                                    }
                                    else
                                    {
                                        hn.KeyValue = RegenerateHandler(handlers, handler.Key, handler.Value, transition.Key);
                                    }
                                }
                            }
                        }
                    }
                    
                }
                
                FixParents(handlers);
            }
        }

        /// <summary>
        /// Gives every non-Default transition that uses handler a copy reduced to that transition's
        /// activator, one copy per activator via FNewHandlers. The original is removed unless a
        /// Default transition still uses it. Returns the number of transitions rewritten:
        /// transitions A, B and A on one handler create two handlers and return 3.
        /// </summary>
        private static int SplitHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            int count = 0;
            
            FNewHandlers.Clear();
            
            bool removeHandler = true;
            
            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var hn = transition.QueryNode("Handler");
                            if (hn != null)
                            {
                                if (hn.KeyValue == handler.Key)
                                {
                                    if (transition.Key != "Default")
                                    {
                                        hn.KeyValue = RegenerateHandler(handlers, handler, transition.Key);
                                        FixParents(handlers);
                                        ++count;
                                    }
                                    else
                                    {
                                        // A Default transition keeps the original handler, so it
                                        // must not be removed.
                                        removeHandler = false;
                                    }
                                }
                            }
                        }
                    }
                    
                }
            }
            
            if (removeHandler) handlers.RemoveNode(handler);

            return count;
        }

        /// <summary>
        /// Same walk as SplitHandler, but copies are built by ShrinkComplexHandler, which keeps
        /// Verify sections valued "-" whole.
        /// </summary>
        private static int SplitComplexHandler([JetBrains.Annotations.NotNull] MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            int count = 0;
            
            FNewHandlers.Clear();
            
            bool removeHandler = true;
            
            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var hn = transition.QueryNode("Handler");
                            if (hn != null)
                            {
                                if (hn.KeyValue == handler.Key)
                                {
                                    if (transition.Key != "Default")
                                    {
                                        hn.KeyValue = RegenerateComplexHandler(handlers, handler, transition.Key);
                                        FixParents(handlers);
                                        ++count;
                                    }
                                    else
                                    {
                                        removeHandler = false;
                                    }
                                }
                            }
                        }
                    }
                    
                }
            }
            
            if (removeHandler) handlers.RemoveNode(handler);

            return count;
        }

        /// <summary>
        /// Returns the cached name when this activator already has a regenerated handler in the
        /// current split; otherwise ShrinkHandler builds and caches one and SimplifyVerify flattens
        /// its Verify block.
        /// </summary>
        private static string RegenerateHandler(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            if (FNewHandlers.ContainsKey(activator))
                return FNewHandlers[activator];

            var h = ShrinkHandler(handlers, handler, activator);
            SimplifyVerify(h, activator);
            return h.Key;
        }

        /// <summary>
        /// Same caching as RegenerateHandler, building the copy with ShrinkComplexHandler.
        /// </summary>
        private static string RegenerateComplexHandler(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            if (FNewHandlers.ContainsKey(activator))
                return FNewHandlers[activator];

            var h = ShrinkComplexHandler(handlers, handler, activator);
            SimplifyVerify(h, activator);
            return h.Key;
        }

        /// <summary>
        /// Same caching, but the copy drops sections whose activators all lie in toRemove; the
        /// cache key is still the transition's activator.
        /// </summary>
        private static string RegenerateHandler(MetaTextLine handlers, MetaTextLine handler, HashSet<string> toRemove, string activator)
        {
            if (FNewHandlers.ContainsKey(activator))
                return FNewHandlers[activator];

            var h = ShrinkHandler(handlers, handler, toRemove, activator);
            SimplifyVerify(h, activator);
            return h.Key;
        }

        /// <summary>
        /// Same caching, building the copy with ShrinkHandlerWithDefault, which falls back to the
        /// Default section when no other section matches.
        /// </summary>
        private static string RegenerateHandlerWithDefault(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            if (FNewHandlers.ContainsKey(activator))
                return FNewHandlers[activator];

            var h = ShrinkHandlerWithDefault(handlers, handler, activator);
            SimplifyVerify(h, activator);
            return h.Key;
        }

        /// <summary>
        /// Removes the Verify wrapper when it holds exactly one section. A lone Default section has
        /// its children moved up into handler; a lone section valued "*" with exactly two children
        /// is replaced by the child FindReaction picks. Other shapes are left untouched. The
        /// callers here ignore the returned handler.
        /// </summary>
        private static MetaTextLine SimplifyVerify(MetaTextLine handler, string activator)
        {
            var verify = handler.QueryNode("Verify");
            if (verify != null)
            {
                if ((verify.Nodes.Count == 1))
                {
                    if (verify.Nodes[0].Key == "Default")
                    {
                        handler.AddRange(verify.Nodes[0].Nodes);
                        handler.RemoveNode(verify);
                    }
                    else
                    if (verify.Nodes[0].KeyValue == "*")
                    {
                        if (verify.Nodes[0].Nodes.Count == 2)
                        {
                            // Read before RemoveNode, since the reaction comes from the Verify
                            // node being removed.
                            var r = FindReaction(verify.Nodes[0], activator);
                            handler.RemoveNode(verify);
                            handler.AddChildren(r);
                        }
                    }
                }
            }
            return handler;
        }

        /// <summary>
        /// Returns the first child whose Key differs from activator, or null when l has no such
        /// child; with children [X, activator] or [activator, X] it returns X.
        /// </summary>
        private static MetaTextLine FindReaction(MetaTextLine l, string activator)
        {
            foreach (var child in l.Nodes)
            {
                if (child.Key != activator) return child;
            }

            return null;
        }
        
        /// <summary>
        /// Adds a handler valued "1" if the original is valued "1" and "2" otherwise. It copies
        /// each Verify section that FindActivatorsInSection ties to activator, or every section for
        /// Default, keeping in each copy only keyword children and the child keyed by activator.
        /// E.g. a section with A, B and a keyword child, split for A, keeps A and the keyword.
        /// Every caller checks FNewHandlers first, so Add never meets an existing key.
        /// </summary>
        private static MetaTextLine ShrinkHandler(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            MetaTextLine newHandler = handler.KeyValue != "1"
                ? handlers.AddChildren(QueryNewHandlerName(), "2")
                : handlers.AddChildren(QueryNewHandlerName(), "1");

            var newSection = newHandler.AddNode("Verify");

            var section = handler.QueryNode("Verify");
            
            if (section != null)
            {
                foreach (var node in section.Nodes)
                {
                    if (activator == "Default" || H.FindActivatorsInSection(node).Contains(activator))
                    {
                        var new_node = node.Clone();

                        // Children are gathered first and removed after the loop, so Nodes is not
                        // changed while foreach enumerates it.
                        var toRemove = new List<MetaTextLine>();
                        
                        foreach (var reaction in new_node.Nodes)
                        {
                            if (!H.IsKeyword(reaction.Key) && reaction.Key != activator)
                                toRemove.Add(reaction);
                        }
                        
                        new_node.RemoveNodes(toRemove);

                        newSection.AddChildren(new_node);
                    }
                }
            }

            FNewHandlers.Add(activator, newHandler.Key);

            return newHandler;
        }

        /// <summary>
        /// Like ShrinkHandler, but Default selects only sections valued "-", and those are copied
        /// whole; other matching sections are pruned to keyword children and the activator's child.
        /// </summary>
        private static MetaTextLine ShrinkComplexHandler(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            MetaTextLine newHandler = handler.KeyValue != "1"
                ? handlers.AddChildren(QueryNewHandlerName(), "2")
                : handlers.AddChildren(QueryNewHandlerName(), "1");

            var newSection = newHandler.AddNode("Verify");

            var section = handler.QueryNode("Verify");
            
            if (section != null)
            {
                foreach (var node in section.Nodes)
                {
                    if ((activator == "Default" && node.KeyValue == "-") || H.FindActivatorsInSection(node).Contains(activator))
                    {
                        var new_node = node.Clone();

                        var toRemove = new List<MetaTextLine>();

                        if (new_node.KeyValue != "-")
                        {
                            foreach (var reaction in new_node.Nodes)
                            {
                                if (!H.IsKeyword(reaction.Key) && reaction.Key != activator)
                                    toRemove.Add(reaction);
                            }
                        }
                        
                        new_node.RemoveNodes(toRemove);

                        newSection.AddChildren(new_node);
                    }
                }
            }

            FNewHandlers.Add(activator, newHandler.Key);

            return newHandler;
        }

        /// <summary>
        /// Copies whole every Verify section that IsIncluded does not reject, without pruning. With
        /// remove {A}, a section for A alone is dropped while sections for B, or for A and B, are
        /// kept.
        /// </summary>
        private static MetaTextLine ShrinkHandler(MetaTextLine handlers, MetaTextLine handler, HashSet<string> remove, string activator)
        {
            MetaTextLine newHandler = handler.KeyValue != "1"
                ? handlers.AddChildren(QueryNewHandlerName(), "2")
                : handlers.AddChildren(QueryNewHandlerName(), "1");

            var newSection = newHandler.AddNode("Verify");

            var section = handler.QueryNode("Verify");
            
            if (section != null)
            {
                foreach (var node in section.Nodes)
                {
                    var activators = H.FindActivatorsInSection(node);
                    
                    if (!IsIncluded(activators, remove))
                    {
                        var new_node = node.Clone();
                        
                        newSection.AddChildren(new_node);
                    }
                }
            }

            FNewHandlers.Add(activator, newHandler.Key);

            return newHandler;
        }

        /// <summary>
        /// True only when sectionActivators is non-empty and every element is in remove; it returns
        /// false at the first element outside remove. An empty sequence gives false, so sections
        /// without activators are kept.
        /// </summary>
        private static bool IsIncluded(IEnumerable<string> sectionActivators, HashSet<string> remove)
        {
            bool res = false;

            foreach (var activator in sectionActivators)
            {
                if (!remove.Contains(activator)) return false;
                res = true;
            }

            return res;
        }
        
        /// <summary>
        /// Copies and prunes non-Default sections that mention activator, as ShrinkHandler does; if
        /// none matched, a clone of the Default section becomes the body, which relies on Verify
        /// having a Default child then.
        /// </summary>
        private static MetaTextLine ShrinkHandlerWithDefault(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            MetaTextLine newHandler = handler.KeyValue != "1"
                ? handlers.AddChildren(QueryNewHandlerName(), "2")
                : handlers.AddChildren(QueryNewHandlerName(), "1");

            var newSection = newHandler.AddNode("Verify");

            var section = handler.QueryNode("Verify");
            
            if (section != null)
            {
                foreach (var node in section.Nodes)
                {
                    if (node.Key != "Default")
                        if (H.FindActivatorsInSection(node).Contains(activator))
                        {
                            var new_node = node.Clone();

                            var toRemove = new List<MetaTextLine>();
                        
                            foreach (var reaction in new_node.Nodes)
                            {
                                if (!H.IsKeyword(reaction.Key) && reaction.Key != activator)
                                    toRemove.Add(reaction);
                            }
                        
                            new_node.RemoveNodes(toRemove);

                            newSection.AddChildren(new_node);
                        }
                }

                if (newSection.Nodes.Count == 0)
                {
                    newSection.AddChildren(section.QueryNode("Default").Clone());
                }
            }

            FNewHandlers.Add(activator, newHandler.Key);

            return newHandler;
        }

        /// <summary>
        /// Accepts a Verify block with a Default section and no "-" sections, where no other
        /// section gives null or more than one activator node and all activator nodes share one
        /// key. True only if some section has no activator node or a childless one: Default, {A
        /// with children}, {A without children} gives true; adding a section for B gives false.
        /// </summary>
        private static bool CanDisjoinDefaultSection(MetaTextLine l)
        {
            var verify = l.QueryNode("Verify");
            if (verify == null) return false;
            if (verify.QueryNode("Default") == null) return false;
            if (verify.Nodes.Count == 0) return false;

            var activator = "";
            bool hasDefault = false;

            foreach (var node in verify.Nodes)
            {
                if (node.KeyValue == "-") return false;
                if (node.Key != "Default")
                {
                    var act = H.FindActivatorNodesInSection(node);

                    if (act == null) return false;
                    if (act.Count > 1) return false;
                    if (act.Count == 0) hasDefault = true;
                    else
                    {
                        if (act[0].Nodes.Count == 0) hasDefault = true;
                        // The first activator seen fixes the key every later section must repeat.
                        if (string.IsNullOrEmpty(activator)) activator = act[0].Key;
                        else if (activator != act[0].Key) return false;
                    }
                }
            }

            return hasDefault;
        }

        /// <summary>
        /// True when Verify has no Default section, no section valued "-", and its sections name at
        /// least two distinct activators, none ending in ".Default"; sections for A and B pass, two
        /// sections for A fail.
        /// </summary>
        private static bool CanDisjoinHandler(MetaTextLine l)
        {
            var verify = l.QueryNode("Verify");
            if (verify == null) return false;
            if (verify.QueryNode("Default") != null) return false;

            var activators = new HashSet<string>();

            foreach (var node in verify.Nodes)
            {
                if (node.KeyValue == "-") return false;
                activators.UnionWith(H.FindActivatorsInSection(node));
            }

            if (activators.Count <= 1) return false;

            foreach (var activator in activators)
            {
                if (activator.EndsWith(".Default")) return false;
            }
            
            return true;
        }

        /// <summary>
        /// As CanDisjoinHandler, except sections valued "-" are skipped rather than rejecting, so
        /// only the others count toward two activators.
        /// </summary>
        private static bool CanDisjoinComplexVerifyHandler(MetaTextLine l)
        {
            var verify = l.QueryNode("Verify");
            if (verify == null) return false;
            if (verify.QueryNode("Default") != null) return false;

            var activators = new HashSet<string>();

            foreach (var node in verify.Nodes)
            {
                if (node.KeyValue != "-")
                    activators.UnionWith(H.FindActivatorsInSection(node));
            }

            if (activators.Count <= 1) return false;

            foreach (var activator in activators)
            {
                if (activator.EndsWith(".Default")) return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Return non-empty set if mentioned verify section can be divided
        /// </summary>
        private static HashSet<string> CanDisjoinHandlerWithDefaultSection(MetaTextLine l)
        {
            // Verify needs more than one section, none valued "-", and each non-Default section
            // exactly one non-keyword child. The result holds those activators whose child has no
            // nodes and whose key does not end in ".Default", so it can be empty even when every
            // shape check passes. Sections Default, {A, childless} and {B with children} give {A}.
            var verify = l.QueryNode("Verify");
            if (verify == null) return new HashSet<string>();

            if (verify.Nodes.Count == 1) return new HashSet<string>();
            
            var activators = new HashSet<string>();
            var defActivators = new HashSet<string>();

            var sectionCount = 0;
            
            foreach (var node in verify.Nodes)
            {
                if (node.KeyValue == "-") return new HashSet<string>();
                if (node.Key == "Default")
                {
                    activators.Add("Default");
                }
                else
                {
                    var localDefActivators = new HashSet<string>();

                    var activatorsCount = 0;
                    
                    foreach (var child in node.Nodes)
                    {
                        if (!H.IsKeyword(child.Key))
                        {
                            if (child.Nodes.Count == 0 && !child.Key.EndsWith(".Default"))
                                localDefActivators.Add(child.Key);
                            
                            activators.Add(child.Key);
                            ++sectionCount;
                            ++activatorsCount;
                        }
                    }

                    // Merging before the count check is harmless because any section with a count
                    // other than one returns at once.
                    if (activatorsCount == 1) defActivators.UnionWith(localDefActivators);
                        
                    if (!(activatorsCount == 1))
                    {
                        return new HashSet<string>();
                    }
                }
            }

            // Default counts here, so Default plus one other section passes this test but fails
            // the sectionCount test, which counts only non-Default sections.
            if (activators.Count <= 1)
            {
                return new HashSet<string>();
            }

            if (sectionCount <= 1)
            {
                return new HashSet<string>();
            }

            return defActivators;
        }

        /// <summary>
        /// For each recorded injection, ensures its scope has a Store node and an entry named after
        /// the event field, creating one valued "?" plus MakeLocalVariableName("ev" + field) when
        /// absent, then substitutes that entry's value for "?event.field" in the target. Injections
        /// of one field in one scope share a single entry.
        /// </summary>
        private static void RemoveEventVariable(MetaTextLine handlers)
        {
            foreach (var injection in FInjections)
            {
                var s = injection.Scope.QueryNode("Store") ?? injection.Scope.AddNode("Store");
                var entry = s.QueryNode(injection.FieldName) ?? s.AddChildren(injection.FieldName, $"?{MakeLocalVariableName("ev"+injection.FieldName)}");
                var dst = entry.KeyValue;

                injection.Target.Value = Refactor.Replace(injection.Target.Value, $"?event.{injection.FieldName}", dst);
                
                FixParents(handlers);
            }
        }
        
        /// <summary>
        /// Recursively records each "?event.&lt;field&gt;" in KeyValue of every line whose parent
        /// is not valued "-", tying it to the scope FallBackToSend finds; RemoveEventVariable later
        /// rewrites them. A line with a null Parent is scanned too, since null differs from "-".
        /// </summary>
        private static void OptimizeEventUsage(MetaTextLine l)
        {
            var value = l.KeyValue;
            if (l.Parent?.KeyValue != "-")
            {
                var fr = value.IndexOf("?event.", StringComparison.Ordinal);
                while (fr >= 0)
                {
                    // Adding 7 skips the "?event." prefix; the name runs to '.', space, '>', ',',
                    // ')', '[' or the end, so "<Select: ?event.Count, 1>" yields "Count".
                    int to = fr + 7;

                    while (to < value.Length && value[to] != '.' && value[to] != ' ' && value[to] != '>' &&
                           value[to] != ',' && value[to] != ')' && value[to] != '[')
                    {
                        to += 1;
                    }

                    var subst = value.Substring(fr + 7, to - fr - 7);


                    var send = FallBackToSend(l);
                    
                    if (send != null)
                    {
                        FInjections.Add(new InjectionType(subst, send, l));
                        // Searching resumes after the field name, so several event fields on one
                        // line are each recorded.
                        fr = value.IndexOf("?event.", to, StringComparison.Ordinal);
                    }
                    else
                    {
                        // Later occurrences on this line are then not recorded, but the children
                        // are still visited below.
                        Console.WriteLine($"[FATAL] Невозможно найти блок Receive для переменных ?event.* в блоке {value}. Модификатор доступа ?event использован неправомерно?");
                        break;
                    }
                }
            }

            foreach (var node in l.Nodes)
            {
                OptimizeEventUsage(node);
            }
        }

        /// <summary>
        /// Walks up from l until it reaches a Send node or a node whose parent is Receive; a Send
        /// yields its parent, otherwise the node under Receive is returned. It returns null on
        /// reaching a node that is its own parent. l.Parent is read in the loop test, so each
        /// visited node needs a parent.
        /// </summary>
        private static MetaTextLine FallBackToSend(MetaTextLine l)
        {
            while (l.Key != "Send" && l.Parent.Key != "Receive")
            {
                l = l.Parent;
                if (l == l.Parent) return null;
            }

            return l.Key == "Send" ? l.Parent : l;
        }

        /// <summary>
        /// Adds to FGlobalVariablesUsage the occurrences of each global variable name in the Key
        /// and KeyValue of l and all its descendants.
        /// </summary>
        private static void CountGlobalVariables(MetaTextLine l)
        {
            DetectVariables(l.Key);
            DetectVariables(l.KeyValue);

            foreach (var node in l.Nodes)
            {
                CountGlobalVariables(node);
            }
        }

        /// <summary>
        /// Counts non-overlapping occurrences as split pieces minus one: "?x+?x" split on "?x"
        /// gives three pieces, so 2; text without v gives one piece, so 0.
        /// </summary>
        private static int CountUsage(string s, string v)
        {
            var els = s.Split(new[] {v}, StringSplitOptions.None);
            return els.Count() - 1;
        }

        /// <summary>
        /// Each global variable gets an entry on its first visit, even with a count of 0.
        /// </summary>
        private static void DetectVariables(string p)
        {
            foreach (var gv in FGlobalVariables)
            {
                if (FGlobalVariablesUsage.ContainsKey(gv))
                    FGlobalVariablesUsage[gv] += CountUsage(p, gv);
                else
                    FGlobalVariablesUsage[gv] = CountUsage(p, gv);
            }
        }

        /// <summary>
        /// Rewrites Key and KeyValue through UpdateWithSelect, assigning only on change, then
        /// recurses. For a child of Set whose key is not already bracketed, the form &lt;key&gt; is
        /// tried too, and if it changes, the replaced text, brackets included, becomes the key.
        /// l.Parent must not be null.
        /// </summary>
        private static void OptimizeGlobalVariables(MetaTextLine l)
        {
            var val = l.Key;
            var nw = UpdateWithSelect(val);
            if (nw != val) l.Key = nw;
            
            val = l.KeyValue;
            nw = UpdateWithSelect(val);
            if (nw != val) l.KeyValue = nw;

            if (l.Parent.Key == "Set")
            {
                if (!l.Key.StartsWith("<"))
                {
                    nw = UpdateWithSelect($"<{l.Key}>");
                    if (nw != $"<{l.Key}>") l.Key = nw;
                }
            }

            foreach (var node in l.Nodes)
            {
                OptimizeGlobalVariables(node);
            }
        }
         
        /// <summary>
        /// Replaces each FVariables key with its value, longest keys first, so with keys ?ab and ?a
        /// the text ?ab is replaced whole before ?a could split it. A console message is printed
        /// whenever a replacement value equals one fixed string.
        /// </summary>
        private static string Update(string s)
        {
            var lst = FVariables.ToList();
            // Negating the comparison sorts by descending key length; equal-length keys have no
            // guaranteed order.
            lst.Sort((firstPair,nextPair) => firstPair.Key.Length.CompareTo(nextPair.Key.Length) * -1 );
            
            foreach (var v in lst)
            {
                s = s.Replace(v.Key, v.Value);
                if (v.Value == "?45edd4479c968233ce97adc20f6d7d9ar") Console.WriteLine("[FATAL] Service");
            }

            return s;
        }
        
        /// <summary>
        /// After the plain replacement, also rewrites "&lt;Select: key," and "&lt;Select:key,", key
        /// being the MetaText.UnwindExpression form, covering both spacings after the colon.
        /// </summary>
        private static string UpdateWithSelect(string s)
        {
            s = Update(s);

            foreach (var v in FVariables)
            {
                if (v.Value == "?45edd4479c968233ce97adc20f6d7d9ar") Console.WriteLine("[FATAL] Service");
                var f = "<Select: " + MetaText.UnwindExpression(v.Key) + ",";
                var t = "<Select: " + v.Value + ",";
                s = s.Replace(f, t);
                f = "<Select:" + MetaText.UnwindExpression(v.Key) + ",";
                t = "<Select:" + v.Value + ",";
                s = s.Replace(f, t);
            }

            return s;
        }

        /// <summary>
        /// Sets each child's Parent to the node holding it in Nodes across the whole tree, calling
        /// RebuildIndex on that node whenever a link changed.
        /// </summary>
        private static void FixParents(MetaTextLine l)
        {
            foreach (var node in l.Nodes)
            {
                if (node.Parent != l)
                {
                    node.Parent = l;
                    l.RebuildIndex();
                }
                FixParents(node);
            }
        }

        /// <summary>
        /// Turns each child section valued "*" with a SetTo child into a Store entry under l's
        /// parent, keyed by the section key and valued with SetTo's value, then removes SetTo and
        /// drops the section if it is left empty.
        /// </summary>
        private static void ExpandStoreSections(MetaTextLine l)
        {
            // Keys are removed after the loop so Nodes is not changed while foreach enumerates it.
            var removeList = new List<string>();

            foreach (var section in l.Nodes)
            {
                var v = section.KeyValue.Trim();
                if (v == "*" && section.QueryNode("SetTo") != null)
                {
                    var setTo = section.QueryNode("SetTo");
                    
                    // Store lives on l's parent and is created when absent, so l needs a parent
                    // whenever a section qualifies.
                    var store = l.Parent.QueryNode("Store") ?? l.Parent.AddNode("Store");

                    store.AddChildren(section.Key, setTo.KeyValue);
                    
                    section.RemoveNode("SetTo");

                    if (section.Nodes.Count == 0) 
                        removeList.Add(section.Key);
                }
            }

            foreach (var rm in removeList)
            {
                l.RemoveNode(rm);
            }

            // Recursion runs after the removals, so dropped sections are not visited.
            for (var index = 0; index < l.Nodes.Count; index++)
            {
                ExpandStoreSections(l.Nodes[index]);
            }
        }

        /// <summary>
        /// For a KeyValue of the form &lt;cmd: args&gt;, normalises concat and Format expressions,
        /// then recurses. cmd keeps its colon, since Substring(1, delim) takes delim characters:
        /// for "&lt;concat: a, b&gt;" delim is 7 and cmd is "concat:". The arguments run from after
        /// the colon to just before the closing '&gt;'.
        /// </summary>
        private static void UpdateLambdas(MetaTextLine l)
        {
            var v = l.KeyValue.Trim();

            if (v.StartsWith("<") && v.EndsWith(">"))
            {
                var delim = v.IndexOf(':');
                if (delim > 0)
                {
                    var cmd = v.Substring(1, delim).Trim();
                    if (cmd == "concat:")
                    {
                        var compound = H.ParseInstructions(v.Substring(delim + 1, v.Length - delim - 2));
                        string result;
                        // No arguments give an empty value and one replaces the whole expression.
                        // With more, MakeLambda inlines nested concats, the inner list is
                        // re-parsed and passed through MergeStrings, and the concat is rebuilt; if
                        // one part remains the wrapper is stripped again.
                        switch (compound.Length)
                        {
                            case 0:
                                result = "";
                                break;
                            case 1:
                                result = compound[0];
                                break;
                            default:
                            {
                                result = MakeLambda(compound);
                                // Substring(8, Length - 9) drops the 8-character "<concat:" prefix
                                // and the '>' that MakeLambda always writes.
                                compound =  MergeStrings(H.ParseInstructions(result.Substring(8, result.Length - 8 - 1)));
                                result = MakeLambda(compound);
                                if (compound.Length == 1) result = result.Substring(8, result.Length - 8 - 1);
                                break;
                            }
                        }

                        l.KeyValue = result;
                    }
                    else if (cmd == "Format:")
                    {
                        var compound = H.ParseInstructions(v.Substring(delim + 1, v.Length - delim - 2));
                        string result;
                        // A single Format argument also replaces the expression; several are
                        // rebuilt as "<Format:" plus the parsed parts joined by commas and a
                        // closing '>'.
                        switch (compound.Length)
                        {
                            case 0:
                                result = "";
                                break;
                            case 1:
                                result = compound[0];
                                break;
                            default:
                            {
                                result = "<Format:";
                                foreach (var t in compound)
                                {
                                    result += t;
                                    result += ",";
                                }

                                if (result.EndsWith(","))
                                {
                                    result = result.Substring(0, result.Length - 1);
                                }

                                result += ">";

                                break;
                            }
                        }
                        
                        l.KeyValue = result;
                    }
                }
            }

            foreach (var child in l.Nodes)
            {
                UpdateLambdas(child);
            }
        }

        /// <summary>
        /// Builds "&lt;concat:" plus the items joined with commas and a closing '&gt;'. An item
        /// that is itself a concat has its parsed parts inlined one level deep; any other item is
        /// copied as is. An empty array yields "&lt;concat:&gt;".
        /// </summary>
        private static string MakeLambda(string[] data)
        {
            string result = "<concat:";

            foreach (var c in data)
            {
                if (c.StartsWith("<") && c.EndsWith(">"))
                {
                    var delim = c.IndexOf(':');
                    if (delim != -1)
                    {
                        // As in UpdateLambdas, cmd includes the colon, e.g. "concat:" for
                        // "<concat:x,y>".
                        var cmd = c.Substring(1, delim).Trim();
                        if (cmd == "concat:")
                        {
                            var compound = H.ParseInstructions(c.Substring(delim+1, c.Length - delim - 2));
                            foreach (var s in compound)
                            {
                                result += s;
                                result += ",";
                            }
                        }
                        else
                        {
                            result += c;
                            result += ",";
                        }
                    }
                    else
                    {
                        result += c;
                        result += ",";
                    }
                }
                else
                {
                    result += c;
                    result += ",";
                }
            }

            if (result.EndsWith(","))
            {
                result = result.Substring(0, result.Length - 1);
            }

            result += ">";

            return result;
        }
    }
}
