/*
 * Drives the running program through Harness with real media files. Each test makes its files with
 * ffmpeg in a private drop folder, starts the program, drops them on the library, then checks the
 * cache JSON, thumbnails, browser labels, virtual folders or a layer's content player. Error
 * messages logged during a test are collected so a test can assert that a bad file was reported.
 * Dispose removes the cache and thumbnail files made from the drop folder's files, then the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.UIToolkit;
using SymeVex.VirtualFileSystem;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

namespace SymeVex.Tests
{
    /// <summary>J31 and J32: files dropped into the library, the browser, virtual folders, content assigned to a
    /// layer and played there.</summary>
    public class ContentTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temp folder and
        /// drop files.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("symevex-content-").FullName;
        /// <summary>
        /// Filled by OnLog; the broken-file cases assert on it instead of waiting for content that
        /// never arrives.
        /// </summary>
        readonly List<string> errors = new List<string>();

        public ContentTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "drop"));
            // Removed again in Dispose; otherwise this instance would stay subscribed and keep
            // collecting later tests' errors.
            Application.logMessageReceived += OnLog;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            // Builds each cache and thumbnail name the same way as CachePath. File.Delete does
            // nothing for a file that was never written, such as the broken file's cache.
            foreach (var name in Directory.GetFiles(Path.Combine(dir, "drop")).Select(PathToUniqueStr.ToUnique))
            {
                File.Delete(ContentPathManager.contentCacheFolder + name + ".json");
                File.Delete(ContentPathManager.thumbnailFolder + name + ".jpg");
            }
            Directory.Delete(dir, true);
        }

        void OnLog(string message, string stackTrace, LogType type)
        {
            // Only errors are kept; warnings and plain logs are ignored.
            if (type == LogType.Error) errors.Add(message);
        }

        /// <summary>A file in the drop folder, made by ffmpeg.</summary>
        string Make(string name, string ffmpegInput)
        {
            // -y overwrites an earlier file of the same name. ffmpeg's exit code is not read:
            // whether the output file exists is the check.
            string path = Path.Combine(dir, "drop", name);
            using var p = Process.Start(new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -y {ffmpegInput} \"{path}\"") { UseShellExecute = false });
            p.WaitForExit();
            Assert.True(File.Exists(path));
            return path;
        }

        /// <summary>
        /// A single 32x16 frame of one colour; the .png extension picks the format.
        /// </summary>
        string Png(string name, string color) => Make(name, $"-f lavfi -i color=c={color}:s=32x16 -frames:v 1");
        /// <summary>
        /// 2 s of a 64x48 test pattern at 30 fps in Hap; later asserts expect exactly these sizes
        /// and 2000 ms.
        /// </summary>
        string HapClip(string name) => Make(name, "-f lavfi -i testsrc=size=64x48:rate=30 -t 2 -c:v hap");

        /// <summary>
        /// Looks up whatever object of that type the scene Harness.Start loaded holds.
        /// </summary>
        static T Find<T>() where T : Object => Object.FindFirstObjectByType<T>();

        /// <summary>
        /// Built by plain concatenation, matching how Dispose builds the same path.
        /// </summary>
        static string CachePath(string file) => ContentPathManager.contentCacheFolder + PathToUniqueStr.ToUnique(file) + ".json";

        /// <summary>
        /// Returns every label text in the thumbnail area, including other tests' files, so callers
        /// use Contains or a filter.
        /// </summary>
        static string[] Shown(MediaBrowserView browser) =>
            browser.window.Q<ScrollView>("ThumbnailArea").Query<Label>().ToList().Select(l => l.text).ToArray();

        /// <summary>Drops the files on the library as the OS drop does, and waits until their cache is written.</summary>
        static void Drop(params string[] files)
        {
            Find<ContentsBrowserManager>().ProcessDroppedFiles(files, null);
            var vfs = Find<VirtualFileSystemManager>();
            // The broken file never gets content, so it is left out; including it would make the
            // wait never end.
            Harness.Until(() => files.Where(f => !f.EndsWith("broken.mp4")).All(f => vfs.GetContent(PathToUniqueStr.ToUnique(f)) != null));
        }

        [Fact]
        public void DroppedFilesAreClassifiedCachedAndShownAndAnUnreadableOneIsReported()
        {
            // Four kinds of input: an image, a Hap clip, a text file named as a video, and a
            // shader source.
            string png = Png("red.png", "red"), clip = HapClip("clip.mov");
            string broken = Path.Combine(dir, "drop", "broken.mp4");
            File.WriteAllText(broken, "not a video");
            string shader = Path.Combine(dir, "drop", "plain.hlsl");
            File.WriteAllText(shader, "float4 Frag(VsOutput input) : SV_TARGET { return 1; }");
            // Started after the files exist and before any Find, since the lookups need the
            // program's scene.
            Harness.Start();
            var browser = Find<ContentsBrowserFactory>().Create();
            Drop(png, clip, broken, shader);
            // A few frames for the browser to show the new thumbnails before the labels are read.
            Harness.Frames(5);

            var image = JsonUtility.FromJson<ImageContent>(File.ReadAllText(CachePath(png)));
            var video = JsonUtility.FromJson<HapContent>(File.ReadAllText(CachePath(clip)));
            Assert.Equal(ContentType.Image, image.contentType);
            Assert.Equal(ContentType.Hap, video.contentType);
            // Duration is in milliseconds: 2 s becomes 2000.
            Assert.Equal((64, 48, 2000), (video.width, video.height, video.durationMs));
            Assert.True(File.Exists(ContentPathManager.thumbnailFolder + video.thumbnailPath));
            // The unreadable file gets no cache; instead an error naming it is logged (checked
            // below).
            Assert.False(File.Exists(CachePath(broken)));
            Assert.Equal(ContentType.Shader, JsonUtility.FromJson<ShaderContent>(File.ReadAllText(CachePath(shader))).contentType);
            Assert.True(File.Exists(ContentPathManager.thumbnailFolder + PathToUniqueStr.ToUnique(shader) + ".jpg"));
            Assert.Contains(errors, e => e.Contains("broken.mp4"));
            Assert.Contains("red", Shown(browser));
            Assert.Contains("clip", Shown(browser));

            // the next start loads the cache, and makes the image's missing thumbnail
            Harness.Start();
            // These come from the cache written by the first start.
            Assert.Contains(Find<ContentDataStorage>().RawHapContents, c => c.uniqueName == video.uniqueName);
            Assert.Contains(Find<ContentDataStorage>().RawImageContents, c => c.uniqueName == image.uniqueName);
            Assert.True(File.Exists(ContentPathManager.thumbnailFolder + image.uniqueName + ".jpg"));
        }

        [Theory]
        [InlineData("libx264", ContentType.Video)]
        [InlineData("mpeg4", ContentType.VLC)]
        public void ADroppedVideoIsClassifiedByItsCodec(string encoder, ContentType expected)
        {
            // The rate 30000/1001 is 29.97 fps. libx264 is expected to classify as Video, mpeg4 as
            // VLC.
            string clip = Make("clip.mp4", $"-f lavfi -i testsrc=size=64x48:rate=30000/1001 -t 1 -pix_fmt yuv420p -c:v {encoder}");
            Harness.Start();
            // on a system whose decimal separator is a comma
            var (culture, defaultCulture) = (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture);
            // de-DE writes decimals with a comma, so the fps assertion shows the value survives a
            // drop made under that culture.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Both culture settings are restored even if Drop throws, so later tests run in the
            // original culture.
            try { Drop(clip); }
            finally { (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture) = (culture, defaultCulture); }
            Assert.Equal(expected, Find<VirtualFileSystemManager>().GetContent(PathToUniqueStr.ToUnique(clip)).contentType);
            Assert.Equal(29.97f, JsonUtility.FromJson<VideoContent>(File.ReadAllText(CachePath(clip))).fps);
        }

        [Fact]
        public void VirtualFoldersAreCreatedRenamedSortedAndDeleted()
        {
            // b10 and b2 test name ordering: ordinal comparison puts "b10" first because '1' <
            // '2', and the test expects "b2" first.
            string b10 = Png("b10.png", "blue"), b2 = Png("b2.png", "green");
            Harness.Start();
            var browser = Find<ContentsBrowserFactory>().Create();
            Drop(b10, b2);
            var vfs = Find<VirtualFileSystemManager>();

            var folder = vfs.CreateFolder("Stills");
            vfs.RenameFolder(folder, "Loops");
            foreach (var file in new[] { b10, b2 })
                vfs.MoveContent(PathToUniqueStr.ToUnique(file), vfs.FindFolderByName("drop"), folder);
            vfs.SetFolderSortMode(folder, FolderSortMode.Name);
            browser.RefreshView();
            browser.SelectFolderByName("Loops");
            Harness.Frames(2);
            // Only the b-files are compared, since the folder view may list other names.
            Assert.Equal(new[] { "b2", "b10" }, Shown(browser).Where(t => t.StartsWith("b")));
            // a saved Media Browser Index node comes back on its folder and index
            var index = Nodes.Load<ModularSystemV2.MediaBrowserIndexModule>(typeof(ModularSystemV2.MediaBrowserIndexModule).FullName,
                new ModularSystemV2.MediaBrowserIndexModule.MediaBrowserIndexModuleData { index = 1, folderGuid = folder.guid });
            // The loaded node's index and its "File Path" output must match the folder's second
            // content.
            Assert.Equal((1, vfs.GetFolderContents(folder)[1].SourceFilePath), (index.currentIndex.Value, Nodes.Out(index, "File Path").Value.Value));
            // saved and read back (the autosave does the same on the program's main thread)
            vfs.SaveVFS();
            // Reading back the saved state must keep the sort mode and both contents.
            vfs.LoadVFS();
            Assert.Equal(FolderSortMode.Name, vfs.FindFolderByName("Loops").sortMode);
            Assert.Equal(2, vfs.GetFolderContents(vfs.FindFolderByName("Loops")).Count);

            // deleting it keeps a content in use (moved to Uncategorized) and deletes the other from the library
            vfs.DeleteFolder(vfs.FindFolderByName("Loops"), new HashSet<string> { PathToUniqueStr.ToUnique(b10) });
            Assert.Null(vfs.FindFolderByName("Loops"));
            Assert.Contains(PathToUniqueStr.ToUnique(b10), vfs.FindFolderByName(VirtualFileSystemManager.UncategorizedFolderName).contentGuids);
            // The kept content keeps its cache; the other loses cache and library entry.
            Assert.True(File.Exists(CachePath(b10)));
            Assert.False(File.Exists(CachePath(b2)));
            Assert.Null(vfs.GetContent(PathToUniqueStr.ToUnique(b2)));
        }

        /// <summary>Makes the layer the browser's target with its window's preview toggle, then clicks the
        /// content's thumbnail in the browser.</summary>
        static void AssignByClick(MediaBrowserView browser, Layer.Layer layer, string file, int frames = 3)
        {
            // A layer's window is looked up by the layer's current guid.
            var toggle = UIManager.instance.Windows[layer.CurrentGuid].Q<Toggle>("PreviewToggle");
            // Layout is brought up to date so worldBound gives real positions before clicking.
            UIElementsRuntime.ValidateLayout();
            // at its left edge: the fit button's widened label covers the rest of it
            UIElementsInput.Click(toggle.panel, new Vector2(toggle.worldBound.x + 2, toggle.worldBound.center.y));
            Assert.True(layer.isPreviewSelect.Value);
            var content = Find<VirtualFileSystemManager>().GetContent(PathToUniqueStr.ToUnique(file));
            var area = browser.window.Q<ScrollView>("ThumbnailArea");
            // Single: exactly one thumbnail holds this content as its userData.
            var label = area.Query().ToList().Single(e => e.userData == content).Q<Label>();
            // the library holds other tests' files too: scroll until the thumbnail's name is in view
            for (int i = 0; i < 50 && label.worldBound.yMax > area.worldBound.yMax; i++)
            {
                UIElementsInput.Wheel(area.panel, area.worldBound.center, new Vector2(0, 1));
                UIElementsRuntime.ValidateLayout();
            }
            UIElementsInput.Click(label);
            // Callers pass 0 to act while the content is still loading.
            Harness.Frames(frames);
        }

        [Fact]
        public void AnImageAndAHapClipAssignedFromTheBrowserShowInTheLayer()
        {
            string png = Png("red.png", "red"), clip = HapClip("clip.mov");
            Harness.Start();
            var browser = Find<ContentsBrowserFactory>().Create();
            Drop(png, clip);
            // The layer made by the factory is fetched by its guid and cast to the concrete Layer.
            var layer = (Layer.Layer)Find<LayerStructureManager>().FindLayerFromID(Find<LayerFactory>().CreateNewLayer().guid);
            Harness.Frames(1);

            AssignByClick(browser, layer, png);

            var texture = layer.ContentRenderTexture;
            // ReadPixels copies from RenderTexture.active, so the content texture is made active
            // first.
            RenderTexture.active = texture;
            var read = new Texture2D(texture.width, texture.height);
            read.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            // The content texture takes the image's own 32x16 size.
            Assert.Equal((32, 16), (texture.width, texture.height));
            // Every pixel must be close to pure red.
            Assert.All(read.GetPixels32(), p => Assert.True(p.r > 250 && p.g < 5 && p.b < 5));
            // Assigning content clears the preview selection that made the layer the target.
            Assert.False(layer.isPreviewSelect.Value);

            // an image has no timeline: loop range and cues are refused
            layer.ContentPlayer.SetLoopRange(0.2f, 0.6f);
            layer.ContentPlayer.SetHotCue(0, 0.5f);
            // (-1, -1) and -1 mean no loop range and no cue set.
            Assert.Equal(new Vector2(-1, -1), layer.ContentPlayer.LoopRange.Value);
            Assert.Equal(-1f, layer.ContentPlayer.GetHotCue(0));

            // the clip plays at once at the speed the window's speed bar starts at, 1x
            AssignByClick(browser, layer, clip);
            var player = layer.ContentPlayer;
            Harness.Until(() => player.GetDuration() > 0);
            var speed = UIManager.instance.Windows[layer.CurrentGuid].Q<SynapseSlider>("SpeedSlider");
            // The speed slider runs from 0 to 5 and starts at 1.
            Assert.Equal((0f, 5f, 1f), (speed.MinValue, speed.MaxValue, speed.Value));
            float position = player.GetPlaybackPosition(), time = Time.time;
            Harness.Frames(20);
            // Example: over 0.5 s the position goes from 0.10 to 0.35; 0.25 × 2 s / 0.5 s = 1.0x.
            Assert.InRange((player.GetPlaybackPosition() - position) * 2f / (Time.time - time), 0.9f, 1.1f); // the position is a fraction of 2 s
        }

        /// <summary>Presses a button of the layer's window, then measures from the start how fast the position
        /// moves, in clip seconds per second.</summary>
        static float PressAndMeasureSpeed(Layer.Layer layer, string button)
        {
            var window = UIManager.instance.Windows[layer.CurrentGuid];
            // Shown first so its buttons can take the click.
            window.Show();
            UIElementsInput.Click(window.Q<LayerButton>(button));
            var player = layer.ContentPlayer;
            // Measuring starts from the clip's beginning, not wherever playback had got to.
            player.SeekTo(0);
            // Two frames pass after the seek before the first sample.
            Harness.Frames(2);
            float start = player.GetPlaybackPosition(), time = Time.time;
            Harness.Frames(30);
            // Position is a fraction, so multiplying by the duration gives clip seconds; dividing
            // by elapsed time gives the rate.
            return (player.GetPlaybackPosition() - start) * player.GetDuration() / (Time.time - time);
        }

        [Theory]
        [InlineData("clip.mov", "-c:v hap")]
        [InlineData("clip.mp4", "-pix_fmt yuv420p -c:v libx264")]
        public void AVideoFromTheBrowserPlaysAtItsSpeedAndLoopRangeAndHotCuesActOnItsPosition(string name, string codec)
        {
            // A 4 s clip, so 30 frames of measuring at 2x stay inside it.
            string clip = Make(name, $"-f lavfi -i testsrc=size=64x48:rate=30 -t 4 {codec}");
            Harness.Start();
            var browser = Find<ContentsBrowserFactory>().Create();
            Drop(clip);
            var layer = (Layer.Layer)Find<LayerStructureManager>().FindLayerFromID(Find<LayerFactory>().CreateNewLayer().guid);
            Harness.Frames(1);
            AssignByClick(browser, layer, clip);
            var player = layer.ContentPlayer;
            Harness.Until(() => player.GetDuration() > 0);
            Assert.Equal(4f, player.GetDuration());
            Assert.Equal(new Vector2Int(64, 48), player.GetContentSize());

            // the window's speed buttons: 1x, twice as fast, back to 1x
            Assert.InRange(PressAndMeasureSpeed(layer, "SpeedResetButton"), 0.8f, 1.2f);
            Assert.InRange(PressAndMeasureSpeed(layer, "SpeedDoubleButton"), 1.6f, 2.4f);
            // Brings the speed back to 1x; its result is not checked.
            PressAndMeasureSpeed(layer, "SpeedHalfButton");

            // paused, a speed button sets the speed but the clip stays where it is
            var window = UIManager.instance.Windows[layer.CurrentGuid];
            // This click pauses playback.
            UIElementsInput.Click(window.Q<ImageToggle>("PlayToggle"));
            Assert.False(player.IsPlaying());
            UIElementsInput.Click(window.Q<LayerButton>("SpeedDoubleButton"));
            Harness.Frames(2);
            float paused = player.GetPlaybackPosition();
            Harness.Frames(10);
            // Exact equality: a paused clip must not move at all, even with the speed now doubled.
            Assert.Equal(paused, player.GetPlaybackPosition());

            player.Play();
            // The range is given as fractions of the clip: 0.25 to 0.5 of 4 s.
            player.SetLoopRange(0.25f, 0.5f);
            player.SeekTo(0.3f);
            float last = 0;
            for (int frame = 0; frame < 120; frame++)
            {
                Harness.Frames(1);
                // The window 0.2–0.6 leaves room for one frame's overshoot at the range edges.
                Assert.InRange(player.GetPlaybackPosition(), 0.2f, 0.6f);
                last = Math.Max(last, player.GetPlaybackPosition());
            }
            // Starting at 0.3, a position above 0.45 shows playback moved through the range, not
            // stuck.
            Assert.True(last > 0.45f, "the position moves through the range");

            player.ClearLoopRange();
            player.SetHotCue(3, 0.8f);
            // Cue 3 was just set to 0.8, so firing it returns true and jumps there.
            Assert.True(player.FireHotCue(3));
            Harness.Frames(1);
            // One frame later the position is just past the cue.
            Assert.InRange(player.GetPlaybackPosition(), 0.8f, 0.85f);
            var saved = PolymorphicContentData.FromCacheJson(File.ReadAllText(CachePath(clip)));
            // The cue is also written to the clip's cache file.
            Assert.Equal(0.8f, saved.HotCues[3].position);

            // given again, then the reset button while it still loads: the layer stays empty for the next save
            AssignByClick(browser, layer, clip, 0);
            UIElementsInput.Click(UIManager.instance.Windows[layer.CurrentGuid].Q<LayerButton>("ContentResetButton"));
            Harness.Frames(10);
            // An empty cache path means the layer saves with no content.
            Assert.Equal("", ((Layer.Layer.LayerData)layer.GetLayerData()).currentContentDataCachePath);

            // a clip that can no longer be read is reported when it is given again, not waited for
            File.WriteAllText(clip, "not a video");
            ((IContentAssignTarget)layer).AssignContent(Find<VirtualFileSystemManager>().GetContent(PathToUniqueStr.ToUnique(clip)));
            // Passes once an error naming the clip's path has been logged.
            Harness.Until(() => errors.Any(e => e.Contains(clip)));
        }
    }
}
