/*
 * Runs two save-and-reload certification passes over path-producing node graphs: a contour
 * pipeline fed a generated gradient texture, and an SVG pipeline fed a temporary SVG file. Each
 * pass builds modules in a fresh project, wires Path edges that fan out from one output to two
 * inputs, and checks the outputs. It then serializes the project, deletes it, loads it back, and
 * compares snapshots, restored settings, restored edges and a second serialization against the
 * first. Both passes record results through report and share the Require helpers. Each pass
 * restores the originally active project and removes its temporary projects and files in a finally
 * block, even when a check throws.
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
        /// Graph: ReactionDiffusion feeds ContourExtract; its Path fans out to StrokeRender and
        /// PathToPoints; PathToPoints feeds ConnectSequential. The 5 module and 4 connection counts
        /// checked later come from this layout.
        /// </summary>
        async UniTask RunPathRoundTrip()
        {
            var manager = EdgeManager.instance;
            var projectManager = manager.projectManager;
            var serializer = manager.NodeProjectSerializer;
            var connectionManager = manager.connectionManager;
            // Captured before any project is created so that the finally block can make it active
            // again.
            var originalProject = projectManager.ActiveProject;
            // These stay null until set, so the finally block deletes only projects that were
            // actually created or loaded.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            // Kept in one variable so that the value assigned before save and the value expected
            // after load cannot drift apart.
            var expectedStrokeColor = new Color(0.2f, 0.8f, ExpectedText3DDepth, 1f);
            RenderTexture gradientTexture = null;

            try
            {
                // The UTC HHmmss suffix gives each run a different project name within the same
                // day.
                sourceProject = projectManager.CreateNewProject($"PathRT_Source_{DateTime.UtcNow:HHmmss}");

                var factory = ModuleFactory.instance;

                var source = factory.CreateModule<ReactionDiffusionModule>();
                var contour = factory.CreateModule<ContourExtractModule>();
                var stroke = factory.CreateModule<StrokeRenderModule>();
                var pathToPoints = factory.CreateModule<PathToPointsModule>();
                var polyline = factory.CreateModule<ConnectSequentialModule>();

                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(contour, "ContourExtractModule creation returned null.");
                RequireUnityObject(stroke, "StrokeRenderModule creation returned null.");
                RequireUnityObject(pathToPoints, "PathToPointsModule creation returned null.");
                RequireUnityObject(polyline, "ConnectSequentialModule creation returned null.");

                // Gives the new modules a few frames before the generated-node checks below
                // inspect them.
                await UniTask.DelayFrame(3);

                RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");
                RequireGeneratedNode(contour, "ContourExtractModule after fixture setup");
                RequireGeneratedNode(stroke, "StrokeRenderModule after fixture setup");
                RequireGeneratedNode(pathToPoints, "PathToPointsModule after fixture setup");
                RequireGeneratedNode(polyline, "ConnectSequentialModule after fixture setup");

                // All settings are assigned before saving so that each one can be checked after
                // load.
                contour.currentResolution.Value = ContourExtractModule.ContourResolution.Low32;
                contour.isoLevelInput.Value = 0.5f;
                stroke.strokeColorInput.Value = expectedStrokeColor;
                stroke.widthInput.Value = ExpectedGap;
                pathToPoints.countInput.Value = WideExtrudeSourceWidth;
                pathToPoints.sizeInput.Value = 14.5f;

                // The port names must match the labels the modules expose; ConnectPorts is the
                // only place these names are resolved.
                ConnectPorts(connectionManager, source, "Render Texture", contour, "In");
                ConnectPorts(connectionManager, contour, "Path", stroke, "Path");
                ConnectPorts(connectionManager, contour, "Path", pathToPoints, "Path");
                ConnectPorts(connectionManager, pathToPoints, "PointCloud", polyline, "PointCloud");
                // Both Path inputs take one source each, and they share a single contour output,
                // so the fan-out depends on the output side accepting several links.
                Require(stroke.pathInput.Port.MaxConnections == 1 && pathToPoints.pathInput.Port.MaxConnections == 1,
                    "PathInput must allow exactly one source (it is a sink for the connected line).");

                // A known 64x64 gradient replaces the reaction-diffusion output, so contour
                // extraction has predictable input and must find at least one contour.
                gradientTexture = CreateGradientTexture(64, 64);
                contour.input.Value = gradientTexture;
                // Waits 12 frames so the gradient can move through contour extraction, stroke
                // rendering and point conversion before the outputs are read.
                await UniTask.DelayFrame(12);
                VerifyContourGradientPath("Path.BeforeSave", contour);
                VerifyStrokeRenderTexture("Path.BeforeSave", stroke);
                // The expected point count is the configured count, and the contour's polyline
                // count is passed in so the check can relate points to polylines.
                VerifyPathPointCloud("Path.BeforeSave", polyline.pointsInput.Value, WideExtrudeSourceWidth, contour.output.Value.Count);
                // Holds the current texture reference so that the check two frames later shows
                // StrokeRender keeps reusing one output texture instead of allocating a new one.
                var strokeTextureBefore = stroke.output.RenderTexture;
                await UniTask.DelayFrame(2);
                Require(stroke.output.RenderTexture == strokeTextureBefore, "StrokeRender reallocated its output texture between frames.");

                // The iso level is changed after the live checks and before saving, so the load
                // check at ExpectedDrift proves the saved value was used and not the one from
                // extraction.
                contour.isoLevelInput.Value = ExpectedDrift;

                // Four connections: In, the two Path fan-out edges, and PointCloud.
                Require(sourceProject.modules.Count == 5,
                    $"Path source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 4,
                    $"Path source project unexpectedly contained {sourceProject.connections.Count} connections instead of 4.");

                // The serialized data and the snapshot are both taken before the source is
                // destroyed; they are the reference for every later comparison.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("Path.SourceSerialized", "5 modules and 4 connections serialized.");

                // ClearAllConnections applies to the active project, so the source is made active
                // for that call and then the original is restored before deletion.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject), "Path source project could not be deleted.");
                // Set to null after a successful delete so that the finally block does not try to
                // delete it again.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // The load rebuilds modules and edges from data alone, because the source project
                // no longer exists at this point.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Path project load returned null.");
                // Ten frames let the loaded modules rebuild their nodes and push values along the
                // restored edges before the snapshot is taken.
                await UniTask.DelayFrame(10);

                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "Path.AfterLoad");

                var loadedContour = FindModule<ContourExtractModule>(loadedProject);
                var loadedStroke = FindModule<StrokeRenderModule>(loadedProject);
                var loadedPathToPoints = FindModule<PathToPointsModule>(loadedProject);
                var loadedPolyline = FindModule<ConnectSequentialModule>(loadedProject);
                RequireNotNull(loadedContour, "Loaded Path project has no ContourExtractModule.");
                RequireNotNull(loadedStroke, "Loaded Path project has no StrokeRenderModule.");
                RequireNotNull(loadedPathToPoints, "Loaded Path project has no PathToPointsModule.");
                RequireNotNull(loadedPolyline, "Loaded Path project has no ConnectSequentialModule.");
                Require(loadedContour.currentResolution.Value == ContourExtractModule.ContourResolution.Low32,
                    $"ContourExtract resolution was not restored: {loadedContour.currentResolution.Value}.");
                // Both the stored state and the input wrapper must hold the value; if only one is
                // restored, the check still fails.
                Require(Mathf.Approximately(loadedContour.currentIsoLevel.Value, ExpectedDrift)
                        && Mathf.Approximately(loadedContour.isoLevelInput.Value, ExpectedDrift),
                    "ContourExtract iso level (state or wrapper) was not restored: " +
                    $"state={loadedContour.currentIsoLevel.Value:R}, " +
                    $"wrapper={loadedContour.isoLevelInput.Value:R}.");
                Require(loadedStroke.strokeColorInput.Value == expectedStrokeColor,
                    $"StrokeRender color was not restored: {loadedStroke.strokeColorInput.Value}.");
                Require(Mathf.Approximately(loadedStroke.widthInput.Value, ExpectedGap),
                    $"StrokeRender width was not restored: {loadedStroke.widthInput.Value:R}.");
                Require(loadedPathToPoints.countInput.Value == WideExtrudeSourceWidth,
                    $"PathToPoints count was not restored: {loadedPathToPoints.countInput.Value}.");
                Require(Mathf.Approximately(loadedPathToPoints.sizeInput.Value, 14.5f),
                    $"PathToPoints size was not restored: {loadedPathToPoints.sizeInput.Value:R}.");
                // Non-null values on the receiving inputs show that the edges carried data after
                // load, not just that connection records exist.
                Require(loadedContour.input.Value != null, "ContourExtract In connection was not restored.");
                Require(loadedStroke.pathInput.Value != null && loadedPathToPoints.pathInput.Value != null,
                    "The Path fan-out edges were not restored.");
                Require(loadedStroke.pathInput.Port.MaxConnections == 1
                            && loadedPathToPoints.pathInput.Port.MaxConnections == 1,
                    "PathInput lost its one-connection limit after load.");
                Require(loadedPolyline.pointsInput.Value != null,
                    "PathToPoints to ConnectSequential (the 3D confluence) was not restored.");

                // Serializing the loaded project and comparing it with the first save shows that a
                // save, load, save cycle gives the same data.
                var secondSaveData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, secondSaveData, "Path.SecondSave");
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "Path.SecondSave");

                // The restored In edge would deliver reaction-diffusion output, so the gradient is
                // assigned again to make the post-load checks match the pre-save ones.
                loadedContour.input.Value = gradientTexture;
                await UniTask.DelayFrame(12);
                VerifyContourGradientPath("Path.AfterLoad", loadedContour);
                VerifyStrokeRenderTexture("Path.AfterLoad", loadedStroke);
                VerifyPathPointCloud("Path.AfterLoad", loadedPolyline.pointsInput.Value,
                    WideExtrudeSourceWidth, loadedContour.output.Value.Count);

                // When an input disconnect happens, the input should be null.
                DisconnectPort(connectionManager, loadedProject, loadedStroke.pathInput.Port);
                DisconnectPort(connectionManager, loadedProject, loadedPathToPoints.pathInput.Port);
                await UniTask.DelayFrame(4);
                Require(loadedStroke.pathInput.Value == null && loadedPathToPoints.pathInput.Value == null,
                    "PathInput did not clear its value on disconnect.");
                // No region arguments are passed, so the average is taken without a sub-area.
                // Alpha below 0.02 means the stroke was cleared rather than left from the last
                // frame.
                var clearedStrokePixel = ReadAverageColor(loadedStroke.output.RenderTexture, null, null);
                Require(clearedStrokePixel.a < 0.02f,
                    "StrokeRender did not clear to a transparent texture after disconnect: " +
                    $"alpha={clearedStrokePixel.a:R}.");
                // After disconnect, PathToPoints must publish an empty cloud, not null, so
                // ConnectSequential still has a value to read.
                Require(loadedPolyline.pointsInput.Value != null && loadedPolyline.pointsInput.Value.Count == 0,
                    "PathToPoints did not empty its point cloud after disconnect.");

                report.AddPass("Path.RoundTrip",
                    "ContourExtract, StrokeRender, and PathToPoints passed save, destroy, load, Path edge restore, " +
                    "gradient extraction, and disconnect checks.");
            }
            finally
            {
                // The Contains check skips projects that are already deleted. For the rest, the
                // same activate, clear, reactivate and delete order is used as in the main body.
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
                // Restored last so that the deletions above leave the original project active even
                // if it was switched during cleanup.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                // Runs in finally so the gradient texture is released even when a check throws
                // partway through.
                ReleaseFixtureTexture(gradientTexture);
                // Two frames after cleanup let the deletions settle before the next certification
                // pass starts.
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// Checks the contour output: there must be at least one polyline, no polyline may be null,
        /// and every point must lie in 0-1 on both axes, inclusive. For example, (1.0, 0.5) passes
        /// and (1.01, 0.5) fails.
        /// </summary>
        void VerifyContourGradientPath(string phase, ContourExtractModule contour)
        {
            var path = contour.output.Value;
            RequireNotNull(path, $"{phase}: ContourExtract did not publish a PathData.");
            Require(path.Count >= 1,
                $"{phase}: ContourExtract found no contour in a known gradient (count={path.Count}).");
            foreach (var polyline in path.polylines)
            {
                RequireNotNull(polyline, $"{phase}: ContourExtract emitted a null polyline.");
                foreach (var point in polyline)
                {
                    Require(point.x >= 0f && point.x <= 1f && point.y >= 0f && point.y <= 1f,
                        $"{phase}: ContourExtract emitted a point outside UV 0-1: {point}.");
                }
            }

            report.AddPass($"{phase}.ContourExtract.Path", $"{path.Count} polyline(s)");
        }

        /// <summary>
        /// Checks that StrokeRender output exists, is created on the GPU side, and matches the
        /// global canvas size. Each dimension is clamped to at least 1, so a global width of 0
        /// expects a width of 1.
        /// </summary>
        void VerifyStrokeRenderTexture(string phase, StrokeRenderModule stroke)
        {
            var texture = stroke.output.RenderTexture;
            RequireNotNull(texture, $"{phase}: StrokeRender did not publish an output texture.");
            Require(texture.IsCreated(), $"{phase}: StrokeRender output texture was not created.");
            var expectedWidth = Mathf.Max(1, GlobalSettings.Instance.Global_x_width);
            var expectedHeight = Mathf.Max(1, GlobalSettings.Instance.Global_y_height);
            Require(texture.width == expectedWidth && texture.height == expectedHeight,
                $"{phase}: StrokeRender output was {texture.width}x{texture.height} " +
                $"instead of the global {expectedWidth}x{expectedHeight}.");

            report.AddPass($"{phase}.StrokeRender.OutputTexture", $"{texture.width}x{texture.height}");
        }

        /// <summary>
        /// Graph: one SvgPath output fans out to StrokeRender and PathToPoints. The pass also
        /// covers Select, Pos, Scale, Detail and Fit, and their restoration after load.
        /// </summary>
        async UniTask RunSvgPathRoundTrip()
        {
            var manager = EdgeManager.instance;
            var projectManager = manager.projectManager;
            var serializer = manager.NodeProjectSerializer;
            var connectionManager = manager.connectionManager;
            var originalProject = projectManager.ActiveProject;
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            string tempBase = null;
            string svgFile = null;

            try
            {
                // GetTempFileName creates an empty file on disk. The .svg path derived from it is
                // a separate file, so both paths are tracked and deleted in finally.
                tempBase = System.IO.Path.GetTempFileName();
                svgFile = System.IO.Path.ChangeExtension(tempBase, ".svg");
                // The fixture contains a rect, an open two-point line, and a circle inside a
                // translated group, along with image, use and text elements. The checks below
                // expect exactly three shapes from it.
                System.IO.File.WriteAllText(svgFile,
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\n" +
                    "<!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\">\n" +
                    "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" " +
                    "width=\"100%\" height=\"100%\" viewBox=\"0 0 100 100\">\n" +
                    "  <title>roundtrip</title>\n" +
                    "  <defs><image id=\"img\" width=\"4\" height=\"4\" xlink:href=\"data:image/png;base64,AAAA\"/></defs>\n" +
                    "  <rect id=\"box\" x=\"25\" y=\"25\" width=\"50\" height=\"50\" style=\"fill:white;\"/>\n" +
                    "  <path d=\"M10 90 L90 90\"/>\n" +
                    "  <g transform=\"translate(0,10)\">\n" +
                    "    <circle cx=\"50\" cy=\"40\" r=\"5\"/>\n" +
                    "    <use xlink:href=\"#img\" x=\"1\" y=\"1\"/>\n" +
                    "    <text x=\"0\" y=\"0\">ignored</text>\n" +
                    "  </g>\n" +
                    "</svg>\n");

                sourceProject = projectManager.CreateNewProject($"SvgPathRT_Source_{DateTime.UtcNow:HHmmss}");

                var factory = ModuleFactory.instance;

                var svg = factory.CreateModule<SvgPathModule>();
                var stroke = factory.CreateModule<StrokeRenderModule>();
                var pathToPoints = factory.CreateModule<PathToPointsModule>();

                RequireUnityObject(svg, "SvgPathModule creation returned null.");
                RequireUnityObject(stroke, "StrokeRenderModule creation returned null.");
                RequireUnityObject(pathToPoints, "PathToPointsModule creation returned null.");

                await UniTask.DelayFrame(3);

                RequireGeneratedNode(svg, "SvgPathModule after fixture setup");
                RequireGeneratedNode(stroke, "StrokeRenderModule after fixture setup");
                RequireGeneratedNode(pathToPoints, "PathToPointsModule after fixture setup");

                // Fit is set before the file so that the first parse of the file already uses
                // Stretch.
                svg.currentFit.Value = SvgDocument.FitMode.Stretch;
                svg.fileInput.Value = svgFile;
                stroke.widthInput.Value = ExpectedText3DBevel; // 0.05
                pathToPoints.countInput.Value = ExtrudeSourceRtSize;

                ConnectPorts(connectionManager, svg, "Path", stroke, "Path");
                ConnectPorts(connectionManager, svg, "Path", pathToPoints, "Path");

                // Four frames let the file be parsed and the Path fan-out reach both consumers
                // before the checks.
                await UniTask.DelayFrame(4);
                VerifySvgPathFixture("SvgPath.BeforeSave", svg);
                RequireNotNull(pathToPoints.pointsOutput.Value,
                    "SvgPath.BeforeSave: PathToPoints did not publish a point cloud.");
                Require(pathToPoints.pointsOutput.Value.Count > 0,
                    "SvgPath.BeforeSave: PathToPoints produced no points from the SVG path.");

                VerifyStrokeRenderTexture("SvgPath.BeforeSave", stroke);
                // The two sampled regions differ only in the second vector's y (0.09 versus 0.89),
                // so they mirror each other vertically.
                var upperBand = ReadAverageColor(
                    stroke.output.RenderTexture,
                    new Vector2(ExpectedExtrudeRebakeThreshold, 0.02f),
                    new Vector2(0.2f, 0.09f));
                var mirroredBand = ReadAverageColor(
                    stroke.output.RenderTexture,
                    new Vector2(ExpectedExtrudeRebakeThreshold, 0.02f),
                    new Vector2(0.2f, 0.89f));
                // The SVG line lies at y=90 of a 100-unit viewBox. Requiring alpha in one band and
                // almost none in the mirrored band catches a vertically flipped render.
                Require(upperBand.a > 0.02f && mirroredBand.a < 0.005f,
                    "SvgPath.BeforeSave: StrokeRender did not draw the SVG line upright at y=0.1 " +
                    $"(line-band alpha={upperBand.a:R}, mirror-band alpha={mirroredBand.a:R}).");
                report.AddPass("SvgPath.BeforeSave.StrokeRender",
                    $"line-band alpha={upperBand.a:F3}, mirror-band alpha={mirroredBand.a:F3}");

                // Select=1 must output only the line: one open polyline with exactly two points,
                // matching the M/L command pair in the fixture.
                svg.selectInput.Value = 1;
                await UniTask.DelayFrame(2);
                var lineOnly = svg.output.Value;
                Require(lineOnly.Count == 1 && lineOnly.closed[0] == false
                            && lineOnly.polylines[0].Length == 2,
                    $"SvgPath.Select: Select=1 did not yield just the open line " +
                    $"(count={lineOnly.Count}).");
                // Count reports shapes in the document, not selected ones, so it stays at 3
                // whatever Select is set to.
                Require(ReadSvgCount(svg) == 3,
                    $"SvgPath.Select: Count changed with Select ({ReadSvgCount(svg)}).");
                report.AddPass("SvgPath.Select", "Select=1 yields only the line.");

                // These settings are changed together and then checked as a group after load.
                // Select=2 isolates the circle so the effect of Pos and Scale can be measured on
                // it alone.
                svg.detailInput.Value = ExpectedDistanceWidth;
                svg.selectInput.Value = 2;
                svg.posXInput.Value = ExpectedText3DBevel;
                svg.posYInput.Value = -0.02f;
                svg.scaleInput.Value = 0.9f;
                await UniTask.DelayFrame(2);
                var moved = VerifySvgCircle("SvgPath.Transformed", svg.output.Value);
                // The circle's position after the transform must be within 0.002 of
                // ExpectedNoteOpacity on x and of 0.48 on y.
                Require(Mathf.Abs(moved.x - ExpectedNoteOpacity) < 0.002f && Mathf.Abs(moved.y - 0.48f) < 0.002f,
                    $"SvgPath.Transformed: Pos/Scale did not move the circle to (0.55, 0.48): {moved}.");
                // Recorded so the rebuilt PathData after load can be checked for the same number
                // of polylines.
                var polylinesBeforeSave = svg.output.Value.Count;

                // Three modules and two connections: the SvgPath module, its two consumers, and
                // the two Path edges.
                Require(sourceProject.modules.Count == 3,
                    $"SvgPath source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 2,
                    $"SvgPath source project unexpectedly contained {sourceProject.connections.Count} connections instead of 2.");

                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("SvgPath.SourceSerialized", "3 modules and 2 connections serialized.");

                // Uses the same teardown order as the Path pass: clear connections while the
                // source is active, switch back, then delete.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject), "SvgPath source project could not be deleted.");
                sourceProject = null;
                await UniTask.DelayFrame(3);

                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "SvgPath project load returned null.");
                await UniTask.DelayFrame(10);

                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "SvgPath.AfterLoad");

                var loadedSvg = FindModule<SvgPathModule>(loadedProject);
                var loadedStroke = FindModule<StrokeRenderModule>(loadedProject);
                var loadedPathToPoints = FindModule<PathToPointsModule>(loadedProject);
                RequireNotNull(loadedSvg, "Loaded SvgPath project has no SvgPathModule.");
                RequireNotNull(loadedStroke, "Loaded SvgPath project has no StrokeRenderModule.");
                RequireNotNull(loadedPathToPoints, "Loaded SvgPath project has no PathToPointsModule.");
                // The file path is compared as an exact string, so the load must bring back the
                // same path that was written to disk.
                Require(loadedSvg.fileInput.Value == svgFile,
                    $"SvgPath file was not restored: '{loadedSvg.fileInput.Value}'.");
                Require(Mathf.Approximately(loadedSvg.detailInput.Value, ExpectedDistanceWidth),
                    $"SvgPath detail was not restored: {loadedSvg.detailInput.Value:R}.");
                Require(loadedSvg.selectInput.Value == 2,
                    $"SvgPath select was not restored: {loadedSvg.selectInput.Value}.");
                Require(loadedSvg.currentFit.Value == SvgDocument.FitMode.Stretch,
                    $"SvgPath fit mode was not restored: {loadedSvg.currentFit.Value}.");
                Require(Mathf.Approximately(loadedSvg.posXInput.Value, ExpectedText3DBevel)
                        && Mathf.Approximately(loadedSvg.posYInput.Value, -0.02f)
                        && Mathf.Approximately(loadedSvg.scaleInput.Value, 0.9f),
                    $"SvgPath pos/scale was not restored: " +
                    $"({loadedSvg.posXInput.Value:R}, {loadedSvg.posYInput.Value:R}) x{loadedSvg.scaleInput.Value:R}.");
                Require(loadedStroke.pathInput.Value != null && loadedPathToPoints.pathInput.Value != null,
                    "The SvgPath fan-out edges were not restored.");
                // Reference equality shows that StrokeRender holds the very PathData instance
                // published by the loaded SvgPath, not a copy.
                Require(loadedStroke.pathInput.Value == loadedSvg.output.Value,
                    "StrokeRender is not reading the loaded SvgPath's PathData.");
                RequireNotNull(loadedSvg.output.Value, "SvgPath.AfterLoad: SvgPath did not publish a PathData.");
                Require(loadedSvg.output.Value.Count == polylinesBeforeSave,
                    $"SvgPath.AfterLoad: rebuilt {loadedSvg.output.Value.Count} polyline(s) " +
                    $"instead of {polylinesBeforeSave}.");
                Require(ReadSvgCount(loadedSvg) == 3,
                    $"SvgPath.AfterLoad: Count output was {ReadSvgCount(loadedSvg)} instead of 3.");

                // A second serialization must match the first, and the snapshot is captured again
                // to compare against the source.
                var secondSaveData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, secondSaveData, "SvgPath.SecondSave");
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "SvgPath.SecondSave");

                // Select, Pos and Scale are set to -1, 0, 0 and 1 before the fixture check runs
                // again. When that check first ran, before save, none of these four had been set.
                // Detail and Fit keep their restored values.
                loadedSvg.selectInput.Value = -1;
                loadedSvg.posXInput.Value = 0f;
                loadedSvg.posYInput.Value = 0f;
                loadedSvg.scaleInput.Value = 1f;
                await UniTask.DelayFrame(2);

                VerifySvgPathFixture("SvgPath.AfterLoad", loadedSvg);
                report.AddPass("SvgPath.RoundTrip",
                    "SvgPath, StrokeRender, and PathToPoints passed SVG parse, Select, Pos/Scale, save, destroy, " +
                    "load, Path edge restore, and rebuild checks.");
            }
            finally
            {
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
                // The .svg file and the base temp file are deleted independently, because either
                // one may exist without the other.
                if (svgFile != null && System.IO.File.Exists(svgFile))
                {
                    System.IO.File.Delete(svgFile);
                }
                if (tempBase != null && System.IO.File.Exists(tempBase))
                {
                    System.IO.File.Delete(tempBase);
                }
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// The Count port holds a boxed value. Anything that is not an int, including null, returns
        /// -1, so a missing count fails the checks that expect 3.
        /// </summary>
        static int ReadSvgCount(SvgPathModule svg)
        {
            return svg.countOutput.Port.Value.Value is int count ? count : -1;
        }
    }
}
