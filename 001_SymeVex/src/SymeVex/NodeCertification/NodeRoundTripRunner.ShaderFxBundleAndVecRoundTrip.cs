/*
 * Round-trip tests for ShaderFx nodes: each builds a small graph in a throwaway project, saves it
 * through NodeProjectSerializer, deletes the source project, reloads the saved data, and then
 * compares snapshots, the fixture state and a second save against the first. The bundle-id test
 * packs a fixture folder into a temporary package, registers it with a library rescan, and checks
 * that a reloaded node still finds its bundle by id after its stored path is moved. The vec test
 * loads a fixture bundle straight from disk and checks multi-component parameters, their port
 * wrappers and a Color-to-tint connection. Both tests restore the original active project in a
 * finally block.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Builds a package from the ShaderFx fixture, creates the node through its NodeLibrary
        /// catalogue entry, and wires a Float into param_uIntensity. It then saves, rewrites the
        /// saved bundlePath to a dead location, reloads, and requires the bundle directory to
        /// resolve to the registered one. Steps that must succeed use Require. Checks that only
        /// record a result use Check*.
        /// </summary>
        async UniTask RunShaderFxBundleIdRoundTrip()
        {
            // Unsupported graphics APIs are reported as a pass with a note, so such machines do
            // not turn the run red.
            if (!ShaderFxModule.IsSupportedGraphicsApi)
            {
                report.AddPass("ShaderFxBundleId.Skipped",
                               $"graphics API {SystemInfo.graphicsDeviceType} does not support ShaderFx " +
                               "(Direct3D11/Metal only); round-trip skipped.");
                return;
            }

            EdgeManager edgeManager = EdgeManager.instance;
            NodeProjectManager projectManager = edgeManager.projectManager;
            NodeProjectSerializer serializer = edgeManager.NodeProjectSerializer;
            ConnectionManager connectionManager = edgeManager.connectionManager;
            // Remembered so that the finally block can make it active again after the temporary
            // projects are gone.
            NodeProject originalProject = projectManager.ActiveProject;
            // Both stay null until their project exists. The finally block uses this to decide
            // what to delete.
            NodeProject? sourceProject = null;
            NodeProject? loadedProject = null;

            // The package id carries the UTC time of day, so 14:03:07 gives "rt-shaderfx-140307".
            string packageId = $"rt-shaderfx-{DateTime.UtcNow:HHmmss}";
            string packageRoot = Path.Combine(SymeVex.Content.ContentPathManager.packagesFolder,
                                              packageId);
            // The test later requires the rescanned library to register the bundle under this id.
            // The "rt/glitch" part must therefore agree with the CustomFx/rt/glitch.srfx layout
            // written below.
            string expectedBundleId =
                SymeVex.Content.SynapsePackageLibrary.FormatReference(packageId, "rt/glitch");
            try
            {
                string fixtureDirectory = Path.Combine(Application.dataPath,
                    ShaderFxBundleRelative);
                // Checked before anything is written under packageRoot.
                Require(Directory.Exists(fixtureDirectory),
                        $"ShaderFx fixture bundle missing: {fixtureDirectory}");

                string bundleDirectory = Path.Combine(packageRoot, "CustomFx", "rt");
                // CreateDirectory also creates packageRoot and CustomFx when they are missing.
                Directory.CreateDirectory(bundleDirectory);
                // Disposing the archive at the end of this block finishes the zip file. Rescan
                // runs only after that.
                using (ZipArchive archive = ZipFile.Open(
                           Path.Combine(bundleDirectory, "glitch.srfx"), ZipArchiveMode.Create))
                {
                    // Only the top-level files of the fixture folder are packed, and each entry is
                    // named by its bare file name.
                    foreach (string path in Directory.GetFiles(fixtureDirectory))
                    {
                        // Unity's .meta sidecar files are not part of the bundle.
                        if (path.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        using Stream target = archive.CreateEntry(Path.GetFileName(path)).Open();
                        using FileStream source = File.OpenRead(path);
                        source.CopyTo(target);
                    }
                }

                // Doubled braces are literal braces in the interpolated string. The id is inserted
                // unescaped, which works because it holds only letters, digits and hyphens.
                File.WriteAllText(Path.Combine(packageRoot, "synapse-package.json"),
                                  $"{{\"id\":\"{packageId}\",\"formatVersion\":1}}");
                // The manifest and the archive now exist, so the rescan can find the package.
                SymeVex.Content.SynapsePackageLibrary.Rescan();

                // The directory returned here is the value that BundleDirectory must equal, both
                // before save and after reload.
                Require(ShaderNodeLibrary.TryGetBundleDirectory(expectedBundleId,
                                                                out string registeredDirectory),
                        $"The packaged bundle was not registered as '{expectedBundleId}'.");

                // Proves the real path: a bundle's ID reaches NodeLibrary like any other node, which
                // is the menu/catalogue path, rather than only ModularSystemV2's runtime registry.
                NodeInfo? catalogueEntry =
                    NodeLibrary.GetNodeInfoByID("shaderfx." + expectedBundleId);
                // This entry is used below to create the node, so the module is built by the same
                // route as a catalogue pick.
                RequireNotNull(catalogueEntry,
                               $"NodeLibrary has no entry for '{expectedBundleId}'.");
                report.AddPass("ShaderFxBundleId.Registered", $"'{expectedBundleId}' -> " +
                                                              registeredDirectory);

                // The module count check further down expects the two modules created next to land
                // in this new project.
                sourceProject =
                    projectManager.CreateNewProject($"ShaderFxIdRT_Source_{DateTime.UtcNow:HHmmss}");
                ModuleFactory factory = ModuleFactory.instance;
                FloatModule floatModule = factory.CreateModule<FloatModule>();
                // The `as` cast yields null when the entry produces some other module type. The
                // RequireUnityObject call that follows catches that case.
                ShaderFxModule? shaderFx =
                    factory.CreateModuleFromNodeInfo(catalogueEntry) as ShaderFxModule;
                RequireUnityObject(floatModule, "FloatModule creation returned null.");
                RequireUnityObject(shaderFx,
                                   "Creating a ShaderFx node from its NodeLibrary entry returned null.");

                // GeneratedNode is checked only after two frames have passed.
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
                RequireGeneratedNode(floatModule, "FloatModule");
                // The null-forgiving operator is justified by the RequireUnityObject check above.
                RequireGeneratedNode(shaderFx!, "ShaderFxModule");

                shaderFx!.UserLabel = "RoundTrip ShaderFx BundleId";
                floatModule.currentValue.Value = ExpectedShaderFxIntensity;
                // Parameters are passed as float arrays, so a scalar like uIntensity takes a
                // single element.
                Require(shaderFx.TrySetParam("uIntensity", new[] { ExpectedShaderFxIntensity }),
                        "TrySetParam(uIntensity) returned false.");
                // Fixed, distinct positions give the saved layout known values to compare across
                // save and reload.
                floatModule.GeneratedNode.SetPosition(new Vector2(120f, 360f));
                shaderFx.GeneratedNode.SetPosition(new Vector2(520f, 360f));
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);

                // In this file FindPort's boolean is true for output ports ("Out", "FxOut", "Color
                // Out") and false for input ports.
                Port? sourcePort = floatModule.GeneratedNode.FindPort("Out", true);
                Port? targetPort =
                    shaderFx.GeneratedNode.FindPort("param_uIntensity", false);
                RequireNotNull(sourcePort, "Float output port 'Out' was not found.");
                RequireNotNull(targetPort,
                               "ShaderFx dynamic port 'param_uIntensity' was not found.");
                Require(connectionManager.CreateConnectionPublic(sourcePort, targetPort, false),
                        "Failed to connect Float.Out to ShaderFx.param_uIntensity.");
                // The value already equals ExpectedShaderFxIntensity, so a plain assignment would
                // raise no change. Force-notify pushes it through the new connection.
                floatModule.currentValue.SetValueAndForceNotify(ExpectedShaderFxIntensity);
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);

                // The test expects exactly two modules, the Float and the ShaderFx node.
                Require(sourceProject.modules.Count == 2,
                        $"The ShaderFx bundle-id source project unexpectedly contained " +
                        $"{sourceProject.modules.Count} modules instead of 2.");
                VerifyShaderFxFixture("ShaderFxBundleId.BeforeSave", sourceProject, registeredDirectory);

                // The guid is read here so the node's entry can be found among the serialized
                // module JSON strings.
                string shaderFxGuid = shaderFx.GetModuleData().guidStr;
                // sourceData and sourceSnapshot are the baseline for every later comparison,
                // including the second save.
                NodeProjectInformation sourceData = serializer.SerializeProject(sourceProject);
                ProjectSnapshot sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                Require(ParseModuleJsonByGuid(sourceData.ModuleDataJsonList)
                            .TryGetValue(shaderFxGuid, out JObject serializedShaderFx),
                        $"ShaderFx module JSON was not found by guid {shaderFxGuid}.");
                CheckEqual("ShaderFxBundleId.Serialized.BundleId", expectedBundleId,
                           serializedShaderFx.Value<string>("bundleId"));

                // Serializes again rather than editing sourceData, which is compared unchanged
                // with the second save further down.
                NodeProjectInformation relocatedData = serializer.SerializeProject(sourceProject);
                bool changedPath = false;
                for (int i = 0; i < relocatedData.ModuleDataJsonList.Count; i++)
                {
                    // Each list entry is a JSON string, so it is parsed and matched on guidStr.
                    JObject serializedModule = JObject.Parse(relocatedData.ModuleDataJsonList[i]);
                    if (serializedModule.Value<string>("guidStr") != shaderFxGuid)
                    {
                        continue;
                    }
                    // Demonstrates that a stale path cannot outrank a resolvable bundle id.
                    serializedModule["bundlePath"] =
                        Path.Combine(packageRoot, "moved-away", "glitch");
                    // The edited object is written back compactly in place of the original string.
                    relocatedData.ModuleDataJsonList[i] = serializedModule.ToString(Formatting.None);
                    changedPath = true;
                }
                // At least one entry must have matched, or the relocation would have tested
                // nothing.
                Require(changedPath, "The ShaderFx module JSON to relocate was not found.");

                // sourceProject is active while its connections are cleared. The original project
                // is re-activated before the delete, the same sequence the finally block uses.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                        "The ShaderFx bundle-id source project could not be deleted before load.");
                // Cleared so the finally block does not try to delete this project a second time.
                sourceProject = null;
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);

                // The data loaded here carries the dead bundlePath. The AfterLoad check on
                // BundleDirectory therefore passes only if the bundle is found through its id.
                loadedProject = await serializer.LoadProject(relocatedData);
                RequireNotNull(loadedProject,
                               "NodeProjectSerializer returned a null loaded ShaderFx bundle-id project.");
                // Ten frames are allowed after loading before any state is captured or checked.
                await UniTask.DelayFrame(10, PlayerLoopTiming.Update);

                ProjectSnapshot loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "ShaderFxBundleId.RoundTrip");
                VerifyShaderFxFixture("ShaderFxBundleId.AfterLoad", loadedProject,
                                      registeredDirectory);

                NodeProjectInformation secondSave = serializer.SerializeProject(loadedProject);
                ProjectSnapshot secondSnapshot = ProjectSnapshot.Capture(loadedProject);
                // The comparison is made against sourceData, not relocatedData. This expects the
                // re-saved project to match the first save, to the extent that
                // CompareSerializedProjects compares fields.
                CompareSerializedProjects(sourceData, secondSave, "ShaderFxBundleId.SecondSave");
                CompareSnapshots(sourceSnapshot, secondSnapshot, "ShaderFxBundleId.SecondSave");
            }
            finally
            {
                // Projects are removed only if the manager still lists them, loaded first and then
                // source. Each has its connections cleared while active, as in the main path.
                // Results of DeleteProject are ignored here.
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
                // The original project is re-activated only if it still exists.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }

                // The package folder is deleted recursively two frames after the projects are
                // gone. The following rescan then drops the temporary package from the library.
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
                if (Directory.Exists(packageRoot))
                {
                    Directory.Delete(packageRoot, true);
                }
                SymeVex.Content.SynapsePackageLibrary.Rescan();
            }
        }

        /// <summary>
        /// Checks one phase of the bundle-id fixture: bundle directory, the uIntensity port and its
        /// RangeInput value, the FxIn/FxOut ports, ChainStep, and the Float-to-param connection. It
        /// records failures through Check* and report.AddFailure rather than stopping, and it
        /// returns early when the project has no ShaderFxModule.
        /// </summary>
        void VerifyShaderFxFixture(string phase, NodeProject project, string bundlePath)
        {
            ShaderFxModule? shaderFx = FindModule<ShaderFxModule>(project);
            CheckNotNull($"{phase}.ShaderFxModule", shaderFx);
            if (shaderFx == null)
            {
                return;
            }

            CheckEqual($"{phase}.ShaderFx.BundleDirectory", bundlePath, shaderFx.BundleDirectory);
            Port? paramPort = shaderFx.GeneratedNode.FindPort("param_uIntensity", false);
            CheckNotNull($"{phase}.ShaderFx.ParamPort.Exists", paramPort);
            // A missing port or a wrapper of another type is recorded as one failure. The value is
            // compared only when the wrapper is a RangeInput.
            if (paramPort?.Wrapper is RangeInput rangeInput)
            {
                CheckFloat($"{phase}.ShaderFx.Param.uIntensity", ExpectedShaderFxIntensity,
                           rangeInput.Value);
            }
            else
            {
                report.AddFailure($"{phase}.ShaderFx.Param.uIntensity",
                                  "param_uIntensity wrapper was not a RangeInput.");
            }

            CheckNotNull($"{phase}.ShaderFx.FxIn.Exists",
                         shaderFx.GeneratedNode.FindPort("FxIn", false));
            CheckNotNull($"{phase}.ShaderFx.FxOut.Exists",
                         shaderFx.GeneratedNode.FindPort("FxOut", true));
            CheckNotNull($"{phase}.ShaderFx.ChainStep", shaderFx.ChainStep);

            // The connection is matched by port ids only, so any Out-to-param_uIntensity link in
            // the project satisfies the check.
            bool connected = project.connections.Any(connection =>
                connection.ToPort?.PortID == "param_uIntensity" &&
                connection.FromPort?.PortID == "Out");
            CheckEqual($"{phase}.ShaderFx.ParamConnection", true, connected);
        }

        /// <summary>
        /// Checks one ShaderFx module's saved JSON: bundlePath must equal the given path, and
        /// paramNames and paramValues must each hold exactly the uIntensity entry. Each problem is
        /// recorded as a failure instead of throwing.
        /// </summary>
        void VerifyShaderFxSerializedParams(NodeProjectInformation sourceData, string shaderFxGuid,
                                            string bundlePath)
        {
            Dictionary<string, JObject> modules = ParseModuleJsonByGuid(sourceData.ModuleDataJsonList);
            if (!modules.TryGetValue(shaderFxGuid, out JObject serializedShaderFx))
            {
                report.AddFailure("ShaderFx.Serialized.ModuleJson",
                                  $"ShaderFx module JSON was not found by guid {shaderFxGuid}.");
                return;
            }

            CheckEqual("ShaderFx.Serialized.BundlePath", bundlePath,
                       serializedShaderFx.Value<string>("bundlePath"));

            JArray? names = serializedShaderFx["paramNames"] as JArray;
            // A missing or non-array paramNames becomes an empty list, so CheckSequence reports a
            // mismatch instead of throwing.
            List<string> paramNames = names?.Select(token => token.Value<string>()!).ToList()
                                      ?? new List<string>();
            CheckSequence("ShaderFx.Serialized.ParamNames", new[] { "uIntensity" }, paramNames);

            JArray? serializedValues = serializedShaderFx["paramValues"] as JArray;
            List<float> values = serializedValues?
                .Select(token => token.Value<float>())
                .ToList() ?? new List<float>();
            // The value is compared only when the count is exactly one, which avoids indexing into
            // an empty list.
            CheckEqual("ShaderFx.Serialized.ParamValueCount", 1, values.Count);
            if (values.Count == 1)
            {
                CheckFloat("ShaderFx.Serialized.ParamValue", ExpectedShaderFxIntensity, values[0]);
            }
        }

        /// <summary>
        /// Loads the vec fixture bundle directly from the assets folder into a factory-made
        /// ShaderFx node, with no package or rescan. It checks the wrapper chosen for each
        /// parameter, the default tint, arity rejection and stored values. It then wires a Color
        /// into param_uTint and runs the same save, delete, reload and second-save comparison as
        /// the bundle-id test.
        /// </summary>
        async UniTask RunShaderFxVecRoundTrip()
        {
            if (!ShaderFxModule.IsSupportedGraphicsApi)
            {
                report.AddPass("ShaderFxVec.Skipped",
                               $"graphics API {SystemInfo.graphicsDeviceType} does not support ShaderFx " +
                               "(Direct3D11/Metal only); round-trip skipped.");
                return;
            }

            EdgeManager edgeManager = EdgeManager.instance;
            NodeProjectManager projectManager = edgeManager.projectManager;
            NodeProjectSerializer serializer = edgeManager.NodeProjectSerializer;
            ConnectionManager connectionManager = edgeManager.connectionManager;
            NodeProject originalProject = projectManager.ActiveProject;
            NodeProject? sourceProject = null;
            NodeProject? loadedProject = null;

            // The bundle is loaded from this path as is, so nothing is created on disk and the
            // finally block has no files to remove.
            string bundlePath = Path.Combine(Application.dataPath, ShaderFxVecBundleRelative);
            try
            {
                Require(Directory.Exists(bundlePath), $"ShaderFx vec fixture bundle missing: {bundlePath}");

                sourceProject = projectManager.CreateNewProject(
                    $"ShaderFxVecRT_Source_{DateTime.UtcNow:HHmmss}");
                ModuleFactory factory = ModuleFactory.instance;
                ColorModule colorModule = factory.CreateModule<ColorModule>();
                ShaderFxModule shaderFx = factory.CreateModule<ShaderFxModule>();
                RequireUnityObject(colorModule, "ColorModule creation returned null.");
                RequireUnityObject(shaderFx, "ShaderFxModule creation returned null.");

                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
                RequireGeneratedNode(colorModule, "ColorModule");
                RequireGeneratedNode(shaderFx, "ShaderFxModule (vec)");

                // TryLoadBundle is called only after the node has been generated, and the wrapper
                // checks wait two more frames.
                Require(shaderFx.TryLoadBundle(bundlePath, out string? loadError),
                        $"ShaderFx vec bundle failed to load: {loadError}");
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
                report.AddPass("ShaderFxVec.Create",
                               $"effect='{shaderFx.EffectName}' ready={shaderFx.IsEffectReady}");

                // The expected wrappers are ColorInput for uTint, Vector4Input for uOffset and
                // RangeInput for uAmount. A missing port yields a null type and fails the check.
                CheckEqual("ShaderFxVec.Port.uTint.Wrapper", typeof(ColorInput),
                           shaderFx.GeneratedNode
                               .FindPort("param_uTint", false)?.Wrapper
                               ?.GetType());
                CheckEqual("ShaderFxVec.Port.uOffset.Wrapper", typeof(Vector4Input),
                           shaderFx.GeneratedNode
                               .FindPort("param_uOffset", false)?.Wrapper
                               ?.GetType());
                CheckEqual("ShaderFxVec.Port.uAmount.Wrapper", typeof(RangeInput),
                           shaderFx.GeneratedNode
                               .FindPort("param_uAmount", false)?.Wrapper
                               ?.GetType());

                // The fixture's uTint default is expected to read back as (1, 0.5, 0.2, 1).
                Require(shaderFx.TryGetParam("uTint", out float[]? defaultTint),
                        "TryGetParam(uTint) returned false.");
                CheckSequence("ShaderFxVec.Default.uTint",
                              new[] { 1f, 0.5f, 0.2f, 1f }, defaultTint!);

                // uOffset must reject three values and accept two. A write of {1, 2, 3} returns
                // false, and the two-element write that follows is required to succeed.
                CheckEqual("ShaderFxVec.Set.uOffset.Arity", false,
                           shaderFx.TrySetParam("uOffset", new[] { 1f, 2f, 3f }));
                Require(shaderFx.TrySetParam("uOffset", new[] { ExpectedShaderFxOffset.x,
                                                                ExpectedShaderFxOffset.y }),
                        "TrySetParam(uOffset) returned false.");
                Require(shaderFx.TrySetParam("uTint", new[] { ExpectedShaderFxTint.x,
                                                              ExpectedShaderFxTint.y,
                                                              ExpectedShaderFxTint.z,
                                                              ExpectedShaderFxTint.w }),
                        "TrySetParam(uTint) returned false.");
                Require(shaderFx.TryGetParam("uOffset", out float[]? storedOffset),
                        "TryGetParam(uOffset) returned false.");
                CheckSequence("ShaderFxVec.Set.uOffset",
                              new[] { ExpectedShaderFxOffset.x, ExpectedShaderFxOffset.y },
                              storedOffset!);

                // The color is assigned before the connection exists. It is force-notified again
                // after connecting so the value reaches param_uTint.
                colorModule.currentColor.Value =
                    new Color(ExpectedShaderFxTint.x, ExpectedShaderFxTint.y,
                              ExpectedShaderFxTint.z, ExpectedShaderFxTint.w);
                colorModule.GeneratedNode.SetPosition(new Vector2(120f, 520f));
                shaderFx.GeneratedNode.SetPosition(new Vector2(520f, 520f));
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);

                // The Color module's output port is named "Color Out".
                Port? colorSource = colorModule.GeneratedNode.FindPort("Color Out", true);
                Port? colorTarget = shaderFx.GeneratedNode.FindPort("param_uTint", false);
                RequireNotNull(colorSource, "Color output port 'Color Out' was not found.");
                RequireNotNull(colorTarget,
                               "ShaderFx dynamic port 'param_uTint' was not found.");
                Require(connectionManager.CreateConnectionPublic(colorSource, colorTarget, false),
                        "Failed to connect Color.Color Out to ShaderFx.param_uTint.");
                colorModule.currentColor.SetValueAndForceNotify(new Color(
                    ExpectedShaderFxTint.x, ExpectedShaderFxTint.y,
                    ExpectedShaderFxTint.z, ExpectedShaderFxTint.w));
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);

                VerifyShaderFxVecFixture("ShaderFxVec.BeforeSave", sourceProject);

                string shaderFxGuid = shaderFx.GetModuleData().guidStr;
                NodeProjectInformation sourceData = serializer.SerializeProject(sourceProject);
                ProjectSnapshot sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                // The serialized check runs on the first save, before the source project is
                // deleted.
                VerifyShaderFxVecSerializedParams(sourceData, shaderFxGuid);

                // Same teardown order as the bundle-id test: clear connections while the source is
                // active, re-activate the original, then delete.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);

                Require(projectManager.DeleteProject(sourceProject),
                        "The ShaderFx vec source project could not be deleted before load.");
                sourceProject = null;
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);

                // Unlike the bundle-id test, the unmodified save is loaded here, so the bundle
                // path itself must still resolve.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "NodeProjectSerializer returned a null loaded ShaderFx vec project.");
                await UniTask.DelayFrame(10, PlayerLoopTiming.Update);

                ProjectSnapshot loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "ShaderFxVec.RoundTrip");
                VerifyShaderFxVecFixture("ShaderFxVec.AfterLoad", loadedProject);

                NodeProjectInformation secondSave = serializer.SerializeProject(loadedProject);
                ProjectSnapshot secondSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSerializedProjects(sourceData, secondSave, "ShaderFxVec.SecondSave");
                CompareSnapshots(sourceSnapshot, secondSnapshot, "ShaderFxVec.SecondSave");
            }
            finally
            {
                // Cleanup mirrors the bundle-id test, minus the package folder and rescan.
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
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
            }
        }

        /// <summary>
        /// Checks one phase of the vec fixture: the stored uTint and uOffset values, the ColorInput
        /// and Vector4Input wrappers, and the Color Out-to-param_uTint connection. Failures are
        /// recorded, not thrown, and the method returns early when the project has no
        /// ShaderFxModule.
        /// </summary>
        void VerifyShaderFxVecFixture(string phase, NodeProject project)
        {
            ShaderFxModule? shaderFx = FindModule<ShaderFxModule>(project);
            CheckNotNull($"{phase}.ShaderFxModule", shaderFx);
            if (shaderFx == null)
            {
                return;
            }

            // A false TryGetParam is recorded as a failure under the same check name the value
            // comparison would use.
            if (shaderFx.TryGetParam("uTint", out float[]? tint))
            {
                CheckSequence($"{phase}.ShaderFx.Param.uTint",
                              new[] { ExpectedShaderFxTint.x, ExpectedShaderFxTint.y,
                                      ExpectedShaderFxTint.z, ExpectedShaderFxTint.w }, tint!);
            }
            else
            {
                report.AddFailure($"{phase}.ShaderFx.Param.uTint", "TryGetParam(uTint) returned false.");
            }
            if (shaderFx.TryGetParam("uOffset", out float[]? offset))
            {
                CheckSequence($"{phase}.ShaderFx.Param.uOffset",
                              new[] { ExpectedShaderFxOffset.x, ExpectedShaderFxOffset.y }, offset!);
            }
            else
            {
                report.AddFailure($"{phase}.ShaderFx.Param.uOffset", "TryGetParam(uOffset) returned false.");
            }
            CheckEqual($"{phase}.ShaderFx.Port.uTint.Wrapper", typeof(ColorInput),
                       shaderFx.GeneratedNode
                           .FindPort("param_uTint", false)?.Wrapper
                           ?.GetType());
            CheckEqual($"{phase}.ShaderFx.Port.uOffset.Wrapper", typeof(Vector4Input),
                       shaderFx.GeneratedNode
                           .FindPort("param_uOffset", false)?.Wrapper
                           ?.GetType());

            // As in the bundle-id check, the connection is matched only by the ids of its two
            // ports.
            bool connected = project.connections.Any(connection =>
                connection.ToPort?.PortID == "param_uTint" &&
                connection.FromPort?.PortID == "Color Out");
            CheckEqual($"{phase}.ShaderFx.ColorConnection", true, connected);
        }
    }
}
