/*
 * Tests drive the node editor through its own UI and singletons. Each test calls Start to run the
 * harness and widen the editor window, then places modules through ModuleFactory. It feeds pointer
 * and key input through UIElementsInput and Input and advances time with Harness.Frames or
 * Harness.Until. Results are read back from the active project as sorted type names (Kinds) and
 * edge strings (Edges). Tests share EdgeManager, SelectionManager and the active project. Any
 * save, load, export, import or share call must be preceded by queuing the chosen path in
 * FileBrowser.NextAnswers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crosstales.FB;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SymeVex.Tests
{
    /// <summary>The node editor's jobs (J05-J11), driven through its own UI and classes from the start.</summary>
    public class NodeEditorTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) keeps each test's directory apart from
        /// every other run's. Saved graphs, exported groups and shared custom nodes are written
        /// here.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "symevex-editor-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty directory.
        /// </summary>
        public NodeEditorTests() => Directory.CreateDirectory(dir);

        /// <summary>
        /// The recursive delete takes every file a test wrote into the directory. The custom node
        /// definition is not inside it, so that test deletes its file separately.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Active is looked up on every access. After entering a group or loading a file it is the
        /// new active project, so tests that need the outer graph keep it in a local such as root.
        /// </summary>
        static EdgeManager Edge => EdgeManager.instance;
        static NodeProject Active => Edge.ProjectManager.ActiveProject;

        /// <summary>The start, with the editor window opened wide enough to hold the nodes a test places.</summary>
        static void Start()
        {
            Harness.Start();
            // One frame lets the width and height below take effect before any worldBound is read.
            Harness.Frames(2); // the scene's other windows open in the first frames
            Edge.Content.window.parent.BringToFront(); // above them, as a click on it would
            // The size leaves room for nodes placed up to x 800 and y 600 and for the box drag to
            // canvas (900, 700).
            Edge.Content.window.style.width = 1400;
            Edge.Content.window.style.height = 900;
            Harness.Frames(1);
        }

        /// <summary>
        /// Place does not advance a frame. Tests that then read port or header geometry run
        /// Harness.Frames(1) first, while tests that only call CreateConnectionPublic need no
        /// layout.
        /// </summary>
        static T Place<T>(float x, float y) where T : Module
        {
            var module = ModuleFactory.instance.CreateModule<T>();
            module.GeneratedNode.SetPosition(new Vector2(x, y));
            return module;
        }

        /// <summary>
        /// The index follows GetOutputPorts and GetInputPorts order. For AddFloatModule, In(add, 0)
        /// is the port Edges shows as A.
        /// </summary>
        static Port Out(Module m, int i = 0) => m.GeneratedNode.GetOutputPorts()[i];
        static Port In(Module m, int i = 0) => m.GeneratedNode.GetInputPorts()[i];
        /// <summary>
        /// This adds only the pannable area's on-screen origin; pan and zoom are not applied. After
        /// a 150 px pan to the right, a click at Canvas(300, 200) lands at canvas position (150,
        /// 200).
        /// </summary>
        static Vector2 Canvas(float x, float y) => Edge.PannableArea.worldBound.position + new Vector2(x, y);
        static IPanel Panel => Edge.PannableArea.panel;

        /// <summary>
        /// The halfway move gives the manipulators a move event between press and release, not only
        /// the final jump. Button 0 is left, 1 right and 2 middle, the button the tests use to pan.
        /// </summary>
        static void Drag(Vector2 from, Vector2 to, int button = 0)
        {
            UIElementsInput.PointerMove(Panel, from);
            UIElementsInput.PointerDown(Panel, from, button);
            UIElementsInput.PointerMove(Panel, (from + to) / 2);
            UIElementsInput.PointerMove(Panel, to);
            UIElementsInput.PointerUp(Panel, to, button);
            Harness.Frames(1);
        }

        /// <summary>
        /// This takes the first button in the editor window whose text matches, such as "⌂", "←",
        /// "↑ Up", "Auto Layout" or "Import Group".
        /// </summary>
        static Button TopBarButton(string text) => Edge.Content.window.Query<Button>().ToList().First(b => b.text == text);

        /// <summary>Edges of the active project as "FromType.port>ToType.port".</summary>
        static string[] Edges() => Active.connections
            .Select(c => $"{Owner(c.FromPort)}.{c.FromPort.PortID}>{Owner(c.ToPort)}.{c.ToPort.PortID}").OrderBy(s => s).ToArray();

        /// <summary>
        /// The owner is the behaviour type of the node holding the port. Sorting the edge strings
        /// in Edges makes the comparisons independent of connection order.
        /// </summary>
        static string Owner(Port port) => port.GetFirstAncestorOfType<Node>().Behaviour.GetType().Name;

        /// <summary>
        /// The Where(m =&gt; m) filter keeps only entries whose implicit bool test passes, then the
        /// type names are sorted alphabetically.
        /// </summary>
        static string[] Kinds() => Active.modules.Where(m => m).Select(m => m.GetType().Name).OrderBy(s => s).ToArray();

        static void ChooseInCreator(string search)
        {
            // This fails at once if the right-click or dropped cable opened no creator, instead of
            // polling a null creator.
            Assert.NotNull(Edge.nodeCreator);
            // the creator focuses its search field once it is drawn
            Harness.Until(() => Panel.focusController.focusedElement is VisualElement e && Edge.nodeCreator.Contains(e));
            // The text goes to whatever holds focus, which the wait above ensures is inside the
            // creator.
            UIElementsInput.Type(Panel, search);
            Harness.Frames(1);
            // Return accepts the creator's current choice; in these tests "add" yields an
            // AddFloatModule.
            UIElementsInput.Key(Panel, KeyCode.Return);
            Harness.Frames(1);
        }

        [Fact]
        public void RightClickOpensCreatorAndNodeAppearsWhereAsked()
        {
            Start();
            // A middle-button drag of 150 px in x pans the view before the right-click.
            Drag(Canvas(200, 150), Canvas(350, 150), 2); // pan the view first, so canvas and screen differ
            UIElementsInput.Click(Panel, Canvas(300, 200), 1);
            Harness.Frames(1);
            ChooseInCreator("add");

            var add = Assert.IsType<AddFloatModule>(Assert.Single(Active.modules));
            // The position is the click offset minus the pan: (300 − 150, 200 − 0) = (150, 200).
            Assert.Equal(new Vector2(150, 200), add.GeneratedNode.GetPosition());
            // Choosing an entry closes the creator, so the reference is cleared.
            Assert.Null(Edge.nodeCreator);
        }

        [Fact]
        public void DraggedCableCarriesValuesAndWrongTypeIsRefused()
        {
            Start();
            var number = Place<FloatModule>(20, 20);
            var text = Place<StringModule>(20, 400);
            var add = Place<AddFloatModule>(500, 100);
            Harness.Frames(1);

            Drag(Out(number).worldBound.center, In(add, 0).worldBound.center);
            // A string output dropped on a float input is refused, so only the first edge is
            // listed.
            Drag(Out(text).worldBound.center, In(add, 1).worldBound.center);
            Assert.Equal(new[] { "FloatModule.Out>AddFloatModule.A" }, Edges());

            // an int output is converted for a float input
            var whole = Place<IntModule>(20, 600);
            Harness.Frames(1);
            Drag(Out(whole).worldBound.center, In(add, 1).worldBound.center);
            number.currentValue.Value = 3.5f;
            whole.currentValue.Value = 1;
            // Values propagate without a frame passing: 3.5 + 1 = 4.5 on the Add output.
            // Value.Value is unboxed with a cast.
            Assert.Equal(4.5f, (float)Out(add).Value.Value);

            // a click on the cable's middle mutes it: values stop until it is clicked again
            var middle = (Out(number).worldBound.center + In(add, 0).worldBound.center) / 2;
            // The midpoint of the two port centres lies on the cable, so this click lands on it.
            UIElementsInput.Click(Panel, middle);
            number.currentValue.Value = 9f;
            // While the cable is muted, input A keeps 3.5 although the source is now 9.
            Assert.Equal(3.5f, add.currentValueA.Value);
            UIElementsInput.Click(Panel, middle);
            // Unmuting forwards the source's current value at once.
            Assert.Equal(9f, add.currentValueA.Value);
        }

        [Fact]
        public void CycleIsRefusedAndSingleInputIsReplaced()
        {
            Start();
            var first = Place<AddFloatModule>(20, 20);
            var second = Place<AddFloatModule>(400, 20);
            Assert.True(Edge.CreateConnectionPublic(Out(first), In(second)));
            // Output of second into input of first would close a loop, so the call returns false
            // and adds nothing.
            Assert.False(Edge.CreateConnectionPublic(Out(second), In(first)));

            Assert.Single(Active.connections);

            // a texture input takes one cable: a second one replaces the first
            var source1 = Place<TextureOpacityModule>(20, 300);
            var source2 = Place<TextureOpacityModule>(20, 500);
            var sink = Place<TextureOpacityModule>(400, 400);
            Assert.True(Edge.CreateConnectionPublic(Out(source1), In(sink)));
            Assert.True(Edge.CreateConnectionPublic(Out(source2), In(sink)));
            // Only one cable remains on the sink input, and it comes from source2.
            Assert.Same(Out(source2), Assert.Single(In(sink).Connections).FromPort);
        }

        [Fact]
        public void CableDroppedOnEmptyCanvasCreatesConnectedNode()
        {
            Start();
            var number = Place<FloatModule>(20, 20);
            Harness.Frames(1);

            Drag(Out(number).worldBound.center, Canvas(500, 500));
            ChooseInCreator("add");
            // Add has two float inputs: the picker asks which one takes the cable
            UIElementsInput.Click(Edge.PannableArea.Q<PortPickerMenu>().Query<Button>().First());
            Harness.Frames(1);

            Assert.Equal(new[] { "AddFloatModule", "FloatModule" }, Kinds());
            Assert.Equal(new[] { "FloatModule.Out>AddFloatModule.A" }, Edges());
        }

        [Fact]
        public void SelectMoveBoxSelectDeletePanZoomAndDiveIntoGroup()
        {
            Start();
            var first = Place<FloatModule>(20, 20);
            var second = Place<FloatModule>(20, 300);
            var add = Place<AddFloatModule>(400, 100);
            Harness.Frames(1);
            var selection = SelectionManager.instance;

            // click a header: selected; drag it: moved by the pointer's travel
            var header = first.GeneratedNode.Q(className: "node-header").worldBound.center;
            // The header starts at (20, 20) and moves by the drag: (20 + 50, 20 + 30) = (70, 50).
            // The same press also selects the node.
            Drag(header, header + new Vector2(50, 30));
            Assert.Equal(new[] { first }, selection.GetSelectedNodes());
            Assert.Equal(new Vector2(70, 50), first.GeneratedNode.GetPosition());

            // a box from empty canvas takes what it covers
            Drag(Canvas(5, 250), Canvas(900, 700));
            Assert.Equal(new[] { second }, selection.GetSelectedNodes());

            // Ctrl+A over the editor, then Delete on one node
            UIElementsInput.PointerMove(Panel, Canvas(5, 5));
            Input.StandInPress(KeyCode.LeftControl, KeyCode.A);
            Harness.Frames(2);
            Assert.Equal(3, selection.GetSelectedNodes().Count());
            // Select replaces the selection, so Delete removes only second and leaves the other
            // two.
            selection.Select(second);
            Input.StandInPress(KeyCode.Delete);
            Harness.Frames(2);
            Assert.Equal(new[] { "AddFloatModule", "FloatModule" }, Kinds());

            // middle-drag pans, the wheel zooms, ⌂ resets, an arrow goes to the nearest node that way
            var view = Edge.panZoomManipulator;
            Drag(Canvas(5, 5), Canvas(105, 55), 2);
            // Nothing panned earlier in this test, so the offset equals the drag distance: (105 −
            // 5, 55 − 5) = (100, 50).
            Assert.Equal(new Vector2(100, 50), view.GetPanOffset());
            UIElementsInput.Wheel(Panel, Canvas(200, 200), new Vector2(0, -3));
            // A negative wheel y zooms in; twenty frames pass before the scale is read.
            Harness.Frames(20);
            Assert.True(view.GetZoomScale() > 1f);
            UIElementsInput.Click(TopBarButton("⌂"));
            Assert.Equal((Vector2.zero, 1f), (view.GetPanOffset(), view.GetZoomScale()));
            UIElementsInput.Click(TopBarButton("←"));
            Assert.Equal(new NodeBehaviour[] { add }, selection.GetSelectedNodes());
            var before = view.GetPanOffset();
            UIElementsInput.Click(Panel, Edge.Minimap.worldBound.center); // the minimap moves the view
            Assert.NotEqual(before, view.GetPanOffset());
            // a drag on the minimap keeps moving the view after the pointer passes its edge
            var map = Edge.Minimap.worldBound;
            UIElementsInput.PointerDown(Panel, map.center);
            // The first move past the edge starts the drag; the offset is sampled here and then
            // must change on the next move further outside.
            UIElementsInput.PointerMove(Panel, new Vector2(map.xMin - 20, map.center.y));
            before = view.GetPanOffset();
            UIElementsInput.PointerMove(Panel, new Vector2(map.xMin - 60, map.center.y));
            UIElementsInput.PointerUp(Panel, new Vector2(map.xMin - 60, map.center.y));
            Assert.NotEqual(before, view.GetPanOffset());

            // a group is entered and left again with "↑ Up"
            var grouping = GroupSelectionCommand.ExecuteFor(new List<Module> { add }).GetAwaiter();
            Harness.Until(() => grouping.IsCompleted);
            var root = Active;
            Active.modules.OfType<GroupModule>().Single().EnterGroup();
            Harness.Frames(1);
            // Entering makes the child project active, with the outer graph as its parent.
            Assert.Same(root, Active.parentProject);
            Assert.Contains(typeof(AddFloatModule), Active.modules.Select(m => m.GetType()));
            UIElementsInput.Click(TopBarButton("↑ Up"));
            Assert.Same(root, Active);
        }

        [Fact]
        public void SelectAllAndDeleteInsideAGroupLeaveTheOuterGraph()
        {
            Start();
            Place<FloatModule>(20, 20);
            var add = Place<AddFloatModule>(400, 100);
            var grouping = GroupSelectionCommand.ExecuteFor(new List<Module> { add }).GetAwaiter();
            Harness.Until(() => grouping.IsCompleted);
            var root = Active;
            root.modules.OfType<GroupModule>().Single().EnterGroup();
            Harness.Frames(1);

            // A click on empty canvas clears the selection, so Ctrl+A below starts from nothing.
            UIElementsInput.Click(Panel, Canvas(5, 5)); // an empty spot: nothing selected
            Input.StandInPress(KeyCode.LeftControl, KeyCode.A);
            Harness.Frames(2);
            Input.StandInPress(KeyCode.Delete);
            Harness.Frames(2);
            // Inside the group, select-all and delete touch only the group's contents; the outer
            // float node and the group itself stay.
            Assert.Equal(new[] { "FloatModule", "GroupModule" }, root.modules.Where(m => m).Select(m => m.GetType().Name).OrderBy(s => s));
        }

        [Fact]
        public void DeletionIsUndoneAndRedone()
        {
            Start();
            var number = Place<FloatModule>(20, 20);
            var add = Place<AddFloatModule>(400, 100);
            Edge.CreateConnectionPublic(Out(number), In(add));
            number.currentValue.Value = 2f;
            // Forty frames pass before deleting so the history holds the connected state with
            // value 2.
            Harness.Frames(40); // the history settles on this state

            SelectionManager.instance.Select(number);
            SelectionManager.instance.DeleteSelected();
            Harness.Frames(40);
            Assert.Equal(new[] { "AddFloatModule" }, Kinds());

            GraphHistory.instance.Undo();
            Harness.Frames(10);
            Assert.Equal(new[] { "AddFloatModule", "FloatModule" }, Kinds());
            Assert.Equal(new[] { "FloatModule.Out>AddFloatModule.A" }, Edges());
            // Undo brings back the module, its edge and the value it had.
            Assert.Equal(2f, Active.modules.OfType<FloatModule>().Single().currentValue.Value);

            GraphHistory.instance.Redo();
            Harness.Frames(10);
            Assert.Equal(new[] { "AddFloatModule" }, Kinds());
            // Redo deletes the node again and its edge goes with it.
            Assert.Empty(Edges());
        }

        [Fact]
        public void CopyPasteAndGroupUngroupKeepEdges()
        {
            Start();
            var number = Place<FloatModule>(20, 20);
            var add = Place<AddFloatModule>(400, 20);
            var sink = Place<AddFloatModule>(800, 20);
            Edge.CreateConnectionPublic(Out(number), In(add));
            Edge.CreateConnectionPublic(Out(add), In(sink));
            Harness.Frames(1); // copy reads the laid-out positions

            // The copy holds number, add and the edge between them, but not the edge to sink.
            new CopyCommand(new List<NodeBehaviour> { number, add }).Execute();
            CommandManager.instance.Execute(new PasteCommand(new Vector2(0, 300)));
            Harness.Frames(3);
            // Three edges: the two originals plus the pasted number-to-add copy; no edge to sink
            // is pasted.
            Assert.Equal(3, Edges().Length);
            var pasted = Active.modules.OfType<FloatModule>().Single(m => m != number);
            // The pasted node lands at the original position plus the (0, 300) paste offset.
            Assert.Equal(number.GeneratedNode.GetPosition() + new Vector2(0, 300), pasted.GeneratedNode.GetPosition());
            Assert.NotEqual(number.moduleData.guidStr, pasted.moduleData.guidStr);

            // the middle node goes into a group: the values still flow through its boundary
            var grouping = GroupSelectionCommand.ExecuteFor(new List<Module> { add }).GetAwaiter();
            Harness.Until(() => grouping.IsCompleted);
            number.currentValue.Value = 5f;
            // Grouping keeps the chain, so 5 reaches sink through the group's boundary ports.
            Assert.Equal(5f, sink.currentValueA.Value);

            SelectionManager.instance.Select(Active.modules.OfType<GroupModule>().Single());
            // Ungroup acts on the selected group, hence the Select above.
            UngroupCommand.Execute();
            Harness.Until(() => !Active.modules.OfType<GroupModule>().Any());
            Harness.Frames(2);
            Assert.Contains("FloatModule.Out>AddFloatModule.A", Edges());
            // After ungrouping the add feeds sink directly again, with no boundary ports between.
            Assert.Contains("AddFloatModule.Result>AddFloatModule.A", Edges());
            number.currentValue.Value = 7f;
            Assert.Equal(7f, sink.currentValueA.Value);
        }

        [Fact]
        public void SearchJumpsToLabelledNodeAndAutoLayoutArranges()
        {
            Start();
            var number = Place<FloatModule>(700, 600);
            var labelled = Place<FloatModule>(700, 20);
            var add = Place<AddFloatModule>(20, 300);
            // The label, not the type name, is what the search below matches.
            labelled.UserLabel = "speed";
            Edge.CreateConnectionPublic(Out(number), In(add, 0));
            Edge.CreateConnectionPublic(Out(labelled), In(add, 1));
            Harness.Frames(1);

            var field = Edge.Content.window.Q<TextField>("NodeSearchField");
            UIElementsInput.Click(field);
            UIElementsInput.Type(Panel, "speed");
            UIElementsInput.Key(Panel, KeyCode.Return);
            Harness.Frames(2);
            Assert.Equal(new NodeBehaviour[] { labelled }, SelectionManager.instance.GetSelectedNodes());
            // No pan happened earlier in this test, so a non-zero offset shows the view moved to
            // the found node.
            Assert.NotEqual(Vector2.zero, Edge.panZoomManipulator.GetPanOffset());

            UIElementsInput.Click(TopBarButton("Auto Layout"));
            Harness.Frames(1);
            // sources to the left of what they feed
            Assert.True(number.GeneratedNode.GetPosition().x < add.GeneratedNode.GetPosition().x);
            Assert.True(labelled.GeneratedNode.GetPosition().x < add.GeneratedNode.GetPosition().x);
        }

        [Fact]
        public void SavedGraphLoadsBackWithModulesValuesAndEdges()
        {
            Start();
            var number = Place<FloatModule>(20, 20);
            var add = Place<AddFloatModule>(400, 100);
            number.currentValue.Value = 1.25f;
            number.UserLabel = "gain";
            Edge.CreateConnectionPublic(Out(number), In(add));
            var file = Path.Combine(dir, "graph.node");
            FileBrowser.NextAnswers.Enqueue(file);
            Edge.NodeProjectSerializer.SaveProject();
            Harness.Frames(2);

            Start(); // a new session
            FileBrowser.NextAnswers.Enqueue(file);
            Edge.NodeProjectSerializer.LoadProject();
            // The project name comes from the file name without its extension: "graph.node" gives
            // "graph".
            Harness.Until(() => Active.projectName == "graph" && Active.connections.Count == 1);

            var loaded = Active.modules.OfType<FloatModule>().Single();
            // Loading keeps the module's value, label and GUID as saved.
            Assert.Equal((1.25f, "gain", number.moduleData.guidStr), (loaded.currentValue.Value, loaded.UserLabel, loaded.moduleData.guidStr));
            Assert.Equal(new Vector2(20, 20), loaded.GeneratedNode.GetPosition());
            Assert.Equal(new[] { "FloatModule.Out>AddFloatModule.A" }, Edges());
        }

        [Fact]
        public void UnreadableGraphFileIsReportedAndNextLoadRunsOnce()
        {
            Start();
            Place<FloatModule>(20, 20);
            var good = Path.Combine(dir, "good.node");
            FileBrowser.NextAnswers.Enqueue(good);
            Edge.NodeProjectSerializer.SaveProject();
            Harness.Frames(2);
            var empty = Path.Combine(dir, "empty.node");
            var broken = Path.Combine(dir, "broken.node");
            File.WriteAllText(empty, "");
            // One file is empty and the other is malformed JSON; both must fail to load.
            File.WriteAllText(broken, "{not json");
            int projects = Edge.ProjectManager.Projects.Count;

            foreach (var file in new[] { empty, broken })
            {
                FileBrowser.NextAnswers.Enqueue(file);
                Edge.NodeProjectSerializer.LoadProject();
                Harness.Frames(5);
            }
            // A failed load adds no project.
            Assert.Equal(projects, Edge.ProjectManager.Projects.Count);

            FileBrowser.NextAnswers.Enqueue(good);
            Edge.NodeProjectSerializer.LoadProject();
            Harness.Frames(10);
            // After the failures, a good load adds exactly one project, not one per earlier
            // attempt.
            Assert.Equal(projects + 1, Edge.ProjectManager.Projects.Count);
        }

        [Fact]
        public void ExportedGroupImportsAsNewGroupWithItsInside()
        {
            Start();
            var number = Place<FloatModule>(20, 20);
            var add = Place<AddFloatModule>(400, 20);
            Edge.CreateConnectionPublic(Out(number), In(add));
            // The group is named "pair" and holds both nodes and their edge.
            var grouping = GroupSelectionCommand.ExecuteFor(new List<Module> { number, add }, "pair").GetAwaiter();
            Harness.Until(() => grouping.IsCompleted);
            var file = Path.Combine(dir, "pair.synapsegroup");
            FileBrowser.NextAnswers.Enqueue(file);
            Edge.NodeProjectSerializer.ExportGroup(Active.modules.OfType<GroupModule>().Single());
            Harness.Frames(2);

            FileBrowser.NextAnswers.Enqueue(file);
            UIElementsInput.Click(TopBarButton("Import Group"));
            // Import adds a second group beside the original, and Last is taken as the imported
            // one.
            Harness.Until(() => Active.modules.OfType<GroupModule>().Count() == 2);
            var imported = Active.modules.OfType<GroupModule>().Last();
            var inside = imported.GetChildProject();
            Assert.Equal(new[] { "AddFloatModule", "FloatModule" }, inside.modules.Select(m => m.GetType().Name).OrderBy(s => s));
            Assert.Single(inside.connections);
            // The imported inside gets new GUIDs, so it does not clash with the originals still in
            // the graph.
            Assert.DoesNotContain(inside.modules, m => m.moduleData.guidStr == number.moduleData.guidStr);
        }

        [Fact]
        public void CustomNodeIsSharedPlacedViewedReadOnlyAndFollowsItsFile()
        {
            Start();
            var number = Place<FloatModule>(20, 20);
            var add = Place<AddFloatModule>(400, 20);
            Edge.CreateConnectionPublic(Out(number), In(add));
            var grouping = GroupSelectionCommand.ExecuteFor(new List<Module> { add }, "Adder").GetAwaiter();
            Harness.Until(() => grouping.IsCompleted);
            var group = Active.modules.OfType<GroupModule>().Single();
            // The first conversion passes false; the later one passes true to write over the
            // existing definition.
            Assert.True(group.TryConvertToCustomNode(false, out _));
            var entry = CustomNodeLibrary.Find(group.DefinitionId);
            try
            {
                var shared = Path.Combine(dir, "Adder.srnode");
                FileBrowser.NextAnswers.Enqueue(shared);
                Edge.NodeProjectSerializer.ShareCustomNode(entry);
                Harness.Frames(2);
                Assert.True(File.Exists(shared));

                // Placement is awaitable; the node is read from the awaiter once it completes.
                var placing = Edge.NodeProjectSerializer.PlaceCustomNodeAsync(entry.id, new Vector2(300, 400)).GetAwaiter();
                Harness.Until(() => placing.IsCompleted);
                var placed = placing.GetResult();
                Assert.True(placed.IsCustomNode);
                Assert.Contains(placed.GetChildProject().modules, m => m is AddFloatModule);

                // inside an instance the canvas is read-only: a banner says so and no node can be added
                placed.EnterGroup();
                Harness.Frames(1);
                Assert.Contains(Edge.Content.window.Query<Label>().ToList(), l => l.text == "Viewing \"Adder\" (read-only)");
                // A right-click inside a custom node instance opens no creator.
                UIElementsInput.Click(Panel, Canvas(300, 300), 1);
                Assert.Null(Edge.nodeCreator);
                // The factory refuses to create a module while a read-only canvas is active,
                // returning null.
                Assert.Null(ModuleFactory.instance.CreateModuleFromNodeInfo(NodeLibrary.GetNodeInfoByType(typeof(FloatModule))));
                Assert.DoesNotContain(Active.modules, m => m is FloatModule);

                // the first group is taken back, edited and written over the definition: the placed node follows the file
                UIElementsInput.Click(TopBarButton("↑ Up"));
                // Leaving the instance first, the original group is turned back into an editable
                // group before its inner node is changed.
                group.BackToGroup();
                Harness.Frames(2);
                group.GetChildProject().modules.OfType<AddFloatModule>().Single().currentValueB.Value = 5f;
                Assert.True(group.TryConvertToCustomNode(true, out _));
                var inner = placed.GetChildProject();
                // The placed instance picks up the rewritten definition, so its inner B becomes 5
                // without any action on it.
                Harness.Until(() => inner.modules.OfType<AddFloatModule>().Single().currentValueB.Value == 5f);
            }
            finally
            {
                // The definition file belongs to the custom node library and need not lie inside
                // dir, so it is deleted here even when an assert fails.
                File.Delete(entry.path);
            }
        }
    }
}
