/*
 * Certifies two save and load round trips for node projects in the running scene, each built in a
 * throwaway project that is later deleted. Each method creates modules through the module factory
 * and wires their ports through the connection manager. It then serializes the project, deletes
 * the source, loads the serialized data and checks that parameters and connections came back,
 * recording each pass on the shared report. The first method rewrites the saved edges to older
 * port names before loading. The second drives AnimeSeg's change gate and Yolo's blob conversion
 * through certification hooks, then compares snapshots and a second save. Both wait frames between
 * steps and restore the originally active project in a finally block.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Checks that a project saved with DepthEstimate-era port names still loads with its edges
        /// and skip setting intact. It saves a live source project, edits the saved edges to the
        /// old names, deletes the source and reloads from the edited data.
        /// </summary>
        private async UniTask RunDepthOutputLegacyRestore()
        {
            // The manager and its sub-managers are read once here and shared by the setup, the
            // checks and the finally cleanup.
            EdgeManager manager = EdgeManager.instance;
            NodeProjectManager projectManager = manager.projectManager;
            NodeProjectSerializer serializer = manager.NodeProjectSerializer;
            ConnectionManager connectionManager = manager.connectionManager;

            // Remembered so that every teardown can switch back to the project the user had open
            // before the test ran.
            NodeProject originalProject = projectManager.ActiveProject;
            // Both start as null so the finally block only deletes projects that were actually
            // created and have not already been removed.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try
            {
                // The name carries the UTC time of day, so a run at 14:05:09 creates
                // "DepthLegacy_Source_140509".
                sourceProject = projectManager.CreateNewProject(
                    $"DepthLegacy_Source_{DateTime.UtcNow:HHmmss}");

                ModuleFactory factory = ModuleFactory.instance;
                ReactionDiffusionModule source =
                    factory.CreateModule<ReactionDiffusionModule>();
                DepthOutputModule depth = factory.CreateModule<DepthOutputModule>();
                DepthMaskModule mask = factory.CreateModule<DepthMaskModule>();
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(depth, "DepthOutputModule creation returned null.");
                RequireUnityObject(mask, "DepthMaskModule creation returned null.");

                // Gives the new modules a few frames before their parameter is set and their ports
                // are wired.
                await UniTask.DelayFrame(3);
                // The value 4 is the one expected after load on both the wrapper input and the
                // inferenceEveryNFrames state.
                depth.skipFramesInput.Value = 4;
                // The ports are wired under their current names here. Only the serialized copy is
                // renamed below, so the live project keeps a valid graph.
                ConnectPorts(
                    connectionManager,
                    source, "Render Texture",
                    depth, "Input Texture");
                ConnectPorts(
                    connectionManager,
                    depth, "Depth Output",
                    mask, "Depth");
                // Lets the new connections settle before the project is serialized.
                await UniTask.DelayFrame(3);

                // The edges of this serialized data are edited in place. The same object is later
                // passed to LoadProject, so the edits are what the loader sees.
                NodeProjectInformation data = serializer.SerializeProject(sourceProject);
                int changed = 0;
                // An edge is tested against both names, so a single edge could count twice. In
                // this graph the source-to-depth edge matches only the first test and the
                // depth-to-mask edge only the second.
                foreach (EdgeSaveData edge in data.edges)
                {
                    if (edge.toPortID == "Input Texture")
                    {
                        edge.toPortID = "In";
                        // Both port indices are set to -1 on each rewritten edge, so the loaded
                        // edge can only be matched to a port through its old ID.
                        edge.toPortIndex = -1;
                        edge.fromPortIndex = -1;
                        changed++;
                    }
                    if (edge.fromPortID == "Depth Output")
                    {
                        edge.fromPortID = "Depth";
                        edge.fromPortIndex = -1;
                        edge.toPortIndex = -1;
                        changed++;
                    }
                }
                // Exactly two rewrites are expected, one per wired edge. Any other count means the
                // serialized port names differ from the ones wired above, and the later checks
                // would be meaningless.
                Require(changed == 2,
                    $"Legacy rewrite touched {changed} edge endpoints instead of 2.");

                // ClearAllConnections takes no project, so the source is made active for the clear
                // and the original is reactivated before the delete. The cleanup blocks use the
                // same three-step order.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "DepthLegacy source project could not be deleted.");
                // Cleared after a successful delete so the finally block does not try to remove
                // the project a second time.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // The load works from the edited data, in which the depth edges refer to 'In' and
                // 'Depth' with no port indices.
                loadedProject = await serializer.LoadProject(data);
                RequireNotNull(loadedProject, "DepthLegacy project load returned null.");
                // The loaded project gets ten frames to rebuild its modules and edges before any
                // checks read them.
                await UniTask.DelayFrame(10);

                DepthOutputModule loadedDepth =
                    FindModule<DepthOutputModule>(loadedProject);
                DepthMaskModule loadedMask = FindModule<DepthMaskModule>(loadedProject);
                RequireNotNull(loadedDepth, "Loaded DepthLegacy project has no DepthOutputModule.");
                RequireNotNull(loadedMask, "Loaded DepthLegacy project has no DepthMaskModule.");
                // The skip value must come back in both the module state and the wrapper input,
                // and the message reports both to show which one failed.
                Require(loadedDepth.inferenceEveryNFrames.Value == 4 &&
                        loadedDepth.skipFramesInput.Value == 4,
                    "DepthOutput legacy param (inferenceEveryNFrames) was not restored: "
                    + $"state={loadedDepth.inferenceEveryNFrames.Value}, "
                    + $"wrapper={loadedDepth.skipFramesInput.Value}.");
                // A non-null texture input proves that the edge saved against 'In' was attached to
                // the current 'Input Texture' port.
                Require(loadedDepth.textureInput.Value != null,
                    "DepthEstimate-era edge to 'In' was not remapped to "
                    + "'Input Texture' by FormerPortID.");
                // Likewise, the mask's depth input shows that the edge saved from 'Depth' was
                // attached to 'Depth Output'.
                Require(loadedMask.depthInput.Value != null,
                    "DepthEstimate-era edge from 'Depth' was not remapped to "
                    + "'Depth Output' by FormerPortID.");
                report.AddPass("DepthLegacy.FormerPortID",
                    "DepthEstimate-era edges (In / Depth) restored via FormerPortID "
                    + "with port indices disabled.");
            }
            finally
            {
                // The cleanup runs however the try block ends. A project is only torn down while
                // the manager still lists it, which skips anything already deleted.
                if (loadedProject != null &&
                    projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                if (sourceProject != null &&
                    projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // Reactivates the original project last, unless it was null or is no longer listed
                // by the manager.
                if (originalProject != null &&
                    projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                // Gives the deletions two frames to take effect before the next certification step
                // starts.
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// Builds a uniform, fully opaque gray image of ExtrudeSourceRtSize pixels for use as an
        /// injected change signature. For example, a value of 128 fills every pixel with (128, 128,
        /// 128, 255).
        /// </summary>
        private static Color32[] MakeSignaturePixels(byte value)
        {
            Color32[] pixels = new Color32[ExtrudeSourceRtSize];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(value, value, value, 255);
            return pixels;
        }

        /// <summary>
        /// Certifies the AnimeSeg and Yolo sensor nodes. It drives their certification hooks, sets
        /// non-default parameters and wires a seven-module graph, then saves, destroys and reloads
        /// it. After load it compares parameters, edges, output ports, the black masks, the logged
        /// error count and a second serialization.
        /// </summary>
        private async UniTask RunMlSensorRoundTrip()
        {
            EdgeManager manager = EdgeManager.instance;
            NodeProjectManager projectManager = manager.projectManager;
            NodeProjectSerializer serializer = manager.NodeProjectSerializer;
            ConnectionManager connectionManager = manager.connectionManager;

            NodeProject originalProject = projectManager.ActiveProject;
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try
            {
                // The project name is stamped with the UTC time of day, in the same way as the
                // depth test.
                sourceProject = projectManager.CreateNewProject(
                    $"MlSensorRT_Source_{DateTime.UtcNow:HHmmss}");

                ModuleFactory factory = ModuleFactory.instance;
                ReactionDiffusionModule source =
                    factory.CreateModule<ReactionDiffusionModule>();
                AnimeSegModule animeSeg = factory.CreateModule<AnimeSegModule>();
                YoloModule yolo = factory.CreateModule<YoloModule>();
                FieldGradientModule maskConsumer = factory.CreateModule<FieldGradientModule>();
                TriggerDivideModule appearedConsumer =
                    factory.CreateModule<TriggerDivideModule>();
                ConnectSequentialModule polyline =
                    factory.CreateModule<ConnectSequentialModule>();
                BlobShapeModule blobConsumer = factory.CreateModule<BlobShapeModule>();
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(animeSeg, "AnimeSegModule creation returned null.");
                RequireUnityObject(yolo, "YoloModule creation returned null.");
                RequireUnityObject(maskConsumer, "FieldGradientModule creation returned null.");
                RequireUnityObject(
                    appearedConsumer, "TriggerDivideModule creation returned null.");
                RequireUnityObject(polyline, "ConnectSequentialModule creation returned null.");
                RequireUnityObject(blobConsumer, "BlobShapeModule creation returned null.");

                // Waits twelve frames before checking that every module has a generated node.
                await UniTask.DelayFrame(12);
                RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");
                RequireGeneratedNode(animeSeg, "AnimeSegModule after fixture setup");
                RequireGeneratedNode(yolo, "YoloModule after fixture setup");
                RequireGeneratedNode(maskConsumer, "FieldGradientModule after fixture setup");
                RequireGeneratedNode(
                    appearedConsumer, "TriggerDivideModule after fixture setup");
                RequireGeneratedNode(polyline, "ConnectSequentialModule after fixture setup");
                RequireGeneratedNode(blobConsumer, "BlobShapeModule after fixture setup");

                // Disable both detection nodes before the connections are made.
                animeSeg.enableInput.Value = false;
                // Both detectors stay disabled through save and load. The load checks expect
                // AnimeSeg's enable state to be false and both masks to be black.
                yolo.enableInput.Value = false;

                // AnimeSeg change-gate state machine, exercised through the
                // certification injection seam.
                Color32[] firstSignature = MakeSignaturePixels(128);
                // The same signature is injected as both the latest signature and a
                // current-generation baseline. Because they match, the gate must be closed.
                animeSeg.CertInjectChangeSignature(firstSignature);
                animeSeg.CertInjectBaselineSignature(firstSignature, true);
                Require(!animeSeg.CertGateOpen,
                    "AnimeSeg change gate must close when the baseline matches "
                    + "the latest signature.");
                // The copy differs from the first signature in only one place: pixel 37's red
                // channel goes from 128 to 131.
                Color32[] changedSignature = MakeSignaturePixels(128);
                changedSignature[37] = new Color32(131, 128, 128, 255);
                animeSeg.CertInjectChangeSignature(changedSignature);
                Require(animeSeg.CertGateOpen,
                    "AnimeSeg change gate must open on a single-pixel change "
                    + "above epsilon.");
                // The false flag marks this baseline as stale-generation, so it must be ignored
                // even though it matches the latest signature.
                animeSeg.CertInjectBaselineSignature(changedSignature, false);
                Require(animeSeg.CertGateOpen,
                    "AnimeSeg change gate must ignore a stale-generation "
                    + "baseline arrival.");
                // The same baseline with the current-generation flag must close the gate again.
                // This leaves the gate closed for the threshold check below.
                animeSeg.CertInjectBaselineSignature(changedSignature, true);
                Require(!animeSeg.CertGateOpen,
                    "AnimeSeg change gate must close again on a current-"
                    + "generation baseline.");

                // A mask-parameter change while the gate is closed must raise
                // a refinalize request at the change itself.
                animeSeg.CertResetRefinalize();
                // The gate is closed at this point, so changing the threshold alone must raise a
                // refinalize request.
                animeSeg.maskThreshold.Value = 0.61f;
                Require(animeSeg.CertRefinalizePending,
                    "AnimeSeg threshold change must raise a refinalize "
                    + "request while the gate is closed.");
                // Clears the flag from the threshold check so the lost-probe check below only sees
                // its own request.
                animeSeg.CertResetRefinalize();
                // Lost probe result: a readback that is still outstanding
                // must convert into a refinalize request.
                animeSeg.CertMarkProbeResultPending();
                // Both conditions must hold: the retry call returns true and it leaves a
                // refinalize request pending.
                Require(animeSeg.RetryLostProbeResult()
                        && animeSeg.CertRefinalizePending,
                    "AnimeSeg must convert a lost probe readback into a "
                    + "refinalize request.");
                // The latest signature goes back to the first one, which no longer matches the
                // changed baseline, so the gate must reopen.
                animeSeg.CertInjectChangeSignature(firstSignature);
                Require(animeSeg.CertGateOpen,
                    "AnimeSeg change gate must reopen when the latest "
                    + "signature diverges again.");
                report.AddPass("MlSensor.AnimeSeg.ChangeGate",
                    "Gate state machine verified via injected signatures.");

                // Non-default wrapper values exercise the node-owned params
                // rather than the generated parameter-node defaults.
                animeSeg.skipFramesInput.Value = 7;
                // The threshold and softness reuse the class's ExpectedShaderFxIntensity and
                // ExpectedDrift values. CheckFloat later compares the loaded values against these
                // same constants.
                animeSeg.maskThreshold.Value = ExpectedShaderFxIntensity;
                animeSeg.softness.Value = ExpectedDrift;
                animeSeg.detectArea.Value = 0.31f;
                animeSeg.currentMinInterval.Value = 1.4f;

                // These Yolo values are the ones compared after load, on the state and the wrapper
                // where both exist.
                yolo.targetClass.Value = YoloModule.YoloClass.Dog;
                yolo.confidenceInput.Value = 0.62f;
                yolo.skipFramesInput.Value = 5;
                yolo.maxDetectionsInput.Value = ExpectedTileCount;
                yolo.currentMinInterval.Value = 1.4f;

                // The blob output must already hold its BlobData object before the certification
                // hook writes into it.
                RequireNotNull(yolo.blobsOutput.Value,
                    "YoloModule did not publish its BlobData reference at setup.");
                // One detection is injected with the values 0.3, 0.2, 0.1, 0.1. The expected blob
                // center keeps x at 0.3 and maps y to 1 − 0.2 = 0.8.
                yolo.CertifyBlobsFromDetections(
                    new[] { 0.3f, 0.2f, 0.1f, 0.1f }, 1);
                var primed = yolo.blobsOutput.Value;
                // A tolerance of 0.001 is used on each axis. The message prints the values with
                // round-trip formatting so the exact mismatch can be seen.
                Require(primed.Count == 1
                        && Mathf.Abs(primed.Blobs[0].center.y - 0.8f) < 0.001f
                        && Mathf.Abs(primed.Blobs[0].center.x - 0.3f) < 0.001f,
                    "Yolo Blobs must flip model y (top origin) into UV "
                    + "(bottom origin) (injected (0.3, 0.2), expected "
                    + $"(0.3, 0.8), got ({primed.Blobs[0].center.x:R}, "
                    + $"{primed.Blobs[0].center.y:R})).");
                // An empty detection list with a count of zero must leave no blobs, so the project
                // is saved without test blobs.
                yolo.CertifyBlobsFromDetections(new float[0], 0);
                Require(yolo.blobsOutput.Value.Count == 0,
                    "Certify cleanup did not empty the Yolo Blobs output.");

                // One render texture feeds both detectors. AnimeSeg takes it on a port named 'In'
                // and Yolo on 'Input Texture'.
                ConnectPorts(connectionManager,
                    source, "Render Texture",
                    animeSeg, "In");
                ConnectPorts(connectionManager,
                    source, "Render Texture",
                    yolo, "Input Texture");
                // Outputs into one-signal consumers: Mask is a texture, and
                // Appeared fans through a trigger divider.
                ConnectPorts(connectionManager,
                    animeSeg, "Mask",
                    maskConsumer, "In");
                // The Appeared edge is verified after load with HasEdge rather than by reading a
                // consumer input.
                ConnectPorts(connectionManager,
                    animeSeg, "Appeared",
                    appearedConsumer, "In");
                // PointCloud into the 3D graph.
                ConnectPorts(connectionManager,
                    yolo, "PointCloud", polyline, "PointCloud");
                // Blobs into its one consumer, alongside the PointCloud edge.
                ConnectPorts(connectionManager,
                    yolo, "Blobs", blobConsumer, "Blobs");
                // Waits ten frames so the six edges exist before the project is counted and
                // serialized.
                await UniTask.DelayFrame(10);

                // Seven modules were created and six ports wired above. Any other count means the
                // fixture itself did not build as intended.
                Require(sourceProject.modules.Count == 7,
                    $"ML sensor source project unexpectedly contained "
                    + $"{sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 6,
                    "ML sensor source project unexpectedly contained "
                    + $"{sourceProject.connections.Count} connections instead of 6.");
                // The serialized data is kept for both the load and the second-save comparison.
                // The snapshot is taken from the live project before it is destroyed.
                NodeProjectInformation sourceData =
                    serializer.SerializeProject(sourceProject);
                ProjectSnapshot sourceSnapshot =
                    ProjectSnapshot.Capture(sourceProject);
                report.AddPass("MlSensor.SourceSerialized",
                    "7 modules and 6 connections serialized.");

                // Tears the source down in the same activate, clear, reactivate and delete order
                // as the depth test.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "ML sensor source project could not be deleted.");
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // Records the number of errors captured before the load, so the check after load
                // only counts errors logged from this point on.
                int errorsBeforeLoad = capturedErrors.Count;
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "ML sensor project load returned null.");
                // Fifteen frames pass after load before the snapshot and module checks.
                await UniTask.DelayFrame(15);

                // Compares the live state of the loaded project against the snapshot taken before
                // the source was destroyed.
                CompareSnapshots(sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "MlSensor.AfterLoad");

                AnimeSegModule loadedAnimeSeg = FindModule<AnimeSegModule>(loadedProject);
                YoloModule loadedYolo = FindModule<YoloModule>(loadedProject);
                FieldGradientModule loadedMaskConsumer =
                    FindModule<FieldGradientModule>(loadedProject);
                TriggerDivideModule loadedAppearedConsumer =
                    FindModule<TriggerDivideModule>(loadedProject);
                ConnectSequentialModule loadedPolyline =
                    FindModule<ConnectSequentialModule>(loadedProject);
                BlobShapeModule loadedBlobConsumer =
                    FindModule<BlobShapeModule>(loadedProject);
                RequireNotNull(loadedAnimeSeg, "Loaded ML sensor project has no AnimeSegModule.");
                RequireNotNull(loadedYolo, "Loaded ML sensor project has no YoloModule.");
                RequireNotNull(
                    loadedMaskConsumer, "Loaded ML sensor project has no FieldGradientModule.");
                RequireNotNull(
                    loadedAppearedConsumer,
                    "Loaded ML sensor project has no TriggerDivideModule.");
                RequireNotNull(
                    loadedPolyline,
                    "Loaded ML sensor project has no ConnectSequentialModule.");
                RequireNotNull(loadedBlobConsumer, "Loaded ML sensor project has no BlobShapeModule.");

                // Both the module state and the wrapper must report disabled, as set before the
                // connections were made.
                Require(!loadedAnimeSeg.isEnabled.Value
                        && !loadedAnimeSeg.enableInput.Value,
                    "AnimeSeg isUsing (state or wrapper) was not restored as false.");
                // Seven was written to the wrapper before save and must be restored on both the
                // wrapper and the inferenceEveryNFrames state.
                Require(loadedAnimeSeg.inferenceEveryNFrames.Value == 7
                        && loadedAnimeSeg.skipFramesInput.Value == 7,
                    "AnimeSeg skip (state or wrapper) was not restored: "
                    + $"state={loadedAnimeSeg.inferenceEveryNFrames.Value}, "
                    + $"wrapper={loadedAnimeSeg.skipFramesInput.Value}.");
                // These float checks use the same values and constants that were written before
                // save.
                CheckFloat("MlSensor.AnimeSeg.MaskThreshold",
                    ExpectedShaderFxIntensity,
                    loadedAnimeSeg.maskThreshold.Value);
                CheckFloat("MlSensor.AnimeSeg.Softness",
                    ExpectedDrift,
                    loadedAnimeSeg.softness.Value);
                CheckFloat("MlSensor.AnimeSeg.DetectArea",
                    0.31f,
                    loadedAnimeSeg.detectArea.Value);
                CheckFloat("MlSensor.AnimeSeg.MinInterval",
                    1.4f,
                    loadedAnimeSeg.currentMinInterval.Value);

                CheckEqual("MlSensor.Yolo.TargetClass",
                    YoloModule.YoloClass.Dog,
                    loadedYolo.targetClass.Value);
                // The confidence is compared with Mathf.Approximately on both the state and the
                // wrapper, because 0.62 cannot be stored exactly as a float.
                Require(Mathf.Approximately(loadedYolo.confidenceThreshold.Value, 0.62f)
                        && Mathf.Approximately(loadedYolo.confidenceInput.Value, 0.62f),
                    "YoloDetection confidence (state or wrapper) was not restored: "
                    + $"state={loadedYolo.confidenceThreshold.Value:R}, "
                    + $"wrapper={loadedYolo.confidenceInput.Value:R}.");
                Require(loadedYolo.inferenceEveryNFrames.Value == 5
                        && loadedYolo.skipFramesInput.Value == 5,
                    "YoloDetection skip (state or wrapper) was not restored: "
                    + $"state={loadedYolo.inferenceEveryNFrames.Value}, "
                    + $"wrapper={loadedYolo.skipFramesInput.Value}.");
                // ExpectedTileCount was written to the wrapper before save and must be restored on
                // both fields.
                Require(loadedYolo.maxDetections.Value == ExpectedTileCount
                        && loadedYolo.maxDetectionsInput.Value == ExpectedTileCount,
                    "YoloDetection max detections (state or wrapper) was not "
                    + "restored: "
                    + $"state={loadedYolo.maxDetections.Value}, "
                    + $"wrapper={loadedYolo.maxDetectionsInput.Value}.");
                CheckFloat("MlSensor.Yolo.MinInterval",
                    1.4f,
                    loadedYolo.currentMinInterval.Value);

                // Every output port ID listed here must exist on the loaded Yolo node. This
                // includes the PointCloud and Blobs ports that the edges above depend on.
                string[] outputPortIds =
                {
                    "Mask",
                    "Boxes",
                    "CenterX",
                    "CenterY",
                    "Size",
                    "Count",
                    "Detected",
                    "Appeared",
                    "Lost",
                    "PointCloud",
                    "Blobs",
                };
                // Each ID is looked up on the generated node of the loaded Yolo module, and a
                // missing port stops at the first ID that is not found.
                foreach (string portId in outputPortIds)
                {
                    RequireNotNull(
                        loadedYolo.GeneratedNode.FindPort(portId, true),
                        $"YoloDetection output port '{portId}' was not found after load.");
                }
                // The pass entry lists every checked port ID joined with commas.
                report.AddPass(
                    "MlSensor.Yolo.OutputPorts",
                    string.Join(", ", outputPortIds));

                // Each wired edge is checked by looking at the receiving input after load. The one
                // exception is Appeared, which is checked directly against the project's edges.
                Require(loadedAnimeSeg.textureInput.Value != null,
                    "AnimeSeg In connection was not restored.");
                Require(loadedYolo.textureInput.Value != null,
                    "YoloDetection Input Texture connection was not restored.");
                Require(loadedMaskConsumer.input.Value != null,
                    "AnimeSeg Mask to its consumer was not restored.");
                Require(
                    HasEdge(loadedProject,
                        loadedAnimeSeg,
                        "Appeared",
                        loadedAppearedConsumer,
                        "In"),
                    "AnimeSeg Appeared to its consumer was not restored.");
                Require(loadedPolyline.pointsInput.Value != null,
                    "YoloDetection PointCloud to ConnectSequential (the 3D "
                    + "confluence) was not restored.");
                Require(loadedBlobConsumer.blobsInput.Value != null,
                    "YoloDetection Blobs to BlobShape was not restored.");

                // Both mask textures must exist and be created before they can be read back below.
                RequireNotNull(loadedAnimeSeg.maskOutput.RenderTexture,
                    "AnimeSeg did not publish a Mask texture.");
                Require(loadedAnimeSeg.maskOutput.RenderTexture.IsCreated(),
                    "AnimeSeg Mask texture was not created.");
                RequireNotNull(loadedYolo.maskOutput.RenderTexture,
                    "YoloDetection did not publish a Mask texture.");
                Require(loadedYolo.maskOutput.RenderTexture.IsCreated(),
                    "YoloDetection Mask texture was not created.");
                // With the models bypassed, both masks must read back black.
                Color averageAnimeSegMask = ReadAverageColor(
                    loadedAnimeSeg.maskOutput.RenderTexture);
                // Averages each mask over its pixels. A grayscale below 0.05 counts as black,
                // which is what a disabled model is expected to produce.
                Color averageYoloMask = ReadAverageColor(
                    loadedYolo.maskOutput.RenderTexture);
                Require(averageAnimeSegMask.grayscale < 0.05f,
                    $"AnimeSeg did not degrade to a black mask while bypassed: "
                    + $"{averageAnimeSegMask}.");
                Require(averageYoloMask.grayscale < 0.05f,
                    $"YoloDetection did not degrade to a black mask while "
                    + $"bypassed: {averageYoloMask}.");
                // No new errors may have been captured since just before the load, and that span
                // covers the load, the checks and the bypassed operation.
                Require(capturedErrors.Count == errorsBeforeLoad,
                    "The ML sensor nodes logged errors during load and "
                    + "bypassed operation.");

                // Serializing the loaded project again and matching it against the first save
                // shows that a second save does not change the data.
                NodeProjectInformation loadedData =
                    serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData,
                    loadedData,
                    "MlSensor.SecondSave");
                // A second snapshot comparison confirms that the checks and the readbacks did not
                // change the loaded project's state.
                CompareSnapshots(sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "MlSensor.SecondSave");
                report.AddPass(
                    "MlSensor.RoundTrip",
                    "AnimeSeg and YoloDetection passed save, destroy, load, "
                    + "wrapper restore, second-save, output PortID, edge "
                    + "restore, and black-degradation checks.");
            }
            finally
            {
                // The cleanup matches the depth test: any project still listed is cleared while
                // active and then deleted, and the original is restored last.
                if (loadedProject != null &&
                    projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }

                if (sourceProject != null &&
                    projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }

                if (originalProject != null &&
                    projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }

                // Gives the deletions two frames before control returns to the caller.
                await UniTask.DelayFrame(2);
            }
        }
    }
}
