/*
 * Certifies that a chain of blob-processing nodes survives save, destroy and reload. It builds ten
 * modules in a new project, sets their values, wires nine edges from the detector, and feeds a
 * synthetic two-square texture. It then checks the detected blobs, the consumers' outputs, and the
 * orientation of rendered outputs by comparing average colours in paired screen regions. Next it
 * serializes the project, deletes it, loads it back from the serialized data, and compares
 * snapshots, serialized data, each restored value and the restored edges. It finishes with
 * detection and disconnect checks on the loaded copy, while a finally block deletes any leftover
 * project and restores the previously active one.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Blob.RoundTrip: build a Blob chain with non-default values, feed it a detectable
        /// synthetic mask, save, destroy, reload, and require the editor state and the
        /// fan-out edges to survive. Rendered outputs are checked for upright orientation.
        /// </summary>
        private async UniTask RunBlobRoundTrip()
        {
            EdgeManager edgeManager = EdgeManager.instance;
            NodeProjectManager projectManager = edgeManager.projectManager;
            NodeProjectSerializer serializer = edgeManager.NodeProjectSerializer;
            ConnectionManager connectionManager = edgeManager.connectionManager;
            // The project that was active on entry; every project switch below returns to it, and
            // the finally block reactivates it if it still exists.
            NodeProject originalProject = projectManager.ActiveProject;
            // These stay null until created, so the finally block can tell which projects and
            // textures exist and release only those.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            RenderTexture blobFixture = null;
            RenderTexture twoTone = null;

            try
            {
                // The name carries the UTC time as HHmmss, so a run at 14:05:09 creates
                // "BlobRT_Source_140509".
                sourceProject = projectManager.CreateNewProject($"BlobRT_Source_{DateTime.UtcNow:HHmmss}");
                ModuleFactory factory = ModuleFactory.instance;
                BlobDetectModule detect = factory.CreateModule<BlobDetectModule>();
                BlobShapeModule shape = factory.CreateModule<BlobShapeModule>();
                BlobConnectModule connect = factory.CreateModule<BlobConnectModule>();
                BlobToPointsModule toPoints = factory.CreateModule<BlobToPointsModule>();
                BlobLabelModule label = factory.CreateModule<BlobLabelModule>();
                StrokeRenderModule stroke = factory.CreateModule<StrokeRenderModule>();
                BlobTrailModule trail = factory.CreateModule<BlobTrailModule>();
                BlobFilterModule filter = factory.CreateModule<BlobFilterModule>();
                BlobPickModule pick = factory.CreateModule<BlobPickModule>();
                BlobStampModule stamp = factory.CreateModule<BlobStampModule>();
                // Creation is checked for every module before any frame passes, so a factory
                // failure is reported by module type rather than surfacing later as a null
                // dereference.
                RequireUnityObject(detect, "BlobDetectModule creation returned null.");
                RequireUnityObject(shape, "BlobShapeModule creation returned null.");
                RequireUnityObject(connect, "BlobConnectModule creation returned null.");
                RequireUnityObject(toPoints, "BlobToPointsModule creation returned null.");
                RequireUnityObject(label, "BlobLabelModule creation returned null.");
                RequireUnityObject(stroke, "StrokeRenderModule creation returned null.");
                RequireUnityObject(trail, "BlobTrailModule creation returned null.");
                RequireUnityObject(filter, "BlobFilterModule creation returned null.");
                RequireUnityObject(pick, "BlobPickModule creation returned null.");
                RequireUnityObject(stamp, "BlobStampModule creation returned null.");

                // Three frames pass before the generated-node checks, so the created modules have
                // had frames to build their nodes before anything is asserted about them.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(detect, "BlobDetectModule after fixture setup");
                RequireGeneratedNode(shape, "BlobShapeModule after fixture setup");
                RequireGeneratedNode(connect, "BlobConnectModule after fixture setup");
                RequireGeneratedNode(toPoints, "BlobToPointsModule after fixture setup");
                RequireGeneratedNode(label, "BlobLabelModule after fixture setup");
                RequireGeneratedNode(stroke, "StrokeRenderModule after fixture setup");
                RequireGeneratedNode(trail, "BlobTrailModule after fixture setup");
                RequireGeneratedNode(filter, "BlobFilterModule after fixture setup");
                RequireGeneratedNode(pick, "BlobPickModule after fixture setup");
                RequireGeneratedNode(stamp, "BlobStampModule after fixture setup");

                // Each value set here is read back after the load and compared with the same
                // literal or constant, so changing one requires changing its matching check
                // further down.
                detect.currentResolution.Value = BlobDetectModule.DetectResolution.Low64;
                detect.thresholdInput.Value = ExpectedExtrudeRebakeThreshold;
                detect.minAreaInput.Value = 0.001f;
                detect.maxBlobsInput.Value = 8;
                detect.currentSmoothing.Value = 0.2f;
                shape.currentStyle.Value = BlobShapeModule.ShapeStyle.Circle;
                shape.scaleInput.Value = 1.5f;
                connect.currentMode.Value = BlobConnectModule.ConnectMode.All;
                connect.maxDistanceInput.Value = ExpectedWarpSize;
                connect.curveInput.Value = 0.25f;
                toPoints.scaleInput.Value = 2.5f;
                label.fontSizeInput.Value = 96f;
                label.currentShowArea.Value = false;
                trail.lengthInput.Value = 45;
                filter.minAreaInput.Value = 0.001f;
                pick.currentMode.Value = BlobPickModule.PickMode.ByIndex;
                pick.indexInput.Value = 1;
                stamp.scaleInput.Value = 1.8f;

                // Filter sits between Detect and Pick.
                ConnectPorts(connectionManager, detect, "Blobs", shape, "Blobs");
                ConnectPorts(connectionManager, detect, "Blobs", connect, "Blobs");
                ConnectPorts(connectionManager, detect, "Blobs", toPoints, "Blobs");
                ConnectPorts(connectionManager, detect, "Blobs", label, "Blobs");
                ConnectPorts(connectionManager, shape, "Path", stroke, "Path");
                ConnectPorts(connectionManager, detect, "Blobs", trail, "Blobs");
                ConnectPorts(connectionManager, detect, "Blobs", filter, "Blobs");
                ConnectPorts(connectionManager, filter, "Blobs", pick, "Blobs");
                ConnectPorts(connectionManager, detect, "Blobs", stamp, "Blobs");

                // Blob inputs are sinks for the fan-out: every consumer reads one producer.
                Require(shape.blobsInput.Port.MaxConnections == 1
                        && toPoints.blobsInput.Port.MaxConnections == 1,
                    "BlobInput must allow exactly one source (it is a sink for the connected detector).");

                // Two squares along an up-right diagonal.
                blobFixture = CreateBlobFixtureTexture(64, 64);
                // The fixture goes into the detector's input, and twelve frames pass before
                // detection and the consumers are checked.
                detect.input.Value = blobFixture;
                await UniTask.DelayFrame(12);
                VerifyBlobFixture("Blob.BeforeSave", detect);
                VerifyBlobConsumers("Blob.BeforeSave", detect, shape, connect, toPoints);
                // The fixture holds two squares, so the filter must pass both through with the
                // minimum area set above; a null output is reported as -1.
                Require(filter.output.Value != null && filter.output.Value.Count == 2,
                    $"Blob.BeforeSave: BlobFilter kept {filter.output.Value?.Count ?? -1} blob(s) instead of 2.");

                RequireNotNull(stamp.output.RenderTexture,
                    "Blob.BeforeSave: BlobStamp did not publish an output texture.");
                // Redraws the fixture into the same texture with both squares moved 2 pixels
                // (0.03125 UV) right and up, so the detector sees the blobs move before the trail
                // count is checked.
                BlitBlobFixture(blobFixture, 2);
                await UniTask.DelayFrame(10);
                Require(trail.output.Value != null && trail.output.Value.Count == 2,
                    $"Blob.BeforeSave: BlobTrail built {trail.output.Value?.Count ?? -1} trail(s) instead of 2.");

                stamp.textureInput.Value = blobFixture;
                await UniTask.DelayFrame(4);
                // With no region arguments the whole stamp output is averaged; any stamp drawn
                // must lift the mean alpha above 0.02.
                Color stampCenter = ReadAverageColor(stamp.output.RenderTexture);
                Require(stampCenter.a > 0.02f,
                    "Blob.BeforeSave: BlobStamp did not draw any stamps "
                    + $"(average alpha={stampCenter.a:R}).");

                // The label output must have some ink in this band before the upright test below
                // means anything.
                Color labelBand = ReadAverageColor(label.output.RenderTexture,
                    new Vector2(0.35f, 0.22f), new Vector2(0.15f, 0.36f));
                Require(labelBand.a > 0.002f,
                    "Blob.BeforeSave: BlobLabel did not draw any labels "
                    + $"(label-region average alpha={labelBand.a:R}).");

                // Upright test: the two regions differ only in their second vertical coordinate
                // (0.87 against 0.005), and the mirror region must hold less than half the
                // expected region's alpha.
                Color labelExpected = ReadAverageColor(label.output.RenderTexture,
                    new Vector2(0.3f, 0.12f), new Vector2(0.64f, 0.87f));
                Color labelMirrored = ReadAverageColor(label.output.RenderTexture,
                    new Vector2(0.3f, 0.12f), new Vector2(0.64f, 0.005f));
                Require(labelExpected.a > 0.002f && labelMirrored.a < labelExpected.a * 0.5f,
                    "Blob.BeforeSave: BlobLabel output is not upright "
                    + $"(expected-band alpha={labelExpected.a:R}, "
                    + $"mirror-band alpha={labelMirrored.a:R}).");

                // The stroke width is changed and three frames pass before the stroke output is
                // sampled.
                stroke.widthInput.Value = ExpectedText3DBevel;
                await UniTask.DelayFrame(3);
                Color strokeBlob = ReadAverageColor(stroke.output.RenderTexture,
                    new Vector2(0.35f, 0.35f),
                    new Vector2(ExpectedExtrudeRebakeThreshold, ExpectedNoteOpacity));
                Color strokeMirror = ReadAverageColor(stroke.output.RenderTexture,
                    new Vector2(0.35f, 0.35f),
                    new Vector2(ExpectedExtrudeRebakeThreshold, 0.1f));
                // The mirror region lies at vertical 0.1 instead of the blob region's position; it
                // must carry under a quarter of the blob region's alpha, a stricter ratio than the
                // label check uses.
                Require(strokeBlob.a > 0.02f && strokeMirror.a < strokeBlob.a * 0.25f,
                    "Blob.BeforeSave: BlobShape → StrokeRender is not upright "
                    + $"(blob-band alpha={strokeBlob.a:R}, mirror-band alpha={strokeMirror.a:R}).");
                report.AddPass("Blob.BeforeSave.ShapeUpright",
                    $"blob-band alpha={strokeBlob.a:F3}, mirror-band alpha={strokeMirror.a:F3}");

                // Swapping in the two-tone texture lets orientation be read from colour: above
                // each stamp's centre should be green and below red, because green fills the
                // texture's top rows.
                twoTone = CreateTwoToneTexture();
                stamp.textureInput.Value = twoTone;
                await UniTask.DelayFrame(4);
                Color towardTop = ReadAverageColor(stamp.output.RenderTexture,
                    new Vector2(0.16f, 0.12f), new Vector2(0.7f, 0.78f));
                Color towardBottom = ReadAverageColor(stamp.output.RenderTexture,
                    new Vector2(0.16f, 0.12f), new Vector2(0.7f, 0.53f));
                // Both colour channels are tested on both sides, so a vertical flip (red above,
                // green below) and a blank output (both channels low) each fail.
                Require(towardTop.g > 0.5f && towardTop.r < 0.2f
                        && towardBottom.r > 0.5f && towardBottom.g < 0.2f,
                    "Blob.BeforeSave: BlobStamp is mirrored or its texture is upside down "
                    + $"(above center rgba({towardTop.r:F3}, {towardTop.g:F3}, {towardTop.b:F3}, "
                    + $"{towardTop.a:F3}), below center rgba({towardBottom.r:F3}, "
                    + $"{towardBottom.g:F3}, {towardBottom.b:F3}, {towardBottom.a:F3})).");
                report.AddPass("Blob.BeforeSave.StampUpright",
                    $"above green {towardTop.g:F3}, below red {towardBottom.r:F3}");

                // The stamp goes back to the blob fixture before the mask checks, so the two-tone
                // texture is no longer bound to the stamp when it is released in the finally
                // block.
                stamp.textureInput.Value = blobFixture;
                await UniTask.DelayFrame(2);
                RenderTexture maskBefore = detect.maskOutput.RenderTexture;
                RequireNotNull(maskBefore, "Blob.BeforeSave: BlobDetect did not publish a mask texture.");
                await UniTask.DelayFrame(2);
                // Compares the texture reference, not its content: the mask published two frames
                // ago must be the same object now.
                Require(detect.maskOutput.RenderTexture == maskBefore,
                    "BlobDetect reallocated its mask texture between frames.");

                RenderTexture labelOutput = label.output.RenderTexture;
                RequireNotNull(labelOutput, "Blob.BeforeSave: BlobLabel did not publish an output texture.");
                Require(labelOutput.IsCreated(), "Blob.BeforeSave: BlobLabel output texture was not created.");

                // Ten modules and nine edges match the creations and ConnectPorts calls above.
                Require(sourceProject.modules.Count == 10,
                    $"Blob source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 9,
                    "Blob source project unexpectedly contained "
                    + $"{sourceProject.connections.Count} connections instead of 9.");
                // The serialized data and the snapshot are both taken before deletion and act as
                // the reference for every later comparison.
                NodeProjectInformation sourceData = serializer.SerializeProject(sourceProject);
                ProjectSnapshot sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("Blob.SourceSerialized", "10 modules and 9 connections serialized.");

                // The source project is made active so its connections are cleared, then the
                // original is reactivated before the delete.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "Blob source project could not be deleted.");
                // Cleared so the finally block does not try to delete the source project a second
                // time.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // The load works from the in-memory serialized data, after the source project and
                // its modules were deleted three frames earlier.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Blob project load returned null.");
                await UniTask.DelayFrame(10);
                CompareSnapshots(sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "Blob.AfterLoad");

                // The loaded modules are found by type, so each type is expected once in the
                // loaded project; StrokeRenderModule is not looked up here.
                BlobDetectModule loadedDetect = FindModule<BlobDetectModule>(loadedProject);
                BlobShapeModule loadedShape = FindModule<BlobShapeModule>(loadedProject);
                BlobConnectModule loadedConnect = FindModule<BlobConnectModule>(loadedProject);
                BlobToPointsModule loadedToPoints = FindModule<BlobToPointsModule>(loadedProject);
                BlobLabelModule loadedLabel = FindModule<BlobLabelModule>(loadedProject);
                BlobTrailModule loadedTrail = FindModule<BlobTrailModule>(loadedProject);
                BlobFilterModule loadedFilter = FindModule<BlobFilterModule>(loadedProject);
                BlobPickModule loadedPick = FindModule<BlobPickModule>(loadedProject);
                BlobStampModule loadedStamp = FindModule<BlobStampModule>(loadedProject);
                RequireNotNull(loadedDetect, "Loaded Blob project has no BlobDetectModule.");
                RequireNotNull(loadedShape, "Loaded Blob project has no BlobShapeModule.");
                RequireNotNull(loadedConnect, "Loaded Blob project has no BlobConnectModule.");
                RequireNotNull(loadedToPoints, "Loaded Blob project has no BlobToPointsModule.");
                RequireNotNull(loadedLabel, "Loaded Blob project has no BlobLabelModule.");
                RequireNotNull(loadedTrail, "Loaded Blob project has no BlobTrailModule.");
                RequireNotNull(loadedFilter, "Loaded Blob project has no BlobFilterModule.");
                RequireNotNull(loadedPick, "Loaded Blob project has no BlobPickModule.");
                RequireNotNull(loadedStamp, "Loaded Blob project has no BlobStampModule.");

                Require(loadedDetect.currentResolution.Value == BlobDetectModule.DetectResolution.Low64,
                    $"BlobDetect resolution was not restored: {loadedDetect.currentResolution.Value}.");
                // Threshold and font size are checked both in the state value and in the input
                // wrapper, since a load could restore one without the other.
                Require(Mathf.Approximately(loadedDetect.currentThreshold.Value, ExpectedExtrudeRebakeThreshold)
                        && Mathf.Approximately(loadedDetect.thresholdInput.Value, ExpectedExtrudeRebakeThreshold),
                    "BlobDetect threshold (state or wrapper) was not restored: "
                    + $"state={loadedDetect.currentThreshold.Value:R}, "
                    + $"wrapper={loadedDetect.thresholdInput.Value:R}.");
                Require(Mathf.Approximately(loadedDetect.minAreaInput.Value, 0.001f),
                    $"BlobDetect min area was not restored: {loadedDetect.minAreaInput.Value:R}.");
                Require(loadedDetect.maxBlobsInput.Value == 8,
                    $"BlobDetect max blobs was not restored: {loadedDetect.maxBlobsInput.Value}.");
                Require(Mathf.Approximately(loadedDetect.currentSmoothing.Value, 0.2f),
                    $"BlobDetect smoothing was not restored: {loadedDetect.currentSmoothing.Value:R}.");
                Require(loadedShape.currentStyle.Value == BlobShapeModule.ShapeStyle.Circle,
                    $"BlobShape style was not restored: {loadedShape.currentStyle.Value}.");
                Require(Mathf.Approximately(loadedShape.scaleInput.Value, 1.5f),
                    $"BlobShape scale was not restored: {loadedShape.scaleInput.Value:R}.");
                Require(loadedConnect.currentMode.Value == BlobConnectModule.ConnectMode.All,
                    $"BlobConnect mode was not restored: {loadedConnect.currentMode.Value}.");
                Require(Mathf.Approximately(loadedConnect.maxDistanceInput.Value, ExpectedWarpSize),
                    "BlobConnect max distance was not restored: "
                    + $"{loadedConnect.maxDistanceInput.Value:R}.");
                Require(Mathf.Approximately(loadedConnect.curveInput.Value, 0.25f),
                    $"BlobConnect curve was not restored: {loadedConnect.curveInput.Value:R}.");
                Require(Mathf.Approximately(loadedToPoints.scaleInput.Value, 2.5f),
                    $"BlobToPoints scale was not restored: {loadedToPoints.scaleInput.Value:R}.");
                Require(Mathf.Approximately(loadedLabel.currentFontSize.Value, 96f)
                        && Mathf.Approximately(loadedLabel.fontSizeInput.Value, 96f),
                    "BlobLabel font size (state or wrapper) was not restored: "
                    + $"state={loadedLabel.currentFontSize.Value:R}, "
                    + $"wrapper={loadedLabel.fontSizeInput.Value:R}.");
                Require(!loadedLabel.currentShowArea.Value,
                    "BlobLabel show-area toggle was not restored.");
                Require(loadedTrail.lengthInput.Value == 45,
                    $"BlobTrail length was not restored: {loadedTrail.lengthInput.Value}.");
                Require(Mathf.Approximately(loadedFilter.minAreaInput.Value, 0.001f),
                    $"BlobFilter min area was not restored: {loadedFilter.minAreaInput.Value:R}.");
                Require(loadedPick.currentMode.Value == BlobPickModule.PickMode.ByIndex
                        && loadedPick.indexInput.Value == 1,
                    "BlobPick mode/index was not restored: "
                    + $"{loadedPick.currentMode.Value}/{loadedPick.indexInput.Value}.");
                Require(Mathf.Approximately(loadedStamp.scaleInput.Value, 1.8f),
                    $"BlobStamp scale was not restored: {loadedStamp.scaleInput.Value:R}.");

                // A non-null input value on these six consumers shows that their edges came back
                // and carried data; Connect and Label are covered by the snapshot comparison
                // instead.
                Require(loadedShape.blobsInput.Value != null && loadedToPoints.blobsInput.Value != null
                        && loadedTrail.blobsInput.Value != null && loadedFilter.blobsInput.Value != null
                        && loadedStamp.blobsInput.Value != null && loadedPick.blobsInput.Value != null,
                    "The Blob fan-out edges were not restored.");
                Require(loadedShape.blobsInput.Port.MaxConnections == 1
                        && loadedToPoints.blobsInput.Port.MaxConnections == 1,
                    "BlobInput lost its one-connection limit after load.");

                // Serializing the loaded project again must give the same data as the first save,
                // so a load followed by a save loses nothing.
                NodeProjectInformation secondData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, secondData, "Blob.SecondSave");
                CompareSnapshots(sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "Blob.SecondSave");

                // The fixture now holds the 2-pixel-shifted squares; each centre moves about 0.044
                // UV diagonally (0.03125 on each axis), inside the 0.06 tolerance of the fixture
                // check.
                loadedDetect.input.Value = blobFixture;
                await UniTask.DelayFrame(12);
                VerifyBlobFixture("Blob.AfterLoad", loadedDetect);
                VerifyBlobConsumers("Blob.AfterLoad", loadedDetect,
                    loadedShape, loadedConnect, loadedToPoints);

                // Only Shape and ToPoints are disconnected; both must clear their input to null
                // and publish an empty, non-null output rather than keep stale data.
                DisconnectPort(connectionManager, loadedProject, loadedShape.blobsInput.Port);
                DisconnectPort(connectionManager, loadedProject, loadedToPoints.blobsInput.Port);
                await UniTask.DelayFrame(4);
                Require(loadedShape.blobsInput.Value == null && loadedToPoints.blobsInput.Value == null,
                    "BlobInput did not clear its value on disconnect.");
                Require(loadedShape.output.Value != null && loadedShape.output.Value.Count == 0,
                    "BlobShape did not empty its path after disconnect.");
                Require(loadedToPoints.pointsOutput.Value != null
                        && loadedToPoints.pointsOutput.Value.Count == 0,
                    "BlobToPoints did not empty its point cloud after disconnect.");

                report.AddPass("Blob.RoundTrip",
                    "BlobDetect, BlobShape, BlobConnect, BlobToPoints, BlobLabel, BlobTrail, "
                    + "BlobFilter, BlobPick, and BlobStamp passed save, destroy, load, "
                    + "Blob edge restore, fixture detection, and disconnect checks.");
            }
            finally
            {
                // Each cleanup step first checks that the project is still listed, so a project
                // that was already deleted, or never created, is skipped.
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject))
                {
                    // Connections are cleared while that project is active, then the original
                    // project is made active again before the delete, the same order as the main
                    // path.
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
                // Both fixture textures are released whatever the outcome; either may still be
                // null if the run failed early.
                ReleaseFixtureTexture(blobFixture);
                ReleaseFixtureTexture(twoTone);
                // Two frames pass after cleanup before the routine returns.
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// 8x8 texture whose bottom half (rows 0-3) is red and whose top half (rows 4-7)
        /// is green. A vertical flip swaps the two colors.
        /// </summary>
        private static RenderTexture CreateTwoToneTexture()
        {
            // A CPU-side staging texture; the result is copied into a RenderTexture below.
            Texture2D pixels = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            Color32[] colors = new Color32[64];
            for (int y = 0; y < 8; y++)
            {
                // Texture2D pixel arrays start at the bottom row, so rows 0-3 (red) form the lower
                // half and rows 4-7 (green) the upper half.
                Color32 rowColor = y >= 4
                    ? new Color32(0, 255, 0, 255)
                    : new Color32(255, 0, 0, 255);
                for (int x = 0; x < 8; x++)
                {
                    // Row-major indexing: pixel (x=3, y=5) lands at 5*8+3 = 43, which is green.
                    colors[y * 8 + x] = rowColor;
                }
            }
            pixels.SetPixels32(colors);
            pixels.Apply();

            // 8x8 ARGB32 with no depth buffer, created before the blit so it has GPU storage to
            // receive the pixels.
            RenderTexture texture = new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32)
            {
                name = "RoundTrip TwoTone"
            };
            texture.Create();
            Graphics.Blit(pixels, texture);
            // The staging texture is destroyed once it has been copied, so only the RenderTexture
            // outlives the call and the caller owns it.
            UnityEngine.Object.Destroy(pixels);
            return texture;
        }

        /// <summary>
        /// The texture is created and then filled with the squares at zero offset; the caller owns
        /// it and releases it.
        /// </summary>
        private static RenderTexture CreateBlobFixtureTexture(int width, int height)
        {
            RenderTexture texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "RoundTrip BlobFixture"
            };
            texture.Create();
            // Zero offset gives the unshifted layout whose centres the fixture check uses.
            BlitBlobFixture(texture, 0);
            return texture;
        }

        /// <summary>
        /// Two white squares on black along an up-right diagonal (texture row 0 = bottom),
        /// shifted by <paramref name="offset"/> pixels. A flipped upload moves them off
        /// that diagonal, which the centroid checks catch.
        /// </summary>
        private static void BlitBlobFixture(RenderTexture target, int offset)
        {
            int width = target.width;
            int height = target.height;
            Texture2D pixels = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // Indexed as y*width+x with row 0 at the bottom, the Texture2D pixel order.
            Color32[] colors = new Color32[width * height];
            Color32 dark = new Color32(0, 0, 0, 255);
            Color32 light = new Color32(255, 255, 255, 255);
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = dark;
            }
            // Square A covers pixels 8-19 on both axes (12x12); its centre is 14/64 = 0.21875 UV,
            // the first expected centre.
            for (int y = 8 + offset; y < 20 + offset; y++)
            {
                for (int x = 8 + offset; x < 20 + offset; x++)
                {
                    colors[y * width + x] = light;
                }
            }
            // Square B covers x 40-55 and y 36-51 (16x16); its centre is (48/64, 44/64) = (0.75,
            // 0.6875) UV, the second expected centre.
            for (int y = 36 + offset; y < 52 + offset; y++)
            {
                // On a 64-pixel-wide target, offsets above 8 push square B's columns past x=63
                // into the next row, so the fixture stays intact only for offsets 0-8.
                for (int x = 40 + offset; x < 56 + offset; x++)
                {
                    colors[y * width + x] = light;
                }
            }
            pixels.SetPixels32(colors);
            pixels.Apply();
            // Blit overwrites the whole target, so each call replaces the previous squares instead
            // of adding to them.
            Graphics.Blit(pixels, target);
            UnityEngine.Object.Destroy(pixels);
        }

        /// <summary>
        /// The detector must have associated the two squares into exactly two blobs, each
        /// with distinct ids and a center inside UV space near one of the square centers.
        /// </summary>
        private void VerifyBlobFixture(string phase, BlobDetectModule detect)
        {
            BlobData blobs = detect.blobsOutput.Value;
            RequireNotNull(blobs, $"{phase}: BlobDetect did not publish a BlobData.");
            Require(blobs.Count == 2,
                $"{phase}: BlobDetect found {blobs.Count} blob(s) in the two-square fixture "
                + "instead of 2.");
            // Indexing elements 0 and 1 relies on the count of 2 confirmed just above.
            Require(blobs.Blobs[0].id != blobs.Blobs[1].id,
                $"{phase}: BlobDetect assigned the same id to both blobs ({blobs.Blobs[0].id}).");

            // Expected centres in UV, derived from the zero-offset squares; a vertical flip would
            // move them to y 0.78125 and 0.3125, far outside the tolerance.
            Vector2 centerA = new Vector2(0.21875f, 0.21875f);
            Vector2 centerB = new Vector2(0.75f, 0.6875f);
            bool nearA = false;
            bool nearB = false;
            for (int i = 0; i < blobs.Count; i++)
            {
                BlobData.Blob blob = blobs.Blobs[i];
                Require(blob.center.x >= 0f && blob.center.x <= 1f
                        && blob.center.y >= 0f && blob.center.y <= 1f,
                    $"{phase}: BlobDetect emitted a center outside UV 0-1: {blob.center}.");
                Require(blob.area > 0f, $"{phase}: BlobDetect emitted a zero-area blob.");
                // The tolerance of 0.06 UV is about 3.8 pixels at 64; the two centres lie about
                // 0.69 UV apart, so no single blob can set both flags and each square needs its
                // own blob.
                if (Vector2.Distance(blob.center, centerA) < 0.06f)
                {
                    nearA = true;
                }
                if (Vector2.Distance(blob.center, centerB) < 0.06f)
                {
                    nearB = true;
                }
            }
            Require(nearA && nearB,
                $"{phase}: BlobDetect centers missed the fixture squares "
                + $"(got {blobs.Blobs[0].center} and {blobs.Blobs[1].center}).");
            report.AddPass($"{phase}.BlobDetect.Blobs", $"{blobs.Count} blob(s) at expected centers");
        }
    }
}
