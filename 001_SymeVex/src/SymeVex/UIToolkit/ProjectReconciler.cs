/*
 * Brings a live node project in line with saved project data while keeping the module instances
 * whose GUID appears in both. Apply parses the target modules and removes connections not found
 * verbatim in the target. It suspends data flow on the rest, destroys modules missing from the
 * target, pushes target data into survivors and creates new ones, all under the edge manager's
 * active-project override. It may then recurse into the child projects of groups that already had
 * one. Afterwards it resumes data flow, reconnects target edges whose endpoints are absent,
 * restores wholly missing group children, and may rebuild control panel entries for modules it
 * created.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    // Runtime options chosen at the restore site.
    // Undo never descends into existing children and builds control panels;
    // definition follow descends into the child projects of existing groups.
    internal struct ProjectReconcileOptions
    {
        public bool alwaysClearSelection; // false: clear only when a module is removed
        public bool restoreControlPanels; // build panels for newly added modules
        /// <summary>
        /// When true, Apply recurses into the child project of each surviving group that already
        /// had one, passing these same options.
        /// </summary>
        public bool descendIntoExistingGroups;

        public static ProjectReconcileOptions Undo => new ProjectReconcileOptions
        {
            alwaysClearSelection = true,
            restoreControlPanels = true,
            descendIntoExistingGroups = false
        };

        public static ProjectReconcileOptions DefinitionFollow => new ProjectReconcileOptions
        {
            alwaysClearSelection = false,
            restoreControlPanels = false,
            descendIntoExistingGroups = true
        };
    }

    // Converges a runtime project onto target data while preserving survivor
    // module instances.
    internal static class ProjectReconciler
    {
        /// <summary>
        /// Returns without change if any argument is null. Cancellation is checked between stages
        /// and ends the call early, but the outer finally still resumes the data flow suspended
        /// here.
        /// </summary>
        public static async UniTask Apply(
            EdgeManager edgeManager,
            NodeProject project,
            NodeProjectInformation target,
            ProjectReconcileOptions options,
            System.Threading.CancellationToken ct)
        {
            if (edgeManager == null || project == null || target == null)
            {
                return;
            }

            // specs maps a GUID to the parsed data plus raw JSON, and targetOrder keeps the saved
            // module order. Empty, unparseable or GUID-less entries are skipped, and a repeated
            // GUID keeps its last data.
            var specs = new Dictionary<string, (PolymorphicModuleData data, string json)>();
            var targetOrder = new List<string>();
            foreach (var json in target.ModuleDataJsonList ?? new List<string>())
            {
                if (string.IsNullOrEmpty(json))
                {
                    continue;
                }

                PolymorphicModuleData data;
                try
                {
                    data = JsonUtility.FromJson<PolymorphicModuleData>(json);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[ProjectReconciler] module json parse failed: {e.Message}");
                    continue;
                }

                if (data != null && !string.IsNullOrEmpty(data.guidStr))
                {
                    specs[data.guidStr] = (data, json);
                    targetOrder.Add(data.guidStr);
                }
            }

            // Live modules keyed by GUID; survivors are the keys found in both live and specs.
            var live = new Dictionary<string, Module>();
            foreach (var module in project.modules)
            {
                if (module != null && module.moduleData != null && !string.IsNullOrEmpty(module.moduleData.guidStr))
                {
                    live[module.moduleData.guidStr] = module;
                }
            }

            var rebuiltModules = new List<Module>();
            var createdByGuid = new Dictionary<string, Module>();
            var serializer = edgeManager.NodeProjectSerializer;

            // Example: live {A,B} and target {A,C} make B orphaned, so the selection is cleared
            // even when alwaysClearSelection is false.
            var hasOrphanedModule = false;
            foreach (var guid in live.Keys)
            {
                if (!specs.ContainsKey(guid))
                {
                    hasOrphanedModule = true;
                    break;
                }
            }

            if (options.alwaysClearSelection || hasOrphanedModule)
            {
                SelectionManager.instance?.ClearSelection();
            }

            // Recorded before any module is removed, so only groups that had a child project at
            // the start can be descended into.
            var groupsWithChild = new HashSet<string>();
            foreach (var kv in live)
            {
                if (kv.Value is GroupModule group && group.GetChildProject() != null)
                {
                    groupsWithChild.Add(kv.Key);
                }
            }

            var suspended = new List<EdgeConnection>();
            try
            {
                // Teardown and module restoration must resolve against this
                // project. Switch before rebuilding or describing links.
                edgeManager.SetActiveProjectOverride(project);
                try
                {
                    var targetEdgeKeys = new HashSet<string>();
                    foreach (var edge in target.edges ?? new List<EdgeSaveData>())
                    {
                        if (edge != null)
                        {
                            targetEdgeKeys.Add(FullEdgeKey(edge));
                        }
                    }

                    // ONLY remove edges that do not exist in the target save data!
                    var toDelete = project.connections.ToList();
                    // Iterating a snapshot keeps RemoveConnection's changes to project.connections
                    // out of this loop. A connection stays only if the serializer can describe it
                    // and its full key matches a target edge; with no serializer, every connection
                    // is removed.
                    foreach (var conn in toDelete)
                    {
                        if (!(serializer != null && serializer.TryDescribeEdge(conn, out var desc) && targetEdgeKeys.Contains(FullEdgeKey(desc))))
                        {
                            edgeManager.RemoveConnection(conn);
                        }
                    }

                    // Remaining connections stop passing data while modules are replaced and
                    // refreshed; the outer finally resumes the ones still in the project.
                    foreach (var conn in project.connections)
                    {
                        if (conn?.DataFlowSubscription != null)
                        {
                            edgeManager.connectionManager.SuspendDataFlow(conn);
                            suspended.Add(conn);
                        }
                    }

                    // Orphans leave the module list before being destroyed; Unity's Object.Destroy
                    // takes effect at the end of the frame.
                    foreach (var kv in live)
                    {
                        if (!specs.ContainsKey(kv.Key))
                        {
                            var module = kv.Value;
                            project.modules.Remove(module);
                            if (module != null)
                            {
                                UnityEngine.Object.Destroy(module);
                            }
                        }
                    }

                    // Survivors keep their instance and ports but take on the target's data and
                    // JSON.
                    foreach (var kv in live)
                    {
                        if (specs.TryGetValue(kv.Key, out var spec) && kv.Value != null)
                        {
                            kv.Value.ApplyLiveData(spec.data, spec.json);
                        }
                    }

                    // rebuiltModules lists survivors and new modules in saved order, and becomes
                    // the node scope for edge reconciliation below.
                    foreach (var guid in targetOrder)
                    {
                        if (live.TryGetValue(guid, out var survivor))
                        {
                            if (survivor != null)
                            {
                                rebuiltModules.Add(survivor);
                            }
                            continue;
                        }

                        var spec = specs[guid];
                        // A null factory result gets a quarantined placeholder that holds the
                        // data, the JSON and the target edges; a non-null result that is not a
                        // Module is added nowhere.
                        var node = ModuleFactory.instance?.CreateModuleFromID(spec.data.moduleID, spec.data.position, spec.data, spec.json);
                        if (node is Module module)
                        {
                            rebuiltModules.Add(module);
                            createdByGuid[guid] = module;
                        }
                        else if (node == null)
                        {
                            var quarantined = MissingNodeModule.CreateQuarantined(
                                spec.data.moduleID, spec.data, spec.json, target.edges, spec.data.position);
                            if (quarantined != null)
                            {
                                rebuiltModules.Add(quarantined);
                                createdByGuid[guid] = quarantined;
                            }
                        }
                    }
                }
                finally
                {
                    // Cleared in finally, so an exception during rebuilding cannot leave the edge
                    // manager pointed at this project.
                    edgeManager.ClearActiveProjectOverride();
                }

                if (ct.IsCancellationRequested)
                {
                    return;
                }

                if (options.descendIntoExistingGroups && target.nestedProjects != null)
                {
                    foreach (var child in target.nestedProjects)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            return;
                        }

                        if (child == null)
                        {
                            continue;
                        }

                        // Only a child whose parent group survived and already had a child project
                        // is applied recursively here; a child for a new or childless group is
                        // created later by RestoreGroupChild.
                        if (groupsWithChild.Contains(child.parentGroupGuid ?? ""))
                        {
                            if (live.TryGetValue(child.parentGroupGuid, out var liveGroup) &&
                                liveGroup is GroupModule liveGroupModule &&
                                liveGroupModule.GetChildProject() != null)
                            {
                                await Apply(edgeManager, liveGroupModule.GetChildProject(), child, options, ct);
                                if (ct.IsCancellationRequested)
                                {
                                    return;
                                }
                                // Once the child project has changed, the group's boundary ports
                                // are synced to it.
                                liveGroupModule.SyncBoundaryPorts();
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including cancellation returns and exceptions; a connection
                // removed in the meantime is not resumed.
                foreach (var conn in suspended)
                {
                    if (project.connections.Contains(conn))
                    {
                        edgeManager.connectionManager.ResumeDataFlow(conn);
                    }
                }
            }

            // Only missing target edges reconcile, preserving authored edges,
            // survivor ports, and their current values.
            var existingEndpoints = new HashSet<string>();
            // Endpoint keys ignore every field except nodes and ports. Example: a live edge
            // a:out>b:in keeps the target edge with those endpoints out of reconciliation. A
            // target edge whose other fields differed was removed above, so it is reconnected
            // here.
            if (serializer != null)
            {
                foreach (var conn in project.connections)
                {
                    if (serializer.TryDescribeEdge(conn, out var desc))
                    {
                        existingEndpoints.Add(EndpointKey(desc));
                    }
                }
            }

            var edgesToReconcile = new List<EdgeSaveData>();
            foreach (var edge in target.edges ?? new List<EdgeSaveData>())
            {
                if (edge != null && !existingEndpoints.Contains(EndpointKey(edge)))
                {
                    edgesToReconcile.Add(edge);
                }
            }

            // Passing this project and rebuiltModules limits node lookup to the modules just kept
            // or created.
            await edgeManager.ReconcileEdgesForHistory(edgesToReconcile, rebuiltModules, ct, project);

            if (ct.IsCancellationRequested)
            {
                return;
            }

            // A child can already exist when its group survives. Create only a
            // fully missing child here; matching existing children descend above.
            if (serializer != null && target.nestedProjects != null)
            {
                foreach (var child in target.nestedProjects)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    if (child == null || string.IsNullOrEmpty(child.parentGroupGuid))
                    {
                        continue;
                    }

                    // The group is looked up among the current modules, so a group created in this
                    // call also qualifies.
                    GroupModule group = null;
                    foreach (var module in project.modules)
                    {
                        if (module is GroupModule g && g.moduleData?.guidStr == child.parentGroupGuid)
                        {
                            group = g;
                            break;
                        }
                    }

                    // A group that already has a child was either handled by the descent above or
                    // is left as it is.
                    if (group == null || group.GetChildProject() != null)
                    {
                        continue;
                    }

                    await serializer.RestoreGroupChild(group, project, child);
                }
            }

            // Panels are touched only when this call created at least one module, and only for
            // those modules.
            if (options.restoreControlPanels && serializer != null && target.controlPanels != null && createdByGuid.Count > 0)
            {
                foreach (var panelData in target.controlPanels)
                {
                    if (panelData?.controls == null || !serializer.TryGetControlPanel(panelData.panelID, out var panel) || panel == null)
                    {
                        continue;
                    }

                    // Controls are grouped by module GUID, so each module is checked once. A panel
                    // that already has controls for it is skipped; otherwise every saved control
                    // for it is placed at its saved position.
                    foreach (var group in panelData.controls
                        .Where(c => c != null && !string.IsNullOrEmpty(c.moduleGUID))
                        .GroupBy(c => c.moduleGUID))
                    {
                        if (!createdByGuid.TryGetValue(group.Key, out var module) ||
                            module == null ||
                            panel.HasControlsFor(module))
                        {
                            continue;
                        }

                        foreach (var item in group)
                        {
                            panel.AddModuleAt(module, new Vector2(item.positionX, item.positionY));
                        }
                    }
                }
            }
        }

        // The full key compares every saved field; the endpoint key compares
        // only the connected nodes and ports.
        private static string FullEdgeKey(EdgeSaveData edge)
        {
            return JsonUtility.ToJson(edge);
        }

        private static string EndpointKey(EdgeSaveData edge)
        {
            // Example: node a port out to node b port in gives "a:out>b:in".
            return $"{edge.fromNodeGUID}:{edge.fromPortID}>{edge.toNodeGUID}:{edge.toPortID}";
        }
    }
}
