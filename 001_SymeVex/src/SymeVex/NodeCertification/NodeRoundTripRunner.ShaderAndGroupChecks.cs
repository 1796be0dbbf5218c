/*
 * Runs certification checks for a partial runner and records each success in report. One check
 * scans shader and material assets under Resources, in the editor only, to confirm that every
 * instancing shader is referenced by a material with instancing variants enabled. Another drives
 * the MatryoshkaFeedback shader with temporary render targets and restores the global back buffers
 * afterwards. Two async round trips build group graphs in a fresh project, serialize it, delete
 * the source, load the data back and compare ports, nested projects, chain steps and edges. Each
 * creation or connection is followed by a frame delay before its nodes or ports are queried, and
 * both round trips end by deleting their temporary projects and reactivating the project that was
 * active at the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using SymeVex;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using NodeBase = SymeVex.UIToolkit.Node;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Maps the GUID of each instancing shader to its file name, collects the shader GUIDs
        /// referenced by instancing-enabled materials, then requires every mapped GUID to be in
        /// that set. Example: if shaders A and B both contain multi_compile_instancing but only one
        /// material with m_EnableInstancingVariants: 1 points at A, then B fails its Require.
        /// </summary>
        private void RunInstancingKeepAliveChecks()
        {
            // The scan reads asset sources and .meta files from Application.dataPath, so outside
            // the editor the method returns and reports no pass.
            if (!Application.isEditor) return;
            string shaderDir = Path.Combine(Application.dataPath, "NewSymeVex");
            var instancedShaderGuids = new Dictionary<string, string>();
            foreach (string shader in Directory.GetFiles(shaderDir, "*.shader", SearchOption.AllDirectories))
            {
                // Separators are normalized so the "/Resources/" test also matches paths that use
                // backslashes.
                string normalized = shader.Replace('\\', '/');
                if (!normalized.Contains("/Resources/")) continue;
                if (!File.ReadAllText(shader).Contains("multi_compile_instancing")) continue;
                string metaPath = shader + ".meta";
                if (!File.Exists(metaPath)) continue;
                // The GUID must be 32 lowercase hex characters. A shader with no meta file or no
                // match is skipped without failing, and a repeated GUID overwrites the earlier
                // name.
                var guid = Regex.Match(File.ReadAllText(metaPath), @"guid: ([0-9a-f]{32})");
                if (guid.Success) instancedShaderGuids[guid.Groups[1].Value] = Path.GetFileNameWithoutExtension(shader);
            }
            // Without this guard, an empty scan would let the per-shader loop below pass with
            // nothing checked.
            Require(instancedShaderGuids.Count > 0, "No instancing shaders found under Resources (scan broken?).");
            var anchored = new HashSet<string>();
            foreach (string mat in Directory.GetFiles(shaderDir, "*.mat", SearchOption.AllDirectories))
            {
                if (!mat.Replace('\\', '/').Contains("/Resources/")) continue;
                string text = File.ReadAllText(mat);
                if (!text.Contains("m_EnableInstancingVariants: 1")) continue;
                // Only the first m_Shader reference in the material text is read. GUIDs of shaders
                // outside the map are added too, but they are never looked up.
                var m = Regex.Match(text, @"m_Shader: \{fileID: \d+, guid: ([0-9a-f]{32})");
                if (m.Success) anchored.Add(m.Groups[1].Value);
            }
            foreach (var kv in instancedShaderGuids)
            {
                Require(anchored.Contains(kv.Key), $"Instancing shader '{kv.Value}' has no keep-alive material (Resources配下にinstancing有効の.matが無く、ビルドでINSTANCING_ONが剥がされる)。Render3D/Resources/KeepAlive/README.md 参照。");
            }
            // The count is the number of distinct shader GUIDs, not the number of shader files
            // scanned.
            report.AddPass("Build.InstancingKeepAlive", $"{instancedShaderGuids.Count} instancing shaders are anchored by serialized materials.");
        }
        /// <summary>
        /// Builds a Group-scope feedback key from the GUID of the project that owns the module,
        /// plus the channel. When EdgeManager.instance is null or no owning project is found, null
        /// is passed as the project part.
        /// </summary>
        private static string GroupScopeKeyFor(Module module, string channel)
        {
            NodeProject owner = EdgeManager.instance?.FindOwningProject(module);
            return FeedbackBus.ComposeKey(ChannelScope.Group, owner != null ? owner.projectGUID : null, channel);
        }
        /// <summary>
        /// Confirms the MatryoshkaFeedback shader still exposes its nine listed properties, checks
        /// that the legacy history buffers are bound to the right globals, and renders one pass,
        /// restoring global state whatever happens.
        /// </summary>
        private void RunMatryoshkaLegacyChecks()
        {
            // The shader is looked up by name and must be found and supported before a material is
            // created from it.
            Shader shader = Shader.Find("Fx/MatryoshkaFeedback");
            RequireNotNull(shader, "MatryoshkaFeedback shader was not found.");
            Require(shader.isSupported, "MatryoshkaFeedback shader is not supported on this platform.");
            var material = new Material(shader);
            var legacyBuffer0 = new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32);
            var legacyBuffer1 = new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32);
            var output = new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32);
            // The current global textures are captured before the try block so the finally block
            // can rebind them even when a check fails partway through.
            var previousGlobal0 = Shader.GetGlobalTexture("_GlobalBackBuffer");
            var previousGlobal1 = Shader.GetGlobalTexture("_GlobalBackBuffer2");
            try
            {
                // Each name in this list must remain a property of the shader; dropping any one of
                // them fails the check with that name in the message.
                foreach (string property in new[]
                {
                "_FreezeInterval", "_RectSizeMin", "_RectSizeMax", "_AspectRatio",
                "_TransitionSpeed", "_BorderWidth", "_BorderStrength",
                "_FullScreenChance", "_RandomSeed"
            })
                {
                    Require(material.HasProperty(property), "MatryoshkaFeedback released property '" + property + "' was removed.");
                }
                legacyBuffer0.Create();
                legacyBuffer1.Create();
                output.Create();
                // Both history buffers are cleared to black so they hold known content before they
                // are bound.
                Graphics.Blit(Texture2D.blackTexture, legacyBuffer0);
                Graphics.Blit(Texture2D.blackTexture, legacyBuffer1);
                LayerEffectsManager.BindLegacyGlobalBackBuffers(legacyBuffer0, legacyBuffer1);
                // Both globals are compared by reference, so the check fails if the buffers were
                // bound swapped or left unbound.
                Require(Shader.GetGlobalTexture("_GlobalBackBuffer") == legacyBuffer0 && Shader.GetGlobalTexture("_GlobalBackBuffer2") == legacyBuffer1, "Layer-local legacy history buffers were not rebound deterministically.");
                // Fixed inputs are applied before a single blit, among them a _RectSizeMin of 0.9
                // that is larger than the _RectSizeMax of 0.1. The check that follows only
                // confirms that the output target still exists, not what it contains.
                material.SetFloat("_FreezeInterval", 0f);
                material.SetFloat("_RectSizeMin", 0.9f);
                material.SetFloat("_RectSizeMax", 0.1f);
                material.SetFloat("_AspectRatio", 0f);
                material.SetFloat("_TransitionSpeed", 10f);
                material.SetFloat("_BorderWidth", 0.01f);
                material.SetFloat("_BorderStrength", 1f);
                material.SetFloat("_FullScreenChance", 0.25f);
                material.SetFloat("_RandomSeed", 37f);
                Graphics.Blit(Texture2D.whiteTexture, output, material);
                Require(output.IsCreated(), "MatryoshkaFeedback compatibility render target was lost.");
                report.AddPass("LegacyFx.Matryoshka.Stable", "Released properties preserved; layer-local history rebound; guarded render completed.");
            }
            finally
            {
                // The previous globals are rebound before the temporaries are released.
                // Object.Destroy is deferred by Unity to the end of the frame.
                LayerEffectsManager.BindLegacyGlobalBackBuffers(previousGlobal0, previousGlobal1);
                legacyBuffer0.Release();
                legacyBuffer1.Release();
                output.Release();
                UnityEngine.Object.Destroy(legacyBuffer0);
                UnityEngine.Object.Destroy(legacyBuffer1);
                UnityEngine.Object.Destroy(output);
                UnityEngine.Object.Destroy(material);
            }
        }
        /// <summary>
        /// Builds a group whose child project wires GroupInput.Out to GroupOutput.In, then checks
        /// the outer port counts. It serializes the project, deletes the source and reloads it from
        /// the in-memory data, then verifies that the nested child project, its two modules and its
        /// single edge were restored.
        /// </summary>
        private async UniTask RunGroupRoundTrip()
        {
            EdgeManager edgeManager = EdgeManager.instance;
            NodeProjectManager projectManager = edgeManager.projectManager;
            NodeProjectSerializer serializer = edgeManager.NodeProjectSerializer;
            ConnectionManager connectionManager = edgeManager.connectionManager;
            NodeProject originalProject = projectManager.ActiveProject;
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            try
            {
                // The project name ends with the UTC time of day in HHmmss form.
                sourceProject = projectManager.CreateNewProject($"GroupRT_Source_{DateTime.UtcNow:HHmmss}");
                GroupModule group = ModuleFactory.instance.CreateModule<GroupModule>();
                RequireUnityObject(group, "GroupModule creation returned null.");
                // Two frames pass before the group's generated node is checked.
                await UniTask.DelayFrame(2);
                RequireGeneratedNode(group, nameof(GroupModule));
                report.AddPass("Group.Create");
                // The input and output modules below are created after EnterGroup, and the later
                // checks look for them in the group's child project.
                group.EnterGroup();
                await UniTask.DelayFrame(3);
                RequireNotNull(group.GetChildProject(), "Group child project was not created on EnterGroup.");
                GroupInputModule groupIn = ModuleFactory.instance.CreateModule<GroupInputModule>();
                GroupOutputModule groupOut = ModuleFactory.instance.CreateModule<GroupOutputModule>();
                RequireUnityObject(groupIn, "GroupInputModule creation returned null.");
                RequireUnityObject(groupOut, "GroupOutputModule creation returned null.");
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(groupIn, nameof(GroupInputModule));
                RequireGeneratedNode(groupOut, nameof(GroupOutputModule));
                // The port IDs are "Out" on the input module's output side and "In" on the output
                // module's input side.
                Port sourcePort = groupIn.GeneratedNode.FindPort("Out", output: true);
                Port inputPort = groupOut.GeneratedNode.FindPort("In", output: false);
                RequireNotNull(sourcePort, "GroupInput output port 'Out' was not found.");
                RequireNotNull(inputPort, "GroupOutput input port 'In' was not found.");
                Require(connectionManager.CreateConnectionPublic(sourcePort, inputPort), "Failed to connect GroupInput.Out to GroupOutput.In.");
                await UniTask.DelayFrame(3);
                report.AddPass("Group.Inner.Connected");
                // Reactivating the source project leaves the group. After five frames, the outer
                // node must show exactly one input port and one output port.
                projectManager.SetActiveProject(sourceProject);
                await UniTask.DelayFrame(5);
                CheckEqual("Group.Live.OuterInputPorts", 1, group.GeneratedNode.GetInputPorts().Count);
                CheckEqual("Group.Live.OuterOutputPorts", 1, group.GeneratedNode.GetOutputPorts().Count);
                // The serialized tree must hold exactly one nested project, the group's child.
                NodeProjectInformation sourceData = serializer.SerializeProject(sourceProject);
                Require(sourceData.nestedProjects != null && sourceData.nestedProjects.Count == 1, "Serialized group tree should contain 1 nested project, had " + $"{sourceData.nestedProjects?.Count ?? 0}.");
                report.AddPass("Group.Serialized", $"nested={sourceData.nestedProjects.Count}");
                // Connections are cleared while the source project is active, and the original
                // project is reactivated before the delete. sourceProject is then nulled so the
                // finally block does not delete it a second time.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject), "The group source project could not be deleted before load.");
                sourceProject = null;
                await UniTask.DelayFrame(3);
                // Loading uses the data captured above, not anything read back from the deleted
                // project. Ten frames pass before the loaded modules are inspected.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "NodeProjectSerializer returned a null loaded group project.");
                await UniTask.DelayFrame(10);
                GroupModule loadedGroup = FindModule<GroupModule>(loadedProject);
                RequireNotNull(loadedGroup, "Loaded project has no GroupModule.");
                RequireGeneratedNode(loadedGroup, $"Loaded {nameof(GroupModule)}");
                CheckEqual("Group.Loaded.OuterInputPorts", 1, loadedGroup.GeneratedNode.GetInputPorts().Count);
                CheckEqual("Group.Loaded.OuterOutputPorts", 1, loadedGroup.GeneratedNode.GetOutputPorts().Count);
                // The child project is where the restored GroupInput, GroupOutput and their single
                // connection are expected.
                NodeProject childProject = loadedGroup.GetChildProject();
                RequireNotNull(childProject, "Loaded group has no child project (nestedProjects not restored).");
                CheckNotNull("Group.Loaded.Child.GroupInput", FindModule<GroupInputModule>(childProject));
                CheckNotNull("Group.Loaded.Child.GroupOutput", FindModule<GroupOutputModule>(childProject));
                CheckEqual("Group.Loaded.Child.EdgeCount", 1, childProject.connections.Count);
                report.AddPass("Group.RoundTrip.Complete");
            }
            finally
            {
                // Cleanup runs only for projects still listed in Projects: it activates the
                // project, clears its connections, switches back to the original project and
                // deletes it. Return values are not checked here.
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // The original project is reactivated only if it still exists; two frames follow
                // so the switch can settle.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                await UniTask.DelayFrame(2);
            }
        }
        /// <summary>
        /// Returns the first input port whose PortID starts with "fx_" and whose connected state
        /// (Connections.Count &gt; 0) equals the flag, or null when the module, its node or a match
        /// is missing. Example: with fx_0 connected and fx_1 empty, true returns fx_0 and false
        /// returns fx_1.
        /// </summary>
        private static Port FindFxSlot(LayerFxModule layerFx, bool connected)
        {
            NodeBase node = layerFx != null ? layerFx.GeneratedNode : null;
            if (node == null) return null;
            foreach (Port port in node.GetInputPorts())
            {
                if (port?.PortID != null && port.PortID.StartsWith("fx_") && (port.Connections.Count > 0) == connected) return port;
            }
            return null;
        }
        /// <summary>
        /// Enters the group, creates a GroupInput labelled "FxIn" and a GroupOutput labelled
        /// "FxOut", connects Out to In, then reactivates parentProject. The caller's next module
        /// creations therefore happen with parentProject active.
        /// </summary>
        private async UniTask BuildIdentityFxFace(GroupModule group, NodeProject parentProject, NodeProjectManager projectManager, ConnectionManager connectionManager)
        {
            group.EnterGroup();
            await UniTask.DelayFrame(3);
            RequireNotNull(group.GetChildProject(), "Group child project was not created on EnterGroup.");
            GroupInputModule fxIn = ModuleFactory.instance.CreateModule<GroupInputModule>();
            GroupOutputModule fxOut = ModuleFactory.instance.CreateModule<GroupOutputModule>();
            RequireUnityObject(fxIn, "GroupInputModule creation returned null.");
            RequireUnityObject(fxOut, "GroupOutputModule creation returned null.");
            await UniTask.DelayFrame(3);
            // These labels are what the caller later expects as the outer FxIn and FxOut port IDs,
            // and RunGraphInsertRoundTrip removes them by renaming the FxIn label.
            fxIn.label.Value = "FxIn";
            fxOut.label.Value = "FxOut";
            Port sourcePort = fxIn.GeneratedNode.FindPort("Out", output: true);
            Port inputPort = fxOut.GeneratedNode.FindPort("In", output: false);
            RequireNotNull(sourcePort, "GroupInput output port 'Out' was not found.");
            RequireNotNull(inputPort, "GroupOutput input port 'In' was not found.");
            Require(connectionManager.CreateConnectionPublic(sourcePort, inputPort), "Failed to connect FxIn.Out to FxOut.In.");
            await UniTask.DelayFrame(3);
            projectManager.SetActiveProject(parentProject);
            await UniTask.DelayFrame(3);
        }
        /// <summary>
        /// Chains an upstream group into a main group, routes the main group's FxOut into a LayerFx
        /// slot, and moves that edge to a second LayerFx and back. It then round-trips the project
        /// through save and load and a second save, and finally checks that renaming the inner FxIn
        /// label removes the outer effect ports and the slot edge.
        /// </summary>
        private async UniTask RunGraphInsertRoundTrip()
        {
            EdgeManager edgeManager = EdgeManager.instance;
            NodeProjectManager projectManager = edgeManager.projectManager;
            NodeProjectSerializer serializer = edgeManager.NodeProjectSerializer;
            ConnectionManager connectionManager = edgeManager.connectionManager;
            NodeProject originalProject = projectManager.ActiveProject;
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            try
            {
                sourceProject = projectManager.CreateNewProject($"GraphInsert_Source_{DateTime.UtcNow:HHmmss}");
                // The error count is captured here so the two later comparisons fail if any error
                // was captured during wiring or the round trip.
                int errorsAtStart = capturedErrors.Count;
                GroupModule group = ModuleFactory.instance.CreateModule<GroupModule>();
                LayerFxModule layerFx = ModuleFactory.instance.CreateModule<LayerFxModule>();
                RequireUnityObject(group, "GroupModule creation returned null.");
                RequireUnityObject(layerFx, "LayerFxModule creation returned null.");
                await UniTask.DelayFrame(2);
                RequireGeneratedNode(group, nameof(GroupModule));
                RequireGeneratedNode(layerFx, nameof(LayerFxModule));
                group.groupName.Value = "InsertMain";
                await BuildIdentityFxFace(group, sourceProject, projectManager, connectionManager);
                GroupModule upstream = ModuleFactory.instance.CreateModule<GroupModule>();
                RequireUnityObject(upstream, "Upstream GroupModule creation returned null.");
                await UniTask.DelayFrame(2);
                RequireGeneratedNode(upstream, "Upstream GroupModule");
                upstream.groupName.Value = "InsertUpstream";
                await BuildIdentityFxFace(upstream, sourceProject, projectManager, connectionManager);
                await UniTask.DelayFrame(5);
                // The outer ports take the inner labels as their IDs. Since each side is required
                // to have exactly one port, FxIn and FxOut are the group's only outer ports.
                Port groupFxIn = group.GeneratedNode.FindPort("FxIn", output: false);
                Port groupFxOut = group.GeneratedNode.FindPort("FxOut", output: true);
                RequireNotNull(groupFxIn, "Group did not grow an outer FxIn chain port.");
                RequireNotNull(groupFxOut, "Group did not grow an outer FxOut chain port.");
                CheckEqual("GraphInsert.Live.OuterInputPorts", 1, group.GeneratedNode.GetInputPorts().Count);
                CheckEqual("GraphInsert.Live.OuterOutputPorts", 1, group.GeneratedNode.GetOutputPorts().Count);
                Port upstreamFxOut = upstream.GeneratedNode.FindPort("FxOut", output: true);
                RequireNotNull(upstreamFxOut, "Upstream group did not grow an outer FxOut chain port.");
                // Upstream.FxOut feeds Group.FxIn, so the chain read from Group.FxOut is expected
                // to contain two steps.
                Require(connectionManager.CreateConnectionPublic(upstreamFxOut, groupFxIn), "Failed to connect Upstream.FxOut to Group.FxIn.");
                await UniTask.DelayFrame(3);
                Port firstSlot = layerFx.GeneratedNode.FindPort("fx_0", output: false);
                RequireNotNull(firstSlot, "LayerFx first slot port 'fx_0' was not found.");
                Require(connectionManager.CreateConnectionPublic(groupFxOut, firstSlot), "Failed to connect Group.FxOut to LayerFx slot fx_0.");
                await UniTask.DelayFrame(3);
                FxChainChangedData chain = groupFxOut.Value?.Value as FxChainChangedData;
                RequireNotNull(chain, "Group FxOut did not push a chain state after connection.");
                CheckEqual("GraphInsert.Live.ChainSteps", 2, chain.Steps?.Count ?? 0);
                // Connecting the same FxOut to a second LayerFx must replace the first edge rather
                // than add one, so FxOut keeps exactly one connection and the first LayerFx is
                // left with no connected slot.
                LayerFxModule layerFx2 = ModuleFactory.instance.CreateModule<LayerFxModule>();
                RequireUnityObject(layerFx2, "Second LayerFxModule creation returned null.");
                await UniTask.DelayFrame(2);
                RequireGeneratedNode(layerFx2, "Second LayerFxModule");
                Port secondSlot = layerFx2.GeneratedNode.FindPort("fx_0", output: false);
                RequireNotNull(secondSlot, "Second LayerFx slot port 'fx_0' was not found.");
                Require(connectionManager.CreateConnectionPublic(groupFxOut, secondSlot), "Group.FxOut did not accept a replacement connection to the second slot.");
                await UniTask.DelayFrame(3);
                Require(groupFxOut.Connections.Count == 1, $"Group.FxOut fan-out reached {groupFxOut.Connections.Count} edges (must stay 1).");
                Require(FindFxSlot(layerFx, connected: true) == null, "The first LayerFx kept a connected slot after the insert moved away.");
                // The edge moves back to whichever empty fx slot the first LayerFx offers, which
                // need not be fx_0. The chain must still report two steps afterwards.
                Port emptySlot = FindFxSlot(layerFx, connected: false);
                RequireNotNull(emptySlot, "The first LayerFx has no empty fx slot to reconnect.");
                Require(connectionManager.CreateConnectionPublic(groupFxOut, emptySlot), "Failed to move the insert back to the first LayerFx.");
                await UniTask.DelayFrame(3);
                chain = groupFxOut.Value?.Value as FxChainChangedData;
                RequireNotNull(chain, "Group FxOut lost its chain state after moving slots.");
                CheckEqual("GraphInsert.Live.ChainStepsAfterMove", 2, chain.Steps?.Count ?? 0);
                Require(capturedErrors.Count == errorsAtStart, "Graph Insert wiring logged errors.");
                // Both the serialized data and a snapshot are taken before the source is deleted;
                // the loaded project is compared against each of them.
                NodeProjectInformation sourceData = serializer.SerializeProject(sourceProject);
                ProjectSnapshot sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject), "GraphInsert source project could not be deleted.");
                sourceProject = null;
                await UniTask.DelayFrame(3);
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "GraphInsert project load returned null.");
                await UniTask.DelayFrame(10);
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "GraphInsert.AfterLoad");
                GroupModule loadedGroup = null;
                LayerFxModule loadedLayerFx = null;
                // The main group is told apart from the upstream group by its "InsertMain" name.
                // The LayerFx is chosen by having a connected slot, which after the move back is
                // only the first one. If several modules match, the last one wins.
                foreach (Module module in loadedProject.modules)
                {
                    if (module is GroupModule g && g.groupName.Value == "InsertMain") loadedGroup = g;
                    if (module is LayerFxModule lf && FindFxSlot(lf, connected: true) != null) loadedLayerFx = lf;
                }
                RequireNotNull(loadedGroup, "Loaded GraphInsert project has no 'InsertMain' GroupModule.");
                RequireNotNull(loadedLayerFx, "Loaded GraphInsert project has no connected LayerFxModule.");
                Port loadedFxOutPort = loadedGroup.GeneratedNode.FindPort("FxOut", output: true);
                RequireNotNull(loadedFxOutPort, "Loaded group did not restore its outer FxOut port.");
                RequireNotNull(loadedGroup.GeneratedNode.FindPort("FxIn", output: false), "Loaded group did not restore its outer FxIn port.");
                Require(loadedFxOutPort.Connections.Count == 1, "Loaded Group.FxOut → LayerFx slot edge was not restored.");
                // Three more frames pass before the chain state on the restored FxOut port is
                // read.
                await UniTask.DelayFrame(3);
                FxChainChangedData loadedChain = loadedFxOutPort.Value?.Value as FxChainChangedData;
                RequireNotNull(loadedChain, "Loaded group FxOut did not push a chain state.");
                CheckEqual("GraphInsert.Loaded.ChainSteps", 2, loadedChain.Steps?.Count ?? 0);
                NodeProject childProject = loadedGroup.GetChildProject();
                RequireNotNull(childProject, "Loaded group has no child project.");
                GroupInputModule loadedFxInModule = FindModule<GroupInputModule>(childProject);
                RequireNotNull(loadedFxInModule, "Loaded child has no GroupInputModule.");
                CheckEqual("GraphInsert.Loaded.FxInLabel", "FxIn", loadedFxInModule.Label);
                // Serializing the loaded project again must match the first save.
                NodeProjectInformation secondSave = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, secondSave, "GraphInsert.SecondSave");
                // Renaming the FxIn label to "In" and syncing the boundary must remove both outer
                // effect ports and the LayerFx slot edge, while one outer input port and one outer
                // output port remain.
                loadedFxInModule.label.Value = "In";
                loadedGroup.SyncBoundaryPorts();
                await UniTask.DelayFrame(3);
                Require(loadedGroup.GeneratedNode.FindPort("FxIn", output: false) == null, "Outer FxIn port survived after the FxIn label was removed.");
                Require(loadedGroup.GeneratedNode.FindPort("FxOut", output: true) == null, "Outer FxOut port survived after the FxIn label was removed.");
                Require(FindFxSlot(loadedLayerFx, connected: true) == null, "LayerFx slot edge survived after the effect face was torn down.");
                CheckEqual("GraphInsert.TearDown.OuterInputPorts", 1, loadedGroup.GeneratedNode.GetInputPorts().Count);
                CheckEqual("GraphInsert.TearDown.OuterOutputPorts", 1, loadedGroup.GeneratedNode.GetOutputPorts().Count);
                Require(capturedErrors.Count == errorsAtStart, "Graph Insert round-trip logged errors.");
                report.AddPass("GraphInsert.RoundTrip", "FxIn/FxOut face grew, chained into LayerFx, survived save/load/second-save, and tore down cleanly when the label was removed.");
            }
            finally
            {
                // The same cleanup as in the group round trip: activate, clear connections, switch
                // back to the original project and delete, for each temporary project still
                // listed.
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                await UniTask.DelayFrame(2);
            }
        }
    }
}
