/*
 * Checks the DMX simulator and the lip-sync analyzer by driving the running program inside the
 * test process. The DMX test works in three stages. First, a fixture light created straight on the
 * simulator reads its channels from a 512-byte broadcast frame. Next, a node graph of two OFL
 * fixture nodes feeding a universe and a simulation output drives one light per node. Last,
 * deleting a node and then reopening the saved graph in a new session must remove the matching
 * light and then restore it. The audio test fingerprints a generated WAV file and reloads the
 * saved database. Run pumps frames so the UniTask-based analyzer can finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Crosstales.FB;
using Cysharp.Threading.Tasks;
using SymeVex.Audio.LipSync;
using SymeVex.DMX;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SymeVex.Tests
{
    /// <summary>J34: the DMX simulator and its window; the lip-sync analyzer's fingerprint database.</summary>
    public class DmxAudioTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary folder,
        /// which Dispose removes with everything in it.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("symevex-audio-").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// The single mode "4ch" maps Dimmer, Red, Green and Blue to consecutive addresses; the
        /// tests below edit this channel list as text.
        /// </summary>
        const string RgbPar = @"{""name"":""Par"",""availableChannels"":{
            ""Dimmer"":{""capability"":{""type"":""Intensity""}},
            ""Red"":{""capability"":{""type"":""ColorIntensity"",""color"":""Red""}},
            ""Green"":{""capability"":{""type"":""ColorIntensity"",""color"":""Green""}},
            ""Blue"":{""capability"":{""type"":""ColorIntensity"",""color"":""Blue""}}},
            ""modes"":[{""name"":""4ch"",""channels"":[""Dimmer"",""Red"",""Green"",""Blue""]}]}";

        [Fact]
        public void SimulatedFixtureReadsItsChannelsFromTheBroadcastFrame()
        {
            Harness.Start();
            Assert.Contains(UIManager.instance.Windows.Values, w => w.Title.Value == "DMX Simulation");
            var simulator = DMXSimulatorManager.Instance;
            simulator.CreateLight("par", new FixtureLightData { fixtureJson = RgbPar, startAddress = 10 });
            var frame = new byte[512];
            // Start address 10 counts from 1, so Dimmer is frame[9] (51/255 = 0.2), Red is
            // frame[10] (1), Green is frame[11] (0) and Blue is frame[12] (102/255 = 0.4).
            frame[9] = 51; frame[10] = 255; frame[12] = 102;
            simulator.BroadcastDMX(frame);

            var light = simulator.GetComponentsInChildren<SimulatedFixtureLight>().Single();
            Assert.Equal(0.2f, light.dimmer, 3);
            Assert.Equal(new Color(1, 0, 0.4f, 1), light.color);
            // a mode may leave a slot unused (null): the channels after it sit one address later
            simulator.CreateLight("gap", new FixtureLightData { fixtureJson = RgbPar.Replace("[\"Dimmer\",", "[\"Dimmer\",null,"), startAddress = 10 });
            // With the null slot at 11, Red reads frame[11] (0), Green reads frame[12] (0.4) and
            // Blue reads frame[13] (0).
            Assert.Equal(new Color(0, 0.4f, 0, 1), simulator.GetComponentsInChildren<SimulatedFixtureLight>().Single(l => l.name == "FixtureLight_gap").color);
            simulator.RemoveLight("gap");

            // two OFL Fixture nodes (Red, Green, Blue at 1 and 4) on one universe: each light follows its own node
            string file = Path.Combine(dir, "rgb.json"), graph = Path.Combine(dir, "dmx.node");
            // Without Dimmer each fixture spans three addresses, so fixtures at 1 and 4 do not
            // overlap.
            File.WriteAllText(file, RgbPar.Replace("\"Dimmer\",", ""));
            var fixtures = new[] { (1, "#00FF00"), (4, "#FF0000") }.Select(f =>
            {
                var node = Nodes.Add<OFLFixtureModule>();
                node.GeneratedNode.Q<IntegerField>().value = f.Item1;
                // The queued path answers the file dialog that the Load Fixture button opens.
                FileBrowser.NextAnswers.Enqueue(file);
                Nodes.Click(node.GeneratedNode.Query<Button>().ToList().Single(b => b.text.StartsWith("Load Fixture")));
                // The loaded fixture needs these frames before its Color port's picker can be
                // queried.
                Harness.Frames(2);
                node.GeneratedNode.Q<SynapseColorPicker>().Q<TextField>().value = f.Item2; // the Color port's picker
                return node;
            }).ToArray();
            var universe = Nodes.Add<DMXUniverseModule>();
            Nodes.Connect(fixtures[0], "DMX Out", universe, "DMX 1");
            Nodes.Connect(fixtures[1], "DMX Out", universe, "DMX 2");
            Nodes.Connect(universe, "DMX Out", Nodes.Add<DMXSimulationOutputModule>(), "DMX In");
            Harness.Frames(2);
            string[] guids = fixtures.Select(f => f.moduleData.guidStr).ToArray();
            Color? Light(string guid) => DMXSimulatorManager.Instance.GetComponentsInChildren<SimulatedFixtureLight>()
                .SingleOrDefault(l => l.name == "FixtureLight_" + guid)?.color;
            // Node order is kept, so the node at address 1 shows green and the node at 4 shows
            // red.
            Assert.Equal(new Color?[] { Color.green, Color.red }, guids.Select(Light));

            FileBrowser.NextAnswers.Enqueue(graph);
            // The graph is saved before the delete, so the file still holds both fixtures.
            EdgeManager.instance.NodeProjectSerializer.SaveProject();
            Nodes.Click(fixtures[1].GeneratedNode.Query<Label>().ToList().First(l => l.text == "Par"));
            // Clicking the node's "Par" label selects it, so the Delete key removes that node and
            // its light with it.
            Input.StandInPress(KeyCode.Delete);
            Harness.Frames(2);
            Assert.Equal(new Color?[] { Color.green, null }, guids.Select(Light));

            Harness.Start(); // a new session opens the saved graph
            FileBrowser.NextAnswers.Enqueue(graph);
            EdgeManager.instance.NodeProjectSerializer.LoadProject();
            // Three connections are two fixture-to-universe links plus universe-to-output; the
            // wait ends once the loader has restored them all.
            Harness.Until(() => EdgeManager.instance.ProjectManager.ActiveProject.connections.Count == 3);
            Harness.Frames(2);
            Assert.Equal(2, DMXSimulatorManager.Instance.GetComponentsInChildren<SimulatedFixtureLight>().Length);
            // The reloaded nodes keep their saved guids, so their lights are found under the same
            // names.
            Assert.Equal(new Color?[] { Color.green, Color.red }, guids.Select(Light));
        }

        [Fact]
        public void LipSyncAnalyzerFingerprintsATrackAndKeepsItsDatabase()
        {
            Harness.Start();
            string track = Path.Combine(dir, "song.wav");
            // The generated track mixes 4 seconds of a 440 Hz tone at half volume with a 1250 Hz
            // tone; this needs ffmpeg on the PATH.
            using (var p = Process.Start(new ProcessStartInfo("ffmpeg",
                       $"-hide_banner -loglevel error -y -f lavfi -i \"sine=f=440:d=4,volume=0.5\" -f lavfi -i \"sine=f=1250:d=4\" -filter_complex amix=inputs=2 \"{track}\"") { UseShellExecute = false }))
                p.WaitForExit();
            string db = Path.Combine(dir, "fingerprints.json");
            var analyzer = new LipSyncAnalyzer(db);
            Run(analyzer.AnalyzeSingleFile(track));
            var info = analyzer.Database.GetAllTracks().Single();
            Assert.Equal(track, info.FilePath);
            // The small range allows for encoder padding around the 4-second source.
            Assert.InRange(info.DurationSeconds, 3.9f, 4.1f);
            Assert.True(analyzer.Database.TotalHashes > 0);

            Run(analyzer.SaveDatabaseAsync());
            var reloaded = new LipSyncAnalyzer(db);
            Run(reloaded.LoadDatabaseAsync());
            // A fresh analyzer on the same file must load as many hashes as were saved.
            Assert.Equal(analyzer.Database.TotalHashes, reloaded.Database.TotalHashes);
        }

        static void Run(UniTask task)
        {
            // Harness.Until fails with a TimeoutException after 600 frames, and GetResult rethrows
            // any exception the task ended with.
            var awaiter = task.GetAwaiter();
            Harness.Until(() => awaiter.IsCompleted);
            awaiter.GetResult();
        }
    }
}
