/*
 * Runs a save, destroy and load round trip over a chain of field-processing modules and records
 * each check in the shared report. The async method builds a throwaway project, creates and wires
 * eight modules, and probes each parameter's clamping and its syncing between state and wrapper.
 * It then serializes the project, deletes it and reloads it from the serialized data. After load
 * it compares snapshots, restored values and connections, and saves again to confirm the output
 * matches the first save. Last it exercises live behaviour: a ring rebuild on a resolution change,
 * and output reset on disconnect. Frame delays between steps give modules time to publish
 * textures, and the finally block deletes what the fixture made and reactivates the original
 * project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SymeVex.UIToolkit;
using SymeVex.ModularSystemV2;
using UnityEngine;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Every step reads singletons reached through EdgeManager, so this must run in a scene
        /// where those managers exist. Checks go through Require, RequireNotNull and CheckFloat,
        /// and results are added to report.
        /// </summary>
        private async UniTask RunFieldProcessRoundTrip()
        {
            EdgeManager edgeManager = EdgeManager.instance;
            NodeProjectManager projectManager = edgeManager.projectManager;
            NodeProjectSerializer serializer = edgeManager.NodeProjectSerializer;
            ConnectionManager connectionManager = edgeManager.connectionManager;
            // The project that was active before the run, captured so that it can be reactivated
            // once the fixture projects are deleted.
            NodeProject originalProject = projectManager.ActiveProject;
            // Declared outside the try and left null until assigned, so the finally block can tell
            // which projects actually exist and still need deleting.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            // Synthetic textures this fixture allocates (NOT production chain textures).
            // Tracked separately so the finally block can release them deterministically.
            RenderTexture whiteTexture = null;
            // Two field-format textures of different sizes, used after load to force FieldDelay to
            // see an input resolution change.
            RenderTexture lowResField = null;
            RenderTexture highResField = null;

            try
            {
                // The UTC time suffix (for example 14:03:07 gives FieldChainRT_Source_140307)
                // keeps run names distinct. The modules created next must land in this project, as
                // the count check of eight modules later requires.
                sourceProject = projectManager.CreateNewProject($"FieldChainRT_Source_{DateTime.UtcNow:HHmmss}");

                var factory = ModuleFactory.instance;
                var source = factory.CreateModule<ReactionDiffusionModule>();
                var fieldNoise = factory.CreateModule<FieldNoiseModule>();
                var fieldSmooth = factory.CreateModule<FieldSmoothModule>();
                var fieldThreshold = factory.CreateModule<FieldThresholdModule>();
                var fieldDelay = factory.CreateModule<FieldDelayModule>();
                var opticalFlow = factory.CreateModule<OpticalFlowModule>();
                var frameBuffer = factory.CreateModule<FrameBufferModule>();
                var bufferSample = factory.CreateModule<BufferSampleModule>();

                // Each creation is checked before any member is touched, so a failed factory call
                // is reported by module name rather than as a later null access.
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(fieldNoise, "FieldNoiseModule creation returned null.");
                RequireUnityObject(fieldSmooth, "FieldSmoothModule creation returned null.");
                RequireUnityObject(fieldThreshold, "FieldThresholdModule creation returned null.");
                RequireUnityObject(fieldDelay, "FieldDelayModule creation returned null.");
                RequireUnityObject(opticalFlow, "OpticalFlowModule creation returned null.");
                RequireUnityObject(frameBuffer, "FrameBufferModule creation returned null.");
                RequireUnityObject(bufferSample, "BufferSampleModule creation returned null.");

                // Nodes are generated asynchronously, so three frames pass before each module's
                // node is required to exist.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");
                RequireGeneratedNode(fieldNoise, "FieldNoiseModule after fixture setup");
                RequireGeneratedNode(opticalFlow, "OpticalFlowModule after fixture setup");
                RequireGeneratedNode(frameBuffer, "FrameBufferModule after fixture setup");
                RequireGeneratedNode(fieldSmooth, "FieldSmoothModule after fixture setup");
                RequireGeneratedNode(fieldThreshold, "FieldThresholdModule after fixture setup");
                RequireGeneratedNode(fieldDelay, "FieldDelayModule after fixture setup");
                RequireGeneratedNode(bufferSample, "BufferSampleModule after fixture setup");

                // FrameBuffer settings: shader access on, half a second of capacity and quarter
                // resolution. They are not asserted one by one, but the snapshot comparison after
                // load covers them.
                frameBuffer.currentShaderAccess.Value = true;
                frameBuffer.currentCapacitySeconds.Value = 0.5f;
                frameBuffer.currentResolutionScale.Value = FrameBufferModule.ResolutionScale.Quarter;

                // Clamp probe: writing 5 through the wrapper must leave both the state and the
                // wrapper at 1, which proves the wrapper clamps and the clamped state feeds back
                // to it.
                fieldSmooth.radiusInput.Value = 5f;
                Require(
                    Mathf.Approximately(fieldSmooth.currentRadius.Value, 1f) &&
                    Mathf.Approximately(fieldSmooth.radiusInput.Value, 1f),
                    "FieldSmooth Radius did not clamp 5 to 1: " +
                    $"state={fieldSmooth.currentRadius.Value:R}, wrapper={fieldSmooth.radiusInput.Value:R}.");
                // In-range value that the post-load check expects to be restored as 0.72 in both
                // state and wrapper.
                fieldSmooth.radiusInput.Value = 0.72f;
                // Writes straight to the state, bypassing the wrapper, to prove the state clamps
                // on its own (9 becomes 4).
                fieldSmooth.currentIterations.Value = 9;
                Require(fieldSmooth.currentIterations.Value == 4,
                    $"FieldSmooth Iterations did not self-clamp 9 to 4: {fieldSmooth.currentIterations.Value}.");

                // The wrapper is set to 0.35, then the state is set to 0.5 to check that a state
                // change reaches the wrapper. The wrapper is then put back to 0.35, the value the
                // load checks expect, along with softness and invert.
                fieldThreshold.thresholdInput.Value = 0.35f;
                fieldThreshold.softnessInput.Value = ExpectedDrift;
                fieldThreshold.currentInvert.Value = true;
                fieldThreshold.currentThreshold.Value = 0.5f;
                Require(Mathf.Approximately(fieldThreshold.thresholdInput.Value, 0.5f),
                    "FieldThreshold state change did not propagate to its wrapper: " +
                    $"{fieldThreshold.thresholdInput.Value:R}.");
                fieldThreshold.thresholdInput.Value = 0.35f;

                // Upper clamp probe for Delay: 99 must become 2 in both state and wrapper.
                fieldDelay.delayInput.Value = 99f;
                Require(
                    Mathf.Approximately(fieldDelay.currentDelaySeconds.Value, 2f) &&
                    Mathf.Approximately(fieldDelay.delayInput.Value, 2f),
                    "FieldDelay Delay did not clamp 99 to 2: " +
                    $"state={fieldDelay.currentDelaySeconds.Value:R}, wrapper={fieldDelay.delayInput.Value:R}.");
                // Settle on an editable grid value.
                fieldDelay.delayInput.Value = ExpectedGridSpacing;

                // Same clamp probe for Flow Scale, whose upper bound is also 2.
                bufferSample.flowScaleInput.Value = 99f;
                Require(
                    Mathf.Approximately(bufferSample.currentFlowScale.Value, 2f) &&
                    Mathf.Approximately(bufferSample.flowScaleInput.Value, 2f),
                    "BufferSample Flow Scale did not clamp 99 to 2: " +
                    $"state={bufferSample.currentFlowScale.Value:R}, " +
                    $"wrapper={bufferSample.flowScaleInput.Value:R}.");
                // Lower bound probe: a negative Time Depth must clamp to 0.
                bufferSample.timeDepthInput.Value = -1f;
                Require(
                    Mathf.Approximately(bufferSample.currentTimeDepth.Value, 0f) &&
                    Mathf.Approximately(bufferSample.timeDepthInput.Value, 0f),
                    "BufferSample Time Depth did not clamp -1 to 0: " +
                    $"state={bufferSample.currentTimeDepth.Value:R}, " +
                    $"wrapper={bufferSample.timeDepthInput.Value:R}.");
                // Final values that are checked in the raw JSON and again after load.
                bufferSample.timeDepthInput.Value = ExpectedText3DDepth;
                // Mixed sign round-trips: a negative flow scale must survive save/load too.
                bufferSample.flowScaleInput.Value = -ExpectedGridSpacing;

                // Wiring: noise, smooth, threshold and delay form a linear Flow chain. The
                // reaction-diffusion source feeds both OpticalFlow and BufferSample's TimeMap, and
                // OpticalFlow and FrameBuffer feed BufferSample, for seven connections in all.
                // FrameBuffer's own input stays unconnected until the lifecycle checks.
                ConnectPorts(connectionManager, fieldNoise, "Flow",
                    fieldSmooth, "Flow");
                ConnectPorts(connectionManager, fieldSmooth, "Out",
                    fieldThreshold, "Flow");
                ConnectPorts(connectionManager, fieldThreshold, "Out",
                    fieldDelay, "Flow");
                // An independent Image source keeps this chain's RenderTexture providers exact.
                ConnectPorts(connectionManager, source, "Render Texture",
                    opticalFlow, "In");
                ConnectPorts(connectionManager, source, "Render Texture",
                    bufferSample, "TimeMap");
                ConnectPorts(connectionManager, opticalFlow, "Flow",
                    bufferSample, "Flow");
                ConnectPorts(connectionManager, frameBuffer, "Buffer",
                    bufferSample, "Buffer");

                // Let every processor publish current two-channel flow/buffer textures.
                await UniTask.DelayFrame(8);
                // Each field processor must have published an RGHalf output before anything is
                // saved, so a format problem is caught apart from serialization.
                VerifyFieldOutputTexture("FieldChain.BeforeSave.FieldSmooth", fieldSmooth.OutputTexture);
                VerifyFieldOutputTexture("FieldChain.BeforeSave.FieldThreshold", fieldThreshold.OutputTexture);
                VerifyFieldOutputTexture("FieldChain.BeforeSave.FieldDelay", fieldDelay.OutputTexture);

                // Surgical step changes: editing a parameter of a live node must neither
                // reallocate its output texture nor rebuild the ring.
                RenderTexture smoothOutputBefore = fieldSmooth.OutputTexture;
                // Two different iteration counts are tried, each given two frames to take effect.
                // The last write, 3, is the value expected after load.
                fieldSmooth.currentIterations.Value = 4;
                await UniTask.DelayFrame(2);
                Require(fieldSmooth.OutputTexture == smoothOutputBefore,
                    "FieldSmooth reallocated its output texture when Iterations changed to 4.");
                fieldSmooth.currentIterations.Value = 1;
                await UniTask.DelayFrame(2);
                Require(fieldSmooth.OutputTexture == smoothOutputBefore,
                    "FieldSmooth reallocated its output texture when Iterations returned to 1.");
                fieldSmooth.currentIterations.Value = 3;

                // Delay is moved within its range (0.2, then 1.9). Only the amount changes, so the
                // ring texture must stay the same object.
                RenderTexture delayOutputBefore = fieldDelay.OutputTexture;
                fieldDelay.delayInput.Value = 0.2f;
                await UniTask.DelayFrame(2);
                fieldDelay.delayInput.Value = 1.9f;
                await UniTask.DelayFrame(2);
                Require(fieldDelay.OutputTexture == delayOutputBefore,
                    "FieldDelay reallocated its ring while only the Delay amount changed.");
                // Returning to ExpectedGridSpacing and waiting three frames confirms that both
                // state and wrapper settle on the value that gets saved.
                fieldDelay.delayInput.Value = ExpectedGridSpacing;
                await UniTask.DelayFrame(3);
                Require(
                    Mathf.Approximately(fieldDelay.currentDelaySeconds.Value, ExpectedGridSpacing) &&
                    Mathf.Approximately(fieldDelay.delayInput.Value, ExpectedGridSpacing),
                    "FieldDelay Delay did not settle: " +
                    $"state={fieldDelay.currentDelaySeconds.Value:R}, " +
                    $"wrapper={fieldDelay.delayInput.Value:R}.");

                // Eight created modules and seven ConnectPorts calls. Any other count means a
                // module or connection was added or dropped during setup.
                Require(sourceProject.modules.Count == 8,
                    $"Field chain source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 7,
                    "Field chain source project unexpectedly contained " +
                    $"{sourceProject.connections.Count} connections instead of 7.");

                // The guid is read before serializing so that BufferSample's entry can be found in
                // the serialized module JSON list.
                string bufferSampleGuid = bufferSample.GetModuleData().guidStr;
                // sourceData is the only thing the reload uses. The snapshot taken at the same
                // moment is the reference for both later comparisons.
                NodeProjectInformation sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("FieldChain.SourceSerialized", "8 modules and 7 connections serialized.");

                // Checks the raw JSON fields flowScale and timeDepth directly, so a negative flow
                // scale is shown to persist in the saved form itself and not only after a load.
                Dictionary<string, JObject> moduleDataByGuid = ParseModuleJsonByGuid(sourceData.ModuleDataJsonList);
                Require(moduleDataByGuid.TryGetValue(bufferSampleGuid, out JObject bufferSampleData),
                    $"BufferSample module JSON was not found by guid {bufferSampleGuid}.");
                CheckFloat("FieldChain.BufferSample.Serialized.FlowScale",
                    -ExpectedGridSpacing, bufferSampleData.Value<float>("flowScale"));
                CheckFloat("FieldChain.BufferSample.Serialized.TimeDepth",
                    ExpectedText3DDepth, bufferSampleData.Value<float>("timeDepth"));

                // Connections are cleared while the source project is active, and the original
                // project is reactivated before deletion. The finally block repeats this order.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "Field chain source project could not be deleted.");
                // Nulled so the finally block does not try to delete it a second time.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // Loads only from the in-memory serialized data. Twelve frames then give the
                // rebuilt nodes time to reconnect and publish textures.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Field chain project load returned null.");
                await UniTask.DelayFrame(12);

                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "FieldChain.AfterLoad");

                // Lookup is by type, which works because the chain holds exactly one module of
                // each of these types.
                var loadedFieldSmooth = FindModule<FieldSmoothModule>(loadedProject);
                var loadedFieldThreshold = FindModule<FieldThresholdModule>(loadedProject);
                var loadedFieldDelay = FindModule<FieldDelayModule>(loadedProject);
                var loadedFrameBuffer = FindModule<FrameBufferModule>(loadedProject);
                var loadedBufferSample = FindModule<BufferSampleModule>(loadedProject);
                RequireNotNull(loadedFieldSmooth, "Loaded field chain project has no FieldSmoothModule.");
                RequireNotNull(loadedFieldThreshold, "Loaded field chain project has no FieldThresholdModule.");
                RequireNotNull(loadedFieldDelay, "Loaded field chain project has no FieldDelayModule.");
                RequireNotNull(loadedFrameBuffer, "Loaded field chain project has no FrameBufferModule.");
                RequireNotNull(loadedBufferSample, "Loaded field chain project has no BufferSampleModule.");

                // Both the state and the wrapper are asserted, because a load that restores only
                // one of them would pass a single-sided check.
                Require(
                    Mathf.Approximately(loadedFieldSmooth.currentRadius.Value, 0.72f) &&
                    Mathf.Approximately(loadedFieldSmooth.radiusInput.Value, 0.72f),
                    "FieldSmooth radius (state or wrapper) was not restored: " +
                    $"state={loadedFieldSmooth.currentRadius.Value:R}, " +
                    $"wrapper={loadedFieldSmooth.radiusInput.Value:R}.");
                Require(loadedFieldSmooth.currentIterations.Value == 3,
                    $"FieldSmooth iterations were not restored: {loadedFieldSmooth.currentIterations.Value}.");
                Require(
                    Mathf.Approximately(loadedFieldThreshold.currentThreshold.Value, 0.35f) &&
                    Mathf.Approximately(loadedFieldThreshold.thresholdInput.Value, 0.35f),
                    "FieldThreshold threshold (state or wrapper) was not restored: " +
                    $"state={loadedFieldThreshold.currentThreshold.Value:R}, " +
                    $"wrapper={loadedFieldThreshold.thresholdInput.Value:R}.");
                Require(
                    Mathf.Approximately(loadedFieldThreshold.currentSoftness.Value, ExpectedDrift) &&
                    Mathf.Approximately(loadedFieldThreshold.softnessInput.Value, ExpectedDrift),
                    "FieldThreshold softness (state or wrapper) was not restored: " +
                    $"state={loadedFieldThreshold.currentSoftness.Value:R}, " +
                    $"wrapper={loadedFieldThreshold.softnessInput.Value:R}.");
                Require(loadedFieldThreshold.currentInvert.Value, "FieldThreshold invert was not restored.");
                Require(
                    Mathf.Approximately(loadedFieldDelay.currentDelaySeconds.Value, ExpectedGridSpacing) &&
                    Mathf.Approximately(loadedFieldDelay.delayInput.Value, ExpectedGridSpacing),
                    "FieldDelay delay (state or wrapper) was not restored: " +
                    $"state={loadedFieldDelay.currentDelaySeconds.Value:R}, " +
                    $"wrapper={loadedFieldDelay.delayInput.Value:R}.");
                Require(
                    Mathf.Approximately(loadedBufferSample.currentTimeDepth.Value, ExpectedText3DDepth) &&
                    Mathf.Approximately(loadedBufferSample.timeDepthInput.Value, ExpectedText3DDepth),
                    "BufferSample time depth (state or wrapper) was not restored: " +
                    $"state={loadedBufferSample.currentTimeDepth.Value:R}, " +
                    $"wrapper={loadedBufferSample.timeDepthInput.Value:R}.");
                Require(
                    Mathf.Approximately(loadedBufferSample.currentFlowScale.Value, -ExpectedGridSpacing) &&
                    Mathf.Approximately(loadedBufferSample.flowScaleInput.Value, -ExpectedGridSpacing),
                    "BufferSample flow scale (state or wrapper) was not restored: " +
                    $"state={loadedBufferSample.currentFlowScale.Value:R}, " +
                    $"wrapper={loadedBufferSample.flowScaleInput.Value:R}.");
                // A restored connection is inferred from a non-null input value, meaning the
                // upstream module published into it after load.
                Require(loadedFieldSmooth.flowInput.Value != null,
                    "FieldSmooth Flow connection was not restored.");
                Require(loadedFieldThreshold.flowInput.Value != null,
                    "FieldThreshold Flow connection was not restored.");
                Require(loadedFieldDelay.flowInput.Value != null,
                    "FieldDelay Flow connection was not restored.");
                Require(loadedBufferSample.buffer.Value != null,
                    "BufferSample Buffer connection was not restored.");
                Require(loadedBufferSample.flow.Value != null,
                    "BufferSample Flow connection was not restored.");
                Require(loadedBufferSample.timeMap.Value != null,
                    "BufferSample Time Map connection was not restored.");
                VerifyFieldOutputTexture("FieldChain.AfterLoad.FieldSmooth", loadedFieldSmooth.OutputTexture);
                VerifyFieldOutputTexture("FieldChain.AfterLoad.FieldThreshold", loadedFieldThreshold.OutputTexture);
                VerifyFieldOutputTexture("FieldChain.AfterLoad.FieldDelay", loadedFieldDelay.OutputTexture);

                // The idempotency property: restored wrappers must save back out unchanged.
                NodeProjectInformation reserializedData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(
                    sourceData,
                    reserializedData,
                    "FieldChain.SecondSave");
                CompareSnapshots(
                    sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "FieldChain.SecondSave");

                // ---- Field lifecycle (live, after load): reallocation + disconnect reset ----
                lowResField = new RenderTexture(64, 36, 0, RenderTextureFormat.RGHalf);
                lowResField.Create();
                highResField = new RenderTexture(128, 72, 0, RenderTextureFormat.RGHalf);
                highResField.Create();

                loadedFieldDelay.flowInput.Value = new FlowField(lowResField);
                await UniTask.DelayFrame(4);
                // The published FlowField and the ring texture are captured at the low resolution
                // so that both can be compared after the switch.
                FlowField publishedFieldBefore = loadedFieldDelay.flowOutput.Value;
                RenderTexture ringOutputBefore = loadedFieldDelay.OutputTexture;
                RequireNotNull(publishedFieldBefore, "FieldDelay did not publish a FlowField for the low-res input.");

                loadedFieldDelay.flowInput.Value = new FlowField(highResField);
                await UniTask.DelayFrame(4);
                // A resolution change (64x36 to 128x72) must rebuild the ring, and the output must
                // be a new FlowField reference, not the old one re-sent.
                Require(loadedFieldDelay.OutputTexture != ringOutputBefore,
                    "FieldDelay did not rebuild its ring when the input resolution changed.");
                Require(!ReferenceEquals(loadedFieldDelay.flowOutput.Value, publishedFieldBefore),
                    "FieldDelay re-notified the same FlowField reference instead of publishing a new one.");

                // Disconnecting must null the input and zero the output. The average red and green
                // channels are held within 0.02 of zero.
                DisconnectPort(connectionManager, loadedProject, loadedFieldDelay.flowInput.Port);
                await UniTask.DelayFrame(3);
                Require(loadedFieldDelay.flowInput.Value == null,
                    "FieldDelay Flow did not clear its reference on disconnect.");
                Color ringColor = ReadAverageColor(loadedFieldDelay.OutputTexture);
                Require(Mathf.Abs(ringColor.r) < 0.02f && Mathf.Abs(ringColor.g) < 0.02f,
                    "FieldDelay did not zero its output on disconnect: " +
                    $"rg=({ringColor.r:R}, {ringColor.g:R}).");

                // ---- BufferSample lifecycle (live, after load): black + disconnect reset ----
                // The fixture wired Buffer <- FrameBuffer.Buffer, an optical-flow texture into
                // Flow and the source RenderTexture into TimeMap. A white source makes every
                // history slot white, so the output stays bright while Buffer is connected,
                // even without Flow/TimeMap; disconnecting Buffer must clear it to black.
                whiteTexture = new RenderTexture(64, 36, 0, RenderTextureFormat.ARGB32);
                whiteTexture.Create();
                Graphics.Blit(Texture2D.whiteTexture, whiteTexture);
                loadedFrameBuffer.input.Value = whiteTexture;
                await UniTask.DelayFrame(20);

                // Error baseline: Flow and TimeMap act as modifiers, so removing them must add no
                // entries to capturedErrors and must not darken the output.
                int errorsBeforeModifierDisconnect = capturedErrors.Count;
                DisconnectPort(connectionManager, loadedProject, loadedBufferSample.flow.Port);
                DisconnectPort(connectionManager, loadedProject, loadedBufferSample.timeMap.Port);
                await UniTask.DelayFrame(5);
                Require(capturedErrors.Count == errorsBeforeModifierDisconnect,
                    "BufferSample logged errors after Flow/TimeMap were disconnected.");
                Color warpledOutput = ReadAverageColor(loadedBufferSample.OutputTexture);
                // A grayscale above 0.1 shows the buffer history still drives the output without
                // its modifier inputs.
                Require(warpledOutput.grayscale > 0.1f,
                    "BufferSample went black when only its modifier inputs were disconnected: " +
                    $"{warpledOutput}.");

                // Removing Buffer, the last connected input, must clear the output to near black
                // (grayscale under 0.05) within three frames.
                DisconnectPort(connectionManager, loadedProject, loadedBufferSample.buffer.Port);
                await UniTask.DelayFrame(3);
                Color bufferSampleColor = ReadAverageColor(loadedBufferSample.OutputTexture);
                Require(bufferSampleColor.grayscale < 0.05f,
                    "BufferSample did not clear to black when its Buffer was disconnected: " +
                    $"{bufferSampleColor}.");

                report.AddPass(
                    "FieldChain.RoundTrip",
                    "FieldSmooth, FieldThreshold, FieldDelay, and BufferSample passed save, destroy, load, wrapper restore, second-save, reallocation, and disconnect checks.");
            }
            finally
            {
                // Cleanup runs whether or not a check failed. Each project is deleted only if the
                // manager still lists it, so projects already deleted in the try are skipped.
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

                // Reactivates the original project when it still exists. If it was null at the
                // start, no project is made active here.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }

                // These textures may still be null when an earlier step stopped the run before
                // they were allocated.
                ReleaseFixtureTexture(whiteTexture);
                ReleaseFixtureTexture(lowResField);
                ReleaseFixtureTexture(highResField);
                // Two frames let the deletions and releases settle before the next round trip
                // begins.
                await UniTask.DelayFrame(2);
            }
        }
        /// <summary>
        /// Shared check used before save and after load: the texture must exist, be created and use
        /// RGHalf. The pass entry records its size and format, for example "128x72 RGHalf".
        /// </summary>
        private void VerifyFieldOutputTexture(string name, RenderTexture texture)
        {
            RequireNotNull(texture, $"{name} did not create its output texture.");
            Require(texture.IsCreated(), $"{name} output texture was not created.");
            Require(texture.format == RenderTextureFormat.RGHalf,
                $"{name} output texture was {texture.format} instead of RGHalf " +
                "(FlowField encoding contract).");
            report.AddPass($"{name}.OutputTexture",
                $"{texture.width}x{texture.height} {texture.format}");
        }

    }
}
