namespace SymeVex.NodeCertification
{
    using Cysharp.Threading.Tasks;
    using System;
    using System.Linq;
    using SymeVex.ModularSystemV2;
    using SymeVex.UIToolkit;
    using TMPro;
    using UnityEngine;

    /// <summary>
    /// Single-module round-trip fixture for Glow, written in pure C#.
    ///
    /// The fixture creates the modules through the real ModuleFactory, renders
    /// a real source module into them, saves the project through the normal
    /// NodeProjectSerializer.SerializeProject(), deletes the source project so
    /// nothing survives in memory, loads the saved data through
    /// NodeProjectSerializer.LoadProject(), and then verifies parameters, the
    /// restored edges, the published RenderTexture, a second save, and the
    /// module-specific round-trip cases.
    ///
    /// Glow coverage: inputs (In / Threshold / Knee / Intensity / Radius /
    ///   Tint / Glow Only), output equal to input size, glow aura spilling
    ///   onto transparent pixels, alpha kind (transparent where there is no
    ///   light), input-disconnect clearing, RenderTexture + edge restore, and
    ///   a second save.
    /// </summary>
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Runs the whole Glow round trip: build, save, delete, reload, compare, then check the
        /// render cases on the reloaded modules. Every project it creates is removed in the finally
        /// block, even when a Require throws.
        /// </summary>
        async UniTask RunGlowRoundTrip()
        {
            var projectManager = EdgeManager.instance.projectManager;
            var serializer = EdgeManager.instance.NodeProjectSerializer;
            var connectionManager = EdgeManager.instance.connectionManager;
            // Kept so the user's active project can be restored at the end, and so connection
            // clearing can switch away and then back.
            var originalProject = projectManager.ActiveProject;

            // Both stay null until created. Each one is set back to null once it has been deleted,
            // so the finally block never deletes the same project twice.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            RenderTexture fixture = null;

            var tintColor = new Color(1f, 0.5f, 0.25f, 1f);

            // Dot / ring layout (in UV) for the 8px dot in the middle of the
            // WideExtrudeSourceWidth glow fixture below. The ring sample starts
            // 2px to the right of the dot and is as wide as the dot.
            const float DotStart = 0.4921875f;
            // These values are only consistent with a 512px fixture. The dot starts at (512 - 8) /
            // 2 = 252, and 252 / 512 = 0.4921875. It spans 8 / 512 = 0.015625, and the 2px gap is
            // 2 / 512 = 0.00390625. If the fixture width or dot size changes, these constants must
            // change with them.
            const float DotSpan = 0.015625f;

            var ringScale = new Vector2(DotSpan, DotSpan);
            // Gives x = 0.4921875 + 0.015625 + 0.00390625 = 0.51171875, which is pixel 262 at
            // 512px. That is just outside the dot, which ends at pixel 260, so this sample sees
            // only spilled glow.
            var ringOffset = new Vector2(DotStart + DotSpan + 0.00390625f, DotStart);
            var dotScale = new Vector2(DotSpan, DotSpan);
            var dotOffset = new Vector2(DotStart, DotStart);

            try
            {
                // ---------------------------------------------------------
                // 1. Create the fixture in a fresh project:
                //    ReactionDiffusion -> Glow -> Glow
                //    A grows the aura, B grows a second one on top of it
                //    (glow fed by glow is the interesting combination).
                // ---------------------------------------------------------
                sourceProject = projectManager.CreateNewProject(
                    $"GlowRT_Source_{DateTime.UtcNow:HHmmss}");

                var factory = ModuleFactory.instance;
                var source = factory.CreateModule<ReactionDiffusionModule>();
                var glowA = factory.CreateModule<GlowModule>();
                var glowB = factory.CreateModule<GlowModule>();
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(glowA, "GlowModule (A) creation returned null.");
                RequireUnityObject(glowB, "GlowModule (B) creation returned null.");

                // Modules generate their nodes a few frames after creation, so
                // RequireGeneratedNode would fail if it ran immediately.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");
                RequireGeneratedNode(glowA, "GlowModule (A) after fixture setup");
                RequireGeneratedNode(glowB, "GlowModule (B) after fixture setup");

                // Creation defaults.
                Require(Mathf.Approximately(glowB.thresholdInput.Value, ExpectedExtrudeRebakeThreshold)
                     && Mathf.Approximately(glowB.kneeInput.Value, 0.5f)
                     && Mathf.Approximately(glowB.intensityInput.Value, 0.8f)
                     && glowB.radiusInput.Value == 5
                     && glowB.tintInput.Value == Color.white
                     && glowB.glowOnlyInput.Value == false,
                    "Glow defaults are wrong: "
                  + $"threshold={glowB.thresholdInput.Value:R}, knee={glowB.kneeInput.Value:R}, "
                  + $"intensity={glowB.intensityInput.Value:R}, radius={glowB.radiusInput.Value}, "
                  + $"tint={glowB.tintInput.Value}, glowOnly={glowB.glowOnlyInput.Value}.");

                // ---------------------------------------------------------
                // 2. Fixture parameters + real connections.
                // ---------------------------------------------------------
                glowA.thresholdInput.Value = 0.35f;
                glowA.kneeInput.Value = 0.25f;
                glowA.intensityInput.Value = 1.75f;
                glowA.radiusInput.Value = 3;
                glowA.tintInput.Value = tintColor;
                glowA.glowOnlyInput.Value = false;
                // B keeps its other defaults, so after the reload only radius and Glow Only are
                // checked for B.
                glowB.radiusInput.Value = 6;
                glowB.glowOnlyInput.Value = true;

                ConnectPorts(connectionManager, source, "Render Texture", glowA, "Render Texture");
                ConnectPorts(connectionManager, glowA, "Render Texture", glowB, "Render Texture");
                // Gives the connections time to propagate textures and the effects time to render
                // before their outputs are read.
                await UniTask.DelayFrame(8);

                var sourceOutput = source.renderTextureOutput.RenderTexture;
                RequireNotNull(sourceOutput, "ReactionDiffusion did not publish an output texture.");

                var glowAOutput = glowA.renderOutput.RenderTexture;
                RequireNotNull(glowAOutput, "Glow (A) did not publish an output texture.");
                Require(glowAOutput.width == sourceOutput.width && glowAOutput.height == sourceOutput.height,
                    $"Glow output {glowAOutput.width}x{glowAOutput.height} is not the input size "
                  + $"{sourceOutput.width}x{sourceOutput.height}.");
                // The glow is stored in a half-float format, so values above 1 survive, for
                // example at intensity 1.75.
                Require(glowAOutput.format == RenderTextureFormat.ARGBHalf,
                    $"Glow output format was {glowAOutput.format} instead of ARGBHalf.");

                var glowBOutput = glowB.renderOutput.RenderTexture;
                RequireNotNull(glowBOutput, "Glow (B) did not publish an output texture.");

                Require(sourceProject.modules.Count == 3,
                    $"Glow source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 2,
                    "Glow source project unexpectedly contained "
                  + $"{sourceProject.connections.Count} connections instead of 2.");

                // ---------------------------------------------------------
                // 3. Save through the normal serializer.
                // ---------------------------------------------------------
                var sourceData = serializer.SerializeProject(sourceProject);
                // The snapshot is taken before deletion, so it reflects the project that was built
                // and not anything rebuilt by the load.
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass(
                    "Glow.SourceSerialized",
                    "3 modules and 2 connections serialized.");

                // ---------------------------------------------------------
                // 4. Destroy the saved project. Deleting a project removes
                //    only its own modules, so delete its connections first.
                // ---------------------------------------------------------
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "Glow source project could not be deleted.");
                // Set to null so the finally block does not try to delete the project again.
                sourceProject = null;
                // Lets the destroyed modules actually go away before the load, so nothing from the
                // source project can be found in memory.
                await UniTask.DelayFrame(3);

                // ---------------------------------------------------------
                // 5. Load the serialized project.
                // ---------------------------------------------------------
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Glow project load returned null.");
                // A reload needs more frames than creation because edges are restored and textures
                // have to propagate.
                await UniTask.DelayFrame(12);

                CompareSnapshots(
                    sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "Glow.AfterLoad");

                var loadedSource = FindModule<ReactionDiffusionModule>(loadedProject);
                RequireNotNull(loadedSource, "Loaded Glow project has no ReactionDiffusionModule.");
                var glows = loadedProject.modules.OfType<GlowModule>().ToList();
                Require(glows.Count == 2,
                    $"Loaded Glow project has {glows.Count} GlowModule(s) instead of 2.");
                // The two glows cannot be told apart by their order after loading. A is identified
                // as the glow whose In is fed by the source output, and B is the other one.
                var loadedA = glows.FirstOrDefault(m =>
                    loadedProject.connections.Any(edge =>
                        edge.ToPort == m.inInput.Port && edge.FromPort == loadedSource.renderTextureOutput.Port));
                RequireNotNull(loadedA, "The ReactionDiffusion -> Glow edge was not restored.");
                var loadedB = glows.FirstOrDefault(m => m != loadedA);
                RequireNotNull(loadedB, "Loaded Glow project lost the second Glow.");
                Require(loadedProject.connections.Any(edge => edge.FromPort == loadedA.renderOutput.Port && edge.ToPort == loadedB.inInput.Port),
                    "The Glow -> Glow edge was not restored.");

                // Mathf.Approximately allows only a tiny epsilon, so floats and the tint must come
                // back from serialization essentially unchanged.
                Require(Mathf.Approximately(loadedA.thresholdInput.Value, 0.35f)
                     && Mathf.Approximately(loadedA.kneeInput.Value, 0.25f)
                     && Mathf.Approximately(loadedA.intensityInput.Value, 1.75f)
                     && loadedA.radiusInput.Value == 3
                     && ApproximatelyColor(loadedA.tintInput.Value, tintColor)
                     && loadedA.glowOnlyInput.Value == false,
                    "Glow (A) settings were not restored: "
                  + $"threshold={loadedA.thresholdInput.Value:R}, "
                  + $"knee={loadedA.kneeInput.Value:R}, intensity={loadedA.intensityInput.Value:R}, "
                  + $"radius={loadedA.radiusInput.Value}, tint={loadedA.tintInput.Value}, "
                  + $"glowOnly={loadedA.glowOnlyInput.Value}.");
                Require(loadedB.radiusInput.Value == 6 && loadedB.glowOnlyInput.Value == true,
                    $"Glow (B) settings were not restored: radius={loadedB.radiusInput.Value}, "
                  + $"glowOnly={loadedB.glowOnlyInput.Value}.");
                Require(loadedA.inInput.Value != null && loadedB.inInput.Value != null,
                    "Glow inputs did not receive textures through the restored edges.");

                // ---------------------------------------------------------
                // 6. Second save.
                // ---------------------------------------------------------
                var loadedData = serializer.SerializeProject(loadedProject);
                // Serializing the reloaded project must give the same data again. If anything was
                // dropped or defaulted during the load, it shows up here.
                CompareSerializedProjects(sourceData, loadedData, "Glow.SecondSave");
                CompareSnapshots(
                    sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "Glow.SecondSave");

                // ---------------------------------------------------------
                // 7. Round-trip-only behaviour.
                // ---------------------------------------------------------

                // 7a. The output is opaque for the opaque reaction-diffusion
                // input.
                var opaque = ReadAverageColor(loadedA.renderOutput.RenderTexture);
                // The average alpha over the whole frame is used, so a threshold of 0.5 is enough
                // to separate opaque output from cleared output.
                Require(opaque.a > 0.5f,
                    $"Glow (A) output was not opaque for the opaque ReactionDiffusion input: {opaque}.");

                // 7b. When the input is unplugged the output must clear to
                // transparent rather than freeze on the last frame or fall
                // back to the input untouched.
                DisconnectPort(connectionManager, loadedProject, loadedA.inInput.Port);
                await UniTask.DelayFrame(4);
                Require(loadedA.inInput.Value == null,
                    "Glow In did not clear its reference on disconnect.");
                var cleared = ReadAverageColor(loadedA.renderOutput.RenderTexture);
                // Alpha and every colour channel must both be near zero, so a frozen last frame
                // fails this check, and so does an unchanged input.
                Require(cleared.a < 0.01f && cleared.maxColorComponent < 0.01f,
                    $"Glow output was not cleared to transparent after its input was disconnected: {cleared}.");
                report.AddPass("Glow.DisconnectClears", $"{cleared}");

                // Everything below uses a small hard-edged 8px dot in the
                // middle of a WideExtrudeSourceWidth fixture as the input.
                fixture = CreateGlowDotFixture(WideExtrudeSourceWidth, 8);

                // Put Glow A back to its creation defaults (the Extrude rebake
                // threshold), with the glow on top of the source.
                loadedA.thresholdInput.Value = ExpectedExtrudeRebakeThreshold;
                loadedA.kneeInput.Value = 0.5f;
                loadedA.intensityInput.Value = 0.8f;
                loadedA.radiusInput.Value = 5;
                loadedA.tintInput.Value = Color.white;
                loadedA.glowOnlyInput.Value = false;
                // This assigns the texture directly to In without an edge, because the edge was
                // disconnected in 7b.
                loadedA.inInput.Value = fixture;
                await UniTask.DelayFrame(4);

                // All later reads use this reference. That assumes Glow keeps the same
                // RenderTexture while the input size stays the same.
                var output = loadedA.renderOutput.RenderTexture;
                RequireNotNull(output, "Glow lost its output after the fixture swap.");
                Require(output.width == WideExtrudeSourceWidth && output.height == WideExtrudeSourceWidth,
                    $"Glow output {output.width}x{output.height} did not follow the {WideExtrudeSourceWidth}px fixture.");

                // 7c. Output is the input plus a glow that spills onto the
                // transparent pixels around the dot, the far edges of the
                // frame stay transparent, and the original white stays.
                var ring = ReadAverageColor(output, ringScale, ringOffset);
                Require(ring.a > 0.01f && ring.grayscale > 0.05f,
                    $"Glow.Ring: no glow appeared on the transparent pixels next to the dot: {ring}.");

                // The strips are 5% of the frame along the bottom and the left. The glow must fade
                // out before it gets that far from the centre.
                var edgeBottom = ReadAverageColor(output, new Vector2(1f, 0.05f), Vector2.zero);
                var edgeLeft = ReadAverageColor(output, new Vector2(0.05f, 1f), Vector2.zero);
                Require(edgeBottom.a < 0.02f && edgeLeft.a < 0.02f,
                    $"Glow.Edge: the glow reached the far edges of the frame "
                  + $"(bottom={edgeBottom}, left={edgeLeft}); the transparent background should stay transparent.");

                var dotOff = ReadAverageColor(output, dotScale, dotOffset);
                Require(dotOff.a > 0.9f && dotOff.grayscale > 0.9f,
                    $"Glow.Base: the white dot itself was not kept with Glow Only OFF: {dotOff}.");
                report.AddPass("Glow.RingOnTransparent", $"ring={ring}, edgeBottom={edgeBottom}, edgeLeft={edgeLeft}");

                // 7d. Radius changes while the effect is running.
                loadedA.radiusInput.Value = 1;
                await UniTask.DelayFrame(2);
                loadedA.radiusInput.Value = 6;
                await UniTask.DelayFrame(2);
                loadedA.radiusInput.Value = 5;
                await UniTask.DelayFrame(4);

                // 7e. Glow Only: only the glow is left, the original white is
                // no longer there.
                loadedA.glowOnlyInput.Value = true;
                await UniTask.DelayFrame(4);
                var dotOn = ReadAverageColor(output, dotScale, dotOffset);
                // Premultiplied by alpha, so a faint, semi-transparent dot counts as dim even if
                // its colour is white.
                var dotOnGrey = dotOn.grayscale * dotOn.a;
                // With Glow Only on, the dot must still carry some glow (alpha above 0.01) but
                // must no longer be the opaque white source.
                Require(dotOn.a > 0.01f && dotOn.a < 0.9f && dotOnGrey < 0.9f,
                    $"Glow.GlowOnly: the dot still looks like the original white (or has no glow at all): {dotOn}.");
                var ringOn = ReadAverageColor(output, ringScale, ringOffset);
                Require(ringOn.a > 0.01f,
                    $"Glow.GlowOnly: the glow ring disappeared with Glow Only ON: {ringOn}.");
                report.AddPass("Glow.GlowOnly", $"dot={dotOn} (OFF was {dotOff}), ring={ringOn}");

                // 7f. Intensity 0 is a pass-through: the output equals the
                // input and no ring is left.
                loadedA.glowOnlyInput.Value = false;
                loadedA.intensityInput.Value = 0f;
                await UniTask.DelayFrame(4);
                var zeroDot = ReadAverageColor(output, dotScale, dotOffset);
                var fixtureDot = ReadAverageColor(fixture, dotScale, dotOffset);
                var zeroRing = ReadAverageColor(output, ringScale, ringOffset);
                var zeroWhole = ReadAverageColor(output);
                var fixtureWhole = ReadAverageColor(fixture);
                // Compared with the largest single-channel difference, so a mismatch in any one
                // channel by 0.02 fails.
                Require(ColorDistance(zeroDot, fixtureDot) < 0.02f
                     && ColorDistance(zeroWhole, fixtureWhole) < 0.02f
                     && zeroRing.a < 0.01f,
                    "Glow.IntensityZero: the output differs from the input "
                  + $"(dot {zeroDot} vs {fixtureDot}, whole {zeroWhole} vs {fixtureWhole}, ring {zeroRing}).");
                report.AddPass("Glow.IntensityZeroPassThrough", $"dot={zeroDot}, whole={zeroWhole}");

                report.AddPass(
                    "Glow.RoundTrip",
                    "Glow passed defaults, save, destroy, load, settings/edge restore, "
                  + "second-save, disconnect-clear, ring-on-transparent, glow-only, radius change, "
                  + "and intensity-0 checks.");
            }
            finally
            {
                // Each project is cleaned up the same way as in step 4: clear its connections
                // while it is active, then delete it from the original project. The Contains check
                // skips projects that are already gone.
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
                    projectManager.SetActiveProject(originalProject);
                // The fixture is released here because the finally block runs even when a check
                // fails partway through.
                ReleaseFixtureTexture(fixture);
                // Gives the deletions a couple of frames to finish before the next fixture starts.
                await UniTask.DelayFrame(2);
            }
        }

        // ARGB32 RenderTexture: a white dotSize x dotSize dot centred on a
        // fully transparent background. Input fixture for the Glow round trip.
        static RenderTexture CreateGlowDotFixture(int size, int dotSize)
        {
            var source = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // New Color32 entries are all zero, which gives the fully transparent background.
            var pixels = new Color32[size * size];
            var opaqueWhite = new Color32(255, 255, 255, 255);
            // Integer division; when size - dotSize is odd, the dot sits half a pixel toward the
            // low corner.
            var start = (size - dotSize) / 2;
            for (var y = start; y < start + dotSize; y++)
                for (var x = start; x < start + dotSize; x++)
                    pixels[y * size + x] = opaqueWhite;
            source.SetPixels32(pixels);
            source.Apply();

            var target = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32)
            {
                name = "RoundTrip GlowDot"
            };
            target.Create();
            // Copies the dot into a RenderTexture, the type the Glow input takes. After that the
            // CPU texture is no longer needed and is destroyed.
            Graphics.Blit(source, target);
            UnityEngine.Object.Destroy(source);
            return target;
        }

        static bool ApproximatelyColor(Color a, Color b)
        {
            return Mathf.Approximately(a.r, b.r)
                && Mathf.Approximately(a.g, b.g)
                && Mathf.Approximately(a.b, b.b)
                && Mathf.Approximately(a.a, b.a);
        }

        static float ColorDistance(Color a, Color b)
        {
            // Returns the largest absolute difference over r, g, b and a. For example, (1, 0.5, 0,
            // 1) against (1, 0.47, 0, 1) gives 0.03.
            return Mathf.Max(
                Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Abs(a.g - b.g)),
                Mathf.Max(Mathf.Abs(a.b - b.b), Mathf.Abs(a.a - b.a)));
        }
    }
}
