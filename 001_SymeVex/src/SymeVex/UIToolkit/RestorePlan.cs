/*
 * Holds the parsed form of a saved project for restoring, and a tally of what the restore
 * achieved. RestorePlanBuilder.Build turns each module JSON string into a ModuleSpec and copies
 * the edge list into a RestorePlan. RestoreReport collects counts and lists of problem
 * descriptions, which EdgeReconciler fills with edge outcomes, and Summarize renders them as one
 * log string.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    // Description of one module to rebuild. Keeping the raw module JSON
    // beside the parsed data lets existing creation paths receive the data they
    // already know how to consume.
    internal sealed class ModuleSpec
    {
        public string ModuleID;
        public string GuidStr;
        /// <summary>
        /// Built from the x and y of the saved position when the plan is built.
        /// </summary>
        public Vector2 Position;
        public string RawJson;
        public PolymorphicModuleData Data;
    }

    // Edges are resolved later by EdgeReconciler; the plan keeps its own copy.
    internal sealed class RestorePlan
    {
        public List<ModuleSpec> Modules = new List<ModuleSpec>();
        public List<EdgeSaveData> Edges = new List<EdgeSaveData>();
    }

    // Collects restore outcomes so the caller can decide whether a toast should
    // be shown. This class deliberately does not depend on the notification UI.
    internal sealed class RestoreReport
    {
        /// <summary>
        /// Each list holds free-form description strings. HasProblems is true when any list is
        /// non-empty, and the two counters never affect it.
        /// </summary>
        public readonly List<string> MissingModules = new List<string>();
        public readonly List<string> FailedModules = new List<string>();
        public readonly List<string> UnresolvedResources = new List<string>();
        public readonly List<string> UnreconciledEdges = new List<string>();

        public int ModulesCreated;
        public int EdgesConnected;

        public bool HasProblems => MissingModules.Count > 0
                                   || FailedModules.Count > 0
                                   || UnresolvedResources.Count > 0
                                   || UnreconciledEdges.Count > 0;

        /// <summary>
        /// Example: 3 modules, 5 edges and one rejected edge give "[Restore] modules=3, edges=5"
        /// followed by a line "Unreconciled edges (1): a:out -&gt; b:in (rejected)"; an empty list
        /// adds no line.
        /// </summary>
        public string Summarize()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"[Restore] modules={ModulesCreated}, edges={EdgesConnected}");
            if (MissingModules.Count > 0)
            {
                sb.Append($"\n  Missing modules ({MissingModules.Count}): {string.Join(", ", MissingModules)}");
            }
            if (FailedModules.Count > 0)
            {
                sb.Append($"\n  Failed modules ({FailedModules.Count}): {string.Join(", ", FailedModules)}");
            }
            if (UnresolvedResources.Count > 0)
            {
                sb.Append($"\n  Unresolved resources ({UnresolvedResources.Count}): {string.Join(", ", UnresolvedResources)}");
            }
            if (UnreconciledEdges.Count > 0)
            {
                sb.Append($"\n  Unreconciled edges ({UnreconciledEdges.Count}): {string.Join(", ", UnreconciledEdges)}");
            }
            return sb.ToString();
        }
    }

    internal static class RestorePlanBuilder
    {
        public static RestorePlan Build(NodeProjectInformation projectData)
        {
            var plan = new RestorePlan();
            // Null input yields an empty plan rather than null.
            if (projectData == null)
            {
                return plan;
            }

            if (projectData.ModuleDataJsonList != null)
            {
                foreach (var json in projectData.ModuleDataJsonList)
                {
                    // Empty, unparseable and null-parsing entries are skipped, with a warning only
                    // for parse errors. Unlike ProjectReconciler, entries with empty or repeated
                    // GUIDs are kept.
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
                        Debug.LogWarning($"[RestorePlanBuilder] Failed to parse module json: {e.Message}");
                        continue;
                    }

                    if (data == null)
                    {
                        continue;
                    }

                    plan.Modules.Add(new ModuleSpec
                    {
                        ModuleID = data.moduleID,
                        GuidStr = data.guidStr,
                        Position = new Vector2(data.position.x, data.position.y),
                        RawJson = json,
                        Data = data
                    });
                }
            }

            if (projectData.edges != null)
            {
                // Copies the element references into the plan's own list, without checking the
                // edges for null.
                plan.Edges.AddRange(projectData.edges);
            }

            return plan;
        }
    }
}
