/*
 * Runs an end-to-end round-trip check of the depth modules in the node editor, using a throwaway
 * project. It builds a five-module chain and checks that writes to port-bound wrapper fields are
 * clamped into runtime state. It checks output formats first with no depth wired and then with
 * DepthOutput inserted. It serializes, deletes and reloads the project, compares both runtime
 * state and wrapper values, re-serializes, and finally disconnects one depth input. The shared
 * capturedErrors list is sampled before each phase so that only errors from that phase count, and
 * passes are recorded on report.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;

namespace SymeVex.NodeCertification {
    public partial class NodeRoundTripRunner : MonoBehaviour {
        /// <summary>
        /// Works entirely through editor singletons, and whatever ends the try block, the finally
        /// block deletes any test project still registered and reactivates the project that was
        /// active on entry.
        /// </summary>
        async UniTask RunDepthFamilyRoundTrip() {
            var editorEdgeManager = EdgeManager.instance;
            var projectManager = editorEdgeManager.projectManager;
            var serializer = editorEdgeManager.NodeProjectSerializer;
            var connectionManager = editorEdgeManager.connectionManager;
            // Captured before anything is created so cleanup can switch back to it; it may be
            // null, which the finally block checks.
            var originalProject = projectManager.ActiveProject;
            // Both projects are declared outside the try so the finally block can delete whichever
            // one still exists if a step fails partway.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            // Certifies the depth family end to end: DepthOutput publishes RFloat depth,
            // Relight / DepthMask / DepthParallax consume it, everything survives
            // save / destroy / load with wrapper (port-bound field) state, a wrapper is
            // disconnected mid-flight, and the chain runs with no depth connected at all.
            try {
                // === 1. create the chain + exercise the runtime (clamp / normalise) layer ===
                sourceProject = projectManager.CreateNewProject($"DepthFamily_Source_{DateTime.UtcNow:HHmmss}");
                var moduleFactory = ModuleFactory.instance;
                // Baseline for the creation phase; later phases take their own baselines, so an
                // error logged in one phase does not fail the next.
                int errorsAtStart = capturedErrors.Count;
                var source = moduleFactory.CreateModule<ReactionDiffusionModule>();
                var depthOutput = moduleFactory.CreateModule<DepthOutputModule>();
                var relight = moduleFactory.CreateModule<RelightModule>();
                var mask = moduleFactory.CreateModule<DepthMaskModule>();
                var parallax = moduleFactory.CreateModule<DepthParallaxModule>();
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(depthOutput, "DepthOutputModule creation returned null.");
                RequireUnityObject(relight, "RelightModule creation returned null.");
                RequireUnityObject(mask, "DepthMaskModule creation returned null.");
                RequireUnityObject(parallax, "DepthParallaxModule creation returned null.");

                // Three frames pass before checking generated nodes, so setup that completes after
                // the creation calls is in place.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(depthOutput, "DepthOutputModule after fixture setup");
                RequireGeneratedNode(relight, "RelightModule after fixture setup");
                RequireGeneratedNode(mask, "DepthMaskModule after fixture setup");
                RequireGeneratedNode(parallax, "DepthParallaxModule after fixture setup");
                Require(capturedErrors.Count == errorsAtStart,
                    "Depth family module creation logged errors.");

                // Wrapper writes must be clamped and reach the runtime state.
                depthOutput.skipFramesInput.Value = 15;
                // 15 is above the allowed range, so both the runtime state and the wrapper must
                // read back 10; the clamped value has to be written back into the wrapper, not
                // just the state.
                Require(depthOutput.inferenceEveryNFrames.Value == 10
                        && depthOutput.skipFramesInput.Value == 10,
                    "DepthOutput Skip did not clamp 15 to 10: "
                    + $"state={depthOutput.inferenceEveryNFrames.Value}, "
                    + $"wrapper={depthOutput.skipFramesInput.Value}.");
                // A value inside the range; this 3 is what the post-load check expects for both
                // layers.
                depthOutput.skipFramesInput.Value = 3;

                relight.lightXInput.Value = 1.5f;
                // 1.5 must clamp to the upper bound 1 on both state and wrapper.
                Require(Mathf.Approximately(relight.currentLightX.Value, 1f)
                        && Mathf.Approximately(relight.lightXInput.Value, 1f),
                    "Relight LightX did not clamp 1.5 to 1: "
                    + $"state={relight.currentLightX.Value:R}, wrapper={relight.lightXInput.Value:R}.");
                // After the clamp check, the values that will be saved are set; LightDepth and
                // Rays are written straight to runtime state with no wrapper, and are checked
                // after load as UI-only values.
                relight.lightXInput.Value = 0.7f;
                // The shared constant is simply reused as a distinctive test value, and the same
                // constant is expected after load.
                relight.currentLightDepth.Value = ExpectedExtrudeRebakeThreshold;
                relight.currentRays.Value = 1.3f;

                mask.centerInput.Value = -0.3f;
                // -0.3 must clamp to the lower bound 0.
                Require(Mathf.Approximately(mask.currentCenter.Value, 0f)
                        && Mathf.Approximately(mask.centerInput.Value, 0f),
                    "DepthMask Center did not clamp -0.3 to 0: "
                    + $"state={mask.currentCenter.Value:R}, wrapper={mask.centerInput.Value:R}.");
                mask.centerInput.Value = ExpectedText3DDepth;
                mask.widthInput.Value = 0.2f;
                mask.invertInput.Value = true;
                // A bool wrapper has no clamp, so only propagation to runtime state is checked.
                Require(mask.currentInvert.Value,
                    "DepthMask Invert wrapper did not reach runtime state.");
                // Repeat is set on state directly, like the Relight UI-only values.
                mask.currentRepeat.Value = 3f;

                parallax.shiftXInput.Value = 2f;
                // 2 must clamp to 1, the same upper bound as Relight LightX.
                Require(Mathf.Approximately(parallax.currentShiftX.Value, 1f)
                        && Mathf.Approximately(parallax.shiftXInput.Value, 1f),
                    "DepthParallax ShiftX did not clamp 2 to 1: "
                    + $"state={parallax.currentShiftX.Value:R}, wrapper={parallax.shiftXInput.Value:R}.");
                parallax.shiftXInput.Value = 0.5f;
                parallax.dollyInput.Value = 0.25f;
                // Pivot is set on state only; the other two parallax values go through wrappers.
                parallax.currentPivot.Value = 0.7f;

                // === 2. Wire source ---> 3x direct consumers (no DepthOutput yet) and prove the
                // graceful degradation: frames with no depth connected anywhere must produce
                // valid outputs with no logged error. ===
                int errorsBeforeDepthless = capturedErrors.Count;
                // One source output fans out to three inputs; these three connections count toward
                // the seven expected later.
                ConnectPorts(connectionManager, source, "Render Texture", relight, "In");
                ConnectPorts(connectionManager, source, "Render Texture", mask, "In");
                ConnectPorts(connectionManager, source, "Render Texture", parallax, "In");
                // Five frames let the consumers run with their Depth inputs unconnected before
                // their outputs are inspected.
                await UniTask.DelayFrame(5);
                Require(relight.output.RenderTexture != null && relight.output.RenderTexture.IsCreated(),
                    "Relight did not create an output while no depth was connected.");
                Require(mask.maskOutput.RenderTexture != null && mask.cutOutput.RenderTexture != null,
                    "DepthMask did not create outputs while no depth was connected.");
                Require(parallax.output.RenderTexture != null && parallax.output.RenderTexture.IsCreated(),
                    "DepthParallax did not create an output while no depth was connected.");
                // Compared against the baseline taken just before wiring, so only errors from the
                // depthless frames fail this check.
                Require(capturedErrors.Count == errorsBeforeDepthless,
                    "Depth family logged errors while no depth was connected.");

                // Formats, and DepthMask's Mask and Cut outputs being two separate instances
                // of matching size.
                Require(relight.output.RenderTexture.format == RenderTextureFormat.ARGBHalf,
                    $"Relight output was {relight.output.RenderTexture.format} instead of ARGBHalf "
                    + "(HDR light energy must survive for downstream Bloom/Tonemap).");
                // Both textures are taken from the depthless run; they must be distinct objects of
                // equal size with different formats.
                var maskTexture = mask.maskOutput.RenderTexture;
                var cutTexture = mask.cutOutput.RenderTexture;
                Require(!ReferenceEquals(maskTexture, cutTexture),
                    "DepthMask published the same texture instance for Mask and Cut.");
                Require(maskTexture.format == RenderTextureFormat.ARGB32,
                    $"DepthMask Mask was {maskTexture.format} instead of ARGB32 "
                    + "(MaskMix reads masks as RGB luminance; single-channel formats cap at 0.21).");
                Require(cutTexture.format == RenderTextureFormat.ARGBHalf,
                    $"DepthMask Cut was {cutTexture.format} instead of ARGBHalf "
                    + "(source HDR must survive the cutout).");
                Require(maskTexture.width == cutTexture.width && maskTexture.height == cutTexture.height,
                    $"DepthMask Mask {maskTexture.width}x{maskTexture.height} and Cut "
                    + $"{cutTexture.width}x{cutTexture.height} resolutions diverged.");
                Require(parallax.output.RenderTexture.format == RenderTextureFormat.ARGBHalf,
                    $"DepthParallax output was {parallax.output.RenderTexture.format} instead of "
                    + "ARGBHalf (source HDR must survive the warp).");

                // === 3. insert DepthOutput: source --> DepthOutput --> consumers. The published
                // depth texture must be RFloat with UAV access (enableRandomWrite). ===
                var depthBufferBefore = depthOutput.depthOutput.RenderTexture;
                RequireNotNull(depthBufferBefore, "DepthOutput did not publish its depth texture.");
                Require(depthBufferBefore.format == RenderTextureFormat.RFloat,
                    $"DepthOutput depth was {depthBufferBefore.format} instead of RFloat.");
                Require(depthBufferBefore.enableRandomWrite,
                    "DepthOutput depth texture has no UAV access (Sentis RenderToTexture requires enableRandomWrite).");
                // Four more connections, plus the three from the depthless step, gives the 3 + 4 =
                // 7 checked below.
                ConnectPorts(connectionManager, source, "Render Texture", depthOutput, "Input Texture");
                ConnectPorts(connectionManager, depthOutput, "Depth Output", relight, "Depth");
                ConnectPorts(connectionManager, depthOutput, "Depth Output", mask, "Depth");
                ConnectPorts(connectionManager, depthOutput, "Depth Output", parallax, "Depth");
                await UniTask.DelayFrame(5);
                // Five modules: the reaction-diffusion source, DepthOutput, Relight, DepthMask and
                // DepthParallax.
                Require(sourceProject.modules.Count == 5, "Depth family source project unexpectedly contained "
                        + $"{sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 7, "Depth family source project unexpectedly contained "
                        + $"{sourceProject.connections.Count} connections instead of 7.");

                // The serialized data and the snapshot are both taken before deletion; they are
                // the reference for every comparison after load.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("DepthFamily.SourceSerialized",
                    "5 modules and 7 connections serialized.");

                // === 4. Destroy the source first, so the load constructs fresh instances. ===
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject), "Depth family source project could not be deleted.");
                // Cleared after a successful deletion so the finally block does not try to delete
                // it a second time.
                sourceProject = null;
                // Three frames let the deletion settle before the load builds new module
                // instances.
                await UniTask.DelayFrame(3);

                // === 5. Load the saved depth chain and compare it with the source snapshot. ===
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Depth family project load returned null.");
                // Ten frames pass before capture so the loaded modules and connections are in
                // place when the snapshot is taken.
                await UniTask.DelayFrame(10);
                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "DepthFamily.AfterLoad");

                // Each module is looked up by type, which works because the chain holds exactly
                // one of each.
                var loadedDepthOutput = FindModule<DepthOutputModule>(loadedProject);
                var loadedRelight = FindModule<RelightModule>(loadedProject);
                var loadedMask = FindModule<DepthMaskModule>(loadedProject);
                var loadedParallax = FindModule<DepthParallaxModule>(loadedProject);
                RequireNotNull(loadedDepthOutput, "Loaded depth family project has no DepthOutputModule.");
                RequireNotNull(loadedRelight, "Loaded depth family project has no RelightModule.");
                RequireNotNull(loadedMask, "Loaded depth family project has no DepthMaskModule.");
                RequireNotNull(loadedParallax, "Loaded depth family project has no DepthParallaxModule.");

                // Compare BOTH layers: the runtime module's state and the wrapper
                // (port-bound *Input field) values.
                Require(loadedDepthOutput.inferenceEveryNFrames.Value == 3
                        && loadedDepthOutput.skipFramesInput.Value == 3,
                    "DepthOutput Skip (state or wrapper) was not restored: "
                    + $"state={loadedDepthOutput.inferenceEveryNFrames.Value}, "
                    + $"wrapper={loadedDepthOutput.skipFramesInput.Value}.");
                Require(Mathf.Approximately(loadedRelight.currentLightX.Value, 0.7f)
                        && Mathf.Approximately(loadedRelight.lightXInput.Value, 0.7f),
                    "Relight LightX (state or wrapper) was not restored: "
                    + $"state={loadedRelight.currentLightX.Value:R}, "
                    + $"wrapper={loadedRelight.lightXInput.Value:R}.");
                Require(Mathf.Approximately(loadedRelight.currentLightDepth.Value,
                            ExpectedExtrudeRebakeThreshold)
                        && Mathf.Approximately(loadedRelight.currentRays.Value, 1.3f),
                    "Relight UI-only values were not restored: "
                    + $"lightDepth={loadedRelight.currentLightDepth.Value:R}, "
                    + $"rays={loadedRelight.currentRays.Value:R}.");
                Require(Mathf.Approximately(loadedMask.currentCenter.Value, ExpectedText3DDepth)
                        && Mathf.Approximately(loadedMask.currentWidth.Value, 0.2f)
                        && loadedMask.currentInvert.Value
                        && Mathf.Approximately(loadedMask.currentRepeat.Value, 3f),
                    "DepthMask values were not restored: "
                    + $"center={loadedMask.currentCenter.Value:R}, "
                    + $"width={loadedMask.currentWidth.Value:R}, invert={loadedMask.currentInvert.Value}, "
                    + $"repeat={loadedMask.currentRepeat.Value:R}.");
                Require(Mathf.Approximately(loadedParallax.currentShiftX.Value, 0.5f)
                        && Mathf.Approximately(loadedParallax.currentDolly.Value, 0.25f)
                        && Mathf.Approximately(loadedParallax.currentPivot.Value, 0.7f),
                    "DepthParallax values were not restored: "
                    + $"shiftX={loadedParallax.currentShiftX.Value:R}, "
                    + $"dolly={loadedParallax.currentDolly.Value:R}, "
                    + $"pivot={loadedParallax.currentPivot.Value:R}.");
                // Non-null input values show that the connections were rebuilt and now deliver
                // textures, not merely that they were listed in the saved data.
                Require(loadedRelight.depthInput.Value != null && loadedMask.depthInput.Value != null
                        && loadedParallax.depthInput.Value != null && loadedDepthOutput.textureInput.Value != null,
                    "Depth family connections were not all restored.");

                // Saving the loaded project again must match the first save, and the snapshot is
                // retaken so that the second serialization is shown not to change live state.
                var loadedData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, loadedData, "DepthFamily.SecondSave");
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "DepthFamily.SecondSave");

                // === 6. Disconnecting Relight's Depth must clear its reference, leave the
                // upstream depth buffer alive and unchanged, and keep Relight's output
                // (luma fallback) without logged errors. ===
                var depthBufferBeforeDisconnect = loadedDepthOutput.depthOutput.RenderTexture;
                int errorsBeforeDisconnect = capturedErrors.Count;
                // Only Relight's Depth port is disconnected; DepthMask and DepthParallax stay
                // wired to the same buffer.
                DisconnectPort(connectionManager, loadedProject, loadedRelight.depthInput.Port);
                await UniTask.DelayFrame(5);
                Require(loadedRelight.depthInput.Value == null,
                    "Relight Depth did not clear its reference on disconnect.");
                // Reference equality proves DepthOutput still publishes the very same texture, and
                // IsCreated shows it was not released.
                Require(depthBufferBeforeDisconnect != null
                        && depthBufferBeforeDisconnect.IsCreated()
                        && loadedDepthOutput.depthOutput.RenderTexture == depthBufferBeforeDisconnect,
                    "Relight destroyed the upstream depth buffer when Depth was disconnected.");
                // With no depth, Relight must still have a created output texture.
                Require(loadedRelight.output.RenderTexture != null
                        && loadedRelight.output.RenderTexture.IsCreated(),
                    "Relight lost its output after Depth was disconnected (luma fallback must survive).");
                // Measured from the baseline taken just before the disconnect, so only errors from
                // these five frames count.
                Require(capturedErrors.Count == errorsBeforeDisconnect,
                    "Relight logged errors after Depth was disconnected.");

                // Recorded only when every preceding check in the try block has been reached.
                report.AddPass("DepthFamily.RoundTrip",
                    "DepthOutput, Relight, DepthMask and DepthParallax passed save, destroy, load, "
                    + "wrapper restore, second-save, format (RFloat+UAV / ARGBHalf / ARGB32 mask), "
                    + "depthless degradation, and disconnect checks.");
            } finally {
                // The Projects check skips a project that is no longer registered, such as one
                // already deleted.
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject)) {
                    projectManager.SetActiveProject(loadedProject);
                    // Same activate, clear and reactivate sequence as the deliberate deletion,
                    // because clearing acts on the active project.
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                // Non-null only if the try block stopped before the deliberate source deletion.
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject)) {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // The original project may be null or gone, so it is reactivated only if it is
                // still registered.
                if (originalProject != null && projectManager.Projects.Contains(originalProject)) {
                    projectManager.SetActiveProject(originalProject);
                }
                // Two frames let the cleanup settle before the caller's next step runs.
                await UniTask.DelayFrame(2);
            }
        }
    }
}
