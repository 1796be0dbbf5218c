using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RtMidi;
using SymeVex.DMX;
using SymeVex.Layer;
using SymeVex.ModularSystemV2;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace SymeVex.Tests
{
    /// <summary>Nodes placed and joined as the editor does: through ModuleFactory, edges and the nodes' own
    /// fields.</summary>
    static class Nodes
    {
        /// <summary>
        /// Goes through the shared factory instance rather than constructing the type, so the
        /// returned node comes with the GeneratedNode that In, Out and Click rely on.
        /// </summary>
        public static T Add<T>() where T : NodeBehaviour => ModuleFactory.instance.CreateModule<T>();

        /// <summary>
        /// The bool picks the direction: false searches the node's GeneratedNode for an input port,
        /// true for an output port, by ids such as "in_a" or "Out".
        /// </summary>
        public static Port In(NodeBehaviour node, string id) => node.GeneratedNode.FindPort(id, false);
        public static Port Out(NodeBehaviour node, string id) => node.GeneratedNode.FindPort(id, true);

        /// <summary>
        /// Asserts that the edge was made, so a refused connection fails the test at this line
        /// instead of showing up later as a missing value.
        /// </summary>
        public static void Connect(NodeBehaviour from, string output, NodeBehaviour to, string input) =>
            Assert.True(EdgeManager.instance.CreateConnectionPublic(Out(from, output), In(to, input)));

        /// <summary>A node as a project file brings it back: its saved data through the node's id.</summary>
        public static T Load<T>(string id, PolymorphicModuleData data) where T : NodeBehaviour =>
            (T)ModuleFactory.instance.CreateModuleFromID(id, Vector2.zero, data, JsonUtility.ToJson(data));

        /// <summary>Brings the node editor window to the front and the element's node to the view's corner, then
        /// clicks a part of the element that no other element covers, once one is.</summary>
        public static void Click(VisualElement element)
        {
            // Stays null until a sample point is found at which the panel picks the element
            // itself; the loop below stops at the first such point.
            Vector2? point = null;
            // Kept outside the lambda only so that the exception can name whatever sat over the
            // element's center on the last attempt.
            VisualElement cover = null;
            // Repeats the whole place-and-probe step until a point is found, with 300 as the limit
            // passed to Player.RunUntil; each attempt shows the window again and runs layout
            // before probing.
            bool visible = Player.RunUntil(() =>
            {
                var window = EdgeManager.instance.Content.window;
                window.Show();
                // Layout is validated before worldBound is read, so the bounds used below come
                // from the current layout rather than a stale one.
                UIElementsRuntime.ValidateLayout();
                var node = element.GetFirstAncestorOfType<Node>();
                // Shifts the node by the gap between the target point and the element's current
                // corner, so the element lands 10 right and 120 down from the window's corner;
                // e.g. a window at (100,50) and an element at (400,300) move the node by
                // (−290,−130).
                node.SetPosition(node.GetPosition() + window.worldBound.position + new Vector2(10, 120) - element.worldBound.position);
                // A second layout pass, so that the worldBound read next reflects the move just
                // made.
                UIElementsRuntime.ValidateLayout();
                var r = element.worldBound;
                // Samples ten points along the horizontal mid-line, at 5%, 15%, … 95% of the
                // width; a point counts only if the topmost element picked there is the element
                // itself, not a child or a covering sibling.
                for (float fx = 0.05f; fx < 1f && point == null; fx += 0.1f)
                    if (element.panel.Pick(new Vector2(r.x + r.width * fx, r.center.y)) == element)
                        point = new Vector2(r.x + r.width * fx, r.center.y);
                // Used only for the error message, to report what covers the element's center.
                cover = element.panel.Pick(r.center);
                return point != null;
            }, 300);
            // The message names the covering element's type, name and parent; the
            // null-conditionals keep it from throwing when nothing was picked.
            if (!visible) throw new InvalidOperationException($"{cover?.GetType().Name} '{cover?.name}' under {cover?.parent?.name} covers the element");
            // The click goes to the point found by the probe, not to the center, because the
            // center may belong to a child or a covering element.
            UIElementsInput.Click(element.panel, point.Value);
        }

        /// <summary>
        /// Collects the text of every error or exception logged from this call on, so anything
        /// logged earlier is missed. The handler is never detached, so the list keeps filling for
        /// the rest of the process; this is why tests call it just before the action they check.
        /// </summary>
        public static List<string> Errors()
        {
            var errors = new List<string>();
            Application.logMessageReceived += (message, _, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception) errors.Add(message);
            };
            return errors;
        }
    }

    /// <summary>J29: the Script node, Send/Receive channels, groups through save and load.</summary>
    public class ScriptChannelGroupTests
    {
        [Fact]
        public void ScriptRunsJavaScriptOnItsInputsAndReportsScriptErrors()
        {
            Harness.Start();
            var script = Nodes.Add<ScriptModule>();
            var value = Nodes.Add<FloatModule>();
            // The script declares an input 'a' and an output 'twice', which appear on the node as
            // ports "in_a" and "out_twice"; run doubles the input, so 21 on the Float node gives
            // 42 after one frame.
            script.codeProperty.Value = "const a = input.float('a', 0); const twice = output.float('twice');\n" +
                                        "function run(changed) { twice.set(a.value * 2); }";
            Nodes.Connect(value, "Out", script, "in_a");
            value.currentValue.Value = 21;
            Harness.Frames(1);
            Assert.Equal(42f, Nodes.Out(script, "out_twice").Value.Value);
            Assert.False(script.HasError);

            // This code fails only when it runs with a above 30, so assigning it leaves HasError
            // false; the error shows only once the input becomes 31 and a frame runs the script.
            script.codeProperty.Value = "const a = input.float('a', 0); function run(changed) { if (a.value > 30) null.x; }";
            Assert.False(script.HasError);
            value.currentValue.Value = 31;
            Harness.Frames(1);
            Assert.True(script.HasError);
            Assert.Contains("null", script.StatusMessage);

            // A syntax error, by contrast, is reported as soon as the code is assigned, with no
            // frame in between.
            script.codeProperty.Value = "const a = ;";
            Assert.True(script.HasError);
            Assert.Contains("Unexpected token", script.StatusMessage);
        }

        [Fact]
        public void SendFloatPassesItsValueToReceiveFloatOnTheSameChannelOnly()
        {
            Harness.Start();
            var value = Nodes.Add<FloatModule>();
            var send = Nodes.Add<SendFloatModule>();
            var receive = Nodes.Add<ReceiveFloatModule>();
            var other = Nodes.Add<ReceiveFloatModule>();
            // Only receive shares the sender's channel name; other listens on "speed" and must
            // still show 0 after the frames run.
            send.currentChannel.Value = "bpm";
            receive.currentChannel.Value = "bpm";
            other.currentChannel.Value = "speed";
            Nodes.Connect(value, "Out", send, "In");
            value.currentValue.Value = 3.5f;
            Harness.Frames(2);
            Assert.Equal(3.5f, Nodes.Out(receive, "Out").Value.Value);
            Assert.Equal(0f, other.LastReceived);
        }

        [Fact]
        public void GroupKeepsItsInnerGraphThroughSaveAndLoad()
        {
            Harness.Start();
            var value = Nodes.Add<FloatModule>();
            var abs = Nodes.Add<AbsModule>();
            Nodes.Connect(value, "Out", abs, "A");
            // Grouping only abs cuts the value→abs edge at the group border; the asserts below
            // expect it back as one outer connection into the group and one inner edge from a
            // GroupInputModule to abs's A port.
            var grouping = GroupSelectionCommand.ExecuteFor(new List<Module> { abs }, "Inner").GetAwaiter();
            // The command is awaited by polling its awaiter inside Harness.Until, and GetResult is
            // called only after IsCompleted is true.
            Harness.Until(() => grouping.IsCompleted);
            Assert.NotNull(grouping.GetResult().Group);

            var serializer = EdgeManager.instance.NodeProjectSerializer;
            var root = EdgeManager.instance.ProjectManager.ActiveProject;
            // Serializes the active root project to JSON text and parses it back, so the load sees
            // only what survives the text round trip.
            string json = JsonUtility.ToJson(serializer.SerializeProject(root));
            var loading = serializer.LoadProject(JsonUtility.FromJson<NodeProjectInformation>(json)).GetAwaiter();
            Harness.Until(() => loading.IsCompleted);

            var loaded = loading.GetResult();
            // The load must produce a new project object, not hand back the one that was saved.
            Assert.NotSame(root, loaded);
            var group = loaded.modules.OfType<GroupModule>().Single();
            Assert.Equal("Inner", group.groupName.Value);
            Assert.Single(loaded.connections);
            var inner = group.GetChildProject();
            // The type names are sorted, so the check holds whatever order the child project lists
            // its modules in.
            Assert.Equal(new[] { "AbsModule", "GroupInputModule" }, inner.modules.Select(m => m.GetType().Name).OrderBy(n => n));
            var edge = inner.connections.Single();
            Assert.IsType<GroupInputModule>(edge.FromPort.GetModule());
            Assert.Equal("A", edge.ToPort.PortID);
        }
    }
}

namespace SymeVex.Tests
{
    /// <summary>J24: point, path, SVG and text-to-mesh nodes.</summary>
    public class PointsPathsMeshTests
    {
        [Fact]
        public void PointGridGivesTheCountAndSpacingItsInputsAsk()
        {
            Harness.Start();
            var grid = Nodes.Add<PointGridModule>();
            Nodes.In(grid, "CountX").Value.Value = 3;
            Nodes.In(grid, "CountY").Value.Value = 2;
            Nodes.In(grid, "CountZ").Value.Value = 1;
            Nodes.In(grid, "Spacing").Value.Value = 2f;
            Harness.Frames(1);
            var points = (PointCloud)Nodes.Out(grid, "PointCloud").Value.Value;
            // A 3×2×1 grid gives 3·2·1 = 6 points. The asserted first and last positions put the
            // grid's center at the origin: x spans (3−1)·2 = 4, so from −2 to 2, and y spans
            // (2−1)·2 = 2, so from −1 to 1, with z 0 for the single layer.
            Assert.Equal(6, points.Count);
            Assert.Equal(new Vector3(-2, -1, 0), points.Positions[0]);
            Assert.Equal(new Vector3(2, 1, 0), points.Positions[5]);
        }

        [Fact]
        public void SvgFileBecomesPathsThatPathToPointsResamples()
        {
            Harness.Start();
            // A fresh temporary folder for each run lets the file name stay fixed without clashing
            // with files from earlier runs.
            string file = Path.Combine(Directory.CreateTempSubdirectory("svg-").FullName, "shapes.svg");
            // Three shapes: a rectangle, a circle and an open straight path, so the node's Count
            // is 3 and only the first two come out closed.
            File.WriteAllText(file, "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'>" +
                "<rect x='10' y='10' width='80' height='80'/><circle cx='50' cy='50' r='20'/><path d='M0 0 L100 100'/></svg>");
            var svg = Nodes.Add<SvgPathModule>();
            var toPoints = Nodes.Add<PathToPointsModule>();
            Nodes.Connect(svg, "Path", toPoints, "Path");
            Nodes.In(svg, "File").Value.Value = file;
            Nodes.In(toPoints, "Count").Value.Value = 12;
            Harness.Frames(2);

            var path = (PathData)Nodes.Out(svg, "Path").Value.Value;
            Assert.Equal(3, Nodes.Out(svg, "Count").Value.Value);
            Assert.Equal(new[] { true, true, false }, path.closed);
            // The rectangle keeps its four corners, the circle is sampled into more than eight
            // points, and the line keeps its two ends.
            Assert.Equal(4, path.polylines[0].Length);
            Assert.True(path.polylines[1].Length > 8);
            Assert.Equal(2, path.polylines[2].Length);
            // Path to Points resamples the paths into exactly the Count asked for, 12, whatever
            // the point counts of the shapes are.
            Assert.Equal(12, ((PointCloud)Nodes.Out(toPoints, "PointCloud").Value.Value).Count);
        }

        [Fact]
        public void RenderNodeDrawsTheSceneItsNodesBuildFromItsCamera()
        {
            Harness.Start();
            var primitive = Nodes.Add<PrimitiveModule>();
            var material = Nodes.Add<LitMaterialModule>();
            var mesh = Nodes.Add<MeshRendererModule>();
            var camera = Nodes.Add<CameraModule>();
            var render = Nodes.Add<RenderModule>();
            Nodes.Connect(primitive, "Mesh", mesh, "Mesh");
            Nodes.Connect(material, "Material", mesh, "Material");
            Nodes.Connect(mesh, "Scene", render, "scene_0");
            Nodes.Connect(camera, "Camera", render, "Camera");
            Nodes.In(mesh, "Translate X").Value.Value = 2f;
            Nodes.In(camera, "PosZ").Value.Value = -10f;

            // The output texture is read before the frame runs, so that draws can be matched to it
            // by reference.
            var target = (RenderTexture)Nodes.Out(render, "Render Texture").Value.Value;
            var draws = new List<UnityEngine.Rendering.CommandBuffer.StandInDraw>();
            UnityEngine.Rendering.CommandBuffer.StandInDrawn += draws.Add;
            try { Harness.Frames(1); }
            finally { UnityEngine.Rendering.CommandBuffer.StandInDrawn -= draws.Add; }
            // Of all recorded draws, exactly one must go to this node's texture with the SRLit
            // shader; Single fails if the cube was drawn twice or not at all.
            var cube = draws.Single(d => d.Target == target && d.Material.shader.name == "SymeVex/SRLit");
            // 24 vertices fits a cube whose six faces each have four corners of their own.
            Assert.Equal(24, cube.Vertices.Length);
            // Column 3 of the model matrix holds the translation, so it carries the Translate X of
            // 2 set on the mesh node.
            Assert.Equal(new Vector4(2, 0, 0, 1), cube.Matrix.GetColumn(3));
            // The inverse of the view matrix is the camera's world transform, so its column 3 is
            // the camera position that PosZ set.
            Assert.Equal(new Vector4(0, 0, -10, 1), cube.View.inverse.GetColumn(3)); // seen from the camera
        }

        [Fact]
        public void Text3DMakesAMeshFromText()
        {
            Harness.Start();
            var text = Nodes.Add<Text3DModule>();
            text.text.Value = "A";
            // The mesh is polled for instead of read after a fixed frame count, and the type
            // pattern also rejects a null or non-mesh output.
            Harness.Until(() => Nodes.Out(text, "Mesh").Value.Value is Mesh m && m.vertexCount > 0);
            var one = (Mesh)Nodes.Out(text, "Mesh").Value.Value;
            int letterVertices = one.vertexCount;
            // Triangle indices come in threes, so their count must divide by 3.
            Assert.Equal(0, one.triangles.Length % 3);

            text.text.Value = "AA";
            // Two identical letters must exactly double the vertex count; the bounds then show a
            // layout wider than it is tall, with some extrusion depth.
            Harness.Until(() => ((Mesh)Nodes.Out(text, "Mesh").Value.Value).vertexCount == 2 * letterVertices);
            var bounds = ((Mesh)Nodes.Out(text, "Mesh").Value.Value).bounds;
            Assert.True(bounds.size.x > bounds.size.y && bounds.size.z > 0);
        }
    }
}

namespace SymeVex.Tests
{
    /// <summary>J18: OFL fixtures, DMX simulation and Art-Net output.</summary>
    public class DmxNodeTests : OwnConfigFolder
    {
        /// <summary>
        /// A minimal OFL-style definition whose only mode, "6ch", lists six channels: Pan, its fine
        /// alias, Dimmer, Red, Green and Shutter, in that order. Shutter has two DMX ranges.
        /// </summary>
        const string Fixture = @"{""name"":""Test Spot"",""availableChannels"":{
            ""Pan"":{""fineChannelAliases"":[""Pan fine""],""capability"":{""type"":""Pan"",""angleStart"":""0deg"",""angleEnd"":""540deg""}},
            ""Dimmer"":{""capability"":{""type"":""Intensity""}},
            ""Red"":{""capability"":{""type"":""ColorIntensity"",""color"":""Red""}},
            ""Green"":{""capability"":{""type"":""ColorIntensity"",""color"":""Green""}},
            ""Shutter"":{""capabilities"":[{""type"":""ShutterStrobe"",""dmxRange"":[0,9],""shutterEffect"":""Open""},
                                         {""type"":""ShutterStrobe"",""dmxRange"":[10,99],""shutterEffect"":""Strobe""}]}},
            ""modes"":[{""name"":""6ch"",""channels"":[""Pan"",""Pan fine"",""Dimmer"",""Red"",""Green"",""Shutter""]}]}";

        /// <summary>
        /// Reads the raw DMX bytes from the fixture's DMX Out port; the tests compare only the
        /// leading bytes, through Take.
        /// </summary>
        static byte[] Frame(OFLFixtureModule fixture) => ((DMXFrame)Nodes.Out(fixture, "DMX Out").Value.Value).data;

        [Fact]
        public void OflFixtureFileParsesIntoItsChannelsAndABadFileIsReported()
        {
            StartInDemo();
            // A good file and a malformed file sit side by side, so the same Load button is used
            // for both.
            string dir = Directory.CreateTempSubdirectory("ofl-").FullName;
            File.WriteAllText(Path.Combine(dir, "spot.json"), Fixture);
            File.WriteAllText(Path.Combine(dir, "bad.json"), "{ not json");
            var fixture = Nodes.Add<OFLFixtureModule>();
            // The button is found by its text prefix; Single fails if no button or several buttons
            // match.
            var load = fixture.GeneratedNode.Query<Button>().ToList().Single(b => b.text.StartsWith("Load Fixture"));

            // Queues the path that the next file dialog returns, so the click below loads this
            // file without a real dialog.
            Crosstales.FB.FileBrowser.NextAnswers.Enqueue(Path.Combine(dir, "spot.json"));
            Nodes.Click(load);
            Harness.Frames(2);
            // The node's label confirms that all six channels of the mode were read.
            Assert.Contains(fixture.GeneratedNode.Query<Label>().ToList(), l => l.text == "Channels: 6");
            Assert.Equal(new byte[] { 127, 0, 255, 255, 255, 0 }, Frame(fixture).Take(6));
            Nodes.In(fixture, "Pan").Value.Value = 1f;
            Nodes.In(fixture, "Color").Value.Value = new Color(1, 0, 0);
            Nodes.In(fixture, "Strobe").Value.Value = 0.5f;
            Harness.Frames(1);
            Assert.Equal(new byte[] { 255, 0, 255, 255, 0, 54 }, Frame(fixture).Take(6));

            // Capture starts here, so only messages logged from the bad file's load onward are
            // checked.
            var errors = Nodes.Errors();
            Crosstales.FB.FileBrowser.NextAnswers.Enqueue(Path.Combine(dir, "bad.json"));
            Nodes.Click(load);
            Harness.Frames(2);
            Assert.Contains(errors, e => e.StartsWith("[OFL] Parse error"));
        }

        [Fact]
        public void DmxSimulationOutputMovesTheSimulatedFixture()
        {
            Harness.Start();
            // Loading from saved data sets the fixture JSON, start address 10 and the input values
            // directly, with no file dialog.
            var fixture = Nodes.Load<OFLFixtureModule>("ofl_fixture", new OFLFixtureModule.OFLFixtureModuleData
            {
                moduleID = "ofl_fixture", fixtureJson = Fixture, startAddress = 10, pan = 1f, dimmer = 0.5f
            });
            var simulation = Nodes.Add<DMXSimulationOutputModule>();
            Nodes.Connect(fixture, "DMX Out", simulation, "DMX In");
            Harness.Frames(1);
            // The simulation output must have put a SimulatedFixtureLight into the scene, which is
            // found here by type.
            var light = Object.FindFirstObjectByType<SimulatedFixtureLight>();
            Assert.Equal(267.9f, light.pan, 1); // coarse 255, fine 0 of the 540° range
            Assert.Equal(127f / 255f, light.dimmer, 3);
            Assert.Equal(new Color(1, 1, 0, 1), light.color); // the fixture has red and green, no blue
        }

        [Fact]
        public void UniverseMergesFixturesAtTheirAddresses()
        {
            Harness.Start();
            // Local helper that loads a fixture from saved data at the given start address with
            // the given dimmer.
            OFLFixtureModule Spot(int address, float dimmer) => Nodes.Load<OFLFixtureModule>("ofl_fixture",
                new OFLFixtureModule.OFLFixtureModuleData { moduleID = "ofl_fixture", fixtureJson = DmxNodeTests.Fixture, startAddress = address, dimmer = dimmer });
            var universe = Nodes.Add<DMXUniverseModule>();
            // Both six-channel fixtures feed one universe: the one at address 1 fills bytes 0 to 5
            // and the one at 7 fills bytes 6 to 11, so the 13th byte, with no fixture behind it,
            // stays 0.
            Nodes.Connect(Spot(1, 1f), "DMX Out", universe, "DMX 1");
            Nodes.Connect(Spot(7, 0.5f), "DMX Out", universe, "DMX 2");
            Harness.Frames(2);
            byte[] merged = ((DMXFrame)Nodes.Out(universe, "DMX Out").Value.Value).data;
            Assert.Equal(new byte[] { 127, 0, 255, 255, 255, 0, 127, 0, 127, 255, 255, 0, 0 }, merged.Take(13));
        }

        [Fact]
        public void ArtNetOutputSendsTheUniverseToItsTarget()
        {
            Harness.Start();
            // Binding to port 0 lets the OS choose a free loopback port, and the node is then
            // pointed at that port.
            using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var fixture = Nodes.Load<OFLFixtureModule>("ofl_fixture", new OFLFixtureModule.OFLFixtureModuleData
            {
                moduleID = "ofl_fixture", fixtureJson = Fixture, startAddress = 3
            });
            var artNet = Nodes.Load<ArtNetOutputModule>("artnet_output", new ArtNetOutputModule.ArtNetOutputModuleData
            {
                moduleID = "artnet_output", targetIP = "127.0.0.1", port = ((IPEndPoint)socket.Client.LocalEndPoint).Port, universe = 5
            });
            Nodes.Connect(fixture, "DMX Out", artNet, "DMX In");
            // Until runs frames until a datagram arrives on the socket, and the first one received
            // is the packet checked.
            var received = socket.ReceiveAsync();
            Harness.Until(() => received.IsCompleted);
            byte[] packet = received.Result.Buffer;
            // The packet starts with the eight-byte ID text, including its trailing zero.
            Assert.Equal("Art-Net\0", System.Text.Encoding.ASCII.GetString(packet, 0, 8));
            Assert.Equal(new byte[] { 0x00, 0x50 }, packet[8..10]);
            // The universe number 5 set on the node appears as 5 followed by 0.
            Assert.Equal(new byte[] { 5, 0 }, packet[14..16]);
            // The DMX data starts at byte 18; start address 3 leaves the first two slots at 0 and
            // puts the fixture's channels from byte 20 on.
            Assert.Equal(new byte[] { 0, 0, 127, 0, 255, 255, 255, 0 }, packet[18..26]);
        }
    }
}

namespace SymeVex.Tests
{
    /// <summary>J28: layer-control nodes act on the layer chosen on them or sent to them by Layer Select; Layer Seek
    /// seeks its clip.</summary>
    public class LayerControlNodeTests
    {
        /// <summary>
        /// Native entry point that posts a drag-and-drop event; the test passes an event type, a
        /// window id, a point in screen coordinates and, with the first event only, the dropped
        /// file path.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("SynapseDragDrop")]
        static extern void DD_StandInPost(int type, int windowId, float x, float y, string paths);

        [Fact]
        public void LayerControlNodesChangeTheChosenLayersProperties()
        {
            Harness.Start();
            var factory = Object.FindFirstObjectByType<LayerFactory>();
            var structure = Object.FindFirstObjectByType<LayerStructureManager>();
            // Two new layers are made through the factory and then looked up by guid, to get the
            // Layer objects that the asserts read.
            var first = (Layer.Layer)structure.FindLayerFromID(factory.CreateNewLayer().guid);
            var second = (Layer.Layer)structure.FindLayerFromID(factory.CreateNewLayer().guid);
            Harness.Frames(2);
            // a clip dropped on the second layer's row, for Layer Seek
            string clip = Path.Combine(Directory.CreateTempSubdirectory("seek-").FullName, "clip.mp4");
            // ffmpeg renders a four-second test pattern as H.264, and the test waits for it to
            // exit before dropping the file.
            using (var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", $"-v error -f lavfi -i testsrc=size=64x48:rate=30 -t 4 -pix_fmt yuv420p -c:v libx264 \"{clip}\""))
                ffmpeg.WaitForExit();
            // Among all drop targets in the main document, picks the row whose target resolves to
            // the second layer's guid.
            var row = Startup.MainScene.Document.rootVisualElement.Query(className: LayerDropTarget.TargetClass).ToList()
                .First(e => LayerDropTarget.TryResolve(e, out var id, out _) && id == second.CurrentGuid);
            row.GetFirstAncestorOfType<Window>().Show(); // the layer list in front of the windows opened since
            Harness.Frames(1);
            // Divides the panel-space center by the panel size of one screen pixel to get screen
            // coordinates, which is what the native drag events take.
            var at = row.worldBound.center / RuntimePanelUtils.ScreenToPanel(row.panel, Vector2.one).x;
            DD_StandInPost(1, 1, at.x, at.y, clip); // enter, over, drop on the main window
            DD_StandInPost(2, 1, at.x, at.y, null);
            DD_StandInPost(4, 1, at.x, at.y, null);
            // A duration above zero shows that the dropped clip was loaded as the second layer's
            // content.
            Harness.Until(() => second.ContentPlayer?.GetDuration() > 0);

            var opacity = Nodes.Add<LayerOpacityModule>();
            var dropdown = opacity.GeneratedNode.Q<DropdownField>();
            // The first choice targets the first layer, as the opacity asserts below confirm.
            dropdown.value = dropdown.choices[0];
            Nodes.In(opacity, "Opacity").Value.Value = 0.25f;
            Harness.Frames(1);
            Assert.Equal(0.25f, first.currentOpacity.Value);
            Assert.Equal(0f, second.currentOpacity.Value); // a new layer starts transparent

            // Layer In/Out: a texture on In becomes the chosen layer's content
            var inOut = Nodes.Add<LayerInOutModule>();
            var inOutLayers = inOut.GeneratedNode.Q<DropdownField>();
            inOutLayers.value = inOutLayers.choices[0];
            Nodes.In(inOut, "RenderTexture Input").Value.Value = new RenderTexture(8, 8, 0);
            // Checked with no frame in between, so the content changes as soon as the input value
            // is set.
            Assert.IsType<Content.CustomContentData>(first.CurrentContent);

            var select = Nodes.Add<LayerSelectModule>();
            var position = Nodes.Add<LayerPositionModule>();
            // Layer Select drives Position through its Layer port; index 1 picks the second layer,
            // so only that layer's X changes.
            Nodes.Connect(select, "Layer", position, "Layer");
            Nodes.In(select, "Index").Value.Value = 1;
            Nodes.In(position, "Position X").Value.Value = 120f;
            Harness.Frames(1);
            Assert.Equal(120f, second.currentCanvasPos.Value.x);
            Assert.Equal(0f, first.currentCanvasPos.Value.x);

            // Layer Seek: a position waits, while the clip plays on, for a click on the Seek Trigger; with Cont. on,
            // a position seeks at once
            var seek = Nodes.Add<LayerSeekModule>();
            Nodes.Connect(select, "Layer", seek, "Layer");
            var trigger = seek.GeneratedNode.Query<Button>().ToList().Single(b => b.text == "Trigger");
            // Lets the clip play on, clicks Trigger, then checks that playback sits at the target
            // or at most 0.03 past it, about one frame of the 30 fps clip.
            void SeekAfterAWhile(float target)
            {
                Harness.Frames(10); // longer than the node's playback poll
                Nodes.Click(trigger);
                Harness.Frames(1);
                Assert.InRange(second.ContentPlayer.GetPlaybackPosition(), target, target + 0.03f);
            }
            Nodes.In(seek, "Position").Value.Value = 0.6f;
            SeekAfterAWhile(0.6f);
            // Typing into the node's FloatField sets the Pos value without using the Position
            // port, and the newline commits it.
            Nodes.Click(seek.GeneratedNode.Q<FloatField>().Q("unity-text-input")); // the node's Pos field
            UIElementsInput.Type(trigger.panel, "0.25\n");
            SeekAfterAWhile(0.25f);
            // With continuous seek on, the next Position value seeks at once, without a trigger
            // click.
            Nodes.Click(seek.GeneratedNode.Q<SynapseToggle>("continuous-seek-toggle"));
            Nodes.In(seek, "Position").Value.Value = 0.8f;
            Harness.Frames(1);
            Assert.InRange(second.ContentPlayer.GetPlaybackPosition(), 0.8f, 0.83f);
        }
    }
}

namespace SymeVex.Tests
{
    /// <summary>J18: OSC nodes on the ports of the program's OSC settings, MIDI bytes to and from devices, Ableton
    /// Link.</summary>
    public class OscMidiNodeTests : OwnConfigFolder
    {
        [Fact]
        public void OscOutNodeSendsToTheSettingsPortAndOscInNodeFollowsAMessage()
        {
            // Both ports are chosen and written into the settings before Harness.Start, so the
            // program's OSC setup uses them.
            int inPort = FreeUdpPort(), outPort = FreeUdpPort();
            var settings = Serialize.SystemSettings.Values;
            settings.oscInputEnabled = settings.oscOutputEnabled = true;
            settings.oscInputPort = inPort;
            settings.oscOutputPort = outPort;
            settings.oscOutputAddress = "127.0.0.1";
            Harness.Start();
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, outPort));
            // A five-second receive timeout makes a missing packet fail the test instead of
            // blocking it.
            listener.Client.ReceiveTimeout = 5000;

            var value = Nodes.Add<FloatModule>();
            var send = Nodes.Add<OSCFloatOutputModule>();
            send.currentOSCAddress.Value = "/fader";
            Nodes.Connect(value, "Out", send, "In");
            value.currentValue.Value = 0.75f;
            var remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] sent = listener.Receive(ref remote); // the edge's first value, 0
            // OSC pads each string with zeros to a multiple of four bytes: "/fader" is 6 bytes
            // plus 2 zeros, and the type tag ",f" takes 2 zeros, which makes 12 bytes before the
            // argument.
            Assert.Equal("/fader\0\0,f\0\0", Encoding.ASCII.GetString(sent, 0, 12));
            // The second datagram is the one sent after the value change; only its four argument
            // bytes, after the 12-byte header, are checked.
            sent = listener.Receive(ref remote);
            Assert.Equal(new byte[] { 0x3F, 0x40, 0, 0 }, sent[12..16]);

            var receive = Nodes.Add<OSCFloatInputModule>();
            receive.currentOSCAddress.Value = "/x";
            using (var sender = new UdpClient())
            {
                // The packet is built by hand in the same layout, a padded address, a padded ",f"
                // tag and four argument bytes, and is sent to the input port from the settings.
                byte[] packet = Encoding.ASCII.GetBytes("/x\0\0,f\0\0").Concat(new byte[] { 0x3E, 0x80, 0, 0 }).ToArray();
                sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, inPort));
            }
            // The pattern matches only a boxed float equal to 0.25f, and Until runs frames until
            // it does.
            Harness.Until(() => Nodes.Out(receive, "Float Output").Value.Value is 0.25f);
        }

        [Fact]
        public void AbletonLinkNodeSetsTheSessionTempoAndFollowsItsBeat()
        {
            Harness.Start();
            var link = Nodes.Add<AbletonLinkModule>();
            Nodes.In(link, "Set Tempo").Value.Value = 150f;
            // Reset Beat fires after the tempo is set, so after one frame the Beat output must
            // start near zero, between 0 and 0.5.
            Nodes.In(link, "Reset Beat").FireEvent();
            Harness.Frames(1);
            Assert.Equal(150f, Nodes.Out(link, "Tempo").Value.Value);
            float start = (float)Nodes.Out(link, "Beat").Value.Value;
            Assert.InRange(start, 0f, 0.5f);
            // The beat must then move on by more than 0.1 within the limit of 2000 passed to
            // Until.
            Harness.Until(() => (float)Nodes.Out(link, "Beat").Value.Value > start + 0.1f, 2000);
        }

        [Fact]
        public void MidiNodesSendTheirBytesToTheChosenDeviceAndNoteInFollowsItsNote()
        {
            MidiOut.Ports.Add("Pads");
            MidiIn.Ports.Add("Keys");
            try
            {
                Harness.Start();
                var note = Nodes.Load<MidiOutputModule>("midi_output", new MidiOutputModule.MidiOutputModuleData
                {
                    moduleID = "midi_output", deviceName = "Pads", channel = 2, number = 60, messageType = MidiOutputMessageType.NoteOn
                });
                var bend = Nodes.Load<MidiOutputModule>("midi_output", new MidiOutputModule.MidiOutputModuleData
                {
                    moduleID = "midi_output", deviceName = "Pads", channel = 15, messageType = MidiOutputMessageType.PitchBend
                });
                var sysEx = Nodes.Add<SysExOutputModule>();
                sysEx.currentDeviceName.Value = "Pads";
                sysEx.currentSysExHex.Value = "F0 7E 7F 06 01 F7";
                // Sent is cleared under the same lock used to read it, leaving only the three
                // messages this test triggers.
                lock (MidiOut.Sent) MidiOut.Sent.Clear();
                Nodes.In(note, "Val").Value.Value = 1f;
                Nodes.In(bend, "Val").Value.Value = 0.5f;
                Nodes.In(sysEx, "Trig").FireEvent();
                // Messages must appear in the order they were triggered: note, pitch bend, then
                // SysEx, each prefixed with the port name; BitConverter writes the bytes as
                // hyphen-joined hex.
                lock (MidiOut.Sent)
                    Assert.Equal(new[] { "Pads 92-3C-7F", "Pads EF-00-40", "Pads F0-7E-7F-06-01-F7" },
                        MidiOut.Sent.Select(m => m.Port + " " + BitConverter.ToString(m.Bytes)));

                var noteIn = Nodes.Add<MidiNoteInModule>();
                noteIn.currentChannel.Value = 1;
                noteIn.currentNumber.Value = 40;
                // Three messages arrive on Keys, but the asserted velocity, 100/127, comes from
                // the first one, so neither later message may change it.
                MidiIn.Receive("Keys", 0x91, 40, 100);
                MidiIn.Receive("Keys", 0x91, 41, 20);
                MidiIn.Receive("Keys", 0x90, 40, 20);
                Harness.Frames(2);
                Assert.Equal(100f / 127f, (float)Nodes.Out(noteIn, "Velocity").Value.Value, 5);
            }
            finally
            {
                MidiOut.Ports.Remove("Pads");
                MidiIn.Ports.Remove("Keys");
            }
        }
    }
}

namespace SymeVex.Tests
{
    /// <summary>J26, J27: source and output nodes, text rendering fonts.</summary>
    public class SourceTextNodeTests
    {
        [Fact]
        public void ContentPlayerNodePlaysAFileIntoItsTextureAndMasterResolutionReadsTheOutput()
        {
            Harness.Start();
            // A 4×2 image filled with opaque red is written as a PNG, so both its size and its
            // pixels can be checked on the node's outputs.
            string png = Path.Combine(Directory.CreateTempSubdirectory("media-").FullName, "red.png");
            var image = new Texture2D(4, 2);
            image.SetPixels32(Enumerable.Repeat(new Color32(255, 0, 0, 255), 8).ToArray());
            File.WriteAllBytes(png, image.EncodeToPNG());

            var player = Nodes.Add<ContentPlayerModule>();
            Nodes.In(player, "Media Path").Value.Value = png;
            // Until waits for the load; the constant pattern matches only a boxed int 4, not a
            // float.
            Harness.Until(() => Nodes.Out(player, "Resolution X").Value.Value is 4);
            Assert.Equal(2, Nodes.Out(player, "Resolution Y").Value.Value);
            var texture = (RenderTexture)Nodes.Out(player, "Render Texture").Value.Value;
            // Making the output the active render texture lets ReadPixels copy it back for the
            // per-pixel check.
            RenderTexture.active = texture;
            var read = new Texture2D(texture.width, texture.height);
            read.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            Assert.All(read.GetPixels32(), p => Assert.Equal(new Color32(255, 0, 0, 255), p));

            // a bare file name is found in the library's image folder
            string name = "tall-" + Guid.NewGuid().ToString("N") + ".png";
            // A unique name avoids clashing with other files in the shared image folder, and only
            // the name, not the path, is given to the node.
            File.WriteAllBytes(Path.Combine(SymeVex.Content.ContentPathManager.imageFolder, name), new Texture2D(2, 6).EncodeToPNG());
            Nodes.In(player, "Media Path").Value.Value = name;
            Harness.Until(() => Nodes.Out(player, "Resolution X").Value.Value is 2);
            Assert.Equal(6, Nodes.Out(player, "Resolution Y").Value.Value);

            // an H.264 clip plays through the engine's video player, which reports its frame size
            string mp4 = Path.Combine(Path.GetDirectoryName(png), "clip.mp4");
            using (var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", $"-v error -f lavfi -i testsrc=size=64x48:rate=30 -t 1 -pix_fmt yuv420p -c:v libx264 \"{mp4}\""))
                ffmpeg.WaitForExit();
            Nodes.In(player, "Media Path").Value.Value = mp4;
            Harness.Until(() => Nodes.Out(player, "Resolution X").Value.Value is 64);
            Assert.Equal(48, Nodes.Out(player, "Resolution Y").Value.Value);

            var resolution = Nodes.Add<MasterResolutionModule>();
            // With nothing connected, the master resolution node reports 1920×1080.
            Assert.Equal(1920, Nodes.Out(resolution, "Resolution X").Value.Value);
            Assert.Equal(1080, Nodes.Out(resolution, "Resolution Y").Value.Value);
        }
    }
}

namespace SymeVex.Tests
{
    /// <summary>J27: fonts for the text rendering nodes.</summary>
    public class TextRenderFontTests : OwnConfigFolder
    {
        [Fact]
        public void AFontFileInTheFontsFolderIsListedAndUsedByTextRender()
        {
            StartInDemo();
            var render = Nodes.Add<AppTextRenderModule>();
            // The font choice is read through the node's control endpoint with id "fontname",
            // whose options list the known fonts.
            var font = (OptionsEndpoint)render.GetControlEndpoints().Single(e => e.Id == "fontname");
            // A random face name makes sure the option cannot already exist before the copy.
            string face = "Face" + Guid.NewGuid().ToString("N");
            Assert.DoesNotContain(font.GetOptions(), o => o.Value == face);
            // Any TrueType file under the system font folder will do; it is copied into the
            // program's fonts folder under the new name.
            string system = Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories).First();
            File.Copy(system, Path.Combine(Content.ContentPathManager.fontsFolder, face + ".ttf"));
            // The new file is only listed after Refresh Fonts is clicked.
            Nodes.Click(render.GeneratedNode.Query<Button>().ToList().Single(b => b.text == "Refresh Fonts"));

            Assert.Contains(font.GetOptions(), o => o.Value == face);
            // Installed OS families stay in the list next to the file-based font.
            Assert.Contains(font.GetOptions(), o => o.Value == Font.GetOSInstalledFontNames()[0]);
            font.Value = face;
            render.text.Value = "Hello";
            Harness.Frames(2);
            // a font made from a file populates its atlas from that file; an installed family from the OS
            Assert.Equal(TMPro.AtlasPopulationMode.Dynamic, render.GetComponentInChildren<TMPro.TMP_Text>(true).font.atlasPopulationMode);
        }
    }
}

namespace SymeVex.Tests
{
    /// <summary>J29: group presets, the web nodes' plug-in licence, sticky notes and the placeholder of a node type the
    /// program lacks.</summary>
    public class GroupPresetNoteMissingTests : OwnConfigFolder
    {
        /// <summary>
        /// Serializes the active project, lets the caller rewrite the JSON text, then loads the
        /// result, waits for the load and returns the new project.
        /// </summary>
        static NodeProject SaveAndLoad(Func<string, string> edit)
        {
            var serializer = EdgeManager.instance.NodeProjectSerializer;
            string json = edit(JsonUtility.ToJson(serializer.SerializeProject(EdgeManager.instance.ProjectManager.ActiveProject)));
            var loading = serializer.LoadProject(JsonUtility.FromJson<NodeProjectInformation>(json)).GetAwaiter();
            Harness.Until(() => loading.IsCompleted);
            return loading.GetResult();
        }

        [Fact]
        public void GroupSavedAsPresetPlacesACopyOfItsInnerGraph()
        {
            StartInDemo();
            var value = Nodes.Add<FloatModule>();
            var abs = Nodes.Add<AbsModule>();
            Nodes.Connect(value, "Out", abs, "A");
            // A random suffix gives each run its own preset name, so a preset file left over from
            // an earlier run is never reused.
            var grouping = GroupSelectionCommand.ExecuteFor(new List<Module> { abs }, "Fold Back " + Guid.NewGuid().ToString("N")).GetAwaiter();
            Harness.Until(() => grouping.IsCompleted);
            var group = grouping.GetResult().Group;

            Nodes.Click(group.GeneratedNode.Query<Button>().ToList().Single(b => b.text == "..."));
            // "Save as Preset" is picked from the menu that the "..." button opened, found by name
            // in the root panel.
            UIElementsInput.Click(Root.panel.visualTree.Q("Save as Preset"));
            // The preset's library id is built from the group name, lower-cased and with spaces as
            // underscores: "Fold Back abc" becomes "preset.presets.fold_back_abc".
            var preset = NodeLibrary.GetNodeInfoByID("preset.presets." + group.groupName.Value.ToLowerInvariant().Replace(' ', '_'));
            Assert.True(File.Exists(preset.PresetFilePath));

            var project = EdgeManager.instance.ProjectManager.ActiveProject;
            // Placing a preset returns null and the group arrives later, so Until waits for a
            // second group whose child project holds both inner modules.
            Assert.Null(ModuleFactory.instance.CreateModuleFromNodeInfo(preset, new Vector2(0, 300)));
            Harness.Until(() => project.modules.OfType<GroupModule>().Count() == 2
                && project.modules.OfType<GroupModule>().Last().GetChildProject()?.modules.Count == 2);
            var placed = project.modules.OfType<GroupModule>().Last().GetChildProject();
            Assert.Equal(new[] { "AbsModule", "GroupInputModule" }, placed.modules.Select(m => m.GetType().Name).OrderBy(n => n));
            Assert.Single(placed.connections);
        }

        [Fact]
        public void WebNodeWithoutItsPluginLicenceOffersThePurchaseAndIsRemoved()
        {
            StartInDemo();
            var web = Nodes.Add<WebViewModule>();
            var project = EdgeManager.instance.ProjectManager.ActiveProject;
            // The licence prompt is detected by its No button appearing, and answering No must
            // remove the node from the project.
            Harness.Until(() => ButtonNamed("No") != null);
            Assert.Contains("requires the Web Modules plugin", DialogText());
            Answer("No");
            Harness.Until(() => !project.modules.Contains(web));
        }

        [Fact]
        public void UnknownNodeLoadsAsAPlaceholderThatPassesValuesAndKeepsItsDataAndStickyNoteKeepsItsText()
        {
            Harness.Start();
            var note = Nodes.Add<StickyNoteModule>();
            note.text.Value = "fog at the drop";
            note.colorIndex.Value = 3;
            var source = Nodes.Add<FloatModule>();
            var abs = Nodes.Add<AbsModule>();
            var sink = Nodes.Add<FloatModule>();
            Nodes.Connect(source, "Out", abs, "A");
            Nodes.Connect(abs, "Result", sink, "In");
            source.currentValue.Value = 7;
            Harness.Frames(1);

            // The module data is itself a JSON string inside the project JSON, so its quotes
            // appear escaped; swapping the abs id for an unknown one makes the loader meet a node
            // type it has no class for.
            var loaded = SaveAndLoad(json => json.Replace("\\\"moduleID\\\":\\\"abs\\\"", "\\\"moduleID\\\":\\\"retired_node\\\""));
            var loadedNote = loaded.modules.OfType<StickyNoteModule>().Single();
            // The note's text and color index must survive the round trip unchanged.
            Assert.Equal(("fog at the drop", 3), (loadedNote.text.Value, loadedNote.colorIndex.Value));
            var placeholder = loaded.modules.OfType<MissingNodeModule>().Single();
            Assert.Equal("retired_node", placeholder.OriginalModuleID);
            // Both edges that ran through the former abs node are kept on the placeholder.
            Assert.Equal(2, loaded.connections.Count);
            var from = loaded.connections.Single(c => c.ToPort.GetModule() == placeholder).FromPort.GetModule() as FloatModule;
            var to = loaded.connections.Single(c => c.FromPort.GetModule() == placeholder).ToPort.GetModule();
            // An abs node would turn −3 into 3, so the sink receiving −3 shows that the
            // placeholder passes the value through unchanged.
            from.currentValue.Value = -3;
            Harness.Frames(1);
            Assert.Equal(-3f, Nodes.In(to, "In").Value.Value);

            var resaved = JsonUtility.ToJson(EdgeManager.instance.NodeProjectSerializer.SerializeProject(loaded));
            // Saving again keeps the unknown id and the original module data, including valueA
            // 7.0, the value the abs input held before the first save.
            Assert.Contains("\\\"moduleID\\\":\\\"retired_node\\\"", resaved);
            Assert.Contains("\\\"valueA\\\":7.0", resaved);
        }
    }
}

namespace SymeVex.Tests
{
    /// <summary>J29: node plug-ins loaded from the plug-ins folder at the start.</summary>
    public class PluginLoaderTests
    {
        /// <summary>A plug-in assembly with one node: a subclass of Abs under its own category and id.</summary>
        static void WritePlugin(string file)
        {
            // Builds a saveable assembly in memory that defines EchoNode as a public subclass of
            // AbsModule.
            var assembly = new System.Reflection.Emit.PersistedAssemblyBuilder(new System.Reflection.AssemblyName("EchoPlugin"), typeof(object).Assembly);
            var type = assembly.DefineDynamicModule("EchoPlugin").DefineType("EchoPlugin.EchoNode",
                System.Reflection.TypeAttributes.Public | System.Reflection.TypeAttributes.Class, typeof(AbsModule));
            var ctor = typeof(NodeCategoryAttribute).GetConstructors().Single();
            // Every NodeCategoryAttribute constructor parameter starts at its default, then the
            // first, second and fifth are set to "Plugins", "Echo" and "plugin_echo"; the test
            // later finds the node under category Plugins with id plugin_echo.
            var args = ctor.GetParameters().Select(p => p.DefaultValue).ToArray();
            (args[0], args[1], args[4]) = ("Plugins", "Echo", "plugin_echo");
            type.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(ctor, args));
            // A public parameterless constructor lets the factory create the emitted type.
            type.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
            type.CreateType();
            assembly.Save(file);
        }

        [Fact]
        public void PluginNodesRegisterAtTheStartAndABadPluginIsReported()
        {
            // Both files are written before Harness.Start, because plugins are read at the start.
            Directory.CreateDirectory(Content.ContentPathManager.pluginsFolder);
            string plugin = Path.Combine(Content.ContentPathManager.pluginsFolder, "EchoPlugin.dll");
            string broken = Path.Combine(Content.ContentPathManager.pluginsFolder, "Broken.dll");
            WritePlugin(plugin);
            File.WriteAllText(broken, "not an assembly");
            // Errors are captured before the start, since the broken file is reported while
            // plugins load.
            var errors = Nodes.Errors();
            try
            {
                Harness.Start();
                Assert.Contains(errors, e => e.StartsWith("[PluginLoader] Failed to load") && e.Contains("Broken.dll"));
                Assert.Contains(NodeLibrary.Categories["Plugins"], n => n.ID == "plugin_echo");
                // The plugin node is created from its id alone, with no saved data.
                var echo = ModuleFactory.instance.CreateModuleFromID("plugin_echo", Vector2.zero, null);
                Assert.Equal("EchoNode", echo.GetType().Name);
                // As an Abs subclass, EchoNode keeps Abs's A and Result ports and turns −2 into 2.
                Nodes.In(echo, "A").Value.Value = -2f;
                Harness.Frames(1);
                Assert.Equal(2f, Nodes.Out(echo, "Result").Value.Value);
            }
            finally
            {
                // The files are removed even when an assert fails, so later starts don't load
                // them.
                File.Delete(plugin);
                File.Delete(broken);
            }
        }
    }
}
