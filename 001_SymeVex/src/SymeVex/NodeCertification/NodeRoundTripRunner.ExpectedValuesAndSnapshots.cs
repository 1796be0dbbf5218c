/*
 * Holds fixed expected values for the round-trip checks. It also holds a snapshot type that
 * reduces a NodeProject to modules sorted by guid, each with sorted input and output port ids,
 * plus connections as sorted edge strings. The result therefore does not depend on the order of
 * modules, ports or connections in the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Path.GetFullPath turns the path combined under Application.dataPath into one absolute
        /// form.
        /// </summary>
        static readonly string ExpectedAppMediaPath = Path.GetFullPath(Path.Combine(Application.dataPath, @"OldSymeVex/Movies/SRwatarmark.mp4"));
        static readonly Color ExpectedMeshRendererColor = new Color(0.25f, 0.5f, 0.75f, 1f);
        static readonly Color ExpectedPrimRendererColor = new Color(1f, 0f, 0.5f, 1f);
        static readonly Vector4 ExpectedShaderFxTint = new Vector4(0.2f, 0.6f, 0.9f, 0.8f);
        static readonly Vector2 ExpectedShaderFxOffset = new Vector2(0.15f, -0.25f);
        static readonly (Vector2, Vector2) SvgLayerCenter = (new Vector2(0.2f, 0.2f), new Vector2(0.4f, 0.4f));
        static readonly (Vector2, Vector2) SvgLayerBottomBand = (new Vector2(0.6f, 0.1f), new Vector2(0.2f, 0.05f));
        static readonly (Vector2, Vector2) SvgLayerTopBand = (new Vector2(0.6f, 0.1f), new Vector2(0.2f, 0.85f));
        static readonly (Vector2, Vector2) SvgLayerTopLeft = (new Vector2(0.15f, 0.15f), new Vector2(0f, 0.85f));

        private sealed class ProjectSnapshot
        {
            public List<ModuleSnapshot> Modules { get; } = new List<ModuleSnapshot>();

            public List<string> Edges { get; } = new List<string>();

            public static ProjectSnapshot Capture(NodeProject project)
            {
                ProjectSnapshot result = new ProjectSnapshot();
                // Null module entries are skipped, so they never appear in the snapshot.
                foreach (Module entry in from module in project.modules where module != null select module)
                {
                    PolymorphicModuleData moduleData = entry.GetModuleData();
                    result.Modules.Add(new ModuleSnapshot
                    {
                        Guid = moduleData.guidStr,
                        TypeName = entry.GetType().FullName,
                        InputPortIds = entry.GeneratedNode.GetInputPorts().Select((Port port) => port.PortID ?? "").OrderBy((string id) => id).ToList(),
                        OutputPortIds = entry.GeneratedNode.GetOutputPorts().Select((Port port) => port.PortID ?? "").OrderBy((string id) => id).ToList()
                    });
                }
                result.Modules.Sort((ModuleSnapshot left, ModuleSnapshot right) => string.CompareOrdinal(left.Guid, right.Guid));
                // Each edge becomes "fromGuid:fromPort->toGuid:toPort", for example
                // "a1:out->b2:in". A missing module or module data yields an empty guid segment,
                // because the null-conditional result concatenates as empty.
                result.Edges.AddRange(from connection in project.connections
                                      select connection.FromPort.GetModule()?.moduleData?.guidStr + ":" + connection.FromPort.PortID + "->" + connection.ToPort.GetModule()?.moduleData?.guidStr + ":" + connection.ToPort.PortID);
                result.Edges.Sort(StringComparer.Ordinal);
                return result;
            }
        }

        private sealed class ModuleSnapshot
        {
            public string Guid;
            public string TypeName;
            public List<string> InputPortIds;
            public List<string> OutputPortIds;
        }
    }
}
