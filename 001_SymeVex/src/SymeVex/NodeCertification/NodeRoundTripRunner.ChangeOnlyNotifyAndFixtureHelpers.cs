/*
 * Runs change-notification checks on node modules in a live scene and supplies helpers that other
 * certification code uses. RunChangeOnlyNotifyChecks builds a throwaway project and creates
 * Switch, RTAverage and ReactionDiffusion modules through the factory. It then drives their ports,
 * counts notifications through subscriptions over fixed frame waits, and removes the project and
 * texture in its finally block. The helpers cover frame-based and realtime polling waits, GPU
 * texture fixtures with an 8x8 average readback, and edge lookup, connection and disconnection.
 * The content-fixture and AdaptiveMosaic verifiers compare module values, render outputs and
 * source-port behaviour against expected values through the shared check helpers.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using Module = SymeVex.ModularSystemV2.Module;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        #region Change-only notification fixtures

        /// <summary>
        /// Checks that Switch and RTAverage notify their outputs only when the published value
        /// actually changes: once for a change, never while the value stays the same.
        /// </summary>
        private async UniTask RunChangeOnlyNotifyChecks()
        {
            // All three managers come from the EdgeManager singleton, and the finally block needs
            // them again for cleanup.
            EdgeManager edgeManager = EdgeManager.instance;
            NodeProjectManager projectManager = edgeManager.projectManager;
            ConnectionManager connectionManager = edgeManager.connectionManager;
            // Kept so the finally block can switch back to it after the fixture project is
            // deleted.
            NodeProject originalProject = projectManager.ActiveProject;
            // Both are declared before the try and start as null, so the finally block can tell
            // how far setup got before it cleans up.
            NodeProject sourceProject = null;
            RenderTexture solidSource = null;

            try
            {
                // The UTC time of day in the name keeps project names distinct between runs,
                // unless two runs start in the same second.
                sourceProject =
                    projectManager.CreateNewProject($"ChangeNotify_Source_{DateTime.UtcNow:HHmmss}");
                ModuleFactory factory = ModuleFactory.instance;

                SwitchModule switchModule = factory.CreateModule<SwitchModule>();
                RTAverageModule rtAverage = factory.CreateModule<RTAverageModule>();
                RequireUnityObject(switchModule, "SwitchModule creation returned null.");
                RequireUnityObject(rtAverage, "RTAverageModule creation returned null.");

                // The three-frame wait comes before the generated-node checks, and ConnectPorts
                // later reads GeneratedNode to find ports by id.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(switchModule, "SwitchModule after fixture setup");
                RequireGeneratedNode(rtAverage, "RTAverageModule after fixture setup");

                // Even the first value has to reach the output port.
                switchModule.SlotPort(0).Value.Value = 0.37f;
                await UniTask.DelayFrame(3);
                // The port value is read as an object, so the pattern match below also rejects a
                // non-float value rather than throwing.
                object initialValue = switchModule.OutPort.Value.Value;
                Require(
                    initialValue is float firstPass && UnityEngine.Mathf.Approximately(firstPass, 0.37f),
                    "Switch did not publish its first value to the output port.");
                report.AddPass("ChangeNotify.Switch.InitialPublish", "First value reached the output port.");

                // The lambda captures this counter. AddTo ties disposal of the subscription to
                // switchModule.
                int switchNotifies = 0;
                switchModule.OutPort.OnValueChanged.Subscribe(value =>
                {
                    if (value is float)
                    {
                        switchNotifies++;
                    }
                }).AddTo(switchModule);
                // Zeroed after Subscribe, so a notification delivered while subscribing is not
                // counted and only later changes are measured.
                switchNotifies = 0;

                // Nothing changes, so nothing must notify.
                await UniTask.DelayFrame(30);
                Require(switchNotifies == 0,
                    $"Switch re-notified {switchNotifies} time(s) while its value was unchanged.");
                report.AddPass("ChangeNotify.Switch.SilentWhileUnchanged", "30 frames, 0 notifications.");

                // 0.37 becomes 0.91, which is one real change, so exactly one notification is
                // expected within five frames.
                switchModule.SlotPort(0).Value.Value = 0.91f;
                await UniTask.DelayFrame(5);
                Require(switchNotifies == 1,
                    $"Switch notified {switchNotifies} time(s) for one value change (expected exactly 1).");
                report.AddPass("ChangeNotify.Switch.ResumeOnChange", "One change produced one notification.");

                // A same-value re-set must stay silent.
                switchModule.SlotPort(0).Value.Value = 0.91f;
                // The count must still be 1 from the earlier change; any increment here means the
                // equal value was republished.
                await UniTask.DelayFrame(10);
                Require(switchNotifies == 1,
                    $"Switch notified again on a same-value re-set (count={switchNotifies}).");
                report.AddPass("ChangeNotify.Switch.SameValueReSet", "Same-value re-set stayed silent.");

                // ---------------- RTAverage ----------------
                int colorNotifies = 0;
                Color lastColor = Color.clear;
                rtAverage.colorOutput.Port.OnValueChanged.Subscribe(value =>
                {
                    if (value is Color color)
                    {
                        colorNotifies++;
                        lastColor = color;
                    }
                }).AddTo(rtAverage);
                // Reset for the same reason as the Switch counter: only notifications after
                // subscribing are counted.
                colorNotifies = 0;

                // A 64x64 ARGB32 texture with no depth buffer. Create allocates it on the GPU
                // before FillSolidTexture blits into it.
                solidSource = new RenderTexture(64, 64, 0, RenderTextureFormat.ARGB32)
                {
                    name = "RoundTrip ChangeNotify Solid"
                };
                solidSource.Create();
                FillSolidTexture(solidSource, Color.white);

                // The texture is assigned straight to the input value, with no edge, so only
                // RTAverage's own handling of the value is tested.
                rtAverage.inInput.Value = solidSource;
                // WaitUntil checks the condition once per frame for up to 60 frames, plus one
                // final check.
                bool firstAverage = await WaitUntil(() => colorNotifies >= 1, 60);
                Require(firstAverage, "RTAverage did not publish an initial color after a source was supplied.");
                report.AddPass("ChangeNotify.RTAverage.InitialPublish", $"color={lastColor}");

                // The first published color need not be the settled one, so this waits for the
                // color to pass half brightness. White has grayscale 1.
                bool converged = await WaitUntil(() => lastColor.grayscale > 0.5f, 60);
                Require(converged, $"RTAverage did not converge to the white source: {lastColor}.");
                // Ten more frames let any late updates land before the static baseline is taken.
                await UniTask.DelayFrame(10);

                // Static pixels must produce no notifications.
                int staticBaseline = colorNotifies;
                await UniTask.DelayFrame(30);
                Require(colorNotifies == staticBaseline,
                    $"RTAverage re-notified {colorNotifies - staticBaseline} time(s) while pixels were static.");
                report.AddPass("ChangeNotify.RTAverage.SilentWhileStatic", "30 frames, 0 notifications.");

                // Mutate the texture in place, so the source reference stays the same, and
                // require a notification.
                FillSolidTexture(solidSource, new Color(0.9f, 0.1f, 0.1f, 1f));
                // The new color has r = 0.9 and g = 0.1, so the r > g check confirms the average
                // moved toward red and is not just any notification.
                bool done = await WaitUntil(() => colorNotifies > staticBaseline, 60);
                Require(done, "RTAverage did not notify after its source pixels changed.");
                Require(lastColor.r > lastColor.g,
                    $"RTAverage did not follow the new red source: {lastColor}.");
                report.AddPass("ChangeNotify.RTAverage.ResumeOnChange", $"color={lastColor}");

                // ---------------- Live producer chain: ReactionDiffusion -> RTAverage ----------------
                ReactionDiffusionModule source =
                    factory.CreateModule<ReactionDiffusionModule>();
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");

                // Port ids are matched by name on both modules; ConnectPorts looks up an output
                // port on the source and an input port on rtAverage.
                ConnectPorts(connectionManager, source, "Render Texture", rtAverage, "Render Texture");
                await UniTask.DelayFrame(10);
                // Removes the edge whose target is rtAverage's input port, looking it up in
                // sourceProject's connection list.
                DisconnectPort(connectionManager, sourceProject, rtAverage.inInput.Port);

                // Losing the source must reset the color to black once, and then stay silent.
                bool reset = await WaitUntil(() => lastColor == Color.black, 10);
                Require(reset, $"RTAverage did not reset to black on disconnect: {lastColor}.");
                // The baseline is taken after the reset, so the black notification itself is not
                // counted as a repeat.
                int disconnectedBaseline = colorNotifies;
                await UniTask.DelayFrame(20);
                Require(colorNotifies == disconnectedBaseline,
                    $"RTAverage kept notifying after disconnect (+{colorNotifies - disconnectedBaseline}).");
                report.AddPass("ChangeNotify.RTAverage.DisconnectResetOnce", "Black once, then silent.");
            }
            finally
            {
                // The Contains check skips cleanup when creation failed or the project is already
                // gone.
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject))
                {
                    // The fixture project is made active first because ClearAllConnections takes
                    // no project argument. The original is reactivated before DeleteProject, so
                    // the project being deleted is not the active one.
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }

                // Runs even when the fixture block was skipped, so the original project ends up
                // active whenever it still exists.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }

                // Null-tolerant, so it covers failures that happened before the texture was
                // created.
                ReleaseFixtureTexture(solidSource);
                // Object.Destroy takes effect at the end of a frame, so waiting two frames lets
                // the releases finish before the next check runs.
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// An edge matches only if both port ids are equal and both ports belong to the exact
        /// module instances given. The null-conditional accesses make edges with a missing port
        /// simply fail to match.
        /// </summary>
        private static bool HasEdge(
            NodeProject project,
            Module fromModule,
            string fromPortId,
            Module toModule,
            string toPortId)
        {
            return project.connections.Any(connection =>
                connection.FromPort?.PortID == fromPortId &&
                connection.ToPort?.PortID == toPortId &&
                ReferenceEquals(connection.FromPort?.GetModule(), fromModule) &&
                ReferenceEquals(connection.ToPort?.GetModule(), toModule));
        }

        /// <summary>
        /// Returns the eight palette colors in output order. A port whose value is not a Color
        /// reads as Color.clear, and the error message numbers ports from 1.
        /// </summary>
        private static Color[] ReadPaletteColors(PaletteFromVideoModule module)
        {
            ColorOutput[] outputs = { module.color1Output, module.color2Output, module.color3Output, module.color4Output, module.color5Output, module.color6Output, module.color7Output, module.color8Output };
            Color[] colors = new Color[outputs.Length];

            for (int i = 0; i < outputs.Length; i++)
            {
                RequireNotNull(outputs[i].Port, $"PaletteFromVideo color port {i + 1} was not bound.");
                colors[i] = outputs[i].Port.Value.Value is Color color ? color : Color.clear;
            }

            return colors;
        }

        /// <summary>
        /// Waits for the given amount of scaled time (<see cref="Time.deltaTime"/>).
        /// </summary>
        private static async UniTask WaitSeconds(float seconds)
        {
            // Adds Time.deltaTime before each yield, so the wait follows the time scale: at half
            // speed, 1 second takes about 2 real seconds. A value of zero or less returns without
            // yielding.
            float elapsed = 0f;
            while (elapsed < seconds)
            {
                elapsed += Time.deltaTime;
                await UniTask.Yield();
            }
        }

        /// <summary>
        /// The condition is tested first, so a condition that is already true returns without
        /// delay. Otherwise it polls every 50 ms of real time and returns false, with no final
        /// check, once the elapsed time exceeds maxMilliseconds. With a limit of 200 that is about
        /// five polls.
        /// </summary>
        private static async UniTask<bool> WaitUntilRealtime(Func<bool> condition, int maxMilliseconds)
        {
            float start = Time.realtimeSinceStartup;
            while (!condition())
            {
                if ((Time.realtimeSinceStartup - start) * 1000f > maxMilliseconds)
                {
                    return false;
                }

                await UniTask.Delay(50, DelayType.Realtime);
            }

            return true;
        }

        /// <summary>
        /// With maxFrames of 60, the condition is tested at most 60 times with a yield after each,
        /// then once more after the last yield. A maxFrames of 0 gives just that final check, with
        /// no yield.
        /// </summary>
        private static async UniTask<bool> WaitUntil(Func<bool> condition, int maxFrames)
        {
            for (int frame = 0; frame < maxFrames; frame++)
            {
                if (condition())
                {
                    return true;
                }

                await UniTask.Yield();
            }

            return condition();
        }

        /// <summary>
        /// Mutates <paramref name="texture"/> IN PLACE.
        /// </summary>
        private static void FillSolidTexture(RenderTexture texture, Color color)
        {
            // Blitting a 1x1 texture stretches its single pixel over the whole target, and the
            // temporary texture is destroyed right after.
            Texture2D fill = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            fill.SetPixel(0, 0, color);
            fill.Apply();
            Graphics.Blit(fill, texture);
            UnityEngine.Object.Destroy(fill);
        }

        /// <summary>
        /// Builds a horizontal gray ramp from 0 at the left column to 255 at the right, the same on
        /// every row. The caller owns the returned RenderTexture and can free it with
        /// ReleaseFixtureTexture.
        /// </summary>
        private static RenderTexture CreateGradientTexture(int width, int height)
        {
            Texture2D gradient = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[width * height];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Mathf.Max(1, width - 1) prevents division by zero when width is 1. For width
                    // 64 and x = 32, 255 * 32 / 63 is about 129.52, which rounds to 130.
                    byte value = (byte)Mathf.RoundToInt(255f * x / Mathf.Max(1, width - 1));
                    pixels[y * width + x] = new Color32(value, value, value, 255);
                }
            }

            gradient.SetPixels32(pixels);
            gradient.Apply();

            RenderTexture result = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "RoundTrip Gradient"
            };
            result.Create();
            Graphics.Blit(gradient, result);
            UnityEngine.Object.Destroy(gradient);
            return result;
        }

        /// <summary>
        /// Release frees the GPU memory, and Destroy then removes the texture object itself.
        /// </summary>
        private static void ReleaseFixtureTexture(RenderTexture texture)
        {
            if (texture == null)
            {
                return;
            }

            texture.Release();
            UnityEngine.Object.Destroy(texture);
        }

        /// <summary>
        /// Averages a texture on the GPU instead of retrieving the complete texture. Optional UV
        /// scale/offset select the region that is averaged.
        /// </summary>
        private static Color ReadAverageColor(RenderTexture texture, Vector2? scale = null, Vector2? offset = null)
        {
            RequireNotNull(texture, "ReadAverageColor was given a null texture.");

            // The source is reduced to an 8x8 target on the GPU, and only those 64 pixels are read
            // back and averaged on the CPU.
            const int resolution = 8;
            RenderTexture target = RenderTexture.GetTemporary(resolution, resolution, 0, RenderTextureFormat.ARGB32);
            Texture2D readback = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            // ReadPixels reads from RenderTexture.active, so the previous active target is saved
            // here and restored in finally, even if a step throws.
            RenderTexture previous = RenderTexture.active;

            try
            {
                if (scale.HasValue || offset.HasValue)
                {
                    // A missing scale defaults to one and a missing offset to zero. For example,
                    // scale (0.5, 1) with offset (0.5, 0) averages only the right half.
                    Graphics.Blit(texture, target, scale ?? Vector2.one, offset ?? Vector2.zero);
                }
                else
                {
                    Graphics.Blit(texture, target);
                }

                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, resolution, resolution), 0, 0);
                readback.Apply();

                Color[] pixels = readback.GetPixels();
                Color sum = new Color(0, 0, 0, 0);
                foreach (Color pixel in pixels)
                {
                    sum += pixel;
                }

                // Color division applies to all four channels, so alpha is averaged as well.
                return sum / pixels.Length;
            }
            finally
            {
                RenderTexture.active = previous;
                // Pairs with GetTemporary above, so the pooled target goes back to the pool on
                // every exit path.
                RenderTexture.ReleaseTemporary(target);
                UnityEngine.Object.Destroy(readback);
            }
        }

        private static void DisconnectPort(ConnectionManager connectionManager, NodeProject project, Port toPort)
        {
            RequireNotNull(toPort, "DisconnectPort was given a null port.");
            // FirstOrDefault removes only the first edge found into the port; any further edges
            // into the same port stay.
            EdgeConnection connection =
                project.connections.FirstOrDefault(edge => edge.ToPort == toPort);
            RequireNotNull(connection, $"No connection into port '{toPort.PortID}' was found to remove.");
            connectionManager.RemoveConnection(connection);
        }

        #endregion

        #region Node connections

        private void ConnectPorts(
            ConnectionManager connectionManager,
            Module fromModule,
            string fromPortId,
            Module toModule,
            string toPortId)
        {
            // Both modules must already have generated nodes. The source port is looked up with
            // true and the target with false, matching their output and input roles.
            Node fromNode = fromModule.GeneratedNode;
            Node toNode = toModule.GeneratedNode;
            Port fromPort = fromNode.FindPort(fromPortId, true);
            Port toPort = toNode.FindPort(toPortId, false);

            RequireNotNull(
                fromPort,
                $"{fromModule.GetType().Name} output port '{fromPortId}' was not found.");
            RequireNotNull(
                toPort,
                $"{toModule.GetType().Name} input port '{toPortId}' was not found.");

            // The connection goes through the connection manager, and its result is checked so a
            // rejected edge is reported with both module names.
            bool connected = connectionManager.CreateConnectionPublic(fromPort, toPort, false);
            Require(
                connected,
                $"Failed to connect {fromModule.GetType().Name}.{fromPortId} to {toModule.GetType().Name}.{toPortId}.");
        }

        private static int CountScenePorts(RenderModule render)
        {
            // Ports with a null or empty id are skipped before StartsWith, so those ports neither
            // count nor throw.
            return render.GeneratedNode.GetInputPorts().Count(port =>
                !string.IsNullOrEmpty(port.PortID) && port.PortID.StartsWith("scene_"));
        }

        /// <summary>
        /// Checks the content fixture's module values, render outputs and connections in
        /// <paramref name="project"/>.
        /// </summary>
        private void VerifyContentFixture(string phase, NodeProject project, int expectedSlotCount)
        {
            // A missing module is reported by CheckNotNull, and only its value checks below are
            // skipped. The remaining checks and the connection checks still run.
            PointGridModule grid = FindModule<PointGridModule>(project);
            NoiseDisplaceModule noise = FindModule<NoiseDisplaceModule>(project);
            FieldEffectorModule fieldEffector = FindModule<FieldEffectorModule>(project);
            LitMaterialModule material = FindModule<LitMaterialModule>(project);
            CopyToPointsModule copySource = FindModule<CopyToPointsModule>(project);
            LightModule light = FindModule<LightModule>(project);
            RenderModule render = FindModule<RenderModule>(project);
            SwitchModule switchModule = FindModule<SwitchModule>(project);

            CheckNotNull($"{phase}.PointGrid", grid);
            CheckNotNull($"{phase}.NoiseDisplace", noise);
            CheckNotNull($"{phase}.FieldEffector", fieldEffector);
            CheckNotNull($"{phase}.LitMaterial", material);
            CheckNotNull($"{phase}.CopyToPoints", copySource);
            CheckNotNull($"{phase}.Light", light);
            CheckNotNull($"{phase}.Render", render);
            CheckNotNull($"{phase}.Switch", switchModule);

            if (grid != null)
            {
                CheckEqual($"{phase}.PointGrid.CountX", 7, grid.countXInput.Value);
                CheckFloat($"{phase}.PointGrid.Spacing", ExpectedGridSpacing, grid.spacingInput.Value);
            }

            if (noise != null)
            {
                CheckFloat($"{phase}.NoiseDisplace.Amount", ExpectedNoiseAmount, noise.amountInput.Value);
            }

            if (fieldEffector != null)
            {
                CheckFloat($"{phase}.FieldEffector.CenterX", 1.5f, fieldEffector.centerXInput.Value);
                CheckFloat($"{phase}.FieldEffector.Soft", 0.25f, fieldEffector.softInput.Value);
                CheckFloat($"{phase}.FieldEffector.Max", 2.5f, fieldEffector.maxInput.Value);
            }

            if (material != null)
            {
                CheckFloat(
                    $"{phase}.LitMaterial.Emission",
                    2.5f,
                    material.emissionIntensityInput.Value);
            }

            if (copySource != null)
            {
                CheckFloat($"{phase}.CopyToPoints.Scale", ExpectedCopyScale, copySource.scaleInput.Value);
            }

            if (light != null)
            {
                CheckFloat($"{phase}.Light.Intensity", ExpectedLightIntensity, light.intensityInput.Value);
            }

            if (switchModule != null)
            {
                CheckFloat($"{phase}.Switch.Index", 2f, switchModule.indexInput.Value);
                CheckEqual($"{phase}.Switch.SlotCount", 4, switchModule.SlotCount);
            }

            if (render != null)
            {
                // expectedSlotCount comes from the caller, so different phases can expect
                // different numbers of scene slots.
                CheckEqual($"{phase}.Render.SceneSlotCount", expectedSlotCount, CountScenePorts(render));
                CheckNotNull($"{phase}.Render.OutputTexture", render.renderOutput.RenderTexture);
                // The null test comes first, so IsCreated is never called on a missing texture.
                CheckEqual(
                    $"{phase}.Render.Output.IsCreated",
                    true,
                    render.renderOutput.RenderTexture != null && render.renderOutput.RenderTexture.IsCreated());
                // The port must hold the same texture instance the output exposes. The as cast
                // gives null for a non-RenderTexture value, which then fails to match.
                CheckEqual(
                    $"{phase}.Render.Output.PortReference",
                    render.renderOutput.RenderTexture,
                    render.renderOutput.Port?.Value.Value as RenderTexture);
                CheckNotNull($"{phase}.Render.DepthTexture", render.depthOutput.RenderTexture);
                CheckEqual(
                    $"{phase}.Render.Depth.PortReference",
                    render.depthOutput.RenderTexture,
                    render.depthOutput.Port?.Value.Value as RenderTexture);
            }

            // A true FromPort?.PortID == "Scene" test means FromPort is non-null, so the unguarded
            // GetModule call after it cannot hit null.
            bool renderSlotConnection = project.connections.Any(connection =>
                connection.ToPort?.PortID == "scene_0" &&
                connection.FromPort?.PortID == "Scene" &&
                connection.FromPort.GetModule() is CopyToPointsModule);
            CheckEqual($"{phase}.Render.Slot0Connection", true, renderSlotConnection);

            // Matched only by the "Camera" port ids on both ends, whichever modules they belong
            // to.
            bool renderCameraConnection = project.connections.Any(connection =>
                connection.ToPort?.PortID == "Camera" &&
                connection.FromPort?.PortID == "Camera");
            CheckEqual($"{phase}.Render.CameraConnection", true, renderCameraConnection);
        }

        private static void AddAdaptiveMosaicSourcePorts(AdaptiveMosaicModule module, int expectedCount)
        {
            // AddSourcePort is non-public, so it is reached through reflection, and a missing
            // method raises MissingMethodException before any loop runs.
            MethodInfo addPort = typeof(AdaptiveMosaicModule).GetMethod(
                "AddSourcePort",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (addPort == null)
                throw new MissingMethodException(typeof(AdaptiveMosaicModule).FullName, "AddSourcePort");

            // The source ports are recounted on every pass. If the node already has expectedCount
            // or more ports starting with "source_", nothing is added.
            while (module.GeneratedNode.GetInputPorts().Count(port =>
                !string.IsNullOrEmpty(port.PortID) && port.PortID.StartsWith("source_")) < expectedCount)
            {
                addPort.Invoke(module, null);
            }
        }

        private static void ConfigureAdaptiveMosaic(AdaptiveMosaicModule module)
        {
            // The fixture writes fixed values. The focus source and beat interval are the literal
            // 7, and the booleans turn auto beat off and pause and focus outline on.
            module.tileCountInput.Value = ExpectedTileCount;
            module.focusSourceInput.Value = 7;
            module.focusAmountInput.Value = ExpectedFocusAmount;
            module.transitionInput.Value = ExpectedTransition;
            module.autoBeatInput.Value = false;
            module.pauseInput.Value = true;
            module.focusOutlineInput.Value = true;

            module.currentBeatInterval.Value = 7;
            module.currentRandomness.Value = ExpectedRandomness;
            module.currentGap.Value = ExpectedGap;
            module.currentRoundness.Value = ExpectedRoundness;
            module.currentDrift.Value = ExpectedDrift;
            module.currentAccent.Value = ExpectedAccent;
        }

        /// <summary>
        /// Drives the source PORT directly with fixture textures, so the texture contract can be
        /// checked without a live capture device.
        /// </summary>
        private void VerifyAdaptiveMosaicTextureInputLifecycle(AdaptiveMosaicModule module)
        {
            System.Collections.Generic.List<DynamicPort<RenderTextureInput>> sources =
                GetAdaptiveMosaicSourcePorts(module);
            // Eight source ports are expected. Returning early on an empty list keeps sources[0]
            // below from throwing.
            CheckEqual("Runtime.AdaptiveMosaic.TextureInput.SourceCount", 8, sources.Count);
            if (sources.Count == 0)
                return;

            foreach (DynamicPort<RenderTextureInput> source in sources)
            {
                CheckEqual(
                    $"Runtime.AdaptiveMosaic.TextureInput.{source.PortID}.MaxConnections",
                    1,
                    source.Port.MaxConnections);
            }

            DynamicPort<RenderTextureInput> probe = sources[0];
            // Two created textures with swapped dimensions, so the replacement differs from the
            // first in both reference and shape.
            var first = new RenderTexture(32, 18, 0, RenderTextureFormat.ARGB32);
            var second = new RenderTexture(18, 32, 0, RenderTextureFormat.ARGB32);
            first.Create();
            second.Create();

            try
            {
                // The layout-requested flag is cleared so the next check sees only requests caused
                // by this step.
                SetAdaptiveMosaicLayoutRequested(module, false);
                CheckEqual(
                    "Runtime.AdaptiveMosaic.TextureInput.InitiallyDisconnected",
                    (RenderTexture)null,
                    probe.Wrapper.Value);

                // SetValueAndForceNotify pushes the value even when it equals the current one, so
                // the module's handler always runs.
                probe.Port.Value.SetValueAndForceNotify(first);
                CheckEqual(
                    "Runtime.AdaptiveMosaic.TextureInput.ConnectReference",
                    first,
                    probe.Wrapper.Value);
                CheckEqual(
                    "Runtime.AdaptiveMosaic.TextureInput.ConnectRequestsLayout",
                    true,
                    IsAdaptiveMosaicLayoutRequested(module));

                // The same reference is sent again with a forced notification. A layout request
                // here would mean the module reacts to notifications rather than to real reference
                // changes.
                SetAdaptiveMosaicLayoutRequested(module, false);
                probe.Port.Value.SetValueAndForceNotify(first);
                CheckEqual(
                    "Runtime.AdaptiveMosaic.TextureInput.SameReferenceDoesNotRequestLayout",
                    false,
                    IsAdaptiveMosaicLayoutRequested(module));

                // Swapping textures while a source is already present must update the wrapper
                // without requesting a new layout.
                probe.Port.Value.SetValueAndForceNotify(second);
                CheckEqual(
                    "Runtime.AdaptiveMosaic.TextureInput.ReplacementReference",
                    second,
                    probe.Wrapper.Value);
                CheckEqual(
                    "Runtime.AdaptiveMosaic.TextureInput.ActiveReplacementDoesNotRequestLayout",
                    false,
                    IsAdaptiveMosaicLayoutRequested(module));

                // A connect and then a disconnect are simulated by raising and lowering the two
                // counts in this order, without a real edge. After that the wrapper must be null
                // and a layout requested.
                probe.Port.ConnectionCount.Value = 1;
                probe.Port.ActiveConnectionCount.Value = 1;
                probe.Port.ActiveConnectionCount.Value = 0;
                probe.Port.ConnectionCount.Value = 0;
                CheckEqual(
                    "Runtime.AdaptiveMosaic.TextureInput.DisconnectClearsReference",
                    (RenderTexture)null,
                    probe.Wrapper.Value);
                CheckEqual(
                    "Runtime.AdaptiveMosaic.TextureInput.DisconnectRequestsLayout",
                    true,
                    IsAdaptiveMosaicLayoutRequested(module));
            }
            finally
            {
                // Resets the counts, the wrapper and the focus source to the value
                // ConfigureAdaptiveMosaic sets, even if a check threw midway, then frees both
                // textures.
                probe.Port.ActiveConnectionCount.Value = 0;
                probe.Port.ConnectionCount.Value = 0;
                probe.Wrapper.Value = null;
                module.focusSourceInput.Value = 7;
                first.Release();
                second.Release();
                UnityEngine.Object.Destroy(first);
                UnityEngine.Object.Destroy(second);
            }
        }
        #endregion
    }
}
