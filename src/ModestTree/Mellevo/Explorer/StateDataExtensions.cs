/*
 * Rewrites references inside state data in place, after load indices or state ids have been
 * renumbered. ChangeAllPids walks every given state and replaces each Pid whose Index is a key in
 * the swap map, using Pid.ReplaceLoadIndex with the mapped index. It covers the expand root, the
 * free-mode roots, the scene object changes (which are re-keyed as well) and the ids held by hit
 * point layer changes. ChangeStateIdInState renames one state id within a single state: the
 * state's own Id, and every action in its object changes and image or text layer changes that
 * targets it. Neither method returns anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public static class StateDataExtensions
    {
        /// <summary>
        /// Each Pid is looked up once, by its original Index, so swaps are not chained. For
        /// example, with swaps {1: 2, 2: 1}, a Pid at index 1 becomes index 2 and one at index 2
        /// becomes index 1, which exchanges them. An index with no key is left as it is.
        /// </summary>
        public static void ChangeAllPids(
            this IEnumerable<StateData> states, Dictionary<int, int> swaps)
        {
            // With an empty map no Pid can match, so the states are not enumerated at all.
            if (swaps.Count == 0)
            {
                return;
            }

            foreach (var state in states)
            {
                int newIndex;

                if (state.ExpandRoot.HasValue)
                {
                    if (swaps.TryGetValue(state.ExpandRoot.Value.Index, out newIndex))
                    {
                        // ExpandRoot is a nullable struct, so .Value is a copy. The replaced Pid
                        // must be assigned back, or the change is lost.
                        state.ExpandRoot = Pid.ReplaceLoadIndex(
                            state.ExpandRoot.Value, newIndex);
                    }
                }

                if (state.FreeModeRoots != null)
                {
                    // An indexed loop is used because the new Pid has to be stored back into the
                    // list slot, which a foreach variable cannot do.
                    for (var i = 0; i < state.FreeModeRoots.Count; i++)
                    {
                        if (swaps.TryGetValue(state.FreeModeRoots[i].Index, out newIndex))
                        {
                            state.FreeModeRoots[i] = Pid.ReplaceLoadIndex(
                                state.FreeModeRoots[i], newIndex);
                        }
                    }
                }

                if (state.SceneObjectChanges != null)
                {
                    // The dictionary is keyed by each change's Id, and a key cannot change in
                    // place. The values are copied to a list first, so the dictionary can be
                    // cleared and refilled without changing it while it is being enumerated.
                    var objectChanges = state.SceneObjectChanges.Values.ToList();

                    state.SceneObjectChanges.Clear();

                    foreach (var objectChange in objectChanges)
                    {
                        if (swaps.TryGetValue(objectChange.Id.Index, out newIndex))
                        {
                            // The Id on the object is updated before it is re-added, so the key
                            // and the object's own Id stay equal.
                            objectChange.Id = Pid.ReplaceLoadIndex(objectChange.Id, newIndex);
                            state.SceneObjectChanges.Add(objectChange.Id, objectChange);
                        }
                        else
                        {
                            // Unmatched entries are re-added under their unchanged Id, so the
                            // clear does not drop them.
                            state.SceneObjectChanges.Add(objectChange.Id, objectChange);
                        }
                    }
                }

                // Only the ids held inside layer changes are remapped here. Each layer change is
                // tested against the three handled kinds in turn, and any other kind passes
                // through untouched.
                if (state.HitPointChanges != null)
                {
                    foreach (var hitPointChange in state.HitPointChanges.Values)
                    {
                        foreach (var layerChange in hitPointChange.LayerChanges)
                        {
                            var targetLineLayerChange = layerChange as HitPointTargetLineLayerChangeData;

                            if (targetLineLayerChange != null)
                            {
                                if (targetLineLayerChange.TargetObjectId.HasValue)
                                {
                                    if (swaps.TryGetValue(
                                            targetLineLayerChange.TargetObjectId.Value.Index, out newIndex))
                                    {
                                        targetLineLayerChange.TargetObjectId = Pid.ReplaceLoadIndex(
                                            targetLineLayerChange.TargetObjectId.Value, newIndex);
                                    }
                                }
                                // Once a layer change has matched one kind, the other casts would
                                // fail, so the rest of the checks are skipped.
                                continue;
                            }

                            var imageLayerChange = layerChange as HitPointImageLayerChangeData;

                            if (imageLayerChange != null)
                            {
                                // ImageActionData may be null, so it is checked before SceneId is
                                // read.
                                if (imageLayerChange.ImageActionData != null
                                    && imageLayerChange.ImageActionData.SceneId.HasValue)
                                {
                                    if (swaps.TryGetValue(
                                            imageLayerChange.ImageActionData.SceneId.Value.Index, out newIndex))
                                    {
                                        imageLayerChange.ImageActionData.SceneId = Pid.ReplaceLoadIndex(
                                            imageLayerChange.ImageActionData.SceneId.Value, newIndex);
                                    }
                                }
                                continue;
                            }

                            var textLayerChange = layerChange as HitPointTextLayerChangeData;

                            // The cast and both null checks share one condition, because this is
                            // the last kind tested and there is nothing left to skip.
                            if (textLayerChange != null
                                && textLayerChange.TextActionData != null
                                && textLayerChange.TextActionData.SceneId.HasValue)
                            {
                                if (swaps.TryGetValue(
                                        textLayerChange.TextActionData.SceneId.Value.Index, out newIndex))
                                {
                                    textLayerChange.TextActionData.SceneId = Pid.ReplaceLoadIndex(
                                        textLayerChange.TextActionData.SceneId.Value, newIndex);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces oldId with newId everywhere it appears in this one state. The state's own Id
        /// changes only when it is oldId. When this is called on every state, the renamed state
        /// gets its new id and every action pointing at it is updated. For example, renaming A to B
        /// turns state A into B, and an action in another state that targeted A now targets B.
        /// </summary>
        public static void ChangeStateIdInState(this StateData stateData, StateId oldId, StateId newId)
        {
            if (stateData.Id == oldId)
            {
                stateData.Id = newId;
            }

            // Replace state actions in object changes
            if (stateData.SceneObjectChanges != null)
            {
                foreach (var objChange in stateData.SceneObjectChanges.Values)
                {
                    // The ?. yields null when ActionData is missing, so one null test covers both
                    // a missing action and an action without a target state.
                    if (objChange.ActionData?.StateId != null && objChange.ActionData.StateId.Value == oldId)
                    {
                        objChange.ActionData.StateId = newId;
                    }
                }
            }

            // Replace state actions in hit point changes
            if (stateData.HitPointChanges != null)
            {
                foreach (var hitPointChange in stateData.HitPointChanges.Values)
                {
                    foreach (var layerChange in hitPointChange.LayerChanges)
                    {
                        var imageLayerChange = layerChange as HitPointImageLayerChangeData;

                        if (imageLayerChange != null)
                        {
                            // Only image and text layer changes are checked for state ids here.
                            if (imageLayerChange.ImageActionData?.StateId != null
                                && imageLayerChange.ImageActionData.StateId.Value == oldId)
                            {
                                imageLayerChange.ImageActionData.StateId = newId;
                            }

                            // An image layer change cannot also be a text one, so the text check
                            // is skipped.
                            continue;
                        }

                        var textLayerChange = layerChange as HitPointTextLayerChangeData;

                        if (textLayerChange == null)
                        {
                            continue;
                        }

                        if (textLayerChange.TextActionData?.StateId != null
                            && textLayerChange.TextActionData.StateId.Value == oldId)
                        {
                            textLayerChange.TextActionData.StateId = newId;
                        }
                    }
                }
            }
        }
    }
}
