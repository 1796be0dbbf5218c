using System;
using System.Collections.Generic;
using SymeVex.Serialize;
using UnityEngine;

namespace SymeVex.Layer
{
    /// <summary>One node from a saved layer tree.</summary>
    internal sealed class LayerNodeSpec
    {
        public string Guid;
        /// <summary>
        /// Group children carry the group's guid here.
        /// </summary>
        public string ParentGuid;   // empty = root level

        /// <summary>Position among siblings, in the saved processing order.</summary>
        public int SiblingIndex;
        public LayerType Type;
        public string RawJson;
        public PolymorphicLayerData Data;
    }

    /// <summary>A whole saved tree, flattened parent-before-child in processing order.</summary>
    internal sealed class LayerTreePlan
    {
        public readonly List<LayerNodeSpec> Nodes = new List<LayerNodeSpec>();
    }

    /// <summary>
    /// Reads a saved tree (LayerStructureInfomation) into a plan the reconciler can apply.
    /// Group children are read from the group's stored child jsons; guids are authoritative.
    /// </summary>
    internal static class LayerRestorePlanBuilder
    {
        public static LayerTreePlan Build(LayerStructureInfomation info)
        {
            var plan = new LayerTreePlan();
            var roots = info?.layerDataJsonList ?? new List<string>();
            for (int i = 0; i < roots.Count; i++)
                AddRecursive(plan, roots[i], string.Empty, i);
            return plan;
        }

        private static void AddRecursive(LayerTreePlan plan, string json, string parentGuid, int siblingIndex)
        {
            // Entries that are empty, cannot be parsed, or have no guid are skipped together with
            // their whole subtree. Later siblings keep their original indices, so the indices in
            // the plan can have gaps.
            if (string.IsNullOrEmpty(json)) return;

            PolymorphicLayerData data;
            try { data = JsonUtility.FromJson<PolymorphicLayerData>(json); }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[LayerRestorePlanBuilder] layer json parse failed: " + e.Message);
                return;
            }
            if (data == null || string.IsNullOrEmpty(data.guid)) return;

            plan.Nodes.Add(new LayerNodeSpec
            {
                Guid = data.guid,
                ParentGuid = parentGuid ?? string.Empty,
                SiblingIndex = siblingIndex,
                Type = data.layerType,
                RawJson = json,
                Data = data,
            });

            if (data.layerType == LayerType.GroupLayer)
            {
                GroupLayer.GroupLayerData group;
                try { group = JsonUtility.FromJson<GroupLayer.GroupLayerData>(json); }
                catch { return; }
                var children = group?.childrenLayerDataJson ?? new List<string>();
                for (int i = 0; i < children.Count; i++)
                    AddRecursive(plan, children[i], data.guid, i);
            }
        }
    }

    /// <summary>What a restore did and what, if anything, went wrong.</summary>
    internal sealed class LayerRestoreReport
    {
        public int Created;
        public int Deleted;
        public int Updated;
        public readonly List<string> Failed = new List<string>();

        public bool HasProblems => Failed.Count > 0;

        public string Summarize()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"[LayerReconciler] created={Created} deleted={Deleted} updated={Updated} failed={Failed.Count}");
            foreach (var m in Failed) sb.Append("\n  - ").Append(m);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Diff-based restore: reconcile the LIVE layer tree to a target plan by node
    /// identity (guid), so undo / redo never rebuilds unrelated layers.
    ///
    /// Layers missing from the target are deleted, target layers missing from the
    /// live tree are created, stored data is replayed onto every target layer with
    /// <see cref="LayerAbstract.ApplyLiveData"/>, and layers whose parent or
    /// sibling position differs are moved. The structure is updated once at the end.
    /// </summary>
    internal static class LayerTreeReconciler
    {
        public static void Apply(
            LayerStructureManager structureManager,
            LayerFactory factory,
            LayerDeleter deleter,
            LayerTreePlan target,
            LayerRestoreReport report)
        {
            if (structureManager == null || factory == null || deleter == null || target == null) return;

            // guid -> spec.
            var specByGuid = new Dictionary<string, LayerNodeSpec>();
            foreach (var spec in target.Nodes)
            {
                if (spec == null || string.IsNullOrEmpty(spec.Guid)) continue;
                // For duplicate guids, the later spec replaces the earlier one in this map, but
                // both stay in target.Nodes.
                specByGuid[spec.Guid] = spec;
            }

            // This copies the live list so that deleting and creating layers does not change the
            // collection being iterated.
            var liveLayers = new List<LayerAbstract>(structureManager.GetLayerList());

            // PHASE 0 (DETACH, BEFORE deletion)
            //   Pull every KEPT layer out of a current parent that is about to be
            //   deleted, while that parent still exists.
            foreach (var layer in liveLayers)
            {
                if (layer == null) continue;
                if (!specByGuid.ContainsKey(layer.CurrentGuid)) continue;

                if (layer.TryGetParent(out var currentParent)
                    && currentParent != null
                    && !specByGuid.ContainsKey(currentParent.CurrentGuid))
                {
                    // Without this step, deleting the parent in the next phase would take kept
                    // children with it.
                    structureManager.MakeLayerFree(layer);
                }
            }

            // PHASE A (DELETE ONLY — surplus removal): destroy live layers whose
            // guid is no longer in target.
            foreach (var layer in liveLayers)
            {
                if (layer == null) continue;
                if (specByGuid.ContainsKey(layer.CurrentGuid)) continue;
                // The layer being deleted is not in the target, so it has no entry in
                // existingByGuid below.
                deleter.DeleteLayer(layer);
                report.Deleted++;
            }

            // PHASE 1.5 (CREATE MISSING — BEFORE movement)
            //   Create every target node whose guid has no live counterpart,
            //   before any reparent / reorder pass.
            var existingByGuid = new Dictionary<string, LayerAbstract>();
            foreach (var layer in liveLayers)
            {
                if (layer != null && specByGuid.ContainsKey(layer.CurrentGuid))
                    existingByGuid[layer.CurrentGuid] = layer;
            }

            foreach (var spec in target.Nodes)
            {
                if (spec == null) continue;
                if (existingByGuid.ContainsKey(spec.Guid)) continue;

                LayerAbstract created;
                // The node is created shallow from its own json. Its children are separate nodes
                // and are created by their own entries in this same pass.
                try { created = factory.CreateShallowFromSpec(spec.Type, spec.RawJson); }
                catch (Exception e)
                {
                    report.Failed.Add($"create {spec.Guid}: {e.Message}");
                    continue;
                }
                if (created == null)
                {
                    report.Failed.Add($"create {spec.Guid}: factory returned null");
                    continue;
                }
                // A failed create leaves the guid out of the map. Later phases skip that node, and
                // its children fall back to the top level.
                existingByGuid[spec.Guid] = created;
                report.Created++;
            }

            // PHASE 2 (UPDATE — direct edits): replay stored data onto each
            // target node.
            foreach (var spec in target.Nodes)
            {
                if (spec == null) continue;
                if (!existingByGuid.TryGetValue(spec.Guid, out var live) || live == null) continue;
                try
                {
                    // Data is replayed onto every target layer, including unchanged ones, so
                    // Updated counts all of them.
                    live.ApplyLiveData(spec.Data, spec.RawJson);
                    report.Updated++;
                }
                catch (Exception e)
                {
                    report.Failed.Add($"apply {spec.Guid}: {e.Message}");
                }
            }

            // PHASE 3 (REPARENT + REORDER)
            //   Move every node whose parent or sibling index differs from the
            //   target. A parent that cannot be resolved places the node at the
            //   top level.
            foreach (var spec in target.Nodes)
            {
                if (spec == null) continue;
                if (!existingByGuid.TryGetValue(spec.Guid, out var layer)) continue;
                if (layer == null) continue;

                string targetParentGuid = spec.ParentGuid ?? string.Empty;
                string currentParentGuid = (layer.TryGetParent(out var currentParent) && currentParent != null)
                    ? currentParent.CurrentGuid
                    : string.Empty;
                // If the index is -1 (the layer is not found among its siblings), a move is
                // forced.
                int currentIndex = CurrentSiblingIndex(structureManager, layer);

                // Nodes are processed parent-before-child, so a group is placed before its
                // children are inserted into it.
                bool needsMove = currentIndex < 0 || currentParentGuid != targetParentGuid || currentIndex != spec.SiblingIndex;
                if (!needsMove) continue;

                if (string.IsNullOrEmpty(targetParentGuid))
                {
                    // Target is the top-level tree.
                    structureManager.InsertAtIndexOfLayetTree(layer, ClampTopIndex(structureManager, spec.SiblingIndex));
                    continue;
                }

                if (existingByGuid.TryGetValue(targetParentGuid, out var parent) && parent != null)
                {
                    structureManager.InsertAtIndexOfGroupLayer(layer, ClampChildIndex(parent, spec.SiblingIndex), parent);
                }
                else
                {
                    // Parent unresolved: place at top level.
                    report.Failed.Add($"reparent {spec.Guid}: parent {targetParentGuid} unresolved");
                    // The fallback is the first top-level slot, not the saved index.
                    structureManager.InsertAtIndexOfLayetTree(layer, ClampTopIndex(structureManager, 0));
                }
            }

            // Final recalc once.
            structureManager.UpdateStructure();

            if (report.HasProblems)
            {
                UnityEngine.Debug.LogWarning(report.Summarize());
            }
        }

        /// <summary>
        /// Index of the live layer within its current siblings (group children or
        /// the top-level tree), or -1 when it cannot be found.
        /// </summary>
        private static int CurrentSiblingIndex(LayerStructureManager sm, LayerAbstract layer)
        {
            LayerAbstract parent;
            if (layer.TryGetParent(out parent) && parent != null)
            {
                if (parent.TryGetChildren(out var children) && children != null)
                    return children.IndexOf(layer);
                return -1;
            }
            if (sm.LayerTree == null) return -1;
            return sm.LayerTree.IndexOf(layer);
        }

        private static int ClampTopIndex(LayerStructureManager sm, int index)
        {
            int count = sm.LayerTree != null ? sm.LayerTree.Count : 0;
            // A negative index goes to 0 and an index past the end goes to count, which appends.
            if (index < 0) return 0;
            if (index > count) return count;
            return index;
        }

        private static int ClampChildIndex(LayerAbstract parent, int index)
        {
            int count = parent.TryGetChildren(out var children) && children != null ? children.Count : 0;
            if (index < 0) return 0;
            if (index > count) return count;
            return index;
        }
    }
}
