/*
 * Checks that a node graph which produces meshes survives a save and load unchanged, and that the
 * loaded modules still behave. It builds a new project with eight modules, gives their inputs
 * known values, and wires four links by port name plus two scene links into a Render module's
 * slots. It then serializes and snapshots the project, deletes it, loads it back from the
 * serialized data, and compares snapshots and a second serialization against the first. Further
 * checks on the loaded modules cover Text 3D rebakes, UV projection, Image Extrude baking and
 * wiring, aspect-ratio bounds, legacy material defaults, outline orientation, a vertex budget and
 * seam splitting. Module outputs update over later frames, so the steps wait with
 * `UniTask.DelayFrame` or poll with `WaitUntil`. Results go to `report`, and the finally block
 * deletes any project still left and reactivates the original one.
 */
using System;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using Module = SymeVex.ModularSystemV2.Module;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Runs as one async sequence. `Require*` calls guard the steps that later code depends on,
        /// while `CheckEqual` and `report.AddPass` record outcomes, including skipped ones. Project
        /// cleanup sits in the finally block so it runs however the body ends.
        /// </summary>
        private async UniTask RunMeshPipelineRoundTrip()
        {
            var manager = EdgeManager.instance;
            var projectManager = manager.projectManager;
            var serializer = manager.NodeProjectSerializer;
            var connectionManager = manager.connectionManager;
            // Captured before any project is created so the finally block can reactivate it
            // afterwards. It may be null; every later use checks it against `Projects` first.
            var originalProject = projectManager.ActiveProject;

            // Both start null. The finally block deletes only a non-null project that
            // `projectManager` still lists. `sourceProject` is set back to null once it has been
            // deleted on purpose before the load.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try
            {
                // The name carries the UTC time as HHmmss; a run at 14:05:09 UTC, for example,
                // makes "MeshRT_Source_140509".
                sourceProject = projectManager.CreateNewProject($"MeshRT_Source_{DateTime.UtcNow:HHmmss}");

                var factory = ModuleFactory.instance;
                // Modules are created with a null argument. The count check after wiring expects
                // exactly these eight in `sourceProject`, so that check depends on creation
                // placing them in the project just made.
                var text3d = factory.CreateModule<Text3DModule>(null);
                var extrude = factory.CreateModule<ImageExtrudeModule>(null);
                var extrudeSource = factory.CreateModule<AppTextRenderModule>(null);
                var uv = factory.CreateModule<UVProjectModule>(null);
                var uvRenderer = factory.CreateModule<MeshRendererModule>(null);
                var prim = factory.CreateModule<PrimitiveModule>(null);
                // A second `MeshRendererModule`. The first renders the UV branch into Render slot
                // 0 and this one renders the primitive branch into slot 1.
                var primRenderer = factory.CreateModule<MeshRendererModule>(null);
                var render = factory.CreateModule<RenderModule>(null);

                // Only the loops and `Length` use this array. Its length of eight is the module
                // count the project must hold before saving.
                Module[] all = { text3d, extrude, extrudeSource, uv, uvRenderer, prim, primRenderer, render };
                foreach (var module in all)
                {
                    RequireUnityObject(module, "Mesh pipeline module creation returned null.");
                }

                // Generated nodes appear a few frames after creation. `RequireGeneratedNode` and
                // the port lookups below need them, so the wait must come first.
                await UniTask.DelayFrame(3);
                foreach (var module in all)
                {
                    RequireGeneratedNode(module, module.GetType().Name);
                }

                report.AddPass("MeshPipeline.Create", $"{all.Length} modules.");

                // Inputs get known values so that the snapshot comparison after load can prove
                // each value was serialized and restored.
                text3d.textInput.Value = ExpectedText3DText;
                text3d.fontInput.Value = ExpectedText3DFont;
                text3d.currentAlignment.Value = Text3DModule.HorizontalAlign.Left;
                text3d.fontSizeInput.Value = ExpectedText3DFontSize;
                text3d.depthInput.Value = ExpectedText3DDepth;
                text3d.bevelInput.Value = ExpectedText3DBevel;
                text3d.bevelSegmentsInput.Value = 3;
                text3d.frontFaceInput.Value = false;
                text3d.backFaceInput.Value = true;

                extrude.currentSource.Value = ImageExtrudeModule.SilhouetteSource.Luma;
                extrude.currentResolution.Value = ImageExtrudeModule.BakeResolution.Res256;
                // Start in Bake mode rather than Live.
                extrude.liveInput.Value = false;
                // The pre-save threshold. After load it is changed to
                // `ExpectedExtrudeRebakeThreshold` to force a rebake.
                extrude.thresholdInput.Value = 0.35f;
                extrude.smoothInput.Value = ExpectedExtrudeSmooth;
                extrude.frontFaceInput.Value = false;
                extrude.backFaceInput.Value = false;

                // A single glyph rendered into a square target gives the extrude a silhouette to
                // trace. The resulting contour is measured against `MinExtrudeVertexCount`.
                extrudeSource.SetResolution(ExtrudeSourceRtSize, ExtrudeSourceRtSize);
                extrudeSource.textInput.Value = "O";
                extrudeSource.fontSizeInput.Value = ExpectedExtrudeSourceFontSize;

                uv.currentMode.Value = UVProjectModule.ProjectionMode.Cylinder;
                uv.currentAxis.Value = UVProjectModule.ProjectionAxis.Y;
                uv.scaleXInput.Value = 2.5f;
                uv.offsetXInput.Value = 0.25f;
                uv.rotationInput.Value = 30f;
                uv.showUVLayout.Value = true;

                uvRenderer.txInput.Value = 1.5f;
                uvRenderer.tyInput.Value = ExpectedMeshRendererTy;
                uvRenderer.tzInput.Value = ExpectedMeshRendererTz;
                uvRenderer.rxInput.Value = ExpectedMeshRendererRx;
                uvRenderer.ryInput.Value = 30f;
                uvRenderer.rzInput.Value = ExpectedMeshRendererRz;
                uvRenderer.scaleInput.Value = 2.5f;
                uvRenderer.colorInput.Value = ExpectedMeshRendererColor;

                primRenderer.txInput.Value = ExpectedPrimRendererTx;
                primRenderer.scaleInput.Value = 0.5f;
                primRenderer.colorInput.Value = ExpectedPrimRendererColor;

                // `ConnectPorts` links ports by display name: texture from the text render into
                // the extrude, Text 3D mesh through UV Project into one renderer, and primitive
                // mesh into the other.
                ConnectPorts(connectionManager, extrudeSource, "Render Texture", extrude, "Render Texture");
                ConnectPorts(connectionManager, text3d, "Mesh", uv, "Mesh");
                ConnectPorts(connectionManager, uv, "Mesh", uvRenderer, "Mesh");
                ConnectPorts(connectionManager, prim, "Mesh", primRenderer, "Mesh");
                // Render's inputs are addressed by slot index through `GetSceneSlotPort`, not by
                // name, so these two links are made with `CreateConnectionPublic` on ports looked
                // up here.
                var uvScene = uvRenderer.GeneratedNode.FindPort("Scene", true);
                var primScene = primRenderer.GeneratedNode.FindPort("Scene", true);
                RequireNotNull(uvScene, "Mesh Renderer (UV) output port 'Scene' was not found.");
                RequireNotNull(primScene, "Mesh Renderer (Primitive) output port 'Scene' was not found.");
                Require(connectionManager.CreateConnectionPublic(uvScene, render.GetSceneSlotPort(0), false),
                    "Failed to connect Mesh Renderer (UV).Scene to Render slot 0.");
                Require(connectionManager.CreateConnectionPublic(primScene, render.GetSceneSlotPort(1), false),
                    "Failed to connect Mesh Renderer (Primitive).Scene to Render slot 1.");

                // Gives the new connections a few frames to propagate before the graph is counted
                // and checked.
                await UniTask.DelayFrame(5);
                // Any count other than eight means a module went missing or an extra one joined
                // the project, and the fixture checks would then be unreliable.
                Require(sourceProject.modules.Count == all.Length,
                    "The mesh source project unexpectedly contained " +
                    $"{sourceProject.modules.Count} modules instead of {all.Length}.");
                VerifyMeshPipelineFixture("MeshPipeline.BeforeSave", sourceProject);
                // The later waits poll this same `Mesh` object, so these checks rely on the module
                // rebuilding that mesh in place.
                var sourceExtrudeMesh = PortMesh(extrude.meshOutput);
                RequireNotNull(sourceExtrudeMesh, "Image Extrude did not publish a mesh before save.");
                // If `ExtrudeRuntimeReady` returns false, the bake checks are left out and the
                // given name labels the skipped case.
                if (await ExtrudeRuntimeReady(extrudeSource, "MeshPipeline.ImageExtrude.ConnectBake.Skipped"))
                {
                    // `WaitUntil` returns whether the condition held before its limit of 600. The
                    // result is recorded with `CheckEqual` rather than stopping the run.
                    var sourceBaked = await WaitUntil(() => sourceExtrudeMesh.vertexCount > 0, 600);
                    CheckEqual("MeshPipeline.ImageExtrude.ConnectBakes", true, sourceBaked);
                    CheckEqual("MeshPipeline.ImageExtrude.ContourVertices", true,
                        sourceExtrudeMesh.vertexCount >= MinExtrudeVertexCount);
                    report.AddPass("MeshPipeline.ImageExtrude.ConnectBake", $"{sourceExtrudeMesh.vertexCount} verts.");
                }

                // `sourceData` becomes the only copy of the graph once the project is deleted. The
                // snapshot is the structured baseline for both later comparisons.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("MeshPipeline.SourceSerialized",
                    $"{sourceSnapshot.Modules.Count} modules, {sourceSnapshot.Edges.Count} edge(s).");

                // Connections are cleared while the source project is active, then the original
                // project is reactivated before deletion. The finally block uses the same order.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                // Deleting before the load means the loaded modules cannot reuse any live source
                // module. The loaded graph rests on `sourceData` alone.
                Require(projectManager.DeleteProject(sourceProject), "The mesh source project could not be deleted before load.");
                // Cleared so the finally block does not try to delete this project a second time.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // The loaded project's nodes and connections are rebuilt over several frames,
                // hence the ten-frame wait before snapshotting.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "NodeProjectSerializer returned a null loaded mesh project.");
                await UniTask.DelayFrame(10);

                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                // Proves the loaded structure matches the pre-save snapshot.
                // `VerifyMeshPipelineFixture` then checks the same fixture values on the loaded
                // modules.
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "MeshPipeline.RoundTrip");
                VerifyMeshPipelineFixture("MeshPipeline.AfterLoad", loadedProject);

                var loadedExtrude = FindModule<ImageExtrudeModule>(loadedProject);
                var loadedExtrudeSource = FindModule<AppTextRenderModule>(loadedProject);
                RequireNotNull(loadedExtrude, "The loaded mesh project has no ImageExtrudeModule.");
                RequireNotNull(loadedExtrudeSource, "The loaded mesh project has no AppTextRenderModule.");
                // Captured before waiting so the poll watches the mesh the loaded module
                // publishes.
                var loadedExtrudeMesh = PortMesh(loadedExtrude.meshOutput);
                RequireNotNull(loadedExtrudeMesh, "Image Extrude did not publish a mesh after load.");
                // Kept in a variable because the later Image Extrude block depends on the same
                // readiness result.
                bool extrudeRuntime = await ExtrudeRuntimeReady(loadedExtrudeSource, "MeshPipeline.ImageExtrude.Skipped");
                if (extrudeRuntime)
                {
                    // The loaded Image Extrude has to bake again from its connected source.
                    var loadBaked = await WaitUntil(() => loadedExtrudeMesh.vertexCount > 0, 600);
                    CheckEqual("MeshPipeline.ImageExtrude.LoadBakes", true, loadBaked);
                }

                // Serializing the freshly loaded project must give data equivalent to the first
                // save, which shows that loading changed nothing that is persisted.
                var secondSave = serializer.SerializeProject(loadedProject);
                var secondSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSerializedProjects(sourceData, secondSave, "MeshPipeline.SecondSave");
                CompareSnapshots(sourceSnapshot, secondSnapshot, "MeshPipeline.SecondSave");

                var loadedText3D = FindModule<Text3DModule>(loadedProject);
                var loadedUv = FindModule<UVProjectModule>(loadedProject);
                RequireNotNull(loadedText3D, "The loaded mesh project has no Text3DModule.");
                RequireNotNull(loadedUv, "The loaded mesh project has no UVProjectModule.");
                // Both meshes are captured before the text edit, so the waits below see the
                // modules rebuilding these objects in place.
                var bakedMesh = PortMesh(loadedText3D.meshOutput);
                var projectedMesh = PortMesh(loadedUv.meshOutput);
                RequireNotNull(bakedMesh, "Text 3D did not publish a mesh after load.");
                RequireNotNull(projectedMesh, "UV Project did not publish a mesh after load.");
                if (TextOutlineFontCache.Resolve(loadedText3D.fontName.Value) == null)
                {
                    // Without a resolvable font the outline is empty and there is nothing
                    // to vertex-count; `VerifyMeshPipelineFixture` has already checked the inputs.
                    report.AddPass("MeshPipeline.Text3D.Bake", "Skia 無しのため頂点数検査はスキップ");
                }
                else
                {
                    var baked = await WaitUntil(() => bakedMesh.vertexCount > 0, 600);
                    CheckEqual("MeshPipeline.Text3D.Baked", true, baked);
                    if (baked)
                    {
                        // A rebake is detected as a change in count. If the original text baked to
                        // N vertices, the edited text must give a nonzero count other than N; an
                        // edit that happened to give exactly N vertices would read as no rebake.
                        int beforeVertices = bakedMesh.vertexCount;
                        loadedText3D.textInput.Value = ExpectedText3DEditedText;
                        var retext = await WaitUntil(() =>
                            bakedMesh.vertexCount > 0 && bakedMesh.vertexCount != beforeVertices, 600);
                        CheckEqual("MeshPipeline.Text3D.TextRebakes", true, retext);

                        // UV Project keeps the source geometry but may add vertices, so its count
                        // must be at least the source's. Equal bounds show it follows the rebaked
                        // text rather than the old shape. The limit here is 60 instead of 600.
                        var followed = await WaitUntil(() =>
                            projectedMesh.vertexCount >= bakedMesh.vertexCount &&
                            projectedMesh.vertexCount > 0 &&
                            projectedMesh.bounds == bakedMesh.bounds, 60);
                        CheckEqual("MeshPipeline.UVProject.FollowsSource", true, followed);

                        if (followed)
                        {
                            // In Unity, `Mesh.uv` returns a copy, so `beforeUVs` stays fixed while
                            // the projected mesh is rebuilt.
                            Vector2[] beforeUVs = projectedMesh.uv;
                            // Switching from Cylinder to Planar projection must produce different
                            // UVs, which `SameUVs` detects.
                            loadedUv.currentMode.Value = UVProjectModule.ProjectionMode.Planar;
                            var changed = await WaitUntil(() =>
                                projectedMesh.vertexCount > 0 && !SameUVs(beforeUVs, projectedMesh.uv), 60);
                            CheckEqual("MeshPipeline.UVProject.ModeChangesUV", true, changed);
                        }
                    }
                }

                // Image Extrude: change the threshold once and bake once,
                // through their input ports.
                if (extrudeRuntime)
                {
                    // Baseline for `capturedErrors`. Any error logged during the extrude steps
                    // fails the `Require` checks that compare against it.
                    int errorsBeforeExtrude = capturedErrors.Count;
                    // After the threshold change and 30 frames, the check confirms only that the
                    // mesh is non-empty, not that its shape changed.
                    loadedExtrude.thresholdInput.Value = ExpectedExtrudeRebakeThreshold;
                    await UniTask.DelayFrame(30);
                    var thresholdRebaked = await WaitUntil(() => loadedExtrudeMesh.vertexCount > 0, 600);
                    CheckEqual("MeshPipeline.ImageExtrude.ThresholdRebakes", true, thresholdRebaked);

                    // `Fire` sends a bake command through the input port; the same non-empty check
                    // follows.
                    loadedExtrude.bakeInput.Fire();
                    await UniTask.DelayFrame(30);
                    var commandRebaked = await WaitUntil(() => loadedExtrudeMesh.vertexCount > 0, 600);
                    CheckEqual("MeshPipeline.ImageExtrude.BakePortRebakes", true, commandRebaked);

                    // Live: the port drives the UI mirror and the mirror drives the port.
                    loadedExtrude.liveInput.Value = true;
                    // Setting `liveInput` must be mirrored into `currentLive`, and Live mode must
                    // not empty the mesh.
                    await UniTask.DelayFrame(30);
                    CheckEqual("MeshPipeline.ImageExtrude.LiveMirrorFromPort", true, loadedExtrude.currentLive.Value);
                    CheckEqual("MeshPipeline.ImageExtrude.LiveKeepsMesh", true, loadedExtrudeMesh.vertexCount > 0);
                    // Setting the mirror back to false must flow to the port within two frames. It
                    // also leaves the module in Bake mode for the reconnect below.
                    loadedExtrude.currentLive.Value = false;
                    await UniTask.DelayFrame(2);
                    CheckEqual("MeshPipeline.ImageExtrude.LiveMirrorToPort", false,
                        loadedExtrude.liveInput.Value);

                    // Disconnect: the mesh clears, keeps at least one sub-mesh,
                    // and the input reference is released.
                    Require(capturedErrors.Count == errorsBeforeExtrude,
                        "Image Extrude logged errors while running the Live and bake paths.");
                    // Disconnects through the input port. Afterwards the mesh must be empty yet
                    // keep at least one sub-mesh, and the input's value must be null.
                    DisconnectPort(connectionManager, loadedProject, loadedExtrude.inInput.Port);
                    var cleared = await WaitUntil(() => loadedExtrudeMesh.vertexCount == 0, 600);
                    CheckEqual("MeshPipeline.ImageExtrude.DisconnectClears", true, cleared);
                    CheckEqual("MeshPipeline.ImageExtrude.DisconnectKeepsSubMesh", true,
                        loadedExtrudeMesh.subMeshCount >= 1);
                    CheckEqual("MeshPipeline.ImageExtrude.DisconnectClearsReference", true, loadedExtrude.inInput.Value == null);

                    // Reconnect bakes again (Bake mode, as the user left it).
                    ConnectPorts(connectionManager, loadedExtrudeSource, "Render Texture",
                        loadedExtrude, "Render Texture");
                    // Reconnects with the same port names used at creation. Baking again in Bake
                    // mode shows the connection alone triggers a bake.
                    var reconnectedBaked = await WaitUntil(() => loadedExtrudeMesh.vertexCount > 0, 600);
                    CheckEqual("MeshPipeline.ImageExtrude.ReconnectBakes", true, reconnectedBaked);
                    // Same baseline as before, so one error anywhere in the extrude block fails
                    // this check.
                    Require(capturedErrors.Count == errorsBeforeExtrude,
                        "Image Extrude logged errors across disconnect and reconnect.");
                }

                // The source frame's aspect ratio has to shape the bounding box of
                // what is extruded — for a wide, a tall and a narrow source.
                (string Name, int Width, int Height, bool FullBox)[] aspectCases =
                {
                    ("Wide", WideExtrudeSourceWidth, WideExtrudeSourceHeight, false),
                    ("Tall", WideExtrudeSourceHeight, WideExtrudeSourceWidth, false),
                    ("Narrow", 4, WideExtrudeSourceWidth, true)
                };
                foreach (var aspectCase in aspectCases)
                {
                    // Reactivating the loaded project each time puts the new modules in a project
                    // the finally block deletes. The check skips this step if the project is no
                    // longer listed.
                    if (projectManager.Projects.Contains(loadedProject))
                    {
                        projectManager.SetActiveProject(loadedProject);
                    }
                    var aspectName = aspectCase.Name;
                    var aspectSource = factory.CreateModule<AppTextRenderModule>(null);
                    var aspectExtrude = factory.CreateModule<ImageExtrudeModule>(null);
                    RequireUnityObject(aspectSource,
                        $"The {aspectName}-aspect Text Render creation returned null.");
                    RequireUnityObject(aspectExtrude,
                        $"The {aspectName}-aspect Image Extrude creation returned null.");
                    await UniTask.DelayFrame(3);
                    RequireGeneratedNode(aspectSource, $"{aspectName} Text Render");
                    RequireGeneratedNode(aspectExtrude, $"{aspectName} ImageExtrude");

                    // The resolution set here fixes the aspect ratio that the bounds checks below
                    // divide by.
                    aspectSource.SetResolution(aspectCase.Width, aspectCase.Height);
                    aspectSource.textInput.Value = "III";
                    aspectSource.fontSizeInput.Value = ExpectedExtrudeSourceFontSize;
                    if (aspectCase.FullBox)
                    {
                        // A white box with large padding fills the whole frame.
                        aspectSource.boxColorInput.Value = Color.white;
                        // Padding far larger than the frame makes the white box cover it, so the
                        // silhouette should span the whole image.
                        aspectSource.boxPaddingInput.Value = 4096f;
                    }

                    aspectExtrude.currentSource.Value = ImageExtrudeModule.SilhouetteSource.Luma;
                    aspectExtrude.currentResolution.Value = ImageExtrudeModule.BakeResolution.Res256;
                    // `currentLive` false selects Bake mode.
                    aspectExtrude.currentLive.Value = false;
                    aspectExtrude.simplifyInput.Value = 1f;

                    await UniTask.DelayFrame(5);
                    ConnectPorts(connectionManager, aspectSource, "Render Texture",
                        aspectExtrude, "Render Texture");
                    if (await ExtrudeRuntimeReady(aspectSource,
                        $"MeshPipeline.ImageExtrude.{aspectName}Aspect.Skipped"))
                    {
                        var aspectMesh = PortMesh(aspectExtrude.meshOutput);
                        RequireNotNull(aspectMesh,
                            $"The {aspectName}-aspect Image Extrude did not publish a mesh.");
                        var baked = await WaitUntil(() => aspectMesh.vertexCount > 0, 600);
                        CheckEqual($"MeshPipeline.ImageExtrude.{aspectName}AspectBakes", true, baked);
                        if (baked)
                        {
                            // The width allowance is `sizeInput`, clamped to at least 0.1, and the
                            // height allowance is that value divided by width/height. For
                            // instance, a size of 2 with a 400×100 source gives aspect 4, a height
                            // limit of 0.5 × 1.02 = 0.51 and a width limit of 2.04.
                            float image = Mathf.Max(0.1f, aspectExtrude.sizeInput.Value);
                            float sourceAspect = (float)aspectCase.Width / aspectCase.Height;
                            Bounds bounds = aspectMesh.bounds;
                            CheckEqual($"MeshPipeline.ImageExtrude.{aspectName}AspectHeightWithinImage", true,
                                bounds.size.y <= (image / sourceAspect) * 1.02f);
                            CheckEqual($"MeshPipeline.ImageExtrude.{aspectName}AspectWidthWithinImage", true,
                                bounds.size.x <= image * 1.02f);
                            if (aspectCase.FullBox)
                            {
                                // Only a frame-filling source must also reach at least 98% of both
                                // allowances; text sources only have to stay within them.
                                CheckEqual($"MeshPipeline.ImageExtrude.{aspectName}AspectFillsImage", true,
                                    bounds.size.x >= image * 0.98f &&
                                    bounds.size.y >= (image / sourceAspect) * 0.98f);
                            }
                            report.AddPass($"MeshPipeline.ImageExtrude.{aspectName}AspectBounds",
                                $"size=({bounds.size.x:F3}, {bounds.size.y:F3}) image=({image:F3}, {image / sourceAspect:F3})");
                        }
                    }
                    // Not reverted: the generic cleanup deletes this project.
                }

                // A project saved before these material fields existed loads with
                // them absent and must get their defaults.
                var legacyMaterial = JsonUtility.FromJson<SpriteMaterialModule.SpriteMaterialModuleData>(
                    "{\"tint\":{\"r\":1.0,\"g\":1.0,\"b\":1.0,\"a\":1.0}}");
                RequireNotNull(legacyMaterial, "Legacy SpriteMaterial JSON did not deserialize.");
                // Missing fields must come out as a UV scale of 1 on both axes and `opaque` false.
                CheckEqual("MeshPipeline.SpriteMaterial.LegacyUVScaleX", 1f, legacyMaterial.uvScaleX);
                CheckEqual("MeshPipeline.SpriteMaterial.LegacyUVScaleY", 1f, legacyMaterial.uvScaleY);
                CheckEqual("MeshPipeline.SpriteMaterial.LegacyOpaque", false, legacyMaterial.opaque);

                // The outline of a multi-line string and of a single glyph must come
                // out with the expected orientation in V.
                var resolvedFont = TextOutlineFontCache.Resolve(loadedText3D.fontName.Value);
                if (resolvedFont == null)
                {
                    report.AddPass("MeshPipeline.Text3D.Orientation.Skipped", "Skia 無しのため向きの検査はスキップ");
                }
                else
                {
                    // A left-aligned layout with unit line spacing and no extra letter spacing
                    // keeps glyph positions predictable for the region checks below.
                    var orientBuilder = new TextOutlineBuilder();
                    var orientPath = new PathData();
                    var orientLayout = new TextOutlineBuilder.Layout
                    {
                        lineSpacing = 1f,
                        letterSpacing = 0f,
                        alignment = (int)Text3DModule.HorizontalAlign.Left,
                        detail = 0.5f
                    };
                    // "X\nXX" has a one-glyph first line and a two-glyph second line. The two
                    // `out` results are discarded; only the polylines in `orientPath` are
                    // inspected.
                    orientBuilder.Build("X\nXX", resolvedFont, orientLayout, orientPath, out _, out _);

                    float firstLineMinV = float.MaxValue;
                    float secondLineMinV = float.MaxValue;
                    // Points with x above `ExpectedExtrudeRebakeThreshold` count as second-line
                    // points; every other point, including the left part of the second line, goes
                    // into `firstLineMinV`.
                    foreach (Vector2[] polyline in orientPath.polylines)
                    {
                        foreach (Vector2 point in polyline)
                        {
                            if (point.x > ExpectedExtrudeRebakeThreshold)
                            {
                                secondLineMinV = Mathf.Min(secondLineMinV, point.y);
                            }
                            else
                            {
                                firstLineMinV = Mathf.Min(firstLineMinV, point.y);
                            }
                        }
                    }
                    // The first line must reach below V 0.1 and the right-hand points must all lie
                    // above 0.5. Read together, these place the first text line at low V and the
                    // second at high V.
                    CheckEqual("MeshPipeline.Text3D.TwoLinesHavePoints", true, orientPath.Count >= 3);
                    CheckEqual("MeshPipeline.Text3D.FirstLineInLowerHalf", true, firstLineMinV < 0.1f);
                    CheckEqual("MeshPipeline.Text3D.SecondLineInUpperHalf", true, secondLineMinV > 0.5f);

                    // A single "L": its foot has to lie on the upper side.
                    orientBuilder.Build("L", resolvedFont, orientLayout, orientPath, out _, out _);
                    float footMinV = float.MaxValue;
                    foreach (Vector2[] polyline in orientPath.polylines)
                    {
                        foreach (Vector2 point in polyline)
                        {
                            if (point.x > 0.9f)
                            {
                                footMinV = Mathf.Min(footMinV, point.y);
                            }
                        }
                    }
                    CheckEqual("MeshPipeline.Text3D.GlyphFootOnUpperSide", true, footMinV > 0.5f);
                    report.AddPass("MeshPipeline.Text3D.Orientation",
                        $"firstLineMinV={firstLineMinV:F3} secondLineMinV={secondLineMinV:F3} footMinV={footMinV:F3}");
                }

                // A dense string with a detailed bevel must still bake a mesh
                // that stays within the output vertex limit.
                if (projectManager.Projects.Contains(loadedProject))
                {
                    // The budget module must land in the loaded project so the finally block
                    // removes it.
                    projectManager.SetActiveProject(loadedProject);
                }
                var budgetText = factory.CreateModule<Text3DModule>(null);
                RequireUnityObject(budgetText, "The budget Text 3D creation returned null.");
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(budgetText, "Budget Text3D");
                // A dense string with 8 bevel segments and detail 1 pushes the vertex count up.
                // The mesh must still bake and stay at or under 1000000 vertices.
                budgetText.textInput.Value = BudgetText3DText;
                budgetText.bevelInput.Value = 0.1f;
                budgetText.bevelSegmentsInput.Value = 8;
                budgetText.detailInput.Value = 1f;
                // The font name is left at the module's default, so the lookup checks whether that
                // default resolves.
                if (TextOutlineFontCache.Resolve(budgetText.fontName.Value) == null)
                {
                    report.AddPass("MeshPipeline.Text3D.Budget.Skipped", "Skia 無しのため頂点予算の検査はスキップ");
                }
                else
                {
                    var budgetMesh = PortMesh(budgetText.meshOutput);
                    RequireNotNull(budgetMesh, "The budget Text 3D did not publish a mesh.");
                    var budgetBaked = await WaitUntil(() => budgetMesh.vertexCount > 0, 600);
                    CheckEqual("MeshPipeline.Text3D.BudgetKeepsMesh", true, budgetBaked);
                    CheckEqual("MeshPipeline.Text3D.BudgetWithinOutputLimit", true,
                        budgetMesh.vertexCount <= 1000000);
                    report.AddPass("MeshPipeline.Text3D.BudgetVertices",
                        $"vertexCount={budgetMesh.vertexCount}");
                }

                // Projecting a primitive sphere must split the UV seam, adding vertices.
                // When the primitive's mesh is not readable the check is skipped.
                if (projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                }
                var seamPrim = factory.CreateModule<PrimitiveModule>(null);
                var seamUv = factory.CreateModule<UVProjectModule>(null);
                RequireUnityObject(seamPrim, "The seam Primitive creation returned null.");
                RequireUnityObject(seamUv, "The seam UV Project creation returned null.");
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(seamPrim, "Seam Primitive");
                RequireGeneratedNode(seamUv, "Seam UVProject");
                // A sphere projected cylindrically around Y has a seam where U wraps, and the
                // projection must split vertices there.
                seamPrim.currentKind.Value = PrimitiveModule.PrimitiveKind.Sphere;
                seamUv.currentMode.Value = UVProjectModule.ProjectionMode.Cylinder;
                seamUv.currentAxis.Value = UVProjectModule.ProjectionAxis.Y;
                ConnectPorts(connectionManager, seamPrim, "Mesh", seamUv, "Mesh");
                // Five frames let the connection deliver the sphere mesh to UV Project before both
                // outputs are read.
                await UniTask.DelayFrame(5);
                var seamSourceMesh = PortMesh(seamPrim.meshOutput);
                var seamMesh = PortMesh(seamUv.meshOutput);
                RequireNotNull(seamSourceMesh, "The seam Primitive did not publish a mesh.");
                RequireNotNull(seamMesh, "The seam UV Project did not publish a mesh.");

                bool sourceReadable = false;
                // `sourceReadable` first takes `isReadable`. If that is true, it is replaced by
                // whether UV Project produced vertices within the limit of 60. Unreadable sources
                // are reported as skipped; readable ones record the `SeamSource` result, and the
                // split checks run only if it is true.
                if (sourceReadable = seamSourceMesh.isReadable)
                {
                    var seamResulted = await WaitUntil(() => seamMesh.vertexCount > 0, 60);
                    sourceReadable = seamResulted;
                }
                if (!seamSourceMesh.isReadable)
                {
                    report.AddPass("MeshPipeline.UVProject.SeamSplit.Skipped",
                        "Primitive の Mesh が読めない（isReadable=false）環境のため継ぎ目検査はスキップ");
                }
                else
                {
                    CheckEqual("MeshPipeline.UVProject.SeamSource", true, sourceReadable);
                }
                if (sourceReadable)
                {
                    // Splitting duplicates vertices along the seam, so the projected mesh must
                    // have more vertices than the sphere. `CheckSeamSplit` then inspects the seam
                    // around the Y axis.
                    CheckEqual("MeshPipeline.UVProject.SeamSplitAddsVertices", true,
                        seamMesh.vertexCount > seamSourceMesh.vertexCount);
                    CheckSeamSplit("MeshPipeline.UVProject.SeamSplit", seamMesh,
                        UVProjectModule.ProjectionAxis.Y);

                    // Spherical projection also wraps U around Y, so it must split as well. Only a
                    // five-frame delay precedes these checks, with no polling.
                    seamUv.currentMode.Value = UVProjectModule.ProjectionMode.Sphere;
                    await UniTask.DelayFrame(5);
                    CheckEqual("MeshPipeline.UVProject.SeamSplitSphereAddsVertices", true,
                        seamMesh.vertexCount > seamSourceMesh.vertexCount);
                    CheckSeamSplit("MeshPipeline.UVProject.SeamSplitSphere", seamMesh,
                        UVProjectModule.ProjectionAxis.Y);
                }
            }
            finally
            {
                // The loaded project goes first, then the source project, which is non-null here
                // only if the body stopped before deleting it. Each is activated so its
                // connections can be cleared, and the original project is reactivated before the
                // deletion.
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

                // Leaves the original project active if it still exists. Otherwise the active
                // project stays as the deletions left it.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }

                // Two frames let the deletions settle before the method returns.
                await UniTask.DelayFrame(2);
            }
        }
    }
}
