/*
 * Runs a save, delete and reload round trip for three analysis modules (cut detection, grid
 * statistics and palette matching) fed by a reaction-diffusion source, and separately checks the
 * serialized vector and scalar parameters of a ShaderFx module. RunAnalysisNodeRoundTrip builds a
 * temporary project, sets parameters, wires four connections and checks live behaviour. It then
 * serializes the project, deletes it, reloads it from the serialized data and compares snapshots,
 * restored values, a second serialization and the effects of disconnecting. Results go through the
 * Require and Check helpers and the shared report, and the shared capturedErrors list is sampled
 * before and after steps to catch logged errors. Frame delays between steps let modules react in
 * the player loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Looks up the module's JSON by guid in the serialized module list, then checks the order
        /// of vecNames, the component values of the two vecValues entries, and paramNames. If the
        /// guid is absent, it records a single failure and returns before any other check.
        /// </summary>
        private void VerifyShaderFxVecSerializedParams(NodeProjectInformation sourceData, string shaderFxGuid)
        {
            var sourceModuleJsonByGuid = ParseModuleJsonByGuid(sourceData.ModuleDataJsonList);
            if (!sourceModuleJsonByGuid.TryGetValue(shaderFxGuid, out var sourceJson))
            {
                report.AddFailure("ShaderFxVec.Serialized.ModuleJson", $"ShaderFx module JSON was not found by guid {shaderFxGuid}.");
                return;
            }

            // A missing or non-array vecNames becomes an empty list, so CheckSequence reports a
            // mismatch instead of the lookup throwing.
            var vecNames = (sourceJson["vecNames"] as JArray)?.Select(token => token.Value<string>()).ToList() ?? new List<string>();
            CheckSequence("ShaderFxVec.Serialized.VecNames", new[] { "uTint", "uOffset" }, vecNames);

            // OfType keeps only object entries, so the count check below counts only entries that
            // can hold components.
            var vecValues = (sourceJson["vecValues"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            CheckEqual("ShaderFxVec.Serialized.VecValueCount", 2, vecValues.Count);
            // The component reads index 0 and 1, so they run only when there are exactly two
            // entries; a wrong count has already been reported by CheckEqual.
            if (vecValues.Count == 2)
            {
                // Entry 0 pairs with the first name, uTint, and entry 1 with uOffset. Only some
                // components are checked, and uOffset.z is expected to be 0.
                CheckFloat("ShaderFxVec.Serialized.uTint.x", ExpectedShaderFxTint.x, vecValues[0].Value<float>("x"));
                CheckFloat("ShaderFxVec.Serialized.uTint.w", ExpectedShaderFxTint.w, vecValues[0].Value<float>("w"));
                CheckFloat("ShaderFxVec.Serialized.uOffset.x", ExpectedShaderFxOffset.x, vecValues[1].Value<float>("x"));
                CheckFloat("ShaderFxVec.Serialized.uOffset.y", ExpectedShaderFxOffset.y, vecValues[1].Value<float>("y"));
                CheckFloat("ShaderFxVec.Serialized.uOffset.z", 0f, vecValues[1].Value<float>("z"));
            }

            var paramNames = (sourceJson["paramNames"] as JArray)?.Select(token => token.Value<string>()).ToList() ?? new List<string>();
            CheckSequence("ShaderFxVec.Serialized.ParamNames", new[] { "uAmount" }, paramNames);
        }

        /// <summary>
        /// Creates the fixture, checks clamping, pass-through, trigger and publish counts, then
        /// round-trips through the serializer and checks restored values, connections and
        /// disconnect behaviour. Projects it created are removed in the finally block even when a
        /// check fails.
        /// </summary>
        private async UniTask RunAnalysisNodeRoundTrip()
        {
            var manager = EdgeManager.instance;
            var projectManager = manager.projectManager;
            var serializer = manager.NodeProjectSerializer;
            var connectionManager = manager.connectionManager;
            // Captured so the original active project can be restored after the temporary projects
            // are deleted.
            var originalProject = projectManager.ActiveProject;
            // Declared outside the try so the finally block can tell which temporary projects
            // still exist. Each one is set back to null once it has been deleted normally.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try
            {
                // The name gets a UTC time suffix. For example, 14:03:07 gives
                // AnalysisRT_Source_140307. The module count check later expects the four modules
                // created below to be in this project.
                sourceProject = projectManager.CreateNewProject($"AnalysisRT_Source_{DateTime.UtcNow:HHmmss}");
                var factory = ModuleFactory.instance;
                var source = factory.CreateModule<ReactionDiffusionModule>();
                var cutDetect = factory.CreateModule<CutDetectModule>();
                var gridStats = factory.CreateModule<GridStatsModule>();
                var paletteMatch = factory.CreateModule<PaletteMatchModule>();
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(cutDetect, "CutDetectModule creation returned null.");
                RequireUnityObject(gridStats, "GridStatsModule creation returned null.");
                RequireUnityObject(paletteMatch, "PaletteMatchModule creation returned null.");
                // Three frames pass before RequireGeneratedNode so the created modules have time
                // to generate their nodes.
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);

                RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");
                RequireGeneratedNode(cutDetect, "CutDetectModule after fixture setup");
                RequireGeneratedNode(gridStats, "GridStatsModule after fixture setup");
                RequireGeneratedNode(paletteMatch, "PaletteMatchModule after fixture setup");

                // These values are compared again after the load to prove the CutDetect state was
                // serialized.
                cutDetect.currentThreshold.Value = ExpectedDrift;
                cutDetect.currentMinInterval.Value = ExpectedExtrudeSmooth;
                // The grid starts at 20x13. Columns are later changed to 24, so the expected
                // texture is 24x13.
                gridStats.currentCols.Value = 20;
                gridStats.currentRows.Value = 13;

                // Setting 1.8 through the wrapper tests clamping: both the state and the wrapper
                // must read back 1. The value 0.37 set afterwards is the one the reloaded module
                // must restore.
                paletteMatch.amountInput.Value = 1.8f;
                Require(
                    Mathf.Approximately(paletteMatch.currentAmount.Value, 1f)
                    && Mathf.Approximately(paletteMatch.amountInput.Value, 1f),
                    "PaletteMatch Amount did not clamp 1.8 to 1: " +
                    $"state={paletteMatch.currentAmount.Value:R}, wrapper={paletteMatch.amountInput.Value:R}.");
                paletteMatch.amountInput.Value = 0.37f;

                int cutTriggers = 0;
                // Only Unit payloads count as cut triggers. AddTo ties the subscription to the
                // module's lifetime.
                cutDetect.cutTrigger.Port.OnValueChanged.Subscribe(value =>
                {
                    if (value is Unit)
                        cutTriggers++;
                }).AddTo(cutDetect);

                int gridPublishCount = 0;
                // Counts every value change on the Grid output port, whatever its payload.
                gridStats.gridOutput.Port.OnValueChanged.Subscribe(_ => gridPublishCount++).AddTo(gridStats);

                // The error count is sampled before the Source-only connection, so any error
                // logged during pass-through shows up as growth.
                int errorsBeforePassthrough = capturedErrors.Count;
                // Only Source is connected, with no Reference, so PaletteMatch must produce a
                // pass-through output on its own.
                ConnectPorts(connectionManager, source, "Render Texture", paletteMatch, "Source");
                await UniTask.DelayFrame(5, PlayerLoopTiming.Update);
                Require(paletteMatch.output.RenderTexture != null && paletteMatch.output.RenderTexture.IsCreated(),
                    "PaletteMatch did not create a pass-through output while only Source was connected.");
                Require(capturedErrors.Count == errorsBeforePassthrough,
                    "PaletteMatch logged errors while only Source was connected.");

                // These three connections plus the Source link make the four connections the count
                // check below expects.
                ConnectPorts(connectionManager, source, "Render Texture", gridStats, "In");
                ConnectPorts(connectionManager, gridStats, "Grid", paletteMatch, "Reference");
                ConnectPorts(connectionManager, source, "Render Texture", cutDetect, "In");

                // The counter is reset after connecting, so only triggers raised during the next
                // single frame cause a failure.
                cutTriggers = 0;
                await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                Require(cutTriggers == 0,
                    $"CutDetect fired {cutTriggers} cut trigger(s) on the first frame after connecting.");

                // Eight frames let the graph settle before the publish count is measured for the
                // resize.
                await UniTask.DelayFrame(8, PlayerLoopTiming.Update);

                // One cols change must publish the Grid reference exactly once.
                int publishesBeforeResize = gridPublishCount;
                gridStats.currentCols.Value = 24;
                await UniTask.DelayFrame(5, PlayerLoopTiming.Update);
                // Compares counts relative to the value before the resize. For example, 7 before
                // means exactly 8 after the one cols change.
                Require(gridPublishCount - publishesBeforeResize == 1,
                    "GridStats published its Grid reference " +
                    $"{gridPublishCount - publishesBeforeResize} time(s) for one cols change.");

                VerifyGridStatsTexture("Analysis.BeforeSave", gridStats, 24, 13);

                Require(sourceProject.modules.Count == 4, $"Analysis source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 4, $"Analysis source project unexpectedly contained {sourceProject.connections.Count} connections instead of 4.");
                // Data and snapshot are taken before deletion. sourceData is the only input used
                // to rebuild the project.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("Analysis.SourceSerialized", "4 modules and 4 connections serialized.");

                // Connections are cleared while the source project is active, and the original
                // project is made active again before the source project is deleted.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject), "Analysis source project could not be deleted.");
                // Nulled so the finally block does not try to delete the same project again.
                sourceProject = null;
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);

                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Analysis project load returned null.");
                // Ten frames let the loaded modules rebuild outputs before snapshots and textures
                // are read.
                await UniTask.DelayFrame(10, PlayerLoopTiming.Update);

                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "Analysis.AfterLoad");
                var loadedCutDetect = FindModule<CutDetectModule>(loadedProject);
                var loadedGridStats = FindModule<GridStatsModule>(loadedProject);
                var loadedPaletteMatch = FindModule<PaletteMatchModule>(loadedProject);
                RequireNotNull(loadedCutDetect, "Loaded Analysis project has no CutDetectModule.");
                RequireNotNull(loadedGridStats, "Loaded Analysis project has no GridStatsModule.");
                RequireNotNull(loadedPaletteMatch, "Loaded Analysis project has no PaletteMatchModule.");
                // Mathf.Approximately allows for float rounding in the round-tripped values.
                Require(Mathf.Approximately(loadedCutDetect.currentThreshold.Value, ExpectedDrift) && Mathf.Approximately(loadedCutDetect.currentMinInterval.Value, ExpectedExtrudeSmooth),
                    "CutDetect threshold/minInterval were not restored: " +
                    $"{loadedCutDetect.currentThreshold.Value:R}/{loadedCutDetect.currentMinInterval.Value:R}.");
                Require(loadedGridStats.currentCols.Value == 24 && loadedGridStats.currentRows.Value == 13,
                    $"GridStats cols/rows were not restored: {loadedGridStats.currentCols.Value}x{loadedGridStats.currentRows.Value}.");
                VerifyGridStatsTexture("Analysis.AfterLoad", loadedGridStats, 24, 13);
                Require(Mathf.Approximately(loadedPaletteMatch.currentAmount.Value, 0.37f)
                        && Mathf.Approximately(loadedPaletteMatch.amountInput.Value, 0.37f),
                    "PaletteMatch amount (state or wrapper) was not restored: " +
                    $"state={loadedPaletteMatch.currentAmount.Value:R}, " +
                    $"wrapper={loadedPaletteMatch.amountInput.Value:R}.");
                // A non-null input value shows the loader reconnected that port, not just
                // recreated the modules.
                Require(loadedCutDetect.inInput.Value != null, "CutDetect In connection was not restored.");
                Require(loadedGridStats.inInput.Value != null, "GridStats In connection was not restored.");
                Require(loadedPaletteMatch.sourceInput.Value != null, "PaletteMatch Source connection was not restored.");
                Require(loadedPaletteMatch.referenceInput.Value != null, "PaletteMatch Reference connection was not restored.");

                // Serializing the loaded project again must match the first data, and its snapshot
                // must still match, so loading must neither lose nor alter state.
                var loadedData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, loadedData, "Analysis.SecondSave");
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "Analysis.SecondSave");

                float lastDifference = 0f;
                // Keeps the last float published on the Difference output. It starts at 0 and is
                // checked after In is disconnected.
                loadedCutDetect.differenceOutput.Port.OnValueChanged.Subscribe(value =>
                {
                    if (value is float f)
                        lastDifference = f;
                }).AddTo(loadedCutDetect);
                // Disconnecting In must clear its value and bring Difference back to 0 within
                // three frames.
                DisconnectPort(connectionManager, loadedProject, loadedCutDetect.inInput.Port);
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);
                Require(loadedCutDetect.inInput.Value == null, "CutDetect In did not clear its reference on disconnect.");
                Require(Mathf.Approximately(lastDifference, 0f), $"CutDetect Difference did not fall back to 0 after disconnect: {lastDifference:R}.");

                // Disconnecting an optional input must clear that reference without wiping
                // unrelated state or destroying the upstream GridStats texture.
                var referenceTextureBefore = loadedGridStats.gridOutput.RenderTexture;
                // The error count is sampled so errors logged during the Reference disconnect can
                // be detected.
                int errorsBeforeReferenceDisconnect = capturedErrors.Count;
                DisconnectPort(connectionManager, loadedProject, loadedPaletteMatch.referenceInput.Port);
                await UniTask.DelayFrame(5, PlayerLoopTiming.Update);
                Require(loadedPaletteMatch.referenceInput.Value == null, "PaletteMatch Reference did not clear its reference on disconnect.");
                Require(loadedPaletteMatch.output.RenderTexture != null && loadedPaletteMatch.output.RenderTexture.IsCreated(),
                    "PaletteMatch lost its output after Reference was disconnected (pass-through must survive).");
                // The reference comparison requires GridStats to still publish the very same
                // texture object, still created.
                Require(referenceTextureBefore != null && referenceTextureBefore.IsCreated() && loadedGridStats.gridOutput.RenderTexture == referenceTextureBefore,
                    "PaletteMatch destroyed the upstream GridStats texture when Reference was disconnected.");
                Require(capturedErrors.Count == errorsBeforeReferenceDisconnect,
                    "PaletteMatch logged errors after Reference was disconnected.");

                report.AddPass("Analysis.RoundTrip", "CutDetect, GridStats, and PaletteMatch passed save, destroy, load, wrapper restore, second-save, and disconnect checks.");
            }
            finally
            {
                // Each cleanup runs only if the project is still registered, which avoids a second
                // delete after the normal path already removed it. Each one repeats the
                // clear-while-active, restore, then delete order.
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
                // The original project is made active again only if it exists and is still
                // registered.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                    projectManager.SetActiveProject(originalProject);
                // Two frames give teardown time to finish before the next round trip starts.
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
            }
        }

        /// <summary>
        /// Checks the texture GridStats publishes: present, created, width equal to cols and height
        /// equal to rows, with point filtering so each texel reads back as one grid cell without
        /// blending between cells. A pass entry is recorded with the actual size and filter mode.
        /// </summary>
        private void VerifyGridStatsTexture(string phase, GridStatsModule module, int cols, int rows)
        {
            var texture = module.gridOutput.RenderTexture;
            RequireNotNull(texture, $"{phase}: GridStats did not publish a Grid texture.");
            Require(texture.IsCreated(), $"{phase}: GridStats Grid texture was not created.");
            Require(texture.width == cols && texture.height == rows,
                $"{phase}: GridStats Grid texture was {texture.width}x{texture.height} " +
                $"instead of {cols}x{rows}.");
            Require(texture.filterMode == FilterMode.Point,
                $"{phase}: GridStats Grid texture used {texture.filterMode} " +
                "instead of FilterMode.Point (DataGrid contract).");
            report.AddPass($"{phase}.GridStats.GridTexture", $"{texture.width}x{texture.height} {texture.filterMode}");
        }
    }
}
