/*
 * Builds a six-node graph of blob detection, blob focus, zoom crop, two Saccade nodes and a blob
 * pick, wires nine connections, and drives it with a 64x64 fixture texture to check lock-on, one
 * jump per Switched event, anchor Y, the Saccade threshold and wander, and the picked rectangle.
 * It then serializes the project, deletes it, reloads it, and compares snapshots, a second save,
 * restored settings and random seeds. After that it checks the crop's aspect switch and what Blob
 * Focus does when its input is disconnected. A finally block deletes whichever projects still
 * exist, reactivates the original project and releases the fixture. The two Verify helpers check
 * blob consumers and a PathToPoints point cloud, each under a caller-supplied phase label.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// The blob count from BlobDetect is the reference. The shape outline count and the point
        /// count must equal it, and the connect node must publish exactly one link. The phase
        /// string prefixes every failure message and the pass label.
        /// </summary>
        void VerifyBlobConsumers(
            string phase,
            BlobDetectModule detect, BlobShapeModule shape,
            BlobConnectModule connect, BlobToPointsModule toPoints
        )
        {
            var blobCount = detect.blobsOutput.Value.Count;

            var shapeOutput = shape.output.Value;
            // The null check comes before any Count read, so a missing PathData is reported with
            // its own message.
            RequireNotNull(shapeOutput, phase + ": BlobShape did not publish a PathData.");
            // With two blobs, for example, exactly two outlines are accepted. One more or one
            // fewer fails.
            Require(shapeOutput.Count == blobCount,
                $"{phase}: BlobShape emitted {shapeOutput.Count} outline(s) for {blobCount} blob(s) " +
                "(Circle style draws exactly one per blob).");

            // Every consumer output is read from the current reactive value, so the consumers must
            // already have processed the latest blobs.
            var linkOutput = connect.output.Value;
            RequireNotNull(linkOutput, phase + ": BlobConnect did not publish a PathData.");
            // A link must have at least three vertices in its first polyline. A straight two-point
            // segment fails even when the link count is 1.
            Require(
                linkOutput.Count == 1 && linkOutput.polylines[0].Length >= 3,
                $"{phase}: BlobConnect emitted {linkOutput.Count} link(s) " +
                "(expected 1 curved link for 2 blobs).");

            // BlobToPoints emits one point per blob.
            var pointsOutput = toPoints.pointsOutput.Value;
            // A null cloud is reported before Count is compared with the blob count.
            RequireNotNull(pointsOutput, phase + ": BlobToPoints did not publish a point cloud.");
            Require(pointsOutput.Count == blobCount,
                $"{phase}: BlobToPoints wrote {pointsOutput.Count} point(s) for {blobCount} blob(s).");

            // The pass entry records all three counts for the report.
            report.AddPass(
                phase + ".Blob.Consumers",
                $"shape={shapeOutput.Count}, links={linkOutput.Count}, points={pointsOutput.Count}");
        }

        /// <summary>
        /// Passes when the cloud is non-empty, does not exceed the budget, falls short of it by no
        /// more than the tolerance, and every point has z within Mathf.Approximately of 0.
        /// </summary>
        void VerifyPathPointCloud(string phase, PointCloud cloud, int budget, int polylineCount)
        {
            RequireNotNull(cloud,
                phase + ": PathToPoints did not deliver a point cloud to its consumer.");
            // Allow up to two missing points per polyline, plus two.
            var droppedFeedTolerance = polylineCount * 2 + 2;
            // Zero points fails, and so does any count above the budget, whatever the tolerance.
            Require(
                cloud.Count > 0 && cloud.Count <= budget &&
                budget - cloud.Count <= droppedFeedTolerance,
                $"{phase}: PathToPoints wrote {cloud.Count} points for a budget of {budget} " +
                $"({polylineCount} polyline(s), tolerance {droppedFeedTolerance}).");
            // Every point is tested, and the failure message names the first position found off
            // the plane.
            for (var i = 0; i < cloud.Count; i++)
            {
                Require(Mathf.Approximately(cloud.Positions[i].z, 0f),
                    phase + ": PathToPoints emitted a point off the XY plane: " +
                    cloud.Positions[i] + ".");
            }
            // The pass detail shows written points over the budget.
            report.AddPass(phase + ".PathToPoints.PointCloud",
                $"{cloud.Count}/{budget} points");
        }

        /// <summary>
        /// Steps run in a fixed order. Settings are made before the save, several values are
        /// changed mid-test, and the reload checks expect those later values, such as anchor Y 0.8
        /// and the solo Saccade inactive.
        /// </summary>
        async UniTask RunEyeNodesRoundTrip()
        {
            // All managers come from the EdgeManager singleton, and the finally block uses the
            // same instances for cleanup.
            var edgeManager = EdgeManager.instance;
            var projectManager = edgeManager.projectManager;
            var serializer = edgeManager.NodeProjectSerializer;
            var connectionManager = edgeManager.connectionManager;
            // The project active on entry is captured so it can be reactivated after the test
            // projects are deleted.
            var originalProject = projectManager.ActiveProject;
            // Both project references stay null until they exist. The finally block acts only on
            // non-null projects that are still listed.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            // One expected vector is given to VerifyEyeChain both before the save and after the
            // load, so both phases are held to the same value.
            var expectedLarge = new Vector2(ExpectedExtrudeSmooth, 0.6875f);
            // Stays null if a failure happens before the fixture is created, then goes to
            // ReleaseFixtureTexture in finally.
            RenderTexture fixture = null;
            try
            {
                // The project name carries the UTC time of day as HHmmss.
                sourceProject = projectManager.CreateNewProject(
                    $"EyeNodesRT_Source_{DateTime.UtcNow:HHmmss}");
                // All six nodes come from the factory, and the later count check expects exactly
                // six modules in sourceProject.
                var factory = ModuleFactory.instance;
                var detect = factory.CreateModule<BlobDetectModule>();
                var focus = factory.CreateModule<BlobFocusModule>();
                var crop = factory.CreateModule<ZoomCropModule>();
                var saccade = factory.CreateModule<SaccadeModule>();
                // A second Saccade wanders around a fixed aim while the chain
                // above follows the detected blob.
                var solo = factory.CreateModule<SaccadeModule>();
                var pick = factory.CreateModule<BlobPickModule>();
                // Each module is checked as a Unity object before any frame passes.
                RequireUnityObject(detect, "BlobDetectModule creation returned null.");
                RequireUnityObject(focus, "BlobFocusModule creation returned null.");
                RequireUnityObject(crop, "ZoomCropModule creation returned null.");
                RequireUnityObject(saccade, "SaccadeModule creation returned null.");
                RequireUnityObject(solo, "SaccadeModule (solo) creation returned null.");
                RequireUnityObject(pick, "BlobPickModule creation returned null.");
                // Three frames pass before the generated-node checks, which run after that delay.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(detect, "BlobDetectModule after fixture setup");
                RequireGeneratedNode(focus, "BlobFocusModule after fixture setup");
                RequireGeneratedNode(crop, "ZoomCropModule after fixture setup");
                RequireGeneratedNode(saccade, "SaccadeModule after fixture setup");
                RequireGeneratedNode(solo, "SaccadeModule (solo) after fixture setup");
                RequireGeneratedNode(pick, "BlobPickModule after fixture setup");

                // These settings are written before the save, and most are compared exactly after
                // the load. Anchor Y is later changed to 0.8, and that later value is what the
                // reload must restore.
                detect.currentResolution.Value = BlobDetectModule.DetectResolution.Low64;
                detect.thresholdInput.Value = ExpectedExtrudeRebakeThreshold;
                detect.currentSmoothing.Value = 0f;
                focus.currentMode.Value = BlobFocusModule.FocusMode.Largest;
                focus.holdMinInput.Value = 0.7f;
                focus.holdMaxInput.Value = 2.2f;
                focus.anchorYInput.Value = 0.5f;
                crop.currentAspect.Value = ZoomCropModule.OutputAspect.Square;
                crop.paddingInput.Value = 1.5f;
                crop.maxZoomInput.Value = 8f;
                crop.smoothInput.Value = 0f;
                crop.keepInsideInput.Value = true;
                // Saccade fed by Blob Focus: gaze = bbox center, Jump = lock-on.
                saccade.thresholdInput.Value = 0.15f;
                // The same constant is compared on the reloaded chain Saccade.
                saccade.saccadeInput.Value = ExpectedText3DBevel;
                saccade.jitterInput.Value = 0f;
                saccade.wanderInput.Value = 0.25f;
                // The solo Saccade nudges a fixed point with 0.2-0.4s holds.
                solo.thresholdInput.Value = 0.12f;
                // The solo Saccade uses its own constants, which the reload checks compare again.
                solo.saccadeInput.Value = ExpectedDistanceWidth;
                solo.jitterInput.Value = 0f;
                solo.wanderInput.Value = 0.25f;
                solo.holdMinInput.Value = 0.2f;
                solo.holdMaxInput.Value = ExpectedText3DDepth;
                // Largest mode here is later checked after the load.
                pick.currentMode.Value = BlobPickModule.PickMode.Largest;

                // These nine edges match the connection count checked before serialization.
                // Detect's Blobs feeds both Focus and Pick. Focus drives the crop rectangle and
                // the chain Saccade's X, Y and Jump. The solo Saccade gets no edges, which is how
                // the reload tells the two Saccades apart.
                ConnectPorts(connectionManager, detect, "Blobs", focus, "Blobs");
                ConnectPorts(connectionManager, detect, "Blobs", pick, "Blobs");
                ConnectPorts(connectionManager, focus, "TargetX", crop, "CenterX");
                ConnectPorts(connectionManager, focus, "TargetY", crop, "CenterY");
                ConnectPorts(connectionManager, focus, "TargetW", crop, "Width");
                ConnectPorts(connectionManager, focus, "TargetH", crop, "Height");
                ConnectPorts(connectionManager, focus, "TargetX", saccade, "X");
                ConnectPorts(connectionManager, focus, "TargetY", saccade, "Y");
                ConnectPorts(connectionManager, focus, "Switched", saccade, "Jump");

                // Before any texture is fed, the chain Saccade must be still with X within 0.01 of
                // 0.5. This gives the lock-on step a known starting point.
                Require(
                    await WaitUntil(() =>
                        !IsBoolPortTrue(saccade.movingOutput.Port) &&
                        Mathf.Abs(FloatPortValue(saccade.xOutput.Port) - 0.5f) < 0.01f,
                        600),
                    "EyeNodes.BeforeSave: Saccade did not settle on Blob Focus's " +
                    $"no-target center (x={FloatPortValue(saccade.xOutput.Port):R}).");
                // Both counters only count while the subscriptions below are alive. The using
                // blocks dispose them when the lock-on checks end.
                var landedCount = 0;
                var switchedCount = 0;
                using (saccade.landedOutput.Port.OnValueChanged.Subscribe(value =>
                {
                    // Only Unit values count as events, and any other value pushed to the port is
                    // ignored.
                    if (value is Unit) landedCount++;
                }))
                using (focus.switchedOutput.Port.OnValueChanged.Subscribe(value =>
                {
                    if (value is Unit) switchedCount++;
                }))
                {
                    // The same 64x64 fixture feeds both detection and the crop source. It is kept
                    // until finally so the reloaded chain can reuse it.
                    fixture = CreateBlobFixtureTexture(64, 64);
                    detect.input.Value = fixture;
                    crop.textureInput.Value = fixture;

                    // Lock-on fires once: Blob Focus's Switched Unit jumps the
                    // Saccade to the new target, and after landing Moving is false
                    // with X/Y on the target.
                    Require(
                        await WaitUntil(() =>
                            IsBoolPortTrue(focus.lockedOutput.Port) && landedCount > 0 &&
                            !IsBoolPortTrue(saccade.movingOutput.Port) &&
                            Mathf.Abs(
                                FloatPortValue(saccade.xOutput.Port) -
                                FloatPortValue(focus.targetXOutput.Port)) < 0.02f,
                            600),
                        "EyeNodes.BeforeSave: Saccade did not land on Blob Focus's " +
                        $"target (locked={focus.lockedOutput.Port.Value.Value}, " +
                        $"landed={landedCount}, " +
                        $"x={FloatPortValue(saccade.xOutput.Port):R}, " +
                        $"target={FloatPortValue(focus.targetXOutput.Port):R}).");
                    // Ten more frames let any extra Switched or Landed event arrive before the
                    // exact-one checks.
                    await UniTask.DelayFrame(10);
                    // More than one Switched means Focus re-fired for a single target, and zero
                    // means the lock-on happened without the edge.
                    Require(switchedCount == 1,
                        $"EyeNodes.BeforeSave: Blob Focus fired Switched {switchedCount} time(s) " +
                        "for one lock-on.");
                    Require(landedCount == 1,
                        $"EyeNodes.BeforeSave: Saccade fired Landed {landedCount} time(s) " +
                        "for one jump.");
                    Require(!IsBoolPortTrue(saccade.movingOutput.Port),
                        "EyeNodes.BeforeSave: Saccade still reports Moving after landing.");
                    // Y gets the same 0.02 tolerance as X did in the wait above.
                    Require(
                        Mathf.Abs(
                            FloatPortValue(saccade.yOutput.Port) -
                            FloatPortValue(focus.targetYOutput.Port)) < 0.02f,
                        $"EyeNodes.BeforeSave: Saccade Y={FloatPortValue(saccade.yOutput.Port):R} did not land on " +
                        $"Target Y={FloatPortValue(focus.targetYOutput.Port):R}.");
                }
                // The pass entry is recorded only after both subscriptions have been disposed.
                report.AddPass(
                    "EyeNodes.BeforeSave.Saccade.Jump",
                    "one Switched → one jump → one Landed");

                // The before-save chain check uses anchor Y 0.5, the value set above.
                VerifyEyeChain("EyeNodes.BeforeSave", detect, focus, crop, 0.5f, expectedLarge);

                // Anchor Y: top-anchored, the aim should sit on the bbox's TOP
                // edge — center + h/2 — without moving the bbox itself.
                var centerBefore = focus.targetOutput.Value.Blobs[0].center;
                // Center and height are read before anchor Y changes, so they describe the
                // unanchored bbox.
                var height = focus.targetOutput.Value.Blobs[0].size.y;
                focus.anchorYInput.Value = 1f;
                // Two frames let Focus recompute with the new anchor.
                await UniTask.DelayFrame(2);
                // Two conditions must hold. The aim must match center + height/2 within 0.001, and
                // it must be within 0.03 of 0.8125. For example, a center y of 0.7 and height 0.2
                // would give 0.8.
                Require(
                    Mathf.Abs(
                        FloatPortValue(focus.targetYOutput.Port) -
                        (centerBefore.y + 0.5f * height)) < 0.001f &&
                    Mathf.Abs(FloatPortValue(focus.targetYOutput.Port) - 0.8125f) < 0.03f,
                    $"EyeNodes.AnchorY: Target Y={FloatPortValue(focus.targetYOutput.Port):R} is not the bbox top " +
                    $"(center={centerBefore.y:R}, height={height:R}).");
                // The bbox center must stay within 0.0001 of its earlier value, since the anchor
                // may move only the aim.
                Require(
                    Vector2.Distance(focus.targetOutput.Value.Blobs[0].center, centerBefore) <
                    0.0001f,
                    "EyeNodes.AnchorY: Anchor Y moved the Target bbox " +
                    $"({centerBefore} → {focus.targetOutput.Value.Blobs[0].center}).");
                report.AddPass(
                    "EyeNodes.AnchorY",
                    $"aim y={FloatPortValue(focus.targetYOutput.Port):R}");
                // 0.8 is left in place on purpose. The reload check and the after-load
                // VerifyEyeChain both expect it.
                focus.anchorYInput.Value = 0.8f;
                await UniTask.DelayFrame(2);

                // Threshold: from settled at 0, a 0.5 step on the solo Saccade's
                // X starts a saccade by itself (no Jump edge) and lands within 0.02.
                solo.xInput.Value = 0f;
                // Y is pinned at 0 too, because the wander check below measures Y offset from 0.
                solo.yInput.Value = 0f;
                // The solo Saccade must be still at X near 0 before the step, or the step would
                // not start from rest.
                Require(
                    await WaitUntil(() =>
                        !IsBoolPortTrue(solo.movingOutput.Port) &&
                        Mathf.Abs(FloatPortValue(solo.xOutput.Port)) < 0.01f,
                        600),
                    "EyeNodes.Saccade.Threshold: solo Saccade did not settle at 0 " +
                    $"(x={FloatPortValue(solo.xOutput.Port):R}).");
                // Counting starts only after settling, so exactly one landing is expected for the
                // step.
                var soloLanded = 0;
                using (solo.landedOutput.Port.OnValueChanged.Subscribe(value =>
                {
                    if (value is Unit) soloLanded++;
                }))
                {
                    // The 0.5 step is larger than the solo threshold of 0.12 set above.
                    solo.xInput.Value = 0.5f;
                    // The wait limit here is 30 rather than 600, so motion must start soon after
                    // the step.
                    Require(
                        await WaitUntil(() => IsBoolPortTrue(solo.movingOutput.Port), 30),
                        "EyeNodes.Saccade.Threshold: a 0 → 0.5 step did not start a " +
                        "saccade by itself.");
                    // Landing needs exactly one Landed, Moving false, and X within 0.02 of 0.5.
                    Require(
                        await WaitUntil(() =>
                            soloLanded == 1 && !IsBoolPortTrue(solo.movingOutput.Port) &&
                            Mathf.Abs(FloatPortValue(solo.xOutput.Port) - 0.5f) < 0.02f,
                            600),
                        "EyeNodes.Saccade.Threshold: solo Saccade did not land on 0.5 " +
                        $"(x={FloatPortValue(solo.xOutput.Port):R}, landed={soloLanded}).");
                }
                report.AddPass(
                    "EyeNodes.Saccade.Threshold",
                    "step 0 → 0.5 jumped and landed without Jump");

                // Wander: with Active OFF the output stays near the landing spot
                // yet actually moves. Sample for up to 1.5 s or 5000 frames,
                // whichever ends first.
                solo.activeInput.Value = false;
                // Time.time bounds the sampling loop together with the 5000-frame cap.
                var wanderStart = Time.time;
                // maxDeviation keeps the largest X or Y offset seen. insideRange becomes false on
                // any sample outside the bounds, and outsideSample keeps the last such sample for
                // the message.
                var maxDeviation = 0f;
                var insideRange = true;
                string outsideSample = null;
                for (var frame = 0;
                     frame < 5000 && Time.time - wanderStart < 1.5f;
                     frame++)
                {
                    // One sample is taken per yielded frame.
                    await UniTask.Yield();
                    var dx = Mathf.Abs(FloatPortValue(solo.xOutput.Port) - 0.5f);
                    var dy = Mathf.Abs(FloatPortValue(solo.yOutput.Port));
                    maxDeviation = Mathf.Max(maxDeviation, Mathf.Max(dx, dy));
                    // X may stray 0.25 plus 0.001 of slack from 0.5. Y may stray 0.126 from 0.
                    if (dx > 0.251f || dy > 0.126f)
                    {
                        insideRange = false;
                        outsideSample = $"({dx:R}, {dy:R})";
                    }
                }
                Require(
                    insideRange,
                    $"EyeNodes.Saccade.Wander: wander left the ±{0.25f} range at offset {outsideSample}.");
                // A deviation of 0.001 or less means the output never moved, so the check fails.
                Require(maxDeviation > 0.001f,
                    "EyeNodes.Saccade.Wander: Active OFF did not move the output at all.");
                report.AddPass(
                    "EyeNodes.Saccade.Wander",
                    $"max offset {maxDeviation:R}");

                // The largest blob is the 0.25 square: the pick publishes its W/H.
                Require(
                    Mathf.Abs(FloatPortValue(pick.widthOutput.Port) - 0.25f) < 0.02f &&
                    Mathf.Abs(FloatPortValue(pick.heightOutput.Port) - 0.25f) < 0.02f,
                    $"EyeNodes.BlobPick: Width/Height=" +
                    $"({FloatPortValue(pick.widthOutput.Port):R}, " +
                    $"{FloatPortValue(pick.heightOutput.Port):R}) are not the " +
                    $"large square's side {0.25f:R}.");
                // The pass records the measured width and height.
                report.AddPass(
                    "EyeNodes.BlobPick.Rect",
                    $"{FloatPortValue(pick.widthOutput.Port):R} x " +
                    $"{FloatPortValue(pick.heightOutput.Port):R}");
                // Six modules and nine connections are checked before serializing, so the baseline
                // itself is verified.
                Require(sourceProject.modules.Count == 6,
                    $"EyeNodes source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 9,
                    "EyeNodes source project unexpectedly contained " +
                    $"{sourceProject.connections.Count} connections instead of 9.");
                // The two Saccades must get independent seeds, or their jitter
                // would move in lockstep.
                var focusSeed = focus.Seed;
                // Seeds are captured before the save so each one can be compared on the reloaded
                // node.
                var saccadeSeed = saccade.Seed;
                var soloSeed = solo.Seed;
                // Only the two Saccade seeds must differ. Focus's seed is just compared after the
                // load.
                Require(saccadeSeed != soloSeed,
                    $"Two new Saccade nodes received the same seed ({saccadeSeed}); " +
                    "their jitter would move in lockstep.");

                // The serialized data and the snapshot are the two baselines for the after-load
                // and second-save comparisons.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("EyeNodes.SourceSerialized", "6 modules and 9 connections serialized.");

                // ClearAllConnections runs while the source project is active. The original is
                // reactivated before the delete.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "EyeNodes source project could not be deleted.");
                // Nulling the reference keeps finally from trying to delete it a second time.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // The reloaded project is built only from the serialized data.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "EyeNodes project load returned null.");
                // Ten frames let the loaded graph settle before its snapshot is taken.
                await UniTask.DelayFrame(10);
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "EyeNodes.AfterLoad");

                var loadedDetect = FindModule<BlobDetectModule>(loadedProject);
                var loadedFocus = FindModule<BlobFocusModule>(loadedProject);
                var loadedCrop = FindModule<ZoomCropModule>(loadedProject);
                var loadedPick = FindModule<BlobPickModule>(loadedProject);
                // Both Saccade modules are collected by type, because FindModule cannot tell them
                // apart.
                var loadedModules = loadedProject.modules.OfType<SaccadeModule>().ToList();
                // The chain's Saccade is the one wired into Blob Focus; the solo
                // Saccade is the other one.
                var loadedSaccade = loadedModules.FirstOrDefault(module =>
                    loadedProject.connections.Any(edge => (object)edge.ToPort == (object)module.xInput.Port));
                // The solo Saccade is whichever Saccade is not the chain one. Each connection's
                // ToPort is compared by reference with a Saccade's X input port to find the chain
                // one.
                var loadedSolo =
                    loadedModules.FirstOrDefault(module => module != loadedSaccade);
                RequireNotNull(loadedDetect, "Loaded EyeNodes project has no BlobDetectModule.");
                RequireNotNull(loadedFocus, "Loaded EyeNodes project has no BlobFocusModule.");
                RequireNotNull(loadedCrop, "Loaded EyeNodes project has no ZoomCropModule.");
                RequireNotNull(loadedPick, "Loaded EyeNodes project has no BlobPickModule.");
                // Exactly two Saccades must survive the load.
                Require(loadedModules.Count == 2,
                    $"Loaded EyeNodes project has {loadedModules.Count} SaccadeModule(s) instead of 2.");
                RequireNotNull(loadedSaccade, "Loaded EyeNodes project has no Saccade fed by Blob Focus.");
                RequireNotNull(loadedSolo, "Loaded EyeNodes project lost the solo Saccade.");
                // Every seed must match its own node's pre-save seed, not merely the other
                // Saccade's.
                Require(
                    loadedFocus.Seed == focusSeed &&
                    loadedSaccade.Seed == saccadeSeed &&
                    loadedSolo.Seed == soloSeed,
                    $"Random seeds were not restored: BlobFocus {focusSeed}→{loadedFocus.Seed}, " +
                    $"Saccade {saccadeSeed}→{loadedSaccade.Seed}, solo {soloSeed}→{loadedSolo.Seed}.");
                Require(loadedFocus.currentMode.Value == BlobFocusModule.FocusMode.Largest,
                    $"BlobFocus mode was not restored: {loadedFocus.currentMode.Value}.");
                // Anchor Y is expected to be 0.8, the value left after the anchor test, not the
                // initial 0.5.
                Require(
                    Mathf.Approximately(loadedFocus.holdMinInput.Value, 0.7f) &&
                    Mathf.Approximately(loadedFocus.holdMaxInput.Value, 2.2f) &&
                    Mathf.Approximately(loadedFocus.anchorYInput.Value, 0.8f),
                    $"BlobFocus numeric settings were not restored: hold={loadedFocus.holdMinInput.Value:R}-" +
                    $"{loadedFocus.holdMaxInput.Value:R}, anchorY={loadedFocus.anchorYInput.Value:R}.");
                // The chain Saccade must still be active, since only the solo one was switched
                // off.
                Require(
                    Mathf.Approximately(loadedSaccade.thresholdInput.Value, 0.15f) &&
                    Mathf.Approximately(loadedSaccade.saccadeInput.Value, ExpectedText3DBevel) &&
                    Mathf.Approximately(loadedSaccade.jitterInput.Value, 0f) &&
                    Mathf.Approximately(loadedSaccade.wanderInput.Value, 0.25f) &&
                    loadedSaccade.activeInput.Value,
                    $"Saccade (chain) settings were not restored: threshold={loadedSaccade.thresholdInput.Value:R}, " +
                    $"saccade={loadedSaccade.saccadeInput.Value:R}, jitter={loadedSaccade.jitterInput.Value:R}, " +
                    $"wander={loadedSaccade.wanderInput.Value:R}, active={loadedSaccade.activeInput.Value}.");
                // The solo Saccade must load inactive, because it was saved after the wander step
                // turned Active off.
                Require(
                    Mathf.Approximately(loadedSolo.thresholdInput.Value, 0.12f) &&
                    Mathf.Approximately(loadedSolo.saccadeInput.Value, ExpectedDistanceWidth) &&
                    Mathf.Approximately(loadedSolo.wanderInput.Value, 0.25f) &&
                    Mathf.Approximately(loadedSolo.holdMinInput.Value, 0.2f) &&
                    Mathf.Approximately(loadedSolo.holdMaxInput.Value, ExpectedText3DDepth) &&
                    !loadedSolo.activeInput.Value,
                    $"Saccade (solo) settings were not restored: threshold={loadedSolo.thresholdInput.Value:R}, " +
                    $"saccade={loadedSolo.saccadeInput.Value:R}, wander={loadedSolo.wanderInput.Value:R}, " +
                    $"hold={loadedSolo.holdMinInput.Value:R}-{loadedSolo.holdMaxInput.Value:R}, " +
                    $"active={loadedSolo.activeInput.Value}.");
                Require(loadedCrop.currentAspect.Value == ZoomCropModule.OutputAspect.Square,
                    $"ZoomCrop aspect was not restored: {loadedCrop.currentAspect.Value}.");
                Require(
                    Mathf.Approximately(loadedCrop.paddingInput.Value, 1.5f) &&
                    Mathf.Approximately(loadedCrop.maxZoomInput.Value, 8f) &&
                    Mathf.Approximately(loadedCrop.smoothInput.Value, 0f) &&
                    loadedCrop.keepInsideInput.Value,
                    $"ZoomCrop settings were not restored: padding={loadedCrop.paddingInput.Value:R}, " +
                    $"maxZoom={loadedCrop.maxZoomInput.Value:R}, smooth={loadedCrop.smoothInput.Value:R}, " +
                    $"keepInside={loadedCrop.keepInsideInput.Value}.");
                Require(loadedPick.currentMode.Value == BlobPickModule.PickMode.Largest,
                    $"BlobPick mode was not restored: {loadedPick.currentMode.Value}.");
                // Non-null Blobs inputs show that the restored edges carry data from the reloaded
                // detect node.
                Require(loadedFocus.blobsInput.Value != null && loadedPick.blobsInput.Value != null,
                    "The Blob edges into BlobFocus / BlobPick were not restored.");

                // Both inputs get the same fixture as before the save, so the same lock-on is
                // expected.
                loadedDetect.input.Value = fixture;
                loadedCrop.textureInput.Value = fixture;
                // Feed the restored chain the same fixture and wait for it to
                // lock on and land again before the second save.
                Require(
                    await WaitUntil(() =>
                        IsBoolPortTrue(loadedFocus.lockedOutput.Port) &&
                        !IsBoolPortTrue(loadedSaccade.movingOutput.Port) &&
                        Mathf.Abs(
                            FloatPortValue(loadedSaccade.xOutput.Port) -
                            FloatPortValue(loadedFocus.targetXOutput.Port)) < 0.02f,
                        600),
                    "EyeNodes.AfterLoad: the restored chain did not lock on and land.");
                // Four frames pass before the second save so it captures a settled graph.
                await UniTask.DelayFrame(4);
                var loadedData = serializer.SerializeProject(loadedProject);
                // The second save must match the first serialization, and the snapshot must match
                // the source one.
                CompareSerializedProjects(sourceData, loadedData, "EyeNodes.SecondSave");
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "EyeNodes.SecondSave");
                // The after-load chain check expects anchor 0.8 and the same expected vector as
                // before.
                VerifyEyeChain("EyeNodes.AfterLoad", loadedDetect, loadedFocus, loadedCrop, 0.8f, expectedLarge);

                // Max zoom is set to 1 before the aspect test.
                loadedCrop.maxZoomInput.Value = 1f;
                await UniTask.DelayFrame(2);

                // Switch to a 16:9 output with smoothing on.
                loadedCrop.smoothInput.Value = 2f;
                loadedCrop.currentAspect.Value =
                    ZoomCropModule.OutputAspect.Wide16x9;
                await UniTask.DelayFrame(2);
                // Right after an aspect switch the output must already be fully
                // covered, with no transparent holes.
                var justAfterSwitch = loadedCrop.output.RenderTexture;
                RequireNotNull(justAfterSwitch,
                    "ZoomCrop did not publish an output after switching to Wide16x9.");
                // Average alpha above 0.98 means nearly every output pixel is opaque two frames
                // after the switch.
                var switchSample = ReadAverageColor(justAfterSwitch);
                Require(switchSample.a > 0.98f,
                    "ZoomCrop left transparent holes right after an aspect change " +
                    $"(average alpha {switchSample.a:F3}).");
                report.AddPass(
                    "EyeNodes.AspectSwitch",
                    $"Wide16x9 right after Square: average alpha {switchSample.a:F3}");

                // Restore the crop settings, then disconnect Blob Focus's input:
                // the target must clear and Locked must drop.
                loadedCrop.currentAspect.Value = ZoomCropModule.OutputAspect.Square;
                // Settings go back to Square, smoothing 0 and max zoom 8 before the disconnect
                // test.
                loadedCrop.smoothInput.Value = 0f;
                loadedCrop.maxZoomInput.Value = 8f;
                await UniTask.DelayFrame(2);
                // Only the Focus Blobs edge is removed, and four frames let Focus react.
                DisconnectPort(connectionManager, loadedProject, loadedFocus.blobsInput.Port);
                await UniTask.DelayFrame(4);
                // The target must still be a collection, not null, but with zero blobs.
                Require(
                    loadedFocus.targetOutput.Value != null &&
                    loadedFocus.targetOutput.Value.Count == 0,
                    "BlobFocus kept a target after its Blobs input was disconnected.");
                // Locked must hold an actual bool that is false. A non-bool or missing value
                // fails, even though IsBoolPortTrue would also return false for it.
                Require(
                    !IsBoolPortTrue(loadedFocus.lockedOutput.Port) &&
                    loadedFocus.lockedOutput.Port.Value.Value is bool,
                    "BlobFocus still reports Locked after its Blobs input was disconnected.");

                // This summary pass is reached only when every earlier check has passed.
                report.AddPass(
                    "EyeNodes.RoundTrip",
                    "BlobFocus, Saccade, ZoomCrop, and BlobPick passed lock-on, anchor, jump/landing, " +
                    "threshold, wander, crop, rect, save, destroy, load, edge restore, and disconnect checks.");
            }
            finally
            {
                // Cleanup mirrors the earlier deletion. Connections are cleared while the project
                // is active, then the original is reactivated before the delete. The Contains
                // check skips projects that are already gone.
                if (loadedProject != null &&
                    projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                // The source project is non-null here only if the run stopped before its deletion
                // above.
                if (sourceProject != null &&
                    projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // The original project is reactivated even if neither test project needed cleanup.
                if (originalProject != null &&
                    projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                // The fixture reference is null here if the run stopped before the fixture was
                // created.
                ReleaseFixtureTexture(fixture);
                // Two frames pass after cleanup before control returns to the caller.
                await UniTask.DelayFrame(2);
            }
        }
    }
}
