/*
 * Tests for the image, FX, flow-field, frame-buffer, recording, analysis and ML nodes, each run
 * from a started harness. Every test draws black PNGs with white discs into a temporary folder and
 * loads them through the image player into a render texture. It then builds modules through the
 * factory and wires them with the edge manager. After stepping frames, it checks port values,
 * native plugin counters, private materials read by reflection, or pixels read back. Every test
 * calls Harness.Start first, because image loading, bundle pickup and detection all wait on
 * Harness frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SymeVex.Content;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using Xunit;

namespace SymeVex.Tests
{
    /// <summary>Image effects, shader FX, flow fields, frame buffers and recording, image analysis and ML nodes
    /// (issue 6), each from the start on an image loaded as the program loads still images.</summary>
    public class TextureNodesTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance per test, so each test gets its own folder, and Dispose
        /// removes it with everything inside.
        /// </summary>
        readonly string temp = Directory.CreateTempSubdirectory("symevex-textures").FullName;

        public void Dispose() => Directory.Delete(temp, true);

        [Fact]
        public void EffectNodeSetsMaterialParametersFromItsPorts()
        {
            Harness.Start();
            var image = LoadImage(Discs(160, 120, (40, 30, 12)));
            var bloom = Create<BloomModule>();
            bloom.inInput.Value = image;
            bloom.thresholdInput.Value = 0.6f;
            bloom.intensityInput.Value = 1.7f;
            bloom.radiusInput.Value = 2f;
            Harness.Frames(3);

            var material = Private<Material>(bloom, "material");
            Assert.Equal(0.6f, material.GetFloat("_Threshold"));
            Assert.Equal(1.7f, material.GetFloat("_Intensity"));
            var bloomTexture = material.GetTexture(Shader.PropertyToID("_BloomTex"));
            // The bloom texture is expected at half the source size: 160×120 becomes 80×60.
            Assert.Equal((80, 60), (bloomTexture.width, bloomTexture.height));
            var output = bloom.renderOutput.RenderTexture;
            Assert.Equal((160, 120, RenderTextureFormat.ARGBHalf), (output.width, output.height, output.format));
            Assert.Equal(Color.white, Pixel(output, 40, 30));

            var fade = Create<CrossFadeModule>();
            Assert.True(EdgeManager.instance.CreateConnectionPublic(bloom.renderOutput.Port, fade.inputA.Port));
            fade.inputB.Value = image;
            fade.mixInput.Value = 1.4f;
            Harness.Frames(2);
            var blend = Private<Material>(fade, "blendMaterial");
            Assert.Equal(1f, blend.GetFloat("_Mix"));
            Assert.Same(image, blend.GetTexture(Shader.PropertyToID("_TexB")));
            // Over the edge, the material's main texture must be the very render texture bloom
            // produced, not a copy.
            Assert.Same(output, blend.mainTexture);
            Assert.Equal((160, 120), (fade.renderTextureOutput.RenderTexture.width, fade.renderTextureOutput.RenderTexture.height));
        }

        [Fact]
        public void FxChainAppliesItsStepsInOrder()
        {
            Harness.Start();
            var tint = WriteBundle("tint", TintBinding("1.0"), "float4 main() : SV_Target { return 1; }");
            var image = LoadImage(Discs(64, 48, (16, 16, 8)));
            // The colour-multiply filter is created by its FX id, and the tint node is created
            // from the bundle's node info.
            var filter = (FxShaderModule)ModuleFactory.instance.CreateFxShaderModuleByID("fx.fx.colormultiply");
            var shaderFx = (ShaderFxModule)ModuleFactory.instance.CreateModuleFromNodeInfo(NodeLibrary.GetNodeInfoByID(tint));
            var apply = Create<FxApplyModule>();
            Assert.True(EdgeManager.instance.CreateConnectionPublic(filter.fxChainOutput.Port, shaderFx.fxChainInput.Port));
            // "fx_0" is the apply node's first chain slot; the chain reaches it through the shader
            // node.
            Assert.True(EdgeManager.instance.CreateConnectionPublic(shaderFx.fxChainOutput.Port, apply.GeneratedNode.FindPort("fx_0", false)));
            apply.input.Value = image;
            int events = GetRenderCallCount();
            Harness.Frames(3);

            // The order of steps follows the chain from upstream: the filter first, then the
            // shader node.
            Assert.Equal(new[] { filter.ChainStep, shaderFx.ChainStep }, Private<List<IFxChainStep>>(apply, "orderedSteps"));
            Assert.Equal(2, apply.SlotCount);
            Assert.True(GetRenderCallCount() > events);
            Assert.Equal(0, GetLastRenderStatus());
            Assert.Equal((64, 48), (apply.OutputTexture.width, apply.OutputTexture.height));
        }

        [Fact]
        public void ShaderFxBundleLoadsAndExposesItsParameters()
        {
            Harness.Start();
            var id = WriteBundle("tint", TintBinding("1.0"), "float4 main() : SV_Target { return 1; }");
            var node = (ShaderFxModule)ModuleFactory.instance.CreateModuleFromNodeInfo(NodeLibrary.GetNodeInfoByID(id));

            Assert.True(node.IsEffectReady);
            Assert.Equal("Tint", node.NodeTitle);
            // Only the Params fields become parameters; iResolution in the Builtins buffer is
            // absent from the list.
            Assert.Equal(new[] { "uAmount", "uTint" }, node.Parameters.Select(p => p.Name));
            // Ports are named "param_" plus the field name; a float with min and max becomes a
            // RangeInput holding its default of 0.25.
            var amount = (RangeInput)node.GeneratedNode.FindPort("param_uAmount", false).Wrapper;
            Assert.Equal(0.25f, amount.Value);
            Assert.IsType<ColorInput>(node.GeneratedNode.FindPort("param_uTint", false).Wrapper);
            // Setting the port must reach the effect's parameter store, which TryGetParam returns
            // as a one-float array.
            amount.Value = 1.5f;
            Assert.True(node.TryGetParam("uAmount", out var values));
            Assert.Equal(new[] { 1.5f }, values);
        }

        /// <summary>
        /// The first case leaves schema_version empty, and the second has HLSL that fails on an
        /// #error directive; each expects its own message fragment.
        /// </summary>
        [Theory]
        [InlineData("", "float4 main() : SV_Target { return 1; }", "binding.json has no schema_version")]
        [InlineData("1.0", "#error missing include\nfloat4 main();", "line 1: error: missing include")]
        public void ShaderFxBundleWithAFaultReportsIt(string schema, string source, string error)
        {
            Harness.Start();
            // The log listener is attached before the node is created, so messages from loading
            // the bundle are caught.
            var errors = Errors();
            var id = WriteBundle("broken", TintBinding(schema), source);
            var node = (ShaderFxModule)ModuleFactory.instance.CreateModuleFromNodeInfo(NodeLibrary.GetNodeInfoByID(id));

            Assert.False(node.IsEffectReady);
            Assert.StartsWith("⚠", node.NodeTitle);
            Assert.Contains(errors, e => e.Contains(error));
        }

        [Fact]
        public void FlowFieldDrivesTheSmearOfAnImage()
        {
            Harness.Start();
            var image = LoadImage(Discs(160, 120, (40, 30, 12)));
            var noise = Create<FieldNoiseModule>();
            var smear = Create<FlowSmearModule>();
            Assert.True(EdgeManager.instance.CreateConnectionPublic(noise.flowOutput.Port, smear.flowInput.Port));
            smear.source.Value = image;
            smear.strengthInput.Value = 2.5f;
            Harness.Frames(3);

            var field = noise.flowOutput.Value;
            // The field has its own size, 480×270, whatever the image size, and a two-channel
            // half-float format.
            Assert.Equal((480, 270, RenderTextureFormat.RGHalf), (field.Width, field.Height, field.Texture.format));
            var material = Private<Material>(smear, "material");
            // The smear material must hold the noise node's texture itself.
            Assert.Same(field.Texture, material.GetTexture(Shader.PropertyToID("_FlowTex")));
            Assert.Equal(2.5f, material.GetFloat("_Strength"));
            Assert.Equal((160, 120), (smear.output.RenderTexture.width, smear.output.RenderTexture.height));
        }

        [Fact]
        public void FrameBufferKeepsAndPlaysBackFramesAndFileRecorderWritesAPlayableFile()
        {
            Harness.Start();
            var image = LoadImage(Discs(160, 120, (40, 30, 12), (120, 80, 20)));
            var buffer = Create<FrameBufferModule>();
            buffer.currentStoreFps.Value = FrameBufferModule.StoreFps.Fps15;
            buffer.currentCapacitySeconds.Value = 0.5f;
            buffer.input.Value = image;
            Harness.Until(() => buffer.Buffer.Count == buffer.Buffer.CapacityFrames);
            // With the gate closed, the black image set next must not be stored; the unchanged
            // TotalWritten shows that.
            buffer.recordGate.Value = false;
            long written = buffer.Buffer.TotalWritten;
            buffer.input.Value = LoadImage(Discs(160, 120));
            var player = Create<BufferPlayerModule>();
            Assert.True(EdgeManager.instance.CreateConnectionPublic(buffer.bufferOutput.Port, player.buffer.Port));
            Harness.Frames(3);

            Assert.Equal((8, 960, 540), (buffer.Buffer.CapacityFrames, buffer.Buffer.Width, buffer.Buffer.Height));
            Assert.Equal(written, buffer.Buffer.TotalWritten);
            // The write head wraps at capacity: the total written modulo 8.
            Assert.Equal(written % 8, buffer.Buffer.WriteHead);
            // The buffer is 960×540, six times and four and a half times the image, so (720,360)
            // maps to (120,80), the centre of the larger disc. White there shows the player
            // replays stored frames, not the later black input.
            Assert.Equal(Color.white, Pixel(player.output.RenderTexture, 720, 360));

            var recorder = Create<FileRecorderModule>();
            string file = null;
            UniRx.Observable.Subscribe(recorder.lastFilePath.Port.Value, v => file = v as string);
            recorder.input.Value = image;
            recorder.recordGate.Value = true;
            Assert.True(recorder.IsRecording);
            // Recording runs for about one second of wall time, not a count of frames.
            var until = DateTime.UtcNow.AddSeconds(1);
            Harness.Until(() => DateTime.UtcNow > until, 10000);
            recorder.recordGate.Value = false;
            Harness.Until(() => file != null, 10000);

            Assert.StartsWith(ContentPathManager.recordingsFolder, file);
            var frame = Decode(file, out int frames);
            Assert.True(frames > 0);
            // ffmpeg gives the top row first, while disc rows count from the bottom, so row 80 is
            // row 120 − 1 − 80 = 39. Column 120 is the disc centre. Column 60 on that row is 60
            // pixels from one disc and more than 12 from the other, so it is background.
            Assert.True(frame[(120 - 1 - 80) * 160 + 120] > 200, "disc centre is white");
            Assert.True(frame[(120 - 1 - 80) * 160 + 60] < 50, "background is black");
        }

        [Fact]
        public void BlobDetectFindsTheWhiteDiscsOfAnImage()
        {
            Harness.Start();
            var image = LoadImage(Discs(160, 120, (40, 30, 12), (120, 80, 20)));
            var detect = Create<BlobDetectModule>();
            detect.input.Value = image;
            // Detection can take several frames, so the test waits for a non-empty result instead
            // of a fixed count.
            Harness.Until(() => detect.blobsOutput.Value.Count > 0);

            var blobs = detect.blobsOutput.Value;
            Assert.Equal(2, blobs.Count);
            // Sorting by area puts the radius-12 disc first.
            var found = blobs.Blobs.Take(2).OrderBy(b => b.area).ToArray();
            // Centres are normalised: 40/160 = 0.25 and 30/120 = 0.25, then 120/160 = 0.75 and
            // 80/120.
            Assert.Equal(0.25f, found[0].center.x, 2);
            Assert.Equal(0.25f, found[0].center.y, 2);
            Assert.Equal(0.75f, found[1].center.x, 2);
            Assert.Equal(80 / 120f, found[1].center.y, 2);
            // Area is normalised by image area: π·20²/(160·120) ≈ 0.065.
            Assert.Equal(Mathf.PI * 20 * 20 / (160 * 120), found[1].area, 2);
            Assert.Equal(2, (int)detect.countOutput.Port.Value.Value);

            var toPoints = Create<BlobToPointsModule>();
            // A separate copy with the same Version lets the test resend identical blobs without
            // the detector changing them.
            var still = new BlobData { Blobs = blobs.Blobs.ToArray(), Count = blobs.Count, Version = blobs.Version };
            toPoints.blobsInput.Value = still;
            Harness.Frames(1);
            toPoints.blobsInput.Value = null;          // the source sends nothing for a moment
            Harness.Frames(1);
            toPoints.blobsInput.Value = still;         // then the same, unchanged blobs again
            Harness.Frames(1);
            // After a null gap and a resend of the same version, the points must still be there.
            Assert.Equal(2, toPoints.pointsOutput.Value.Count);
        }

        [Fact]
        public void MlNodesWithoutTheirModelStayIdle()
        {
            Harness.Start();
            // Both listeners are attached before the nodes exist, so model-loading messages are
            // caught.
            var warnings = Errors(LogType.Warning);
            var errors = Errors();
            var image = LoadImage(Discs(64, 48, (16, 16, 8)));
            var anime = Create<AnimeSegModule>();
            var depth = Create<DepthOutputModule>();
            var yolo = Create<YoloModule>();
            // The chained assignment gives the same image to all three nodes.
            anime.textureInput.Value = depth.textureInput.Value = yolo.textureInput.Value = image;
            Harness.Frames(8);

            Assert.Contains(warnings, w => w.Contains("anime_seg.sentis"));
            Assert.Contains(warnings, w => w.Contains("depth_anything_v2_small.sentis"));
            Assert.Contains(warnings, w => w.StartsWith("[Yolo] model not found"));
            Assert.DoesNotContain(errors, e => new[] { "AnimeSeg", "DepthOutput", "Yolo" }.Any(e.Contains));
            // Unity's bool conversion of an object is true while it has not been destroyed, so
            // each node is still alive.
            Assert.True(anime && depth && yolo);
            Assert.Equal(0, (int)yolo.countOutput.Port.Value.Value);
        }

        // --- helpers ---

        [DllImport("FxRuntimePlugin")] static extern int GetRenderCallCount();
        /// <summary>
        /// Both counters come from the native FX plugin that the FX apply node renders through.
        /// </summary>
        [DllImport("FxRuntimePlugin")] static extern int GetLastRenderStatus();

        /// <summary>
        /// The factory creates a module by type; the cast fails if it returns another type.
        /// </summary>
        static T Create<T>() where T : SymeVex.ModularSystemV2.Module => (T)ModuleFactory.instance.CreateModule(typeof(T));

        /// <summary>
        /// Reads a non-public instance field declared on the object's runtime type. GetField finds
        /// no private fields of base classes, so a wrong name gives null and the call throws.
        /// </summary>
        static T Private<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        static List<string> Errors(LogType type = LogType.Error)
        {
            var list = new List<string>();
            // The threaded event can fire off the main thread, hence the lock. An Error list also
            // takes Exceptions. The stack trace is appended so Contains searches it too.
            Application.logMessageReceivedThreaded += (message, stack, t) => { if (t == type || type == LogType.Error && t == LogType.Exception) lock (list) list.Add(message + "\n" + stack); };
            return list;
        }

        /// <summary>A black image with white discs (centre and radius in pixels, rows counted from the bottom).</summary>
        string Discs(int width, int height, params (int x, int y, int r)[] discs)
        {
            // RGBA32 without mipmaps, so the PNG holds exactly these pixels.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = discs.Any(d => (x - d.x) * (x - d.x) + (y - d.y) * (y - d.y) <= d.r * d.r)
                        ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255);
            texture.SetPixels32(pixels);
            // A fresh GUID name keeps images from one test from overwriting each other.
            var path = Path.Combine(temp, Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, texture.EncodeToPNG());
            return path;
        }

        /// <summary>The image as the program shows a still: ImagePlayerController into a render texture.</summary>
        static RenderTexture LoadImage(string path)
        {
            var player = new GameObject("Image").AddComponent<ImagePlayerController>();
            var target = new RenderTexture(2, 2, 0);
            // The awaiter is polled through harness frames instead of blocked on, so the player
            // can finish while frames advance.
            var play = player.Play(new ImageContent { filePath = path }, target).GetAwaiter();
            Harness.Until(() => play.IsCompleted);
            return target;
        }

        static Color Pixel(RenderTexture texture, int x, int y)
        {
            // ReadPixels copies from the active render texture, so the target is made active
            // briefly and the previous one restored.
            var previous = RenderTexture.active;
            RenderTexture.active = texture;
            var read = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(x, y, 1, 1), 0, 0);
            RenderTexture.active = previous;
            return read.GetPixels()[0];
        }

        /// <summary>
        /// The schema string is spliced in unescaped. Builtins is 16 bytes with an 8-byte vec2 at
        /// offset 0. Params is 32 bytes: a float at 0 and a vec4 at 16, each with UI defaults.
        /// </summary>
        static string TintBinding(string schema) => @"{ ""schema_version"": """ + schema + @""", ""name"": ""Tint"",
  ""targets"": { ""hlsl"": { ""file"": ""tint.hlsl"", ""entry"": ""main"" } },
  ""constant_buffers"": [
    { ""name"": ""Builtins"", ""metal_buffer_index"": 0, ""size"": 16, ""fields"": [
      { ""name"": ""iResolution"", ""type"": ""vec2"", ""offset"": 0, ""size"": 8, ""role"": ""RenderSize"" } ] },
    { ""name"": ""Params"", ""metal_buffer_index"": 1, ""size"": 32, ""fields"": [
      { ""name"": ""uAmount"", ""type"": ""float"", ""offset"": 0, ""size"": 4, ""ui"": { ""label"": ""Amount"", ""default"": 0.25, ""min"": 0, ""max"": 2 } },
      { ""name"": ""uTint"", ""type"": ""vec4"", ""offset"": 16, ""size"": 16, ""ui"": { ""label"": ""Tint"", ""default_vec"": [1, 0.5, 0, 1] } } ] } ] }";

        /// <summary>A shader FX bundle dropped into the user's shader-node folder while the program runs; its node id once
        /// the library has picked it up (ids stay for the process, so each bundle has a folder of its own).</summary>
        static string WriteBundle(string name, string binding, string source)
        {
            // A fresh folder per call gives each bundle, even with the same name, a new id.
            var folder = Guid.NewGuid().ToString("N");
            var dir = Path.Combine(ContentPathManager.shaderNodesFolder, folder, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "tint.hlsl"), source);
            File.WriteAllText(Path.Combine(dir, "binding.json"), binding);
            var id = ShaderNodeLibrary.NodeIdPrefix + folder + "/" + name;
            // The library picks the bundle up asynchronously, so this waits until the id resolves.
            Harness.Until(() => NodeLibrary.GetNodeInfoByID(id) != null);
            return id;
        }

        /// <summary>Decodes a video with ffmpeg: its first frame as grey bytes (top row first) and its frame count.</summary>
        static byte[] Decode(string file, out int frames)
        {
            // ffmpeg writes every frame as raw 8-bit grey to standard output and logs only errors.
            var info = new ProcessStartInfo("ffmpeg", $"-v error -i \"{file}\" -f rawvideo -pix_fmt gray -") { RedirectStandardOutput = true };
            using var process = Process.Start(info);
            using var bytes = new MemoryStream();
            // Standard output is drained before WaitForExit, so a full pipe cannot stall the
            // process.
            process.StandardOutput.BaseStream.CopyTo(bytes);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            var all = bytes.ToArray();
            // The frame count assumes 160×120 frames: total bytes divided by 19200.
            frames = all.Length / (160 * 120);
            return all.Take(160 * 120).ToArray();
        }
    }
}
