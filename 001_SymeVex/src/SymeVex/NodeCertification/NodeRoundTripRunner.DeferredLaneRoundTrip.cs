/*
 * Runs the deferred lighting node chain inside a throwaway project and checks that its settings,
 * textures and light chain behave. It builds seven modules, checks that input wrappers clamp
 * values and forward them into runtime state, and first runs the lane with only colour inputs
 * wired. It then wires the depth, normal and two-light paths and checks texture formats, sizes and
 * light accumulation. Next it serializes the project, deletes it, loads the saved data, and
 * compares snapshots, restored values, connections and a second serialization against the first
 * save. Last, it disconnects ports and feeds a resized guide to check fallbacks and texture
 * replacement, while the finally block deletes any project left over and reactivates the original.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Deferred lane: DepthNormal, DeferredLight, ScreenLight, and the
        /// DepthBlend G-Buffer / Key display-only values must survive save → destroy →
        /// load → second save, and the multi-light chain must connect, accumulate,
        /// and disconnect without errors.
        /// </summary>
        async UniTask RunDeferredLaneRoundTrip()
        {
            // Every manager used below comes from the single EdgeManager instance, so the project,
            // serializer and connection calls all act on the same shared state.
            var edgeManager = EdgeManager.instance;
            var projectManager = edgeManager.projectManager;
            var serializer = edgeManager.NodeProjectSerializer;
            var connectionManager = edgeManager.connectionManager;
            // Captured before any test project exists so it can be made active again after each
            // temporary project is deleted, both on the normal path and in the finally block.
            var originalProject = projectManager.ActiveProject;
            // Both projects are declared outside the try with null so the finally block can tell
            // which of them still needs deleting; each stays null until it is created or loaded.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            // Kept outside the try so the finally block can release the fixture texture even when
            // a check fails before or after it is created.
            RenderTexture resizedGuide = null;
            // Built once and reused for the wrapper check before saving and for both state and
            // wrapper checks after loading, so all three compare against the same value.
            var expectedLightColor = new Color(0.2f, ExpectedExtrudeRebakeThreshold, 1f, 1f);

            try
            {
                // The name gets a UTC hour-minute-second suffix. The modules created next are
                // expected to land in this project, since the save step requires its module count
                // to be exactly 7.
                sourceProject = projectManager.CreateNewProject(
                    $"DeferredLane_Source_{DateTime.UtcNow:HHmmss}");
                var moduleFactory = ModuleFactory.instance;
                // Error checks in this method compare capturedErrors against a baseline taken just
                // before each phase, so errors logged earlier in the run do not fail this lane.
                int errorsAtStart = capturedErrors.Count;

                var source = moduleFactory.CreateModule<ReactionDiffusionModule>();
                var depthOutput = moduleFactory.CreateModule<DepthOutputModule>();
                var depthNormal = moduleFactory.CreateModule<DepthNormalModule>();
                var depthBlend = moduleFactory.CreateModule<DepthBlendModule>();
                var deferred = moduleFactory.CreateModule<DeferredLightModule>();
                // Two instances of the same light type are created, a key and a fill. After
                // loading they can only be told apart by whether their Lights In port was
                // restored.
                var keyLight = moduleFactory.CreateModule<ScreenLightModule>();
                var fillLight = moduleFactory.CreateModule<ScreenLightModule>();
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(depthOutput, "DepthOutputModule creation returned null.");
                RequireUnityObject(depthNormal, "DepthNormalModule creation returned null.");
                RequireUnityObject(depthBlend, "DepthBlendModule creation returned null.");
                RequireUnityObject(deferred, "DeferredLightModule creation returned null.");
                RequireUnityObject(keyLight, "ScreenLightModule (key) creation returned null.");
                RequireUnityObject(fillLight, "ScreenLightModule (fill) creation returned null.");

                // Waits three frames before checking the generated nodes. Only the five downstream
                // modules are checked for a generated node; the source and DepthOutput modules are
                // only null-checked.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(depthNormal, "DepthNormalModule after fixture setup");
                RequireGeneratedNode(depthBlend, "DepthBlendModule after fixture setup");
                RequireGeneratedNode(deferred, "DeferredLightModule after fixture setup");
                RequireGeneratedNode(keyLight, "ScreenLightModule (key) after fixture setup");
                RequireGeneratedNode(fillLight, "ScreenLightModule (fill) after fixture setup");
                Require(capturedErrors.Count == errorsAtStart,
                    "Deferred lane module creation logged errors.");

                // ---- Round-trip wrapper baseline ----
                // DepthNormal: Strength (max 8) and Near (max 1) clamp through their wrappers.
                depthNormal.strengthInput.Value = 9f;
                // Both the runtime state and the wrapper must read back 8 after writing 9, which
                // proves the wrapper stores the clamped value and reflects it back rather than
                // keeping the raw input.
                Require(Mathf.Approximately(depthNormal.currentStrength.Value, 8f)
                        && Mathf.Approximately(depthNormal.strengthInput.Value, 8f),
                    "DepthNormal Strength did not clamp 9 to 8: " +
                    $"state={depthNormal.currentStrength.Value:R}, wrapper={depthNormal.strengthInput.Value:R}.");
                // After the clamp check a legal value of 5 is written; this is the strength the
                // post-load check expects in both state and wrapper.
                depthNormal.strengthInput.Value = 5f;

                depthNormal.nearInput.Value = 1.5f;
                Require(Mathf.Approximately(depthNormal.currentNear.Value, 1f)
                        && Mathf.Approximately(depthNormal.nearInput.Value, 1f),
                    "DepthNormal Near did not clamp 1.5 to 1: " +
                    $"state={depthNormal.currentNear.Value:R}, wrapper={depthNormal.nearInput.Value:R}.");
                // The shared constant serves here only as a known Near value; the post-load check
                // compares against the same constant.
                depthNormal.nearInput.Value = ExpectedExtrudeRebakeThreshold;

                // Far goes through its wrapper; Temporal and Edge are state-only.
                depthNormal.farInput.Value = 0.1f;
                // Temporal and Edge have no wrapper to read back, so after loading only their
                // state values are compared.
                depthNormal.currentTemporal.Value = ExpectedText3DDepth;
                depthNormal.currentEdge.Value = ExpectedDistanceWidth;

                // DeferredLight: Ambient (max 1) clamps through its wrapper.
                deferred.ambientInput.Value = 2f;
                Require(Mathf.Approximately(deferred.currentAmbient.Value, 1f)
                        && Mathf.Approximately(deferred.ambientInput.Value, 1f),
                    "DeferredLight Ambient did not clamp 2 to 1: " +
                    $"state={deferred.currentAmbient.Value:R}, wrapper={deferred.ambientInput.Value:R}.");
                // Ambient is reset to an in-range value after the clamp test; the loaded project
                // must reproduce this value, not the clamped 1.
                deferred.ambientInput.Value = ExpectedText3DDepth;

                // Shadow goes through its wrapper, so the post-load check reads it from both
                // currentShadow and shadowInput, while style, delight, relief, specular and bands
                // are state-only.
                deferred.shadowInput.Value = 0.8f;
                deferred.currentStyle.Value = DeferredLightModule.ShadingStyle.Toon;
                deferred.currentDelight.Value = 0.7f;
                deferred.currentRelief.Value = ExpectedWarpSize;
                deferred.currentSpecular.Value = 0.9f;

                deferred.currentBands.Value = 4f;

                // ScreenLight (key): X (max 1.5) clamps through its wrapper.
                keyLight.xInput.Value = 3f;
                Require(Mathf.Approximately(keyLight.currentX.Value, 1.5f)
                        && Mathf.Approximately(keyLight.xInput.Value, 1.5f),
                    "ScreenLight X did not clamp 3 to 1.5: " +
                    $"state={keyLight.currentX.Value:R}, wrapper={keyLight.xInput.Value:R}.");
                // The key light's X of -0.6 and intensity of 2.5, together with the Directional
                // kind set below, are what the fill light's chained list must carry as its first
                // entry.
                keyLight.xInput.Value = -0.6f;
                keyLight.yInput.Value = ExpectedDistanceWidth;
                keyLight.depthInput.Value = 1.4f;
                keyLight.intensityInput.Value = 2.5f;

                // Color through its wrapper must reach the runtime state.
                keyLight.colorInput.Value = expectedLightColor;
                // Reading currentColor right after writing colorInput checks that the wrapper
                // forwards the value at once, before any frame passes.
                Require(keyLight.currentColor.Value == expectedLightColor,
                    "ScreenLight Color wrapper did not reach runtime state.");

                // Kind and range are state-only; the DepthBlend keys are display-only.
                keyLight.currentKind.Value = ScreenLightData.LightKind.Directional;
                keyLight.currentRange.Value = 3f;
                // These values are never read before saving; they are checked only on the loaded
                // DepthBlend.
                depthBlend.currentKeyA.Value = ExpectedText3DBevel;
                depthBlend.currentKeyB.Value = 0.12f;

                // ---- Degraded run: NO depth, NO normal, NO lights connected ----
                int errorsBeforeDegraded = capturedErrors.Count;
                ConnectPorts(connectionManager, source, "Render Texture", depthBlend, "A");
                ConnectPorts(connectionManager, source, "Render Texture", depthBlend, "B");
                ConnectPorts(connectionManager, depthBlend, "Out", deferred, "In");
                ConnectPorts(connectionManager, source, "Render Texture", depthNormal, "In");
                // Five frames let the unconnected modules process before their outputs are
                // inspected.
                await UniTask.DelayFrame(5);

                var deferredOutput = deferred.output.RenderTexture;
                // DeferredLight must already have a created output with no Depth, Normal or Lights
                // connected. Any error logged during the wait fails the phase through the baseline
                // taken above.
                Require(deferredOutput != null && deferredOutput.IsCreated(),
                  "DeferredLight did not create an output while Depth / Normal / Lights were unconnected.");
                Require(deferredOutput.format == RenderTextureFormat.ARGBHalf,
                    $"DeferredLight output was {deferredOutput.format} instead of ARGBHalf " +
                    "(multi-light HDR energy must survive for downstream Bloom/Tonemap).");
                Require(capturedErrors.Count == errorsBeforeDegraded,
                    "Deferred lane logged errors while running degraded (no depth / normal / lights).");

                // ---- DepthNormal: two-texture outputs, both textures ----
                var guideTexture = source.renderTextureOutput.RenderTexture;
                var normalTexture = depthNormal.normalOutput.RenderTexture;
                var normalDepthTexture = depthNormal.depthOutput.RenderTexture;
                RequireNotNull(normalTexture, "DepthNormal did not publish a Normal texture.");
                RequireNotNull(normalDepthTexture, "DepthNormal did not publish a Depth texture.");
                // Distinct instances are required so that writing one output cannot overwrite the
                // other.
                Require(!ReferenceEquals(normalTexture, normalDepthTexture),
                    "DepthNormal published the same texture instance for Normal and Depth.");
                Require(normalTexture.format == RenderTextureFormat.ARGBHalf,
                    $"DepthNormal Normal was {normalTexture.format} instead of ARGBHalf " +
                    "(8-bit normals band the N·L gradient).");
                Require(normalDepthTexture.format == RenderTextureFormat.RFloat,
                    $"DepthNormal Depth was {normalDepthTexture.format} instead of RFloat " +
                    "(the depth convention RT that DepthBlend / Relight read as .r).");
                // Example: a 128x72 guide requires a 128x72 Normal texture. Any mismatch reports
                // both sizes.
                Require(normalTexture.width == guideTexture.width && normalTexture.height == guideTexture.height,
                    $"DepthNormal Normal was {normalTexture.width}x{normalTexture.height} instead of the " +
                    $"guide resolution {guideTexture.width}x{guideTexture.height}.");

                // ---- DepthBlend: G-Buffer outputs ----
                var blendDepthTexture = depthBlend.depthOutput.RenderTexture;
                var blendNormalTexture = depthBlend.normalOutput.RenderTexture;
                var blendOutput = depthBlend.output.RenderTexture;
                RequireNotNull(blendDepthTexture, "DepthBlend did not publish a Depth texture.");
                RequireNotNull(blendNormalTexture, "DepthBlend did not publish a Normal texture.");
                // All three outputs must be pairwise distinct, which takes three reference
                // comparisons.
                Require(!ReferenceEquals(blendDepthTexture, blendNormalTexture)
                        && !ReferenceEquals(blendDepthTexture, blendOutput)
                        && !ReferenceEquals(blendNormalTexture, blendOutput),
                    "DepthBlend published shared texture instances across Out / Depth / Normal.");
                Require(blendDepthTexture.format == RenderTextureFormat.RFloat
                        && blendNormalTexture.format == RenderTextureFormat.ARGBHalf,
                    $"DepthBlend G-Buffer formats were Depth={blendDepthTexture.format} / " +
                    $"Normal={blendNormalTexture.format} instead of RFloat / ARGBHalf.");
                // DepthBlend's Depth and Normal are sized to its own Out texture, not to the
                // guide.
                Require(blendDepthTexture.width == blendOutput.width
                        && blendDepthTexture.height == blendOutput.height
                        && blendNormalTexture.width == blendOutput.width
                        && blendNormalTexture.height == blendOutput.height,
                    "DepthBlend G-Buffer resolution diverged from Out.");

                // ---- Full lane: DepthOutput → DepthNormal → DepthBlend → DeferredLight,
                // plus a two-light chain (key → fill → DeferredLight) ----
                ConnectPorts(connectionManager, source, "Render Texture", depthOutput, "Input Texture");
                ConnectPorts(connectionManager, depthOutput, "Depth Output", depthNormal, "Depth");
                ConnectPorts(connectionManager, depthNormal, "Depth", depthBlend, "DepthA");
                ConnectPorts(connectionManager, depthNormal, "Depth", depthBlend, "DepthB");
                ConnectPorts(connectionManager, depthNormal, "Normal", depthBlend, "NormalA");
                ConnectPorts(connectionManager, depthNormal, "Normal", depthBlend, "NormalB");
                ConnectPorts(connectionManager, depthBlend, "Depth", deferred, "Depth");
                ConnectPorts(connectionManager, depthBlend, "Normal", deferred, "Normal");
                // The key light's list enters the fill light, and only the fill light connects to
                // DeferredLight, so DeferredLight sees both lights through one port.
                ConnectPorts(connectionManager, keyLight, "Lights", fillLight, "LightsIn");
                ConnectPorts(connectionManager, fillLight, "Lights", deferred, "Lights");
                // Five frames let the newly wired chain propagate before light counts and texture
                // references are read.
                await UniTask.DelayFrame(5);

                // Only the fill light's list is null-checked; the key light's list is read
                // directly for its count.
                RequireNotNull(fillLight.output.Value, "ScreenLight did not publish its light list.");
                // Expected counts: key publishes only its own light (1); fill prepends the
                // upstream key light to its own (1 + 1 = 2).
                Require(keyLight.output.Value.Count == 1,
                    $"ScreenLight (key) list had {keyLight.output.Value.Count} light(s) instead of 1.");
                Require(fillLight.output.Value.Count == 2,
                    $"ScreenLight (fill) list had {fillLight.output.Value.Count} light(s) instead of 2 " +
                    "(the chain must carry the upstream light plus its own).");
                // Index 0 must be the key light, identified by kind Directional, X -0.6 and
                // intensity 2.5 as set above.
                var upstreamLight = fillLight.output.Value.Lights[0];
                Require(upstreamLight.kind == ScreenLightData.LightKind.Directional
                        && Mathf.Approximately(upstreamLight.position.x, -0.6f)
                        && Mathf.Approximately(upstreamLight.intensity, 2.5f),
                    $"ScreenLight chain did not carry the upstream light first: kind={upstreamLight.kind}, " +
                    $"x={upstreamLight.position.x:R}, intensity={upstreamLight.intensity:R}.");
                // Compared with the Normal reference captured in the degraded phase: connecting
                // Depth at an unchanged guide size must keep the same texture reference.
                Require(ReferenceEquals(depthNormal.normalOutput.RenderTexture, normalTexture),
                    "DepthNormal republished its Normal texture when Depth was connected (only creation/replacement may publish a new reference).");

                // ---- Save ----
                Require(sourceProject.modules.Count == 7,
                    "Deferred lane source project unexpectedly contained " +
                    $"{sourceProject.modules.Count} modules.");
                // Fourteen connections: four from the degraded phase plus ten from the full lane.
                Require(sourceProject.connections.Count == 14,
                    "Deferred lane source project unexpectedly contained " +
                    $"{sourceProject.connections.Count} connections instead of 14.");
                // The serialized data and the snapshot are both taken before anything is torn
                // down; they are the baseline for the after-load and second-save comparisons.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("DeferredLane.SourceSerialized",
                    $"7 modules and 14 connections serialized.");

                // ---- Destroy the source lane; its connections are cleared first ----
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                // DeleteProject reports success as a bool; a false result fails the lane, and the
                // project stays non-null so the finally block tries again.
                Require(projectManager.DeleteProject(sourceProject),
                    "Deferred lane source project could not be deleted.");
                // Cleared after a successful delete so the finally block does not try to delete
                // the project a second time.
                sourceProject = null;
                // Three frames pass after the delete before the saved data is loaded.
                await UniTask.DelayFrame(3);

                // ---- Load from saved data ----
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Deferred lane project load returned null.");
                // Ten frames let the loaded modules and connections settle before the snapshot is
                // compared with the one taken before the save.
                await UniTask.DelayFrame(10);
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject),
                    "DeferredLane.AfterLoad");

                // The loaded modules are new instances, so each is looked up by type in the loaded
                // project instead of reusing the references created earlier.
                var loadedGuide = FindModule<ReactionDiffusionModule>(loadedProject);
                var loadedDepthOutput = FindModule<DepthOutputModule>(loadedProject);
                var loadedDepthNormal = FindModule<DepthNormalModule>(loadedProject);
                var loadedDepthBlend = FindModule<DepthBlendModule>(loadedProject);
                var loadedDeferred = FindModule<DeferredLightModule>(loadedProject);
                RequireNotNull(loadedGuide, "Loaded deferred lane project has no ReactionDiffusionModule.");
                RequireNotNull(loadedDepthOutput, "Loaded deferred lane project has no DepthOutputModule.");
                RequireNotNull(loadedDepthNormal, "Loaded deferred lane project has no DepthNormalModule.");
                RequireNotNull(loadedDepthBlend, "Loaded deferred lane project has no DepthBlendModule.");
                RequireNotNull(loadedDeferred, "Loaded deferred lane project has no DeferredLightModule.");

                var loadedLights = loadedProject.modules.OfType<ScreenLightModule>().ToList();
                Require(loadedLights.Count == 2,
                    $"Loaded deferred lane project had {loadedLights.Count} ScreenLightModule(s) instead of 2.");
                // The key light has nothing connected to Lights In and the fill light does. If the
                // chain connection was not restored, both inputs are null, loadedFill is null and
                // the next check fails.
                var loadedKey = loadedLights.FirstOrDefault(light => light.lightsInput.Value == null);
                var loadedFill = loadedLights.FirstOrDefault(light => light.lightsInput.Value != null);
                RequireNotNull(loadedKey, "No loaded ScreenLight had an empty Lights In (key light missing).");
                RequireNotNull(loadedFill, "No loaded ScreenLight had a restored Lights In (chain not restored).");

                // Values that go through a wrapper are checked in both state and wrapper, so a
                // load that restores only one side is caught.
                Require(Mathf.Approximately(loadedDepthNormal.currentStrength.Value, 5f)
                        && Mathf.Approximately(loadedDepthNormal.strengthInput.Value, 5f)
                        && Mathf.Approximately(loadedDepthNormal.currentNear.Value, ExpectedExtrudeRebakeThreshold)
                        && Mathf.Approximately(loadedDepthNormal.nearInput.Value, ExpectedExtrudeRebakeThreshold)
                        && Mathf.Approximately(loadedDepthNormal.currentFar.Value, 0.1f)
                        && Mathf.Approximately(loadedDepthNormal.farInput.Value, 0.1f),
                    "DepthNormal ported values (state or wrapper) were not restored: " +
                    $"strength={loadedDepthNormal.currentStrength.Value:R}/{loadedDepthNormal.strengthInput.Value:R}, " +
                    $"near={loadedDepthNormal.currentNear.Value:R}/{loadedDepthNormal.nearInput.Value:R}, " +
                    $"far={loadedDepthNormal.currentFar.Value:R}/{loadedDepthNormal.farInput.Value:R}.");
                // The state-only Temporal and Edge values are checked on their own, apart from the
                // ported values.
                Require(Mathf.Approximately(loadedDepthNormal.currentTemporal.Value, ExpectedText3DDepth)
                        && Mathf.Approximately(loadedDepthNormal.currentEdge.Value, ExpectedDistanceWidth),
                    "DepthNormal UI-only values were not restored: " +
                    $"temporal={loadedDepthNormal.currentTemporal.Value:R}, " +
                    $"edge={loadedDepthNormal.currentEdge.Value:R}.");
                Require(Mathf.Approximately(loadedDeferred.currentAmbient.Value, ExpectedText3DDepth)
                        && Mathf.Approximately(loadedDeferred.ambientInput.Value, ExpectedText3DDepth)
                        && Mathf.Approximately(loadedDeferred.currentShadow.Value, 0.8f)
                        && Mathf.Approximately(loadedDeferred.shadowInput.Value, 0.8f),
                    "DeferredLight ported values (state or wrapper) were not restored: " +
                    $"ambient={loadedDeferred.currentAmbient.Value:R}/{loadedDeferred.ambientInput.Value:R}, " +
                    $"shadow={loadedDeferred.currentShadow.Value:R}/{loadedDeferred.shadowInput.Value:R}.");
                Require(loadedDeferred.currentStyle.Value == DeferredLightModule.ShadingStyle.Toon
                        && Mathf.Approximately(loadedDeferred.currentDelight.Value, 0.7f)
                        && Mathf.Approximately(loadedDeferred.currentRelief.Value, ExpectedWarpSize)
                        && Mathf.Approximately(loadedDeferred.currentSpecular.Value, 0.9f)
                        && Mathf.Approximately(loadedDeferred.currentBands.Value, 4f),
                    $"DeferredLight UI-only values were not restored: style={loadedDeferred.currentStyle.Value}, " +
                    $"delight={loadedDeferred.currentDelight.Value:R}, relief={loadedDeferred.currentRelief.Value:R}, " +
                    $"specular={loadedDeferred.currentSpecular.Value:R}, bands={loadedDeferred.currentBands.Value:R}.");
                // Range and kind were written only to state, so they have no wrapper counterpart
                // in this check.
                Require(loadedKey.currentKind.Value == ScreenLightData.LightKind.Directional
                        && Mathf.Approximately(loadedKey.currentX.Value, -0.6f)
                        && Mathf.Approximately(loadedKey.xInput.Value, -0.6f)
                        && Mathf.Approximately(loadedKey.currentY.Value, ExpectedDistanceWidth)
                        && Mathf.Approximately(loadedKey.yInput.Value, ExpectedDistanceWidth)
                        && Mathf.Approximately(loadedKey.currentDepth.Value, 1.4f)
                        && Mathf.Approximately(loadedKey.depthInput.Value, 1.4f)
                        && Mathf.Approximately(loadedKey.currentIntensity.Value, 2.5f)
                        && Mathf.Approximately(loadedKey.intensityInput.Value, 2.5f)
                        && Mathf.Approximately(loadedKey.currentRange.Value, 3f),
                  $"ScreenLight values (state or wrapper) were not restored: kind={loadedKey.currentKind.Value}, " +
                  $"x={loadedKey.currentX.Value:R}/{loadedKey.xInput.Value:R}, " +
                  $"y={loadedKey.currentY.Value:R}/{loadedKey.yInput.Value:R}, " +
                  $"depth={loadedKey.currentDepth.Value:R}/{loadedKey.depthInput.Value:R}, " +
                  $"intensity={loadedKey.currentIntensity.Value:R}/{loadedKey.intensityInput.Value:R}, " +
                  $"range={loadedKey.currentRange.Value:R}.");
                Require(loadedKey.currentColor.Value == expectedLightColor
                        && loadedKey.colorInput.Value == expectedLightColor,
                    "ScreenLight Color (state or wrapper) was not restored: " +
                    $"state={loadedKey.currentColor.Value}, wrapper={loadedKey.colorInput.Value}.");
                Require(Mathf.Approximately(loadedDepthBlend.currentKeyA.Value, ExpectedText3DBevel)
                        && Mathf.Approximately(loadedDepthBlend.currentKeyB.Value, 0.12f),
                    "DepthBlend Key A / Key B were not restored: " +
                    $"keyA={loadedDepthBlend.currentKeyA.Value:R}, " +
                    $"keyB={loadedDepthBlend.currentKeyB.Value:R}.");
                // Ten restored inputs are checked for a non-null value. The fill light's Lights In
                // was already required non-null when loadedFill was picked, and DepthBlend's
                // colour inputs are not listed here.
                Require(loadedDepthNormal.textureInput.Value != null
                        && loadedDepthNormal.depthInput.Value != null
                        && loadedDepthBlend.depthAInput.Value != null
                        && loadedDepthBlend.depthBInput.Value != null
                        && loadedDepthBlend.normalAInput.Value != null
                        && loadedDepthBlend.normalBInput.Value != null
                        && loadedDeferred.textureInput.Value != null
                        && loadedDeferred.depthInput.Value != null
                        && loadedDeferred.normalInput.Value != null
                        && loadedDeferred.lightsInput.Value != null,
                    "Deferred lane connections (G-Buffer / Lights chain) were not all restored.");

                // Three more frames let the restored chain recompute before the fill light's count
                // is checked again.
                await UniTask.DelayFrame(3);
                Require(loadedFill.output.Value != null && loadedFill.output.Value.Count == 2,
                    "Loaded ScreenLight chain did not accumulate 2 lights.");
                // ---- Second save ----
                var loadedData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, loadedData, "DeferredLane.SecondSave");
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject),
                    "DeferredLane.SecondSave");

                // ---- Disconnects ----
                int errorsBeforeLightsDisconnect = capturedErrors.Count;
                // The DeferredLight end of the chain is disconnected first. Its input must clear
                // and its output must stay created without any errors logged.
                DisconnectPort(connectionManager, loadedProject, loadedDeferred.lightsInput.Port);
                await UniTask.DelayFrame(4);
                Require(loadedDeferred.lightsInput.Value == null,
                    "DeferredLight Lights did not clear its reference on disconnect.");
                Require(loadedDeferred.output.RenderTexture != null && loadedDeferred.output.RenderTexture.IsCreated(),
                    "DeferredLight lost its output after Lights was disconnected (default light must survive).");
                Require(capturedErrors.Count == errorsBeforeLightsDisconnect,
                    "DeferredLight logged errors after Lights was disconnected.");

                // With its chain input removed, the fill light must fall back from 2 lights to its
                // own 1.
                DisconnectPort(connectionManager, loadedProject, loadedFill.lightsInput.Port);
                await UniTask.DelayFrame(3);
                Require(loadedFill.output.Value.Count == 1,
                    $"ScreenLight kept {loadedFill.output.Value.Count} light(s) after its chain input was " +
                    "disconnected instead of falling back to its own single light.");

                // ---- Disconnecting Depth must keep the upstream buffer and the Normal texture ----
                var upstreamDepth = loadedDepthOutput.depthOutput.RenderTexture;
                var normalBeforeDisconnect = loadedDepthNormal.normalOutput.RenderTexture;
                int errorsBeforeDepthDisconnect = capturedErrors.Count;
                DisconnectPort(connectionManager, loadedProject, loadedDepthNormal.depthInput.Port);
                await UniTask.DelayFrame(5);
                Require(loadedDepthNormal.depthInput.Value == null,
                    "DepthNormal Depth did not clear its reference on disconnect.");
                // Checking both identity and IsCreated catches an upstream texture that was
                // released in place as well as one that was swapped.
                Require(upstreamDepth != null && upstreamDepth.IsCreated()
                        && loadedDepthOutput.depthOutput.RenderTexture == upstreamDepth,
                    "DepthNormal destroyed the upstream depth buffer when Depth was disconnected.");
                Require(ReferenceEquals(loadedDepthNormal.normalOutput.RenderTexture, normalBeforeDisconnect)
                        && normalBeforeDisconnect.IsCreated(),
                    "DepthNormal replaced or lost its Normal texture when Depth was disconnected " +
                    "(the guide resolution did not change, so the reference must stay).");
                Require(capturedErrors.Count == errorsBeforeDepthDisconnect,
                    "DepthNormal logged errors after Depth was disconnected.");

                // ---- Live resize: a guide of a new size replaces the output textures ----
                DisconnectPort(connectionManager, loadedProject, loadedDepthNormal.textureInput.Port);
                await UniTask.DelayFrame(2);
                var oldNormal = loadedDepthNormal.normalOutput.RenderTexture;
                var oldDepth = loadedDepthNormal.depthOutput.RenderTexture;
                int normalPublishes = 0;
                // The subscription counts Normal publishes and is tied to the loaded DepthNormal's
                // lifetime through AddTo.
                loadedDepthNormal.normalOutput.Port.OnValueChanged
                    .Subscribe(_ => normalPublishes++)
                    .AddTo(loadedDepthNormal);
                // The counter is zeroed again after subscribing, so only publishes caused by the
                // resize are counted.
                normalPublishes = 0;
                // The fixture texture is stored in resizedGuide so the finally block can release
                // it.
                resizedGuide = CreateGradientTexture(96, 54);
                loadedDepthNormal.textureInput.Value = resizedGuide;
                await UniTask.DelayFrame(4);
                var publishedNormal = loadedDepthNormal.normalOutput.RenderTexture;
                var publishedDepth = loadedDepthNormal.depthOutput.RenderTexture;
                // Both outputs must be non-null and exactly 96x54; the null-conditional operators
                // in the message keep the report readable if either output is missing.
                bool resized = publishedNormal != null && publishedDepth != null
                    && publishedNormal.width == 96 && publishedNormal.height == 54
                    && publishedDepth.width == 96 && publishedDepth.height == 54;
                Require(resized, "DepthNormal did not resize its outputs to the new guide 96x54: "
                    + $"normal={publishedNormal?.width}x{publishedNormal?.height}, "
                    + $"depth={publishedDepth?.width}x{publishedDepth?.height}.");
                // New sizes must come with new texture instances, and at least one Normal publish
                // must reach subscribers, so downstream modules pick up the new reference.
                Require(!ReferenceEquals(publishedNormal, oldNormal)
                        && !ReferenceEquals(publishedDepth, oldDepth),
                    "DepthNormal resized in place instead of replacing its output textures.");
                Require(normalPublishes > 0,
                    "DepthNormal did not publish the replaced Normal texture to downstream.");
                // The old Normal texture counts as released if its reference is now null or it is
                // no longer created.
                Require(oldNormal == null || !oldNormal.IsCreated(),
                    "DepthNormal did not release its previous Normal texture after replacing it.");

                report.AddPass("DeferredLane.RoundTrip",
                    "DepthNormal, DeferredLight, ScreenLight and DepthBlend (G-Buffer / Key) passed save, destroy, " +
                    "load, wrapper restore, second-save, format (ARGBHalf normal / RFloat depth), degraded inputs, " +
                    "light-chain accumulation, disconnect, and output replacement checks.");
            }
            finally
            {
                // Cleanup runs on success and on failure. Projects.Contains skips a project that
                // was never created or has already been deleted.
                if (loadedProject != null
                    && projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                // The source project is still non-null here only when a failure happened before
                // its deletion in the main path.
                if (sourceProject != null
                    && projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // The original project is reactivated only if it existed and is still registered.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                    projectManager.SetActiveProject(originalProject);
                ReleaseFixtureTexture(resizedGuide);

                // Two frames pass after cleanup before the method returns.
                await UniTask.DelayFrame(2);
            }
        }
    }
}
