using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;

namespace SymeVex.NodeCertification
{
    /// <summary>
    /// Orchestrates serialization -> deserialization round-trip verification for the
    /// Node Certification environment. This class coordinates the work and gathers evidence.
    /// </summary>
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Create a varied project around the reusable module families, save it,
        /// delete the source, load it, and require the reconstructed project to
        /// snapshot identically. Serializing the loaded project again must produce
        /// the same data, so any drift between the copies fails the case.
        ///
        /// Render scene slots are connected through ConnectionManager.CreateConnectionPublic,
        /// the same connect/validate path the editor uses.
        /// </summary>
        private async UniTask RunContentRoundTrip()
        {
            var em = EdgeManager.instance;
            var projectManager = em.projectManager;
            var serializer = em.NodeProjectSerializer;
            var connectionManager = em.connectionManager;
            var originalProject = projectManager.ActiveProject;

            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            try
            {
                // The time suffix keeps names apart between runs; two runs in the same second
                // would get the same name.
                sourceProject = projectManager.CreateNewProject(
                    $"ContentRT_Source_{DateTime.UtcNow:HHmmss}");

                // Deterministic module set exercising a renderable graph of >= 10 modules.
                var factory = ModuleFactory.instance;
                var prim = factory.CreateModule<PrimitiveModule>();
                var grid = factory.CreateModule<PointGridModule>();
                var noise = factory.CreateModule<NoiseDisplaceModule>();
                var field = factory.CreateModule<FieldEffectorModule>();
                var lit = factory.CreateModule<LitMaterialModule>();
                var copy = factory.CreateModule<CopyToPointsModule>();
                var light = factory.CreateModule<LightModule>();
                var cam = factory.CreateModule<CameraModule>();
                var render = factory.CreateModule<RenderModule>();
                var sw = factory.CreateModule<SwitchModule>();

                // Labels feed the failure messages only; the array length is also the expected
                // module count checked before saving.
                var all = new[] {
                    (prim as Module, "Primitive"), (grid, "PointGrid"), (noise, "NoiseDisplace"),
                    (field, "FieldEffector"), (lit, "LitMaterial"), (copy, "CopyToPoints"),
                    (light, "Light"), (cam, "Camera"), (render, "Render"), (sw, "Switch")
                };
                foreach (var (module, label) in all)
                    RequireUnityObject(module, label + "Module creation returned null.");
                // Generated nodes appear only after a few frames, so RequireGeneratedNode would
                // fail if checked in the same frame as creation.
                await UniTask.DelayFrame(3);
                foreach (var (module, label) in all)
                    RequireGeneratedNode(module, label + "Module");
                report.AddPass("Content.Create", $"{all.Length} modules created.");

                // Non-default values on several modules.
                grid.countXInput.Value = 7;
                grid.spacingInput.Value = ExpectedGridSpacing;
                noise.amountInput.Value = ExpectedNoiseAmount;
                field.centerXInput.Value = 1.5f;
                field.softInput.Value = 0.25f;
                field.maxInput.Value = 2.5f;
                lit.emissionIntensityInput.Value = 2.5f;
                copy.scaleInput.Value = ExpectedCopyScale;
                light.intensityInput.Value = ExpectedLightIntensity;
                sw.indexInput.Value = 2f;

                ConnectPorts(connectionManager, grid, "PointCloud", noise, "PointCloud");
                ConnectPorts(connectionManager, noise, "PointCloud", field, "PointCloud");
                ConnectPorts(connectionManager, field, "PointCloud", copy, "PointCloud");
                ConnectPorts(connectionManager, prim, "Mesh", copy, "Mesh");
                ConnectPorts(connectionManager, lit, "Material", copy, "Material");
                ConnectPorts(connectionManager, cam, "Camera", render, "Camera");

                // Two scene outputs go into separate Render scene slots, without a Switch node.
                var sceneOut = copy.GeneratedNode.FindPort("Scene", true);
                var lightSceneOut = light.GeneratedNode.FindPort("Scene", true);
                RequireNotNull(sceneOut, "CopyToPoints output port 'Scene' was not found.");
                RequireNotNull(lightSceneOut, "Light output port 'Scene' was not found.");
                // Scene outputs go straight to numbered Render slots; with buildSwitchNode false
                // no Switch node is added, which would otherwise change the module count checked
                // before saving.
                Require(connectionManager.CreateConnectionPublic(
                            sceneOut, render.GetSceneSlotPort(0)),
                        "Failed to connect CopyToPoints.Scene to Render slot 0.");
                Require(connectionManager.CreateConnectionPublic(
                            lightSceneOut, render.GetSceneSlotPort(1)),
                        "Failed to connect Light.Scene to Render slot 1.");
                // Connections take effect over the next frames; CountScenePorts runs afterwards so
                // any slots added by these connections are counted.
                await UniTask.DelayFrame(3);

                // The slot count is measured rather than fixed, and the same number is required
                // after load, so extra slots added by the Render module do not break the check.
                int expectedSlotCount = CountScenePorts(render);
                Require(expectedSlotCount >= 2, $"Render should have >=2 scene slots, had {expectedSlotCount}.");

                // The source keeps modules + edges; snapshots of it are the ground truth.
                // Verify before saving so we cannot compare two corrupt projects and pass.
                Require(sourceProject.modules.Count == all.Length,
                    "The content source project unexpectedly contained " +
                    $"{sourceProject.modules.Count} modules instead of {all.Length}.");
                // The fixture is checked before any save so a graph that was wrong from the start
                // cannot pass by comparing equal to its own faulty copy.
                VerifyContentFixture("Content.BeforeSave", sourceProject, expectedSlotCount);

                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("Content.SourceSerialized",
                    $"{sourceSnapshot.Modules.Count} modules, {sourceSnapshot.Edges.Count} edge(s).");

                // Release the source's runtime wiring before rebuilding, so the loaded
                // project's field reads observe only its own edges.
                projectManager.SetActiveProject(sourceProject);
                // ClearAllConnections acts on the active project, so the source is made active
                // only for this call and the original is reactivated straight after.
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);

                // Remove the source entirely so that after deserialization only
                // serialized data remains.
                Require(projectManager.DeleteProject(sourceProject),
                    "The content source project could not be deleted before load.");
                // Nulled once deleted so the finally block does not try to clean up a project that
                // no longer exists.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // Only the serialized data survives at this point, so anything the loaded project
                // shows must have come from sourceData.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "NodeProjectSerializer returned a null loaded content project.");
                // Loading rebuilds nodes and wiring over several frames; snapshots taken earlier
                // could see a partly built graph.
                await UniTask.DelayFrame(8);

                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "Content.RoundTrip");
                VerifyContentFixture("Content.AfterLoad", loadedProject, expectedSlotCount);

                // Second serialize: the loaded project must produce the same data again.
                // Three-way equality below.
                var secondData = serializer.SerializeProject(loadedProject);
                var secondSnapshot = ProjectSnapshot.Capture(loadedProject);
                // Compares raw data as well as snapshots, so a field the snapshot ignores but the
                // serializer writes still has to match.
                CompareSerializedProjects(sourceData, secondData, "Content.SecondSave");
                CompareSnapshots(sourceSnapshot, secondSnapshot, "Content.SecondSave");
            }
            finally
            {
                // Whatever the outcome, the environment project is restored and both
                // temporary content projects are removed.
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
                // The original may be null if no project was active at start; then nothing is
                // reactivated.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                    projectManager.SetActiveProject(originalProject);
                // Gives deletions and deactivation a few frames to finish before the next case
                // begins.
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// Round-trip the editing/text-render chain plus signal/control modules the 3D
        /// pipeline does not reach: Enum, Text Format (A/B + template), Text Render,
        /// Distance Shape, Mesh Warp, JSON Format, Lyric Sequence, Point Key, Wave and
        /// Attribute Map. The source project is serialized, deleted, and rebuilt, which
        /// proves the rebuilt graph depends on nothing of the source; afterwards the
        /// original project is restored.
        /// </summary>
        private async UniTask RunTextPipelineRoundTrip()
        {
            var em = EdgeManager.instance;
            var projectManager = em.projectManager;
            var serializer = em.NodeProjectSerializer;
            var connectionManager = em.connectionManager;
            var originalProject = projectManager.ActiveProject;

            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            try
            {
                sourceProject = projectManager.CreateNewProject(
                    $"TextRT_Source_{DateTime.UtcNow:HHmmss}");

                var factory = ModuleFactory.instance;
                var enumNode = factory.CreateModule<EnumModule>();
                var format = factory.CreateModule<TextFormatModule>();
                var textRender = factory.CreateModule<AppTextRenderModule>();
                var distance = factory.CreateModule<DistanceShapeModule>();
                var warp = factory.CreateModule<MeshWarpModule>();
                // A second TextFormatModule is kept apart from format only by its template; the
                // loaded lookup below relies on that difference.
                var jsonFormat = factory.CreateModule<TextFormatModule>();
                var jsonPath = factory.CreateModule<JsonPathModule>();
                var lyric = factory.CreateModule<LyricSequenceModule>();
                // A second AppTextRenderModule; the loaded render is found by the port feeding it,
                // not by type.
                var lyricRender = factory.CreateModule<AppTextRenderModule>();
                var grid = factory.CreateModule<PointGridModule>();
                var key = factory.CreateModule<PointKeyModule>();
                var wave = factory.CreateModule<WaveModule>();
                var attribute = factory.CreateModule<AttributeMapModule>();
                var http = factory.CreateModule<HttpRequestModule>();
                var countdown = factory.CreateModule<CountdownModule>();
                var clock = factory.CreateModule<ClockTextModule>();

                Module[] all = {
                    enumNode, format, textRender, distance, warp, jsonFormat, jsonPath,
                    lyric, lyricRender, grid, key, wave, attribute, http, countdown, clock
                };
                foreach (var m in all) RequireUnityObject(m, "Text pipeline module creation returned null.");
                // Same delay as the content case: generated nodes are not present in the frame the
                // modules are created.
                await UniTask.DelayFrame(3);
                foreach (var m in all) RequireGeneratedNode(m, m.GetType().Name);
                report.AddPass("TextPipeline.Create", $"{all.Length} modules.");

                // Non-default values across every family, including an editing mode and a
                // configured (template-driven) Text Format.
                enumNode.entriesText.Value = ExpectedEnumEntries;
                enumNode.currentLoop.Value = false;
                format.template.Value = ExpectedFormatTemplate;
                format.inputB.Value = ExpectedFormatB;
                jsonFormat.template.Value = ExpectedLyricJsonTemplate;
                jsonPath.currentPath.Value = ExpectedLyricPath;
                // Auto-send is off so the HTTP module stays idle while the graph is alive during
                // the test.
                http.currentAutoSend.Value = false;
                http.currentUrl.Value = ExpectedHttpUrl;
                countdown.durationInput.Value = ExpectedCountdownDuration;
                distance.widthInput.Value = ExpectedDistanceWidth;
                distance.ringsInput.Value = 3f;
                warp.columnsInput.Value = 3;
                warp.rowsInput.Value = 2;
                warp.sizeInput.Value = ExpectedWarpSize;
                warp.flipVInput.Value = true;
                key.currentKind.Value = PointKeyModule.KeyKind.Axis;
                key.angleInput.Value = ExpectedKeyAngle;
                wave.currentMode.Value = WaveModule.WaveMode.Sweep;
                wave.widthInput.Value = 0.35f;
                attribute.currentTarget.Value = AttributeMapModule.TargetAttr.ColorGradient;
                textRender.verticalAlignment.Value = 2;

                // Select the second entry on the source so the formatted text is ExpectedFormatResult.
                string selectJson = JsonUtility.ToJson(enumNode.GetModuleData());
                var selected = JsonUtility.FromJson<EnumModule.EnumModuleData>(selectJson);
                // Index 1 is the second entry, which gives ExpectedFormatResult after formatting.
                selected.index = 1; // Test2
                selectJson = JsonUtility.ToJson(selected);
                enumNode.ApplyLiveData(
                    JsonUtility.FromJson<PolymorphicModuleData>(selectJson), selectJson);

                // Chain 1: Enum -> Text Format -> Text Render -> Distance Shape -> Mesh Warp.
                ConnectPorts(connectionManager, enumNode, "Name", format, "A");
                ConnectPorts(connectionManager, format, "Out", textRender, "Text");
                ConnectPorts(connectionManager, textRender, "Distance", distance, "DistanceA");
                ConnectPorts(connectionManager, distance, "Out", warp, "Render Texture");
                ConnectPorts(connectionManager, grid, "PointCloud", warp, "PointCloud");

                // Chain 2: JSON Format -> JSON Path -> Lyric Sequence -> Text Render.
                ConnectPorts(connectionManager, jsonFormat, "Out", jsonPath, "JSON");
                ConnectPorts(connectionManager, jsonPath, "Out", lyric, "Text");
                ConnectPorts(connectionManager, lyric, "Line", lyricRender, "Text");

                // Chain 3: PointGrid -> Point Key -> Wave -> Attribute Map.
                ConnectPorts(connectionManager, grid, "PointCloud", key, "PointCloud");
                ConnectPorts(connectionManager, key, "PointCloud", wave, "PointCloud");
                ConnectPorts(connectionManager, wave, "PointCloud", attribute, "PointCloud");
                await UniTask.DelayFrame(5);

                // Fail before one-sided save evidence becomes part of the report.
                Require(sourceProject.modules.Count == all.Length,
                    "The text source project unexpectedly contained " +
                    $"{sourceProject.modules.Count} modules instead of {all.Length}.");
                // As in the content case, the fixture is checked before serializing so a broken
                // source cannot produce matching but wrong evidence.
                VerifyTextPipelineFixture("TextPipeline.BeforeSave", sourceProject);

                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("TextPipeline.SourceSerialized",
                    $"{sourceSnapshot.Modules.Count} modules, {sourceSnapshot.Edges.Count} edge(s).");

                projectManager.SetActiveProject(sourceProject);
                // Same ordering as the content case: activate the source, clear its wiring, then
                // return to the original before deleting it.
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);

                Require(projectManager.DeleteProject(sourceProject),
                    "The text source project could not be deleted before load.");
                // Cleared after a successful delete so the finally block skips it; if the delete
                // fails, Require throws first and finally still removes it.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "NodeProjectSerializer returned a null loaded text project.");
                // The text graph gets a longer settle than the content graph, since its chains
                // pass values through more nodes before Text Render reads them.
                await UniTask.DelayFrame(10);

                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "TextPipeline.RoundTrip");
                VerifyTextPipelineFixture("TextPipeline.AfterLoad", loadedProject);

                var loadedEnum = FindModule<EnumModule>(loadedProject);
                // Of the two Text Format modules, only the templated one is wanted; the JSON one
                // carries ExpectedLyricJsonTemplate.
                var loadedFormat = loadedProject.modules.OfType<TextFormatModule>()
                    .FirstOrDefault(m => m.template.Value == ExpectedFormatTemplate);
                RequireNotNull(loadedEnum, "Loaded project has no EnumModule.");
                RequireNotNull(loadedFormat, "Loaded project has no Text Format with the expected template.");
                // Picked by connection, because lyricRender is also an AppTextRenderModule and
                // comes back from load too.
                var loadedRender = loadedProject.modules.OfType<AppTextRenderModule>()
                    .FirstOrDefault(m => IsFedBy(m.textInput.Port, loadedFormat.outOutput.Port));
                RequireNotNull(loadedRender, "Loaded project has no Text Render fed by Text Format.");

                // Change an editing input on the LOADED graph and require the downstream
                // node to update through the runtime wiring - i.e. the graph is alive,
                // not a display-only snapshot. Then restore and require the baseline text.
                // Synthesize a switched live data document and apply it in-process, then undo.
                string undoJson = JsonUtility.ToJson(loadedEnum.GetModuleData());
                var undoBase = JsonUtility.FromJson<PolymorphicModuleData>(undoJson);
                var switched = JsonUtility.FromJson<EnumModule.EnumModuleData>(undoJson);
                // Index 2 is the third entry; the expected text below is that entry put through
                // the template.
                switched.index = 2; // Test3
                string switchedJson = JsonUtility.ToJson(switched);
                loadedEnum.ApplyLiveData(
                    JsonUtility.FromJson<PolymorphicModuleData>(switchedJson), switchedJson);
                // Two frames allow the edit to travel Enum, then Text Format, then Text Render
                // before it is read.
                await UniTask.DelayFrame(2);
                CheckEqual("TextPipeline.Enum.Edited", "Test3 - x{0}y", loadedRender.textInput.Value);

                // Undo is applied before the second save; leaving the edit in place would make
                // SecondSave differ from the source.
                loadedEnum.ApplyLiveData(undoBase, undoJson);
                await UniTask.DelayFrame(2);
                CheckEqual("TextPipeline.Enum.Undo", ExpectedFormatResult, loadedRender.textInput.Value);

                // Second round trip and three-way equality at the data layer.
                var secondData = serializer.SerializeProject(loadedProject);
                var secondSnapshot = ProjectSnapshot.Capture(loadedProject);
                // Source data, loaded snapshot and second-save data must all agree; comparing only
                // the snapshots could pass while the saved data drifts.
                CompareSerializedProjects(sourceData, secondData, "TextPipeline.SecondSave");
                CompareSnapshots(sourceSnapshot, secondSnapshot, "TextPipeline.SecondSave");
            }
            finally
            {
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
                    projectManager.SetActiveProject(originalProject);
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// Unused by the two round-trip methods shown; a null port value or a non-string value
        /// yields null rather than throwing.
        /// </summary>
        static string TextOut(StringOutput output) =>
            output.Port.Value.Value as string;
    }
}
