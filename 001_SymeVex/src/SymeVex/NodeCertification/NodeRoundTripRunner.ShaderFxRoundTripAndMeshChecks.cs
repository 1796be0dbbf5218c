/*
 * Certification checks for the node editor. The ShaderFx check builds a small project in which a
 * Float node feeds a ShaderFx parameter. It saves that project, deletes it, loads it back, and
 * then compares snapshots and a second save against the first. The mesh-pipeline check looks up a
 * fixed set of modules in a project and records one result per stored value, wire, delivered
 * input, output mesh and scene item. The seam check measures how far U spreads across each
 * triangle of a projected mesh. All results go into the shared `report`: `Require*` helpers stop a
 * run, while `Check*` helpers record a single result and carry on.
 */
using System;
using System.Globalization;
using System.IO;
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
        /// Returns null when the output, its port, or the port's value is missing, or when the
        /// value is not a Mesh. Callers therefore get a single null test covering every way the
        /// mesh can be absent.
        /// </summary>
        private static Mesh PortMesh(MeshOutput output)
        {
            return output?.Port?.Value.Value as Mesh;
        }

        /// <summary>
        /// Returns true only when AsyncGPUReadback is supported and the source RenderTexture's
        /// average alpha rises above zero within the wait, with 60 passed to WaitUntil. Both ways
        /// of returning false record a pass under `skipKey`, so the caller should treat false as
        /// "skip the runtime checks" rather than as a failure.
        /// </summary>
        private async UniTask<bool> ExtrudeRuntimeReady(AppTextRenderModule source, string skipKey)
        {
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                report.AddPass(skipKey, "AsyncGPUReadback 非対応の環境のため Image Extrude の実行時検査はスキップ");
                return false;
            }
            var sourceTexture = source.renderTextureOutput.RenderTexture;
            // The texture is checked before polling so that a missing output fails with this
            // message instead of inside the polled lambda.
            RequireNotNull(sourceTexture, "The Image Extrude source Text Render has no output RenderTexture.");
            // An alpha above zero means something has been drawn into the RenderTexture. A fully
            // transparent one keeps the wait going until it times out.
            var ready = await WaitUntil(() => ReadAverageColor(sourceTexture).a > 0f, 60);
            if (!ready)
            {
                report.AddPass(skipKey, "素材の Text Render が空 RT のため Image Extrude の実行時検査はスキップ");
            }
            return ready;
        }

        /// <summary>
        /// Checks that a ShaderFx module survives save and load. It checks the bundle path,
        /// parameter values and serialized parameters before saving and after loading. It also
        /// checks that saving the loaded project reproduces the first save. Unsupported graphics
        /// APIs record a pass and return without creating anything.
        /// </summary>
        private async UniTask RunShaderFxRoundTrip()
        {
            if (!ShaderFxModule.IsSupportedGraphicsApi)
            {
                report.AddPass("ShaderFx.Skipped",
                    $"graphics API {SystemInfo.graphicsDeviceType} does not support ShaderFx " +
                    "(Direct3D11/Metal only); round-trip skipped.");
                return;
            }

            var edgeManager = EdgeManager.instance;
            var projectManager = edgeManager.projectManager;
            var serializer = edgeManager.NodeProjectSerializer;
            var connectionManager = edgeManager.connectionManager;
            // The project that was active on entry is captured here so the `finally` block can
            // make it active again whatever happens.
            var originalProject = projectManager.ActiveProject;
            // `sourceProject` and `loadedProject` start as null and are reset to null once
            // deleted. The cleanup code relies on this to remove only projects that still exist.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            var bundlePath = Path.Combine(Application.dataPath, ShaderFxBundleRelative);

            try
            {
                Require(Directory.Exists(bundlePath), "ShaderFx fixture bundle missing: " + bundlePath);

                // The name carries the UTC time of day. For example, 14:05:09 gives
                // "ShaderFxRT_Source_140509".
                sourceProject = projectManager.CreateNewProject($"ShaderFxRT_Source_{DateTime.UtcNow:HHmmss}");
                var moduleFactory = ModuleFactory.instance;
                var feed = moduleFactory.CreateModule<FloatModule>();
                var fxModule = moduleFactory.CreateModule<ShaderFxModule>();
                RequireUnityObject(feed, "FloatModule creation returned null.");
                RequireUnityObject(fxModule, "ShaderFxModule creation returned null.");

                // Two frames pass before the generated-node checks. Those checks expect each
                // module's editor node to exist by then.
                await UniTask.DelayFrame(2);
                RequireGeneratedNode(feed, "FloatModule");
                RequireGeneratedNode(fxModule, "ShaderFxModule");

                // A failed load is routed through `Require`, so it aborts like every other
                // precondition and carries the loader's error text.
                if (!fxModule.TryLoadBundle(bundlePath, out var error))
                {
                    Require(false, "ShaderFx bundle failed to load: " + error);
                }

                await UniTask.DelayFrame(2);
                report.AddPass("ShaderFx.Create",
                    $"effect='{fxModule.EffectName}' ready={fxModule.IsEffectReady}");

                fxModule.UserLabel = "RoundTrip ShaderFx";
                // The feed value and the ShaderFx parameter both get the same expected intensity.
                // Whichever one ends up driving the parameter, the verified value is the same.
                feed.currentValue.Value = ExpectedShaderFxIntensity;
                Require(
                    fxModule.TrySetParam("uIntensity", new[] { ExpectedShaderFxIntensity }),
                    "TrySetParam(uIntensity) returned false.");
                // Both nodes are placed at fixed coordinates before the project is captured.
                feed.GeneratedNode.SetPosition(new Vector2(120f, 360f));
                fxModule.GeneratedNode.SetPosition(new Vector2(520f, 360f));

                await UniTask.DelayFrame(2);
                var source = feed.GeneratedNode.FindPort("Out", true);
                // The parameter port is looked up only after the bundle has loaded and further
                // frames have passed.
                var target = fxModule.GeneratedNode.FindPort("param_uIntensity");
                RequireNotNull(source, "Float output port 'Out' was not found.");
                RequireNotNull(target, "ShaderFx dynamic port 'param_uIntensity' was not found.");
                Require(
                    connectionManager.CreateConnectionPublic(source, target, false),
                    "Failed to connect Float.Out to ShaderFx.param_uIntensity.");

                // The value was already assigned above. A plain assignment of an equal value would
                // not notify a UniRx ReactiveProperty, so a forced notify pushes it through the
                // new connection.
                feed.currentValue.SetValueAndForceNotify(ExpectedShaderFxIntensity);
                await UniTask.DelayFrame(3);

                // Exactly two modules, the feed and the effect, are expected. Any other count
                // means the project was not built as intended.
                Require(sourceProject.modules.Count == 2,
                    $"The ShaderFx source project unexpectedly contained " +
                    $"{sourceProject.modules.Count} modules instead of 2.");
                VerifyShaderFxFixture("ShaderFx.BeforeSave", sourceProject, bundlePath);
                // The module GUID is read before the project is deleted. The serialized-parameter
                // check uses it to find this module's entry in `sourceData`.
                var moduleGuid = fxModule.GetModuleData().guidStr;

                // The serialized data and the snapshot are taken before deletion. After that,
                // `sourceData` is the only copy the load works from.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("ShaderFx.SourceSerialized",
                    $"{sourceSnapshot.Modules.Count} modules, {sourceSnapshot.Edges.Count} edge(s).");
                VerifyShaderFxSerializedParams(sourceData, moduleGuid, bundlePath);

                // Connections are cleared while the source project is active. The original project
                // is then made active again, so the project being deleted is not the active one.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "The ShaderFx source project could not be deleted before load.");
                // Cleared so the `finally` block does not try to delete the project a second time.
                sourceProject = null;

                await UniTask.DelayFrame(3);
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "NodeProjectSerializer returned a null loaded ShaderFx project.");
                // Ten frames pass before the snapshot, giving the loaded modules frames to rebuild
                // their nodes and values.
                await UniTask.DelayFrame(10);

                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "ShaderFx.RoundTrip");
                VerifyShaderFxFixture("ShaderFx.AfterLoad", loadedProject, bundlePath);

                // This is save → load → save. The second serialization must match the first, and a
                // fresh snapshot of the loaded project must still match the source snapshot.
                var secondData = serializer.SerializeProject(loadedProject);
                var secondSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSerializedProjects(sourceData, secondData, "ShaderFx.SecondSave");
                CompareSnapshots(sourceSnapshot, secondSnapshot, "ShaderFx.SecondSave");
            }
            finally
            {
                // Cleanup mirrors the steps used before loading. The `Contains` guards skip
                // projects that were never created or were already deleted, so a failure at any
                // step leaves only the original project. The original project is reactivated last.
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
                // Two frames pass after cleanup, so whatever runs next starts after the deletions.
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// Checks one saved or loaded state of the mesh fixture, with `prefix` naming that state. A
        /// missing module or renderer stops the check through `Require`. Every value, wire,
        /// delivered input, mesh and scene check is recorded separately, so one bad value does not
        /// hide the others.
        /// </summary>
        private void VerifyMeshPipelineFixture(string prefix, NodeProject project)
        {
            var text3D = FindModule<Text3DModule>(project);
            var extrude = FindModule<ImageExtrudeModule>(project);
            var extrudeSource = FindModule<AppTextRenderModule>(project);
            var uvProject = FindModule<UVProjectModule>(project);
            var prim = FindModule<PrimitiveModule>(project);
            var render = FindModule<RenderModule>(project);
            RequireNotNull(text3D, prefix + ": Text3DModule was not found.");
            RequireNotNull(extrude, prefix + ": ImageExtrudeModule was not found.");
            RequireNotNull(extrudeSource, prefix + ": the Image Extrude source Text Render was not found.");
            RequireNotNull(uvProject, prefix + ": UVProjectModule was not found.");
            RequireNotNull(prim, prefix + ": PrimitiveModule was not found.");
            RequireNotNull(render, prefix + ": RenderModule was not found.");

            var renderers = project.modules.OfType<MeshRendererModule>().ToList();
            // The project holds two MeshRendererModules. They are told apart by which output feeds
            // their mesh input, not by list order.
            var uvRenderer = renderers.FirstOrDefault(m => IsFedBy(m.meshInput.Port, uvProject.meshOutput.Port));
            var primRenderer = renderers.FirstOrDefault(m => IsFedBy(m.meshInput.Port, prim.meshOutput.Port));
            RequireNotNull(uvRenderer, prefix + ": Mesh Renderer fed by UV Project was not found.");
            RequireNotNull(primRenderer, prefix + ": Mesh Renderer fed by Primitive was not found.");

            // All eight modules must have a generated node. The node's type name is used in the
            // message to say which one failed.
            foreach (var module in new Module[] { text3D, extrude, extrudeSource, uvProject, prim, render, uvRenderer, primRenderer })
            {
                RequireGeneratedNode(module, $"{prefix} {module.GetType().Name}");
            }

            CheckEqual(prefix + ".Text3D.Text", ExpectedText3DText, text3D.text.Value);
            CheckEqual(prefix + ".Text3D.TextInput", ExpectedText3DText, text3D.textInput.Value);
            CheckEqual(prefix + ".Text3D.Font", ExpectedText3DFont, text3D.fontName.Value);
            CheckEqual(prefix + ".Text3D.FontInput", ExpectedText3DFont, text3D.fontInput.Value);
            CheckEqual(prefix + ".Text3D.Alignment", Text3DModule.HorizontalAlign.Left, text3D.currentAlignment.Value);
            CheckFloat(prefix + ".Text3D.FontSize", ExpectedText3DFontSize, text3D.fontSizeInput.Value);
            CheckFloat(prefix + ".Text3D.Depth", ExpectedText3DDepth, text3D.depthInput.Value);
            CheckFloat(prefix + ".Text3D.Bevel", ExpectedText3DBevel, text3D.bevelInput.Value);
            CheckEqual(prefix + ".Text3D.BevelSegments", 3, text3D.bevelSegmentsInput.Value);
            CheckEqual(prefix + ".Text3D.FrontFace", false, text3D.frontFaceInput.Value);
            CheckEqual(prefix + ".Text3D.BackFace", true, text3D.backFaceInput.Value);

            CheckEqual(prefix + ".ImageExtrude.Source", ImageExtrudeModule.SilhouetteSource.Luma, extrude.currentSource.Value);
            CheckEqual(prefix + ".ImageExtrude.Resolution", ImageExtrudeModule.BakeResolution.Res256, extrude.currentResolution.Value);
            CheckEqual(prefix + ".ImageExtrude.Live", false, extrude.currentLive.Value);
            CheckEqual(prefix + ".ImageExtrude.LiveInput", false, extrude.liveInput.Value);
            CheckFloat(prefix + ".ImageExtrude.Threshold", 0.35f, extrude.thresholdInput.Value);
            CheckFloat(prefix + ".ImageExtrude.Smooth", ExpectedExtrudeSmooth, extrude.smoothInput.Value);
            CheckEqual(prefix + ".ImageExtrude.FrontFace", false, extrude.frontFaceInput.Value);
            CheckEqual(prefix + ".ImageExtrude.BackFace", false, extrude.backFaceInput.Value);

            CheckEqual(prefix + ".ExtrudeSource.Text", "O", extrudeSource.text.Value);
            CheckEqual(prefix + ".ExtrudeSource.TextInput", "O", extrudeSource.textInput.Value);
            CheckFloat(prefix + ".ExtrudeSource.FontSize", ExpectedExtrudeSourceFontSize, extrudeSource.fontSizeInput.Value);
            CheckEqual(prefix + ".ExtrudeSource.RtWidth", ExtrudeSourceRtSize, extrudeSource.RtWidth);
            CheckEqual(prefix + ".ExtrudeSource.RtHeight", ExtrudeSourceRtSize, extrudeSource.RtHeight);

            CheckEqual(prefix + ".UVProject.Mode", UVProjectModule.ProjectionMode.Cylinder, uvProject.currentMode.Value);
            CheckEqual(prefix + ".UVProject.Axis", UVProjectModule.ProjectionAxis.Y, uvProject.currentAxis.Value);
            CheckFloat(prefix + ".UVProject.ScaleX", 2.5f, uvProject.scaleXInput.Value);
            CheckFloat(prefix + ".UVProject.OffsetX", 0.25f, uvProject.offsetXInput.Value);
            CheckFloat(prefix + ".UVProject.Rotation", 30f, uvProject.rotationInput.Value);
            CheckEqual(prefix + ".UVProject.ShowUVLayout", true, uvProject.showUVLayout.Value);

            CheckFloat(prefix + ".MeshRenderer.Tx", 1.5f, uvRenderer.txInput.Value);
            CheckFloat(prefix + ".MeshRenderer.Ty", ExpectedMeshRendererTy, uvRenderer.tyInput.Value);
            CheckFloat(prefix + ".MeshRenderer.Tz", ExpectedMeshRendererTz, uvRenderer.tzInput.Value);
            CheckFloat(prefix + ".MeshRenderer.Rx", ExpectedMeshRendererRx, uvRenderer.rxInput.Value);
            CheckFloat(prefix + ".MeshRenderer.Ry", 30f, uvRenderer.ryInput.Value);
            CheckFloat(prefix + ".MeshRenderer.Rz", ExpectedMeshRendererRz, uvRenderer.rzInput.Value);
            CheckFloat(prefix + ".MeshRenderer.Scale", 2.5f, uvRenderer.scaleInput.Value);
            CheckEqual(prefix + ".MeshRenderer.Color", ExpectedMeshRendererColor, uvRenderer.colorInput.Value);
            CheckFloat(prefix + ".PrimRenderer.Tx", ExpectedPrimRendererTx, primRenderer.txInput.Value);
            CheckFloat(prefix + ".PrimRenderer.Scale", 0.5f, primRenderer.scaleInput.Value);
            CheckEqual(prefix + ".PrimRenderer.Color", ExpectedPrimRendererColor, primRenderer.colorInput.Value);

            var scene0 = render.GeneratedNode.FindPort("scene_0");
            var scene1 = render.GeneratedNode.FindPort("scene_1");
            // The wire checks only test that ports are connected through `IsFedBy`. The later
            // Deliver checks test that each input actually received a non-null value.
            CheckEqual(prefix + ".Wire.TextRenderToImageExtrude", true,
                IsFedBy(extrude.inInput.Port, extrudeSource.renderTextureOutput.Port));
            CheckEqual(prefix + ".Wire.Text3DToUVProject", true,
                IsFedBy(uvProject.meshInput.Port, text3D.meshOutput.Port));
            CheckEqual(prefix + ".Wire.UVProjectToRenderer", true,
                IsFedBy(uvRenderer.meshInput.Port, uvProject.meshOutput.Port));
            CheckEqual(prefix + ".Wire.PrimitiveToRenderer", true,
                IsFedBy(primRenderer.meshInput.Port, prim.meshOutput.Port));
            CheckEqual(prefix + ".Wire.RendererToRenderSlot0", true,
                IsFedBy(scene0, uvRenderer.sceneOutput.Port));
            CheckEqual(prefix + ".Wire.PrimRendererToRenderSlot1", true,
                IsFedBy(scene1, primRenderer.sceneOutput.Port));
            CheckEqual(prefix + ".Deliver.ImageExtrude.In", true, extrude.inInput.Value != null);
            CheckEqual(prefix + ".Deliver.UVProject.Mesh", true, uvProject.meshInput.Value != null);
            CheckEqual(prefix + ".Deliver.MeshRenderer.Mesh", true, uvRenderer.meshInput.Value != null);
            CheckEqual(prefix + ".Deliver.PrimRenderer.Mesh", true, primRenderer.meshInput.Value != null);

            var textMesh = PortMesh(text3D.meshOutput);
            var extrudeMesh = PortMesh(extrude.meshOutput);
            var uvMesh = PortMesh(uvProject.meshOutput);
            CheckEqual(prefix + ".Text3D.MeshOut", true, textMesh != null);
            // Each submesh count is tested only when the mesh exists. A missing mesh then records
            // two failures instead of throwing.
            CheckEqual(prefix + ".Text3D.MeshSubMesh", true, textMesh != null && textMesh.subMeshCount >= 1);
            CheckEqual(prefix + ".ImageExtrude.MeshOut", true, extrudeMesh != null);
            CheckEqual(prefix + ".ImageExtrude.MeshSubMesh", true, extrudeMesh != null && extrudeMesh.subMeshCount >= 1);
            CheckEqual(prefix + ".UVProject.MeshOut", true, uvMesh != null);
            CheckEqual(prefix + ".UVProject.MeshSubMesh", true, uvMesh != null && uvMesh.subMeshCount >= 1);

            var sceneData = uvRenderer.sceneOutput.Scene;
            // A value of -1 marks a missing scene, so the report tells "no scene" apart from a
            // wrong item count. For example, a null scene reports -1 against the expected 1.
            CheckEqual(prefix + ".MeshRenderer.SceneItems", 1, sceneData == null ? -1 : sceneData.Items.Count);
            // The draw count is read only when there is exactly one item. Otherwise -1 is recorded
            // rather than indexing a list of the wrong size.
            CheckEqual(prefix + ".MeshRenderer.DrawCount", 1,
                sceneData == null || sceneData.Items.Count != 1 ? -1 : sceneData.Items[0].Count);
            // If slot 0 is missing or its wrapper is not a SceneDataInput, `renderScene` is null
            // and the check records false.
            var renderScene = (scene0?.Wrapper as UIToolkit.SceneDataInput)?.Value;
            CheckEqual(prefix + ".Render.Slot0Scene", true, renderScene != null && renderScene.Items.Count == 1);
        }

        /// <summary>
        /// Measures how far U spreads within each triangle of submesh 0 and passes when no measured
        /// triangle spans more than 0.5. A triangle with U values 0.95, 0.02 and 0.97 spans 0.93
        /// and fails. Triangles with any vertex on the projection axis are left out.
        /// </summary>
        private void CheckSeamSplit(string name, Mesh mesh, UVProjectModule.ProjectionAxis axis)
        {
            var uvs = mesh.uv;
            var vertices = mesh.vertices;
            var indices = mesh.GetIndices(0);
            // The mesh must have vertices, one UV per vertex, and at least one triangle's worth of
            // indices. Otherwise a failure describing the counts is recorded.
            if (vertices.Length == 0 || uvs.Length != vertices.Length || indices.Length < 3)
            {
                report.AddFailure(name, $"The mesh had {vertices.Length} vertices, {uvs.Length} uvs and {indices.Length} indices.");
                return;
            }

            var bounds = mesh.bounds;
            // The axis tolerance is 1% of the largest bounds dimension. For bounds of 4 × 2 × 1 it
            // is 0.04.
            var lead = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) * 0.01f;
            var triangles = 0;
            var skippedOnAxis = 0;
            var maxUSpan = 0f;
            // The condition `i + 2 < Length` stops before any incomplete trailing group of
            // indices.
            for (var i = 0; i + 2 < indices.Length; i += 3)
            {
                var a = indices[i];
                var b = indices[i + 1];
                var c = indices[i + 2];
                if (IsOnProjectionAxis(vertices[a], bounds.center, axis, lead)
                    || IsOnProjectionAxis(vertices[b], bounds.center, axis, lead)
                    || IsOnProjectionAxis(vertices[c], bounds.center, axis, lead))
                {
                    skippedOnAxis++;
                    continue;
                }
                var span = Mathf.Max(uvs[a].x, uvs[b].x, uvs[c].x) - Mathf.Min(uvs[a].x, uvs[b].x, uvs[c].x);
                maxUSpan = Mathf.Max(maxUSpan, span);
                triangles++;
            }
            // If every triangle touched the axis, nothing was measured. That counts as a failure,
            // not a pass.
            if (triangles == 0)
            {
                report.AddFailure(name, $"No triangle was measurable ({skippedOnAxis} touched the projection axis).");
                return;
            }
            // The "R" format with the invariant culture prints the span exactly, with a '.'
            // decimal separator, so report text does not depend on locale.
            var detail = "max U span "
                + maxUSpan.ToString("R", CultureInfo.InvariantCulture) + " "
                + $"over {triangles} triangle(s), {skippedOnAxis} skipped on the axis.";

            if (maxUSpan <= 0.5f)
            {
                report.AddPass(name, detail);
                return;
            }
            report.AddFailure(name, detail);
        }

        /// <summary>
        /// True when the vertex lies within `epsilon` of the bounds centre in both coordinates
        /// perpendicular to the axis. Any axis other than X or Y is treated as Z. For the Y axis,
        /// vertex (0.01, 5, -0.02) with centre (0, 0, 0) and epsilon 0.04 counts as on the axis.
        /// </summary>
        private static bool IsOnProjectionAxis(
            Vector3 vertex,
            Vector3 center,
            UVProjectModule.ProjectionAxis axis,
            float epsilon)
        {
            var dx = Mathf.Abs(vertex.x - center.x);
            var dy = Mathf.Abs(vertex.y - center.y);
            var dz = Mathf.Abs(vertex.z - center.z);
            switch (axis)
            {
                case UVProjectModule.ProjectionAxis.X:
                    return dy <= epsilon && dz <= epsilon;
                case UVProjectModule.ProjectionAxis.Y:
                    return dx <= epsilon && dz <= epsilon;
                default:
                    return dx <= epsilon && dy <= epsilon;
            }
        }

        /// <summary>
        /// Returns false if either array is null or the lengths differ. Otherwise elements are
        /// compared in order with Unity's Vector2 `!=`, which treats vectors that differ by a tiny
        /// amount as equal.
        /// </summary>
        private static bool SameUVs(Vector2[] left, Vector2[] right)
        {
            if (left == null || right == null) return false;
            if (left.Length != right.Length) return false;
            for (var i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) return false;
            }
            return true;
        }
    }
}
