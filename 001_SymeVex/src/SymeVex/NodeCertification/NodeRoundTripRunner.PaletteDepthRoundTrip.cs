/*
 * Builds a three-module project in which a reaction-diffusion source feeds both a palette
 * extractor and a depth blend. It checks that out-of-range inputs are clamped on both the module
 * state and its wrapper, then wires four connections and serializes the project. It deletes the
 * source project, rebuilds it from the serialized data, and compares snapshots and a second
 * serialization against the first. On the loaded project it drives the palette with a generated
 * gradient and counts color-port publishes to test cyclic fill, idle behaviour, determinism and
 * black-out on disconnect, then disconnects Depth A alone. Results go to the shared report and
 * error checks read the shared capturedErrors list; the finally block removes any project the run
 * still holds and reactivates the original.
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
        // Round-trip fixture for Palette from Video (Count clamping, cyclic
        // padding to 8 slots) and Depth Blend (the `Depth A` connection): wire
        // ReactionDiffusion → { PaletteFromVideo.In | DepthBlend.A / B / DepthA },
        // save, delete, reload — then assert both the wrapper `Value` and the
        // module state, the restored connections and the reconstructed palette
        // colors.
        async UniTask RunPaletteDepthRoundTrip()
        {
            // Every manager comes from the EdgeManager singleton. The active project is read
            // before anything is created so that the finally block can hand control back to it.
            var edgeManager = EdgeManager.instance;
            var projectManager = edgeManager.projectManager;
            var serializer = edgeManager.NodeProjectSerializer;
            var connectionManager = edgeManager.connectionManager;
            var originalProject = projectManager.ActiveProject;
            // Both project locals start null, meaning nothing to clean up. The finally block
            // deletes only those still non-null and still listed in projectManager.Projects.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            RenderTexture staticSource = null; // owned by this run, not a module — must be destroyed by us

            try
            {
                // The name carries the UTC time as HHmmss, so a run at 14:05:09 creates
                // "PaletteDepthRT_Source_140509".
                sourceProject = projectManager.CreateNewProject(
                    $"PaletteDepthRT_Source_{DateTime.UtcNow:HHmmss}");

                var factory = ModuleFactory.instance;
                var source = factory.CreateModule<ReactionDiffusionModule>();
                var palette = factory.CreateModule<PaletteFromVideoModule>();
                var depthBlend = factory.CreateModule<DepthBlendModule>();
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(palette, "PaletteFromVideoModule creation returned null.");
                RequireUnityObject(depthBlend, "DepthBlendModule creation returned null.");
                // Waits three frames so the new modules can finish setup before
                // RequireGeneratedNode inspects them.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");
                RequireGeneratedNode(palette, "PaletteFromVideoModule after fixture setup");
                RequireGeneratedNode(depthBlend, "DepthBlendModule after fixture setup");

                // Known-bad input: Count 9 must clamp to 8, checked on both
                // state and wrapper.
                palette.countInput.Value = 9;
                // Taken together, this check and the next pin Count to the range 2..8: 9 must read
                // back as 8, and 1 as 2.
                Require(
                    palette.currentCount.Value == 8 && palette.countInput.Value == 8,
                    $"PaletteFromVideo Count did not clamp 9 to 8: " +
                    $"state={palette.currentCount.Value}, wrapper={palette.countInput.Value}.");

                // Count 1 clamps up to 2 the same way.
                palette.countInput.Value = 1;
                Require(
                    palette.currentCount.Value == 2 && palette.countInput.Value == 2,
                    $"PaletteFromVideo Count did not clamp 1 to 2: " +
                    $"state={palette.currentCount.Value}, wrapper={palette.countInput.Value}.");

                // Distinct values to prove restore; out-of-range Bias and
                // Softness must clamp before saving.
                palette.countInput.Value = 3;
                // Count 3 lies inside 2..8 and is stored unchanged, making it the value expected
                // after reload. Bias 1.8 is above the upper bound and must come back as 1.
                depthBlend.biasInput.Value = 1.8f;
                Require(
                    Mathf.Approximately(depthBlend.currentBias.Value, 1f) &&
                    Mathf.Approximately(depthBlend.biasInput.Value, 1f),
                    $"DepthBlend Bias did not clamp 1.8 to 1: " +
                    $"state={depthBlend.currentBias.Value:R}, wrapper={depthBlend.biasInput.Value:R}.");
                // Softness -0.5 is below the lower bound and must come back as 0. The reload
                // checks expect these clamped values, not the raw inputs.
                depthBlend.softnessInput.Value = -0.5f;
                Require(
                    Mathf.Approximately(depthBlend.currentSoftness.Value, 0f) &&
                    Mathf.Approximately(depthBlend.softnessInput.Value, 0f),
                    $"DepthBlend Softness did not clamp -0.5 to 0: " +
                    $"state={depthBlend.currentSoftness.Value:R}, " +
                    $"wrapper={depthBlend.softnessInput.Value:R}.");

                // Feed A and B from the source with no depth connected: DepthBlend
                // must still render without logging errors. Then attach DepthA
                // and the palette input and confirm it renders too.
                var errorsBeforeDepthless = capturedErrors.Count;
                // A and B both take the same source output. The error count captured just before
                // is the baseline, so any error logged during the wait counts as a failure.
                ConnectPorts(connectionManager, source, "Render Texture", depthBlend, "A");
                ConnectPorts(connectionManager, source, "Render Texture", depthBlend, "B");
                // Five frames give DepthBlend time to allocate and render its output before the
                // check.
                await UniTask.DelayFrame(5);
                Require(
                    depthBlend.output.RenderTexture != null &&
                    depthBlend.output.RenderTexture.IsCreated(),
                    "DepthBlend did not create an output while no depth was connected.");
                Require(
                    capturedErrors.Count == errorsBeforeDepthless,
                    "DepthBlend logged errors while no depth was connected.");

                // Depth A and the palette In are the third and fourth connections. Together with A
                // and B they make up the four the project count check expects.
                ConnectPorts(connectionManager, source, "Render Texture", depthBlend, "DepthA");
                ConnectPorts(connectionManager, source, "Render Texture", palette, "In");
                await UniTask.DelayFrame(5);
                // The Mask output must be its own texture, at the Out resolution,
                // in ARGB32.
                {
                    // The braces scope outTexture and maskTexture to the mask checks only.
                    var outTexture = depthBlend.output.RenderTexture;
                    var maskTexture = depthBlend.maskOutput.RenderTexture;
                    RequireNotNull(maskTexture, "DepthBlend did not publish a Mask texture.");
                    Require(maskTexture.IsCreated(), "DepthBlend Mask texture was not created.");
                    // ReferenceEquals compares instances, not contents. Distinct textures are
                    // required so the mask is not written into the Out image.
                    Require(!ReferenceEquals(outTexture, maskTexture),
                        "DepthBlend published the same texture instance for Out and Mask.");
                    Require(
                        maskTexture.width == outTexture.width &&
                        maskTexture.height == outTexture.height,
                        $"DepthBlend Mask was {maskTexture.width}x{maskTexture.height} instead of the " +
                        $"Out resolution {outTexture.width}x{outTexture.height}.");
                    Require(
                        maskTexture.format == RenderTextureFormat.ARGB32,
                        $"DepthBlend Mask was {maskTexture.format} instead of ARGB32 " +
                        "(MaskMix reads masks as RGB luminance; single-channel formats cap at 0.21).");
                    report.AddPass("PaletteDepth.DepthBlend.MaskTexture",
                        $"{maskTexture.width}x{maskTexture.height} {maskTexture.format}");
                }
                // Three modules come from the factory calls and four connections from the
                // ConnectPorts calls above. These counts confirm the project holds exactly the
                // fixture before it is serialized.
                Require(
                    sourceProject.modules.Count == 3,
                    $"Palette/Depth source project unexpectedly contained " +
                    $"{sourceProject.modules.Count} modules.");
                Require(
                    sourceProject.connections.Count == 4,
                    $"Palette/Depth source project unexpectedly contained " +
                    $"{sourceProject.connections.Count} connections instead of 4.");
                // sourceData is the only thing the reload uses. The snapshot is captured from the
                // live project now, because the project is deleted below.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("PaletteDepth.SourceSerialized", "3 modules and 4 connections serialized.");

                // ClearAllConnections takes no project argument, so the source project is made
                // active around the call. The original project is reactivated before deletion.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(
                    projectManager.DeleteProject(sourceProject),
                    "Palette/Depth source project could not be deleted.");
                // Cleared so the finally block does not try to delete a project that is already
                // gone.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // The load builds new module instances from sourceData. The module references
                // created above belong to the deleted project, which is why the loaded modules are
                // looked up with FindModule.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Palette/Depth project load returned null.");
                // Ten frames let the loaded modules and connections settle before the snapshot is
                // taken.
                await UniTask.DelayFrame(10);
                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "PaletteDepth.AfterLoad");

                var loadedSource = FindModule<ReactionDiffusionModule>(loadedProject);
                var loadedPalette = FindModule<PaletteFromVideoModule>(loadedProject);
                var loadedDepthBlend = FindModule<DepthBlendModule>(loadedProject);
                RequireNotNull(loadedSource, "Loaded Palette/Depth project has no ReactionDiffusionModule.");
                RequireNotNull(loadedPalette, "Loaded Palette/Depth project has no PaletteFromVideoModule.");
                RequireNotNull(loadedDepthBlend, "Loaded Palette/Depth project has no DepthBlendModule.");

                // Assert both the module state and the wrapper `Value`.
                Require(
                    loadedPalette.currentCount.Value == 3 && loadedPalette.countInput.Value == 3,
                    "PaletteFromVideo count (state or wrapper) was not restored: " +
                    $"state={loadedPalette.currentCount.Value}, wrapper={loadedPalette.countInput.Value}.");
                // Bias is expected to be 1, not 1.8, because the clamped value is what was saved.
                // Softness likewise expects 0.
                Require(
                    Mathf.Approximately(loadedDepthBlend.currentBias.Value, 1f) &&
                    Mathf.Approximately(loadedDepthBlend.biasInput.Value, 1f),
                    $"DepthBlend bias (state or wrapper) was not restored: " +
                    $"state={loadedDepthBlend.currentBias.Value:R}, " +
                    $"wrapper={loadedDepthBlend.biasInput.Value:R}.");
                Require(
                    Mathf.Approximately(loadedDepthBlend.currentSoftness.Value, 0f) &&
                    Mathf.Approximately(loadedDepthBlend.softnessInput.Value, 0f),
                    $"DepthBlend softness (state or wrapper) was not restored: " +
                    $"state={loadedDepthBlend.currentSoftness.Value:R}, " +
                    $"wrapper={loadedDepthBlend.softnessInput.Value:R}.");
                // A non-null Value means a texture is actually arriving through the restored
                // connection, not just that a connection record exists.
                Require(
                    loadedPalette.inInput.Value != null,
                    "PaletteFromVideo In connection was not restored.");
                // Each of the three DepthBlend inputs must carry a texture. If any one was not
                // restored, the whole check fails.
                Require(
                    loadedDepthBlend.inputA.Value != null && loadedDepthBlend.inputB.Value != null &&
                    loadedDepthBlend.depthAInput.Value != null,
                    "DepthBlend A / B / Depth A connections were not all restored.");

                // Second save: the second serialization must match the first,
                // and the rebuilt project must match the original snapshot again.
                var loadedData = serializer.SerializeProject(loadedProject);
                // Comparing a save of the rebuilt project against the first save catches fields
                // that load but are written back differently.
                CompareSerializedProjects(sourceData, loadedData, "PaletteDepth.SecondSave");
                CompareSnapshots(
                    sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "PaletteDepth.SecondSave");

                // Count the palette publishes so the waits below can confirm
                // the publish cycle really ran.
                var paletteEvents = 0;
                // Publishes are counted on color1Output only, as a proxy for a full publish cycle.
                // AddTo ties the subscription to loadedPalette so it is disposed with that module.
                loadedPalette.color1Output.Port.OnValueChanged
                    .Subscribe(_ => paletteEvents++)
                    .AddTo(loadedPalette);

                // With Count 3, the 8 slots must repeat the first three colors
                // cyclically.
                staticSource = CreateGradientTexture(64, 64);
                // Setting the wrapper directly replaces the source's texture with the static
                // gradient. The palette then reads input that does not change from frame to frame.
                loadedPalette.inInput.Value = staticSource;
                Require(
                    await WaitUntil(() => paletteEvents > 0, 900),
                    "PaletteFromVideo never published a color for a static source.");
                await WaitSeconds(1.5f); // let remaining static frames drain through

                // Slots 0..2 hold the three extracted colors and later slots must repeat them.
                // Index 5 is compared with 5 % 3 = 2, so slot 6 must equal slot 3, and index 7 is
                // compared with index 1.
                var firstPalette = ReadPaletteColors(loadedPalette);
                for (var index = 3; index < firstPalette.Length; index++)
                    Require(
                        firstPalette[index] == firstPalette[index % 3],
                        $"PaletteFromVideo slot {index + 1} was {firstPalette[index]} instead of the cyclic " +
                        $"repeat of slot {(index % 3) + 1} ({firstPalette[index % 3]}).");
                report.AddPass(
                    "PaletteDepth.Palette.CyclicFill",
                    $"{3} colors repeated to 8 slots");

                // A static source must not keep re-driving the publish loop:
                // at most one publish within a two-second window.
                var eventsBeforeIdle = paletteEvents;
                // The allowance of one publish tolerates a single trailing event. Two or more
                // means a static image keeps re-triggering the publish loop.
                await WaitSeconds(2f);
                Require(
                    paletteEvents - eventsBeforeIdle <= 1,
                    $"PaletteFromVideo published {paletteEvents - eventsBeforeIdle} time(s) in " +
                    $"{2f}s for a static source (decimation/deadband regression).");

                // Cyclic determinism: Count 3 → 4 → 3 on the loaded project
                // must reconstruct the exact same 8 slots from the same source.
                loadedPalette.countInput.Value = 4;
                // The two-frame pause lets the module process Count 4 before it reverts to 3, so
                // the count really changes twice.
                await UniTask.DelayFrame(2);
                loadedPalette.countInput.Value = 3;
                // The republish must actually happen, otherwise the comparison
                // below is just stale state.
                var eventsBeforeRepublish = paletteEvents;
                // The baseline is taken after the count returns to 3. Only a publish after that
                // point satisfies the wait.
                Require(
                    await WaitUntil(() => paletteEvents > eventsBeforeRepublish, 900),
                    "PaletteFromVideo never republished after its Count was cycled.");
                await WaitSeconds(1.5f);
                var secondPalette = ReadPaletteColors(loadedPalette);
                // Unlike the cyclic check, this loop compares every slot, including the first
                // three, against the first extraction.
                for (var index = 0; index < firstPalette.Length; index++)
                    Require(
                        firstPalette[index] == secondPalette[index],
                        $"PaletteFromVideo slot {index + 1} was not deterministic: " +
                        $"{firstPalette[index]} then {secondPalette[index]}.");
                report.AddPass(
                    "PaletteDepth.Palette.Deterministic",
                    $"{8} slots matched across two extractions");

                // Disconnect the color source: every slot must go black.
                DisconnectPort(connectionManager, loadedProject, loadedPalette.inInput.Port);
                // Four frames give the disconnect time to propagate before the colors are read.
                await UniTask.DelayFrame(4);
                var droppedPalette = ReadPaletteColors(loadedPalette);
                for (var index = 0; index < droppedPalette.Length; index++)
                    Require(
                        droppedPalette[index] == Color.black,
                        $"PaletteFromVideo slot {index + 1} was {droppedPalette[index]} instead of black after " +
                        "its source was disconnected (stale color would keep lighting the downstream).");

                // Disconnect Depth A only: the reference must clear, the upstream
                // texture must survive, and DepthBlend must keep rendering
                // without logging errors.
                var depthTextureBefore = loadedSource.renderTextureOutput.RenderTexture;
                var errorsBeforeDepthDisconnect = capturedErrors.Count;
                // Only Depth A is disconnected; A and B stay wired, so DepthBlend still has inputs
                // to render.
                DisconnectPort(connectionManager, loadedProject, loadedDepthBlend.depthAInput.Port);
                await UniTask.DelayFrame(5);
                Require(
                    loadedDepthBlend.depthAInput.Value == null,
                    "DepthBlend Depth A did not clear its reference on disconnect.");
                // The texture must still be created and still be the same instance the source
                // publishes.
                Require(
                    depthTextureBefore != null && depthTextureBefore.IsCreated() &&
                    loadedSource.renderTextureOutput.RenderTexture == depthTextureBefore,
                    "DepthBlend destroyed the upstream texture when Depth A was disconnected.");
                Require(
                    loadedDepthBlend.output.RenderTexture != null &&
                    loadedDepthBlend.output.RenderTexture.IsCreated(),
                    "DepthBlend lost its output after Depth A was disconnected " +
                    "(luma fallback must survive).");
                Require(
                    capturedErrors.Count == errorsBeforeDepthDisconnect,
                    "DepthBlend logged errors after Depth A was disconnected.");

                report.AddPass(
                    "PaletteDepth.RoundTrip",
                    "PaletteFromVideo and DepthBlend passed save, destroy, load, wrapper restore, " +
                    "second-save, cyclic fill, determinism, decimation, and disconnect checks.");
            }
            finally
            {
                // Projects.Contains skips a project that was never added or has already been
                // removed. The same activate, clear, reactivate, delete order as in the body is
                // used for cleanup.
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                // sourceProject is non-null here only if the body stopped before its deletion
                // step.
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // The original project is reactivated only if it still exists, leaving the editor
                // as the run found it.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                    projectManager.SetActiveProject(originalProject);

                // The gradient is owned by this run, not by a module.
                ReleaseFixtureTexture(staticSource);
                // The two-frame wait gives the deletions and texture release a frame boundary to
                // take effect before the next fixture runs.
                await UniTask.DelayFrame(2);
            }
        }
    }
}
