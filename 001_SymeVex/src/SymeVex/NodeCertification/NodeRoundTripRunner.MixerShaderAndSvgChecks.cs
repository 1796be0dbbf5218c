/*
 * Renders solid-colour fixture textures through alpha compositing paths, reads the results back as
 * average colours and checks each channel against a hand-derived expected value within a
 * tolerance, adding a pass entry to report for every check that holds. The paths are Stack Mixer
 * modules wired in a throwaway project, the LayerMix UI blend shaders drawn directly with GL, and
 * the AlphaConvert premultiply passes on half-float textures. An SVG document cache is also
 * checked for holding documents while referenced and shrinking once released, and helpers read
 * SvgLayer outputs. Each helper that switches RenderTexture.active restores the previous target,
 * and every check frees the textures, materials, projects or files it made in a finally block.
 */
namespace SymeVex.NodeCertification
{
using Cysharp.Threading.Tasks;
using SymeVex;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;

public partial class NodeRoundTripRunner : MonoBehaviour
{
    /// <summary>
    /// Builds four Stack Mixer modules in a new project, feeds them solid fixtures and compares
    /// each published output with the straight-alpha result; the user's project is made active
    /// again and the test project deleted even when a check throws.
    /// </summary>
    private async UniTask RunStackMixerAlphaChecks()
    {
        var manager = EdgeManager.instance;
        var projectManager = manager.projectManager;
        var connectionManager = manager.connectionManager;
        // Captured before CreateNewProject so the finally block can return to it.
        var originalProject = projectManager.ActiveProject;
        NodeProject project = null;
        // Navy at alpha 0.25 is also the expected output of both chained mixers, since neither
        // adds a layer on top of it.
        var navyFill = new Color(0.13f, 0.13f, 0.75f, 0.25f);
        RenderTexture navyTexture = null;
        RenderTexture grayTexture = null;
        RenderTexture whiteHalfTexture = null;
        RenderTexture redHalfTexture = null;
        RenderTexture blackHalfTexture = null;

        try
        {
            navyTexture = CreateStackMixerFixture("RoundTrip StackMixer Navy", navyFill);
            grayTexture = CreateStackMixerFixture("RoundTrip StackMixer Gray", new Color(0.5f, 0.5f, 0.5f, 1f));
            whiteHalfTexture = CreateStackMixerFixture("RoundTrip StackMixer White", new Color(1f, 1f, 1f, 0.5f));
            redHalfTexture = CreateStackMixerFixture("RoundTrip StackMixer Red", new Color(1f, 0f, 0f, 0.5f));
            blackHalfTexture = CreateStackMixerFixture("RoundTrip StackMixer Black", new Color(0f, 0f, 0f, 0.5f));

            // The timestamp suffix gives each run its own project name.
            project = projectManager.CreateNewProject($"StackMixerRT_{DateTime.UtcNow:HHmmss}");

            var moduleFactory = ModuleFactory.instance;
            var first = moduleFactory.CreateModule<AppStackMixerModule>();
            var second = moduleFactory.CreateModule<AppStackMixerModule>();
            var opaque = moduleFactory.CreateModule<AppStackMixerModule>();
            var additive = moduleFactory.CreateModule<AppStackMixerModule>();
            RequireUnityObject(first, "AppStackMixerModule (first) creation returned null.");
            RequireUnityObject(second, "AppStackMixerModule (second) creation returned null.");
            RequireUnityObject(opaque, "AppStackMixerModule (opaque) creation returned null.");
            RequireUnityObject(additive, "AppStackMixerModule (additive) creation returned null.");

            // The generated-node checks only run after these Update frames, so module setup is
            // expected to finish within them.
            await UniTask.DelayFrame(3, PlayerLoopTiming.Update);

            RequireGeneratedNode(first, "StackMixer first after setup");
            RequireGeneratedNode(second, "StackMixer second after setup");
            RequireGeneratedNode(opaque, "StackMixer opaque after setup");
            RequireGeneratedNode(additive, "StackMixer additive after setup");

            // "Texture 1" chain through two mixers; the base is transparent navy (a=0.25). Over-mixing must keep
            // the underlay's colour unmultiplied rather than double-dimming it, as lerp would.
            first.input1.Value = navyTexture;
            ConnectPorts(connectionManager, first, "Out", second, "Texture 1");

            // An opaque (a=1) base lerps exactly like the old behaviour, so screen output stays unchanged.
            opaque.input1.Value = grayTexture;
            opaque.input2.Value = whiteHalfTexture;

            // Adding onto a translucent base must not inflate that base's contribution.
            additive.input1.Value = redHalfTexture;
            additive.input2.Value = blackHalfTexture;
            additive.blend2.Value = 1; // Add

            // Gives the mixers frames to render with the new inputs and connection before their
            // outputs are read.
            await UniTask.DelayFrame(4, PlayerLoopTiming.Update);

            VerifyStackMixerColor("StackMixer.TransparentBase", first, navyFill, 0.02f);
            VerifyStackMixerColor("StackMixer.Chained", second, navyFill, 0.02f);
            // Gray 0.5 under white at alpha 0.5: 0.5 x (1 - 0.5) + 1 x 0.5 = 0.75, with alpha
            // staying 1.
            VerifyStackMixerColor("StackMixer.OpaqueBase", opaque, new Color(0.75f, 0.75f, 0.75f, 1f), 0.02f);
            // Red a=0.5 plus black a=0.5: alpha = 0.5 + 0.5 x (1 - 0.5) = 0.75; red =
            // premultiplied 0.5 x 1 plus black's 0, divided by 0.75, giving 2/3.
            VerifyStackMixerColor("StackMixer.AddOnTranslucent", additive, new Color(2f / 3f, 0f, 0f, 0.75f), 0.02f);
            report.AddPass(
                "StackMixer.Alpha",
                "Straight-alpha over keeps a half-transparent colour unmultiplied through 2 mixers, matches lerp on an opaque base, and Add onto a translucent base does not inflate the base's contribution.");
        }
        finally
        {
            // Skipped when creation failed or the project is already gone, so cleanup cannot act
            // on a project the test never owned.
            if (project != null && projectManager.Projects.Contains(project))
            {
                // The test project is made active before ClearAllConnections so the clear applies
                // to its connections, and the original is made active again before the test
                // project is deleted.
                projectManager.SetActiveProject(project);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                projectManager.DeleteProject(project);
            }

            // Restores the user's project on every exit path, provided it still exists.
            if (originalProject != null && projectManager.Projects.Contains(originalProject))
            {
                projectManager.SetActiveProject(originalProject);
            }

            // Runs after the project cleanup so no module still has a fixture as its input when
            // the textures go.
            ReleaseFixtureTexture(navyTexture);
            ReleaseFixtureTexture(grayTexture);
            ReleaseFixtureTexture(whiteHalfTexture);
            ReleaseFixtureTexture(redHalfTexture);
            ReleaseFixtureTexture(blackHalfTexture);
            // Leaves frames for the deletion and releases to settle before the next check starts.
            await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
        }
    }



    /// <summary>
    /// Draws the LayerMix materials into RenderTextures and reads the pixels back, checking each blend mode and
    /// the content -> bake -> (group ->) master compositor chain against the expected premultiplied results.
    /// </summary>
    private void RunLayerMixShaderChecks()
    {
        // Half-transparent navy.
        var navy = new Color(0.13f, 0.13f, 0.75f, 0.25f);
        // Premultiplied navy landed on an opaque backdrop.
        var navyPremultiplied = new Color(navy.r * navy.a, navy.g * navy.a, navy.b * navy.a, 1f);
        // Premultiplied navy that keeps its own coverage alpha.
        var navyScaledAlpha = new Color(navy.r * navy.a, navy.g * navy.a, navy.b * navy.a, navy.a);

        // Every material and texture created below is collected here so the finally block can free
        // all of them, however far the checks got.
        var materials = new List<Material>();
        var textures = new List<RenderTexture>();

        // Shader.Find returns null for an unknown name, so the lookup is checked before a Material
        // is built from it.
        Material CreateMix(string shaderName)
        {
            var shader = Shader.Find(shaderName);
            RequireNotNull(shader, "LayerMix: shader '" + shaderName + "' was not found.");
            var material = new Material(shader);
            materials.Add(material);
            return material;
        }

        RenderTexture Fixture(string name, Color color)
        {
            var texture = CreateStackMixerFixture(name, color);
            textures.Add(texture);
            return texture;
        }

        // Square ARGB32 target cleared to a solid colour; that colour is the backdrop each blend
        // is drawn onto.
        RenderTexture Target(string name, Color clear)
        {
            var texture = new RenderTexture(WideExtrudeSourceHeight, WideExtrudeSourceHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = name
            };
            texture.Create();
            FillSolidTexture(texture, clear);
            textures.Add(texture);
            return texture;
        }

        try
        {
            var alphaBlend = CreateMix("UI/AlphaBlend");
            var alphaAdd = CreateMix("UI/AlphaAdd");
            var add = CreateMix("UI/Add");
            var screen = CreateMix("UI/Screen");
            var cutout = CreateMix("UI/Cutout");

            var navyFixture = Fixture("RoundTrip LayerMix Navy", navy);
            var whiteFixture = Fixture("RoundTrip LayerMix White", Color.white);
            var whiteHalfFixture = Fixture("RoundTrip LayerMix WhiteHalf", new Color(1f, 1f, 1f, 0.5f));
            var gray25Fixture = Fixture("RoundTrip LayerMix Gray25", new Color(0.25f, 0.25f, 0.25f, 1f));
            var gray50Fixture = Fixture("RoundTrip LayerMix Gray50", new Color(0.5f, 0.5f, 0.5f, 1f));

            // An opaque black clear stands in for the Normal master.
            var opaqueBlack = new Color(0f, 0f, 0f, 1f);

            // --- Alpha blend onto an opaque black master lands the premultiplied navy and keeps the master opaque.
            var masterA = Target("RoundTrip LayerMix Black1", opaqueBlack);
            DrawLayerMixQuad(alphaBlend, navyFixture, masterA, 1f, false);
            // Expected navy x 0.25 = (0.0325, 0.0325, 0.1875) on top of black that contributes
            // nothing, with alpha staying 1.
            VerifyLayerMixColor("LayerMix.AlphaBlendStraight", masterA, navyPremultiplied, 0.02f);

            // On a transparent target the premultiplied colour keeps the navy's own alpha.
            var wash = Target("RoundTrip LayerMix Clear", Color.clear);
            DrawLayerMixQuad(alphaBlend, navyFixture, wash, 1f, false);
            VerifyLayerMixColor("LayerMix.AlphaBlendCoverage", wash, navyScaledAlpha, 0.02f);

            // --- Nested: drawing that premultiplied result onto an opaque black master gives the same colour again.
            var masterB = Target("RoundTrip LayerMix Black2", opaqueBlack);
            // The source is passed as premultiplied, so 0.0325 is not scaled by 0.25 again; over
            // black it stays 0.0325, and the master's alpha 1 is kept.
            DrawLayerMixQuad(alphaBlend, wash, masterB, 1f, true);
            VerifyLayerMixColor("LayerMix.AlphaBlendNested", masterB, navyPremultiplied, 0.02f);

            // --- White at layer opacity 0.5 over opaque black lands halfway.
            var masterC = Target("RoundTrip LayerMix Black3", opaqueBlack);
            DrawLayerMixQuad(alphaBlend, whiteFixture, masterC, 0.5f, false);
            VerifyLayerMixColor("LayerMix.AlphaBlendOpacity", masterC, new Color(0.5f, 0.5f, 0.5f, 1f), 0.02f);

            // --- Opaque mix modes: Add(0.25, 0.25) = 0.5; Screen(0.5, 0.5) = 1 - (1 - 0.5)^2 = 0.75.
            var gray25Target = Target("RoundTrip LayerMix Gray25Base", new Color(0.25f, 0.25f, 0.25f, 1f));
            DrawLayerMixQuad(add, gray25Fixture, gray25Target, 1f, false);
            VerifyLayerMixColor("LayerMix.AddOpaque", gray25Target, new Color(0.5f, 0.5f, 0.5f, 1f), 0.02f);

            var gray50Target = Target("RoundTrip LayerMix Gray50Base", new Color(0.5f, 0.5f, 0.5f, 1f));
            DrawLayerMixQuad(screen, gray50Fixture, gray50Target, 1f, false);
            VerifyLayerMixColor("LayerMix.ScreenOpaque", gray50Target, new Color(0.75f, 0.75f, 0.75f, 1f), 0.02f);

            // --- AlphaAdd onto opaque black also lands the premultiplied navy.
            var alphaAddTarget = Target("RoundTrip LayerMix Black4", opaqueBlack);
            DrawLayerMixQuad(alphaAdd, navyFixture, alphaAddTarget, 1f, false);
            VerifyLayerMixColor("LayerMix.AlphaAddStraight", alphaAddTarget, navyPremultiplied, 0.02f);

            // --- Cutout onto an opaque black master, with opaque and translucent content.
            var cutoutOpaque = Target("RoundTrip LayerMix Black5", opaqueBlack);
            DrawLayerMixQuad(cutout, gray50Fixture, cutoutOpaque, 1f, false);
            VerifyLayerMixColor("LayerMix.CutoutOpaque", cutoutOpaque, new Color(0.25f, 0.25f, 0.25f, 1f), 0.02f);

            var cutoutHalf = Target("RoundTrip LayerMix Black6", opaqueBlack);
            DrawLayerMixQuad(cutout, whiteHalfFixture, cutoutHalf, 1f, false);
            VerifyLayerMixColor("LayerMix.CutoutTranslucent", cutoutHalf, new Color(0.5f, 0.5f, 0.5f, 1f), 0.02f);

            // --- End to end: content -> bake -> master, and bake -> group -> master, using each layer type's
            //     own premultiplied flag.
            var leafPremultiplied = ReadOutputPremultiplied(typeof(SymeVex.Layer.Layer));
            var groupPremultiplied = ReadOutputPremultiplied(typeof(SymeVex.Layer.GroupLayer));

            // copyMaterial bakes the source; wateredMaterial serves both the leaf-to-master and
            // leaf-to-group draws, which works because DrawLayerMixQuad resets every property it
            // uses on each call.
            var copyMaterial = CreateMix("UI/Default");
            var wateredMaterial = CreateMix("UI/AlphaBlend");
            var groupMaterial = CreateMix("UI/AlphaBlend");
            EnableCompositorClip(copyMaterial);
            EnableCompositorClip(wateredMaterial);
            EnableCompositorClip(groupMaterial);

            // Pass 1: render the source into the content texture at opacity 1.
            var contentRT = Target("RoundTrip LayerMix LayerRT", Color.clear);
            DrawLayerMixQuad(copyMaterial, navyFixture, contentRT, 1f, false);

            // The bake keeps navy x alpha with the navy's own coverage.
            VerifyLayerMixColor("LayerMix.ChainBake", contentRT, navyScaledAlpha, 0.02f);

            // Pass 2: mix the bake onto the opaque master.
            var masterRT = Target("RoundTrip LayerMix Master", opaqueBlack);
            // The bake already holds navy x alpha; if it were multiplied by alpha a second time,
            // blue would land near 0.047 instead of 0.1875, well outside the 0.02 tolerance.
            DrawLayerMixQuad(wateredMaterial, contentRT, masterRT, 1f, leafPremultiplied);
            VerifyLayerMixColor("LayerMix.ChainLeaf", masterRT, navyPremultiplied, 0.02f);

            // Group: bake the leaf into a transparent group texture, then mix the group onto the opaque master.
            var groupRT = Target("RoundTrip LayerMix GroupRT", Color.clear);
            // The group texture starts clear, so after this draw it should hold the same
            // premultiplied colour and coverage as the bake.
            DrawLayerMixQuad(wateredMaterial, contentRT, groupRT, 1f, leafPremultiplied);

            var groupMasterRT = Target("RoundTrip LayerMix GroupMaster", opaqueBlack);
            // Uses the group type's own flag, so the group-to-master step is checked with the
            // value the layer type reports.
            DrawLayerMixQuad(groupMaterial, groupRT, groupMasterRT, 1f, groupPremultiplied);
            VerifyLayerMixColor("LayerMix.ChainGroup", groupMasterRT, navyPremultiplied, 0.02f);

            report.AddPass(
                "LayerMix.Alpha",
                "AlphaBlend / AlphaAdd / Cutout apply alpha once (premultiplied blend); Add / Screen unchanged; the compositor chain content -> bake -> layer -> (group ->) master keeps navy x alpha "
                + $"(leaf premultiplied={leafPremultiplied}, group premultiplied={groupPremultiplied}).");
        }
        finally
        {
            // Runs even when a Require or Shader lookup throws partway, freeing only what the
            // lists collected by then.
            foreach (var material in materials)
            {
                UnityEngine.Object.Destroy(material);
            }

            foreach (var texture in textures)
            {
                ReleaseFixtureTexture(texture);
            }
        }
    }

    /// <summary>Enables the UI clip rect with bounds wide enough that nothing is clipped.</summary>
    private static void EnableCompositorClip(Material material)
    {
        // Turns on the UI shaders' clip-rect path; the ±1e8 bounds hold every pixel of the quad,
        // so the clip never removes any.
        material.EnableKeyword("UNITY_UI_CLIP_RECT");
        material.SetVector("_ClipRect", new Vector4(-1e8f, -1e8f, 1e8f, 1e8f));
    }

    /// <summary>Reads OutputPremultiplied from an uninitialised instance of the layer type, without running its constructor.</summary>
    private static bool ReadOutputPremultiplied(Type layerType)
    {
        // GetUninitializedObject runs no constructor or field initializer, so the getter must
        // compute the flag without instance state; the cast throws if the type does not derive
        // from LayerAbstract.
        var instance = (SymeVex.Layer.LayerAbstract)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(layerType);
        return instance.OutputPremultiplied;
    }

    /// <summary>
    /// Draws one unit quad into the target through legacy immediate mode with the given material, source texture
    /// and opacity.
    /// </summary>
    private static void DrawLayerMixQuad(Material material, Texture source, RenderTexture target,
        float opacity, bool premultipliedSource)
    {
        // All four properties are set on every call, so a material reused between draws carries no
        // value over from the last one.
        material.SetTexture("_MainTex", source);
        material.SetColor("_Color", new Color(1f, 1f, 1f, opacity));
        // Zero leaves the sampled texel unchanged.
        material.SetVector("_TextureSampleAdd", Vector4.zero);
        // 1 tells the shader the source colour already carries its alpha; 0 marks straight colour.
        material.SetFloat("_SrcPremultiplied", premultipliedSource ? 1f : 0f);

        // The previous target is restored in finally so callers keep their render target even if
        // the draw throws.
        var previous = RenderTexture.active;
        RenderTexture.active = target;
        try
        {
            GL.PushMatrix();
            // LoadOrtho maps 0..1 to the whole viewport, so the quad from (0,0) to (1,1) covers
            // every pixel of the target.
            GL.LoadOrtho();
            // SetPass binds the material's first pass and must come after the property writes and
            // before GL.Begin for them to take effect in this draw.
            material.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            GL.TexCoord2(0f, 0f);
            GL.Vertex3(0f, 0f, 0f);
            GL.TexCoord2(0f, 1f);
            GL.Vertex3(0f, 1f, 0f);
            GL.TexCoord2(1f, 1f);
            GL.Vertex3(1f, 1f, 0f);
            GL.TexCoord2(1f, 0f);
            GL.Vertex3(1f, 0f, 0f);
            GL.End();
            GL.PopMatrix();
        }
        finally
        {
            RenderTexture.active = previous;
        }
    }

    /// <summary>
    /// Reads the whole target's average colour and requires each channel within tolerance of the
    /// expected one; the failure message carries both colours to three decimals.
    /// </summary>
    private void VerifyLayerMixColor(string phase, RenderTexture texture, Color expected, float tolerance)
    {
        var actual = ReadAverageColor(texture);
        Require(
            Mathf.Abs(actual.r - expected.r) <= tolerance &&
            Mathf.Abs(actual.g - expected.g) <= tolerance &&
            Mathf.Abs(actual.b - expected.b) <= tolerance &&
            Mathf.Abs(actual.a - expected.a) <= tolerance,
            $"{phase}: expected rgba({expected.r:F3}, {expected.g:F3}, {expected.b:F3}, {expected.a:F3}), " +
            $"got rgba({actual.r:F3}, {actual.g:F3}, {actual.b:F3}, {actual.a:F3}).");
        report.AddPass(phase, $"rgba({actual.r:F3}, {actual.g:F3}, {actual.b:F3}, {actual.a:F3})");
    }

    /// <summary>
    /// Checks that SvgDocumentCache keeps every referenced document while it is held and trims back to its
    /// limit once all references are released.
    /// </summary>
    private void RunSvgDocumentCacheChecks()
    {
        // The millisecond timestamp keeps each run's fixture folder separate in the temp
        // directory.
        var directory = Path.Combine(
            Path.GetTempPath(),
            $"SymeVexSvgCache_{DateTime.UtcNow:HHmmssfff}");
        Directory.CreateDirectory(directory);
        var held = new List<SvgDocument>();
        try
        {
            const int fixtureCount = 10;
            const int softLimit = 8;
            // Counted first because the cache may already hold entries from other code.
            var entriesBefore = SvgDocumentCache.EntryCount;
            for (var index = 0; index < fixtureCount; index++)
            {
                var path = Path.Combine(directory, $"cache_{index}.svg");
                File.WriteAllText(path, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 10\">" +
                    $"<rect x=\"{index}\" width=\"2\" height=\"2\"/></svg>");

                // The full path is passed as the cache key; the first out value is ignored and the
                // error is only used in the failure message.
                var document = SvgDocumentCache.Acquire(Path.GetFullPath(path), out _, out var error);
                RequireNotNull(document, $"SvgDocumentCache: fixture {index} did not parse: {error}");
                held.Add(document);
            }

            // With no prior entries this needs all 10 present (the first clause asks only for 2);
            // with 12 prior entries the first clause raises the bar to 14.
            Require(SvgDocumentCache.EntryCount >= entriesBefore + fixtureCount - softLimit &&
                    SvgDocumentCache.EntryCount >= fixtureCount,
                $"SvgDocumentCache: {fixtureCount} referenced documents were evicted while in use " +
                $"({SvgDocumentCache.EntryCount} entries).");

            foreach (var document in held)
            {
                SvgDocumentCache.Release(document);
            }
            // Cleared after release so the finally loop does not release the same documents a
            // second time.
            held.Clear();

            // Once nothing is referenced the cache must be back at or under 8 entries, whatever it
            // held before.
            Require(SvgDocumentCache.EntryCount <= softLimit,
                $"SvgDocumentCache: {SvgDocumentCache.EntryCount} entries remained after every reference " +
                $"was released (limit {softLimit}).");

            report.AddPass("SvgDocumentCache.TrimOnRelease",
                $"{fixtureCount} documents held at once, {SvgDocumentCache.EntryCount} " +
                $"remain after release (limit {softLimit}).");
        }
        finally
        {
            // Only non-empty when a check threw before the normal release, so references taken
            // here are still returned.
            foreach (var document in held)
            {
                SvgDocumentCache.Release(document);
            }

            try
            {
                // Only IOException is swallowed; a leftover temp folder does not fail the check.
                Directory.Delete(directory, true);
            }
            catch (IOException)
            {
                // Best-effort cleanup.
            }
        }
    }

    /// <summary>
    /// Round-trips a half-transparent HDR colour through AlphaConvert's premultiply and unpremultiply passes
    /// and checks that no channel is clipped.
    /// </summary>
    private void RunAlphaConvertShaderChecks()
    {
        // r=2 is outside the 0..1 range, so a pass that clamps would show up as a wrong red
        // channel.
        var sourceColor = new Color(2f, 0.5f, 0.25f, 0.5f);
        // Each rgb channel of the source times its 0.5 alpha: (2, 0.5, 0.25) becomes (1, 0.25,
        // 0.125).
        var premultipliedColor = new Color(1f, 0.25f, 0.125f, 0.5f);
        RenderTexture sourceTexture = null;
        RenderTexture premultipliedTexture = null;
        RenderTexture reconstructedTexture = null;

        try
        {
            sourceTexture = CreateHdrFixture("RoundTrip AlphaConvert Source", sourceColor);
            premultipliedTexture = CreateHdrFixture("RoundTrip AlphaConvert Premultiplied", Color.clear);
            reconstructedTexture = CreateHdrFixture("RoundTrip AlphaConvert Straight", Color.clear);

            // Premultiplied output is rebuilt into a separate texture so both results can be
            // compared against their own expected colours.
            AlphaConvert.Premultiply(sourceTexture, premultipliedTexture);
            AlphaConvert.Unpremultiply(premultipliedTexture, reconstructedTexture);

            VerifyHdrColor("AlphaConvert.Premultiply", premultipliedTexture, premultipliedColor, 0.02f);
            VerifyHdrColor("AlphaConvert.Unpremultiply", reconstructedTexture, sourceColor, 0.02f);

            // Overwrites premultipliedTexture, so the Premultiply check above has to run before
            // this call.
            AlphaConvert.UnpremultiplyInPlace(premultipliedTexture);
            VerifyHdrColor("AlphaConvert.UnpremultiplyInPlace", premultipliedTexture, sourceColor, 0.02f);

            report.AddPass("AlphaConvert.Hdr", "Premultiply / Unpremultiply round-trip a half-transparent HDR colour (r=2) without clipping rgb.");
        }
        finally
        {
            ReleaseFixtureTexture(sourceTexture);
            ReleaseFixtureTexture(premultipliedTexture);
            ReleaseFixtureTexture(reconstructedTexture);
        }
    }

    /// <summary>
    /// ARGBHalf holds values above 1, unlike the ARGB32 fixtures, so the r=2 source keeps its
    /// value.
    /// </summary>
    private static RenderTexture CreateHdrFixture(string name, Color color)
    {
        var texture = new RenderTexture(WideExtrudeSourceHeight, WideExtrudeSourceHeight, 0, RenderTextureFormat.ARGBHalf)
        {
            name = name
        };
        texture.Create();

        var previousActive = RenderTexture.active;
        RenderTexture.active = texture;
        // Fills the whole texture with the colour, then restores the previous render target.
        GL.Clear(true, true, color);
        RenderTexture.active = previousActive;

        return texture;
    }

    /// <summary>
    /// Same per-channel tolerance check as VerifyLayerMixColor, but reads back through float
    /// textures so HDR values are compared unclamped.
    /// </summary>
    private void VerifyHdrColor(string phase, RenderTexture texture, Color expectedColor, float tolerance)
    {
        var actualColor = ReadAverageColorHdr(texture);

        Require(
            Mathf.Abs(actualColor.r - expectedColor.r) <= tolerance &&
            Mathf.Abs(actualColor.g - expectedColor.g) <= tolerance &&
            Mathf.Abs(actualColor.b - expectedColor.b) <= tolerance &&
            Mathf.Abs(actualColor.a - expectedColor.a) <= tolerance,
            $"{phase}: expected rgba({expectedColor.r:F3}, {expectedColor.g:F3}, {expectedColor.b:F3}, {expectedColor.a:F3}), " +
            $"got rgba({actualColor.r:F3}, {actualColor.g:F3}, {actualColor.b:F3}, {actualColor.a:F3}).");
        report.AddPass(phase, $"rgba({actualColor.r:F3}, {actualColor.g:F3}, {actualColor.b:F3}, {actualColor.a:F3})");
    }


    /// <summary>
    /// Float-readback counterpart of ReadAverageColor: blits the texture into an 8x8 float target and averages
    /// its pixels, so values above 1 survive the readback.
    /// </summary>
    private static Color ReadAverageColorHdr(RenderTexture texture)
    {
        RequireNotNull(texture, "ReadAverageColorHdr was given a null texture.");
        // A temporary 8x8 ARGBFloat target keeps readback small while still holding values above
        // 1.
        var intermediate = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGBFloat);
        var result = new Texture2D(8, 8, TextureFormat.RGBAFloat, false);
        var previousActive = RenderTexture.active;
        try
        {
            // Blit scales the source into the 8x8 target; for the solid fixtures here every pixel
            // holds the same colour, so the average equals it.
            Graphics.Blit(texture, intermediate);
            RenderTexture.active = intermediate;
            // ReadPixels copies from the active render texture, which is why intermediate is made
            // active first.
            result.ReadPixels(new Rect(0f, 0f, 8f, 8f), 0, 0);
            result.Apply();

            // Sums the 64 pixels and divides by that count, e.g. 64 pixels of r=2 sum to 128 and
            // average to 2.
            var pixels = result.GetPixels();
            var average = new Color(0f, 0f, 0f, 0f);
            foreach (var pixel in pixels)
            {
                average += pixel;
            }

            return average / pixels.Length;
        }
        finally
        {
            // Restores the target and frees the temporary and the readback texture whether or not
            // reading succeeded.
            RenderTexture.active = previousActive;
            RenderTexture.ReleaseTemporary(intermediate);
            UnityEngine.Object.Destroy(result);
        }
    }

    /// <summary>
    /// Square ARGB32 texture filled with one colour; used as a mixer input and as a LayerMix
    /// source.
    /// </summary>
    private static RenderTexture CreateStackMixerFixture(string name, Color color)
    {
        var texture = new RenderTexture(WideExtrudeSourceHeight, WideExtrudeSourceHeight, 0, RenderTextureFormat.ARGB32)
        {
            name = name
        };
        texture.Create();
        FillSolidTexture(texture, color);
        return texture;
    }

    /// <summary>
    /// Checks the mixer's published output texture rather than its inputs, with the same
    /// per-channel tolerance as the other colour checks.
    /// </summary>
    private void VerifyStackMixerColor(
        string phase,
        AppStackMixerModule mixer,
        Color expectedColor,
        float tolerance)
    {
        // Read when the check runs, so it reflects whatever the mixer rendered during the frames
        // waited before.
        var outputTexture = mixer.renderTextureOutput.RenderTexture;
        RequireNotNull(outputTexture, phase + ": Stack Mixer did not publish an output RenderTexture.");
        var actual = ReadAverageColor(outputTexture);
        Require(
            Mathf.Abs(actual.r - expectedColor.r) <= tolerance &&
            Mathf.Abs(actual.g - expectedColor.g) <= tolerance &&
            Mathf.Abs(actual.b - expectedColor.b) <= tolerance &&
            Mathf.Abs(actual.a - expectedColor.a) <= tolerance,
            $"{phase}: expected rgba({expectedColor.r:F3}, {expectedColor.g:F3}, {expectedColor.b:F3}, {expectedColor.a:F3}), " +
            $"got rgba({actual.r:F3}, {actual.g:F3}, {actual.b:F3}, {actual.a:F3}).");
        report.AddPass(phase, $"rgba({actual.r:F3}, {actual.g:F3}, {actual.b:F3}, {actual.a:F3})");
    }

    private static int ReadSvgLayerCount(SvgLayerModule layer)
    {
        // Gives -1 whenever the port's value is not a boxed int, including null.
        return layer.countOutput.Port.Value.Value is int value ? value : -1;
    }

    private static Vector2 ReadSvgLayerOffset(SvgLayerModule layer)
    {
        // NaN stands for a missing or non-float value on either axis.
        var x = layer.offsetXOutput.Port.Value.Value is float offsetX ? offsetX : float.NaN;
        var y = layer.offsetYOutput.Port.Value.Value is float offsetY ? offsetY : float.NaN;
        return new Vector2(x, y);
    }

    // SvgLayer renders a full-canvas raster, so its output must match the global canvas size.
    private void VerifySvgLayerOutput(string phase, SvgLayerModule layer)
    {
        var output = layer.output.RenderTexture;
        RequireNotNull(output, phase + ": SvgLayer did not publish an output RenderTexture.");
        var settings = GlobalSettings.Instance;
        // Mathf.Max keeps the expected size at least 1x1 when a global setting is zero or
        // negative.
        var expectedWidth = Mathf.Max(1, settings.Global_x_width);
        var expectedHeight = Mathf.Max(1, settings.Global_y_height);
        Require(
            output.width == expectedWidth && output.height == expectedHeight,
            $"{phase}: SvgLayer output was {output.width}x{output.height} instead of the global {expectedWidth}x{expectedHeight}.");
        report.AddPass($"{phase}.SvgLayer.OutputTexture", $"{output.width}x{output.height}");
    }

    private void VerifySvgLayerRegion(
        string phase,
        string expectation,
        SvgLayerModule layer,
        (Vector2 Offset, Vector2 Scale) region,
        Func<Color, bool> predicate)
    {
        // Averages only the UV rectangle given by offset and scale; the predicate decides what
        // counts as a match, and the layer's status text is added to the failure message.
        var actual = ReadAverageColor(layer.output.RenderTexture, region.Offset, region.Scale);
        Require(
            predicate(actual),
            $"{phase}: expected {expectation} at UV offset {region.Offset} size {region.Scale}, " +
            $"got rgba({actual.r:F3}, {actual.g:F3}, {actual.b:F3}, {actual.a:F3}). " +
            $"Status: {layer.StatusText}");
        report.AddPass($"{phase}.{expectation}", $"rgba({actual.r:F3}, {actual.g:F3}, {actual.b:F3}, {actual.a:F3})");
    }
}
}
