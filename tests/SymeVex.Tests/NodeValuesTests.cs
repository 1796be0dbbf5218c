/*
 * Drives value, math, logic, timing, text and data nodes the way the node editor does. Each test
 * starts the program, creates nodes from their node-library ids and wires them with the edge
 * manager's public connect call. It then sets inputs and fires triggers through the ports and
 * reads the outputs. Many tests save the active graph as JSON text, load it back through the
 * project serializer and match each reloaded module by guid, to check that settings and edges
 * survive. Tests that depend on time run player frames and compute their expected values from
 * Time.time, not from frame counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DG.Tweening;
using SymeVex.ModularSystemV2;
using SymeVex.Render3D;
using SymeVex.Startup;
using SymeVex.UIToolkit;
using SymeVex.Wrapper;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SymeVex.Tests
{
    /// <summary>Value, math, logic, signal, time, text and data nodes (issue 5: J14-J17), created from the node
    /// library, connected, fed and saved as the node editor does it.</summary>
    public class NodeValuesTests
    {
        /// <summary>The start, until its first project is loaded (the startup sequence loads one after the node
        /// editor is ready) and autosave armed: nodes made then stay in the graph that is shown.</summary>
        static void Start()
        {
            Harness.Start();
            // Only the overlay's own display is checked; a graph without an overlay counts as
            // loaded.
            var loading = MainScene.Document.rootVisualElement.Q("LoadingOverlay");
            Harness.Until(() => Serialize.AutoSaveManager.Armed && (loading == null || loading.resolvedStyle.display == DisplayStyle.None));
        }

        /// <summary>
        /// Every node goes through its library entry and is placed at the origin, so the nodes of a
        /// test lie on top of each other.
        /// </summary>
        static Module Create(string id) =>
            (Module)ModuleFactory.instance.CreateModuleFromNodeInfo(NodeLibrary.GetNodeInfoByID(id), Vector2.zero);
        /// <summary>
        /// The bool given to FindPort picks an output port (true) or an input port (false).
        /// </summary>
        static Port In(Module m, string port) => m.GeneratedNode.FindPort(port, false);
        static Port Out(Module m, string port) => m.GeneratedNode.FindPort(port, true);
        /// <summary>
        /// Read and Set work on a port's reactive Value, so a Set reaches the node's handling at
        /// once and a Read gives its latest output.
        /// </summary>
        static object Read(Module m, string port) => Out(m, port).Value.Value;
        static void Set(Module m, string port, object value) => In(m, port).Value.Value = value;
        /// <summary>
        /// FireEvent on an input port sends one trigger into the node.
        /// </summary>
        static void Fire(Module m, string port) => In(m, port).FireEvent();
        /// <summary>
        /// The assert makes a wrong port name or a refused connection fail at this line instead of
        /// at a later read.
        /// </summary>
        static void Connect(Module from, string fromPort, Module to, string toPort) =>
            Assert.True(EdgeManager.instance.CreateConnectionPublic(Out(from, fromPort), In(to, toPort)));

        /// <summary>A pointer press or release on a Button node's button (sent to it, whatever covers it on screen).</summary>
        static void Press(Module button, bool down)
        {
            var target = button.GeneratedNode.Q<LayerButton>();
            using EventBase e = down ? PointerDownEvent.GetPooled() : PointerUpEvent.GetPooled();
            e.target = target;
            target.SendEvent(e);
        }

        /// <summary>Counts the triggers an output sends from now on (its current value is not one).</summary>
        static Func<int> Count(Module m, string port)
        {
            int count = 0;
            // The counter lives in a closure, and the returned function reads its running total
            // whenever the test asks.
            Out(m, port).OnValueChanged.Skip(1).Subscribe(_ => count++);
            return () => count;
        }

        /// <summary>A port of this machine that nothing listens on.</summary>
        static int FreeLocalPort()
        {
            // Port 0 lets the OS choose a free port. Stopping the listener at once leaves that
            // port closed, so a request to it is refused unless a test binds it again.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Saves the active graph as the project file holds it and loads it back; the loaded nodes by guid.</summary>
        static Dictionary<string, Module> SaveAndLoad(Action betweenSaveAndLoad = null)
        {
            var serializer = EdgeManager.instance.NodeProjectSerializer;
            // The graph goes through JsonUtility to text and back, so the checks cover what the
            // saved form keeps, not the live objects.
            var json = JsonUtility.ToJson(serializer.SerializeProject(EdgeManager.instance.ProjectManager.ActiveProject));
            // betweenSaveAndLoad runs after serializing and before loading, so anything it changes
            // is what the loaded graph must set back.
            betweenSaveAndLoad?.Invoke();
            var loading = serializer.LoadProject(JsonUtility.FromJson<NodeProjectInformation>(json)).GetAwaiter();
            // The test runs frames until the load completes, then two more frames before it hands
            // the modules back.
            Harness.Until(() => loading.IsCompleted);
            Harness.Frames(2);
            // The load keeps each module's guidStr, which lets a test pair every node it created
            // with its reloaded copy.
            return loading.GetResult().modules.ToDictionary(m => m.moduleData.guidStr);
        }

        /// <summary>
        /// Assert.IsType fails if the node reloaded as another type, and it returns the node typed
        /// for field access.
        /// </summary>
        static T Loaded<T>(Dictionary<string, Module> loaded, Module before) where T : Module =>
            Assert.IsType<T>(loaded[before.moduleData.guidStr]);

        [Fact]
        public void MathAndLogicNodesComputeFromTheirInputsAndKeepThemOverSaveAndLoad()
        {
            Start();
            var number = Create("float");
            var add = Create("add");
            var divide = Create("divide");
            var counter = Create("Counter");
            Connect(number, "Out", add, "A");
            Connect(add, "Result", divide, "A");
            // 2 flows from the float node into add A; with B at 3 the result is 5, and 5 into
            // divide A over B at 2 gives 2.5.
            Set(number, "In", 2f);
            Set(add, "B", 3f);
            Assert.Equal(5f, Read(add, "Result"));
            Set(divide, "B", 2f);
            Assert.Equal(2.5f, Read(divide, "Result"));
            Set(divide, "B", 0f);                       // a zero divisor sends nothing: the last quotient stays
            Assert.Equal(2.5f, Read(divide, "Result"));

            Set(counter, "Max Value", 2);
            for (int i = 0; i < 3; i++) Fire(counter, "Count Trigger");
            Assert.Equal(0, Read(counter, "Count Output"));      // 1, 2, then past max back to min
            // A fourth trigger leaves the count at 1, which the reload must keep together with max
            // 2.
            Fire(counter, "Count Trigger");

            var loaded = SaveAndLoad();
            Assert.Equal(2f, Loaded<FloatModule>(loaded, number).currentValue.Value);
            Assert.Equal(5f, Read(loaded[add.moduleData.guidStr], "Result"));
            var counterAfter = Loaded<CounterModule>(loaded, counter);
            Assert.Equal((1, 2), (counterAfter.currentCount.Value, counterAfter.maxValue.Value));
            // With loop off and the count starting at 1, three triggers go to 2 and then stay
            // there.
            counterAfter.loop.Value = false;
            for (int i = 0; i < 3; i++) Fire(counterAfter, "Count Trigger");
            Assert.Equal(2, Read(counterAfter, "Count Output"));    // without loop it stops at max
            // Exactly one connection ends at the reloaded divide node, the one from add, so each
            // edge reloads once.
            Assert.Single(EdgeManager.instance.ProjectManager.ActiveProject.connections,
                c => c.ToPort.GetModule() == loaded[divide.moduleData.guidStr]);
        }

        [Fact]
        public void ValueUiAndColorNodesSendWhatIsPressedPickedAndMixed()
        {
            Start();
            var button = Create("Button");
            Press(button, true);
            Assert.Equal(true, Read(button, "Bool Output"));
            Press(button, false);
            Assert.Equal(false, Read(button, "Bool Output"));

            var choice = (EnumModule)Create("Enum");
            choice.entriesText.Value = "Red\nGreen\nBlue";
            // The index starts at 0, so two Next triggers reach index 2, "Blue", of the three
            // lines.
            Fire(choice, "Next");
            Fire(choice, "Next");
            Assert.Equal(("Blue", 2, 3), (Read(choice, "Name"), Read(choice, "IndexOut"), Read(choice, "Count")));

            var values = Create("FloatArray");
            values.GeneratedNode.Query<FloatField>().ToList()[1].value = 2.5f;
            // 3 over two entries lands on index 1, the second field, which holds 2.5.
            Set(values, "Index", 3);                     // wraps over the two entries
            Assert.Equal(2.5f, Read(values, "Value"));

            var slider = Create("Slider");
            var toggle = Create("Toggle");
            // Max is set before Value so that 7.5 lies inside the slider's range.
            Set(slider, "Max", 10f);
            Set(slider, "Value", 7.5f);
            Set(toggle, "In", true);
            Assert.Equal((7.5f, true), (Read(slider, "Out"), Read(toggle, "Bool Output")));

            var color = Create("SymeVex.ModularSystemV2.ColorModule");
            // a hex typed into the node's picker (the last one: its port's inline picker comes first), one key at a
            // time, is taken when Enter ends the typing
            var editor = EdgeManager.instance.Content.window;
            // The editor is brought to the front and enlarged so that the picker's text input lies
            // under the pointer when it is clicked.
            editor.parent.BringToFront();
            editor.style.width = 1400;
            editor.style.height = 900;
            Harness.Frames(1);
            var hex = color.GeneratedNode.Query<SynapseColorPicker>().ToList().Last().Q<TextField>();
            Nodes.Click(hex.Q("unity-text-input"));
            UIElementsInput.Type(hex.panel, "#FF8000FF\n");
            // The hex #FF8000FF gives channels 255, 128, 0 and 255, which divided by 255 are (1,
            // 128/255, 0, 1).
            Assert.Equal(new Color(1, 128 / 255f, 0, 1), Read(color, "Color Out"));

            // a Float node's field: Enter applies a number and ends the typing, text that is no number gives the last
            // value back, and the node editor's shortcuts act at once (Delete on the node, selected by its title)
            var number = Create("float");
            var field = number.GeneratedNode.Q<TextField>();
            // Clicking the title selects the node, which is what the Delete key below acts on.
            Nodes.Click(number.GeneratedNode.Query<Label>().ToList().First(l => l.text == "Float"));
            foreach (string typed in new[] { "0.5\n", "abc\n" })
            {
                Nodes.Click(field.Q("unity-text-input"));
                UIElementsInput.Type(field.panel, typed);
            }
            // "abc" is not a number, so the field falls back to the last value, 0.5, which it
            // shows with two decimals, and Out keeps 0.5.
            Assert.Equal(("0.50", 0.5f), (field.value, Read(number, "Out")));
            Input.StandInPress(KeyCode.Delete);
            Harness.Frames(2);
            Assert.DoesNotContain(number, EdgeManager.instance.ProjectManager.ActiveProject.modules);
            var adjust = Create("ColorAdjust");
            var split = Create("ColorSplit");
            Connect(color, "Color Out", adjust, "Color");
            Connect(adjust, "Color", split, "Color");
            Set(color, "Color In", Color.red);
            Set(adjust, "Hue Shift", 1f / 3f);
            // Red has hue 0; a shift of 1/3 turns it to pure green, so the split gives (0, 1, 0).
            Assert.Equal((0f, 1f, 0f), ((float)Read(split, "R or H"), (float)Read(split, "G or S"), (float)Read(split, "B or V")));

            var loaded = SaveAndLoad();
            Assert.Equal("Blue", Read(loaded[choice.moduleData.guidStr], "Name"));
            Assert.Equal(2.5f, Read(loaded[values.moduleData.guidStr], "Value"));
            Assert.Equal((7.5f, true), (Read(loaded[slider.moduleData.guidStr], "Out"), Read(loaded[toggle.moduleData.guidStr], "Bool Output")));
            // The Hue Shift input keeps 1/3, and the split recomputes G as 1 from the reloaded
            // chain.
            Assert.Equal(1f / 3f, In(loaded[adjust.moduleData.guidStr], "Hue Shift").Value.Value);
            Assert.Equal(1f, Read(loaded[split.moduleData.guidStr], "G or S"));
        }

        [Fact]
        public void EasingAndLfoMoveOverFramesWithTheChosenShapeAndKeepItOverSaveAndLoad()
        {
            Start();
            var easing = (EasingModule)Create("SymeVex.ModularSystemV2.EasingModule");
            var completed = Count(easing, "On Complete");
            easing.currentEase.Value = Ease.OutQuad;
            Set(easing, "End Value", 10f);
            Set(easing, "Duration", 0.4f);
            // The expected curve measures time from here, right after Duration is set.
            float start = Time.time;
            var seen = new List<float>();
            while (Time.time - start < 0.5f)
            {
                Harness.Frames(1);
                float p = Mathf.Min(1f, (Time.time - start) / 0.4f);
                // OutQuad gives 10 × p × (2 − p); at p 0.5 that is 7.5. After 0.4 s, p is held at
                // 1, so the value is 10.
                Assert.Equal(10f * p * (2f - p), (float)Read(easing, "Easing Value"), 1e-3);
                seen.Add((float)Read(easing, "Easing Value"));
            }
            // A value strictly between the ends shows the easing was seen in motion, not only at
            // its start and end.
            Assert.Contains(seen, v => v > 5f && v < 9.9f);
            // The loop runs past the duration, and the completion still fires once.
            Assert.Equal(1, completed());

            var lfo = (LFOModule)Create("SymeVex.ModularSystemV2.LFOModule");
            lfo.currentClock.Value = LFOModule.ClockSource.Free;
            lfo.currentWaveform.Value = LFOModule.Waveform.Saw;
            Set(lfo, "FreeRate", 2f);
            var cycles = Count(lfo, "Cycle Trigger");
            Harness.Frames(1);
            float before = (float)Read(lfo, "Value"), at = Time.time;
            Harness.Frames(40);
            // A free-running saw at rate 2 rises by 2 per second and wraps at 1. From 0.3, after
            // 0.5 s, that is 1.3, which reads 0.3 with one cycle.
            float expected = (before + 2f * (Time.time - at)) % 1f;
            Assert.Equal(expected, (float)Read(lfo, "Value"), 1e-3);
            Assert.Equal(Mathf.FloorToInt(before + 2f * (Time.time - at)), cycles());

            var loaded = SaveAndLoad();
            Assert.Equal(Ease.OutQuad, Loaded<EasingModule>(loaded, easing).currentEase.Value);
            var lfoAfter = Loaded<LFOModule>(loaded, lfo);
            Assert.Equal((LFOModule.Waveform.Saw, LFOModule.ClockSource.Free), (lfoAfter.currentWaveform.Value, lfoAfter.currentClock.Value));
            Assert.Equal(2f, In(lfoAfter, "FreeRate").Value.Value);
        }

        [Fact]
        public void GlobalTempoNodeDrivesTheSharedTempoThatBeatQuantizeAndClockFollow()
        {
            Start();
            var tempo = GlobalTempoWrapper.Instance.globalTempo;
            var global = Create("GlobalTempo");
            // The node writes its input into the shared tempo, and its output repeats it.
            Set(global, "In", 240f);
            Assert.Equal((240f, 240f), (tempo.bpm.Value, Read(global, "Out")));

            var quantize = (BeatQuantizeModule)Create("BeatQuantize");
            var released = Count(quantize, "Out");
            // The fire is made mid-beat, between phase 0.3 and 0.6, so that "the next beat" cannot
            // fall on a boundary.
            Harness.Until(() => tempo.BeatPhase > 0.3f && tempo.BeatPhase < 0.6f);
            double firedAt = tempo.BeatPosition;
            Fire(quantize, "In");
            // Right after the trigger the node holds it as pending and has released nothing yet.
            Assert.Equal((true, 0), (quantize.IsPending.Value, released()));
            Harness.Until(() => released() > 0);
            // For example, a fire at beat 12.4 must come out once the position has reached 13.
            Assert.Equal(Math.Floor(firedAt) + 1, Math.Floor(tempo.BeatPosition));   // held to the next beat

            var clock = (ClockModule)Create("Clock");
            Connect(global, "BeatPosition", clock, "BeatPosition");
            Harness.Frames(3);
            Assert.True(clock.UsingExternalBeat);
            // Once BeatPosition is wired in, the clock follows the shared tempo's position instead
            // of counting on its own.
            Assert.Equal((float)tempo.BeatPosition, (float)clock.CurrentBeatPosition, 1e-3);

            // The tempo is changed after serializing, so the saved graph still holds 240.
            SaveAndLoad(() => tempo.bpm.Value = 100f);
            Assert.Equal(240f, tempo.bpm.Value);         // the loaded graph's tempo node sets it back
        }

        [Fact]
        public void WaveWritesItsPhaseAlongThePointOrderAsWeight()
        {
            Start();
            var grid = Create("PointGrid");
            var wave = (WaveModule)Create("Wave");
            // The grid feeds its points to the wave in order, and 5 × 1 × 1 gives five points in a
            // row.
            Connect(grid, "PointCloud", wave, "PointCloud");
            Set(grid, "CountX", 5);
            Set(grid, "CountY", 1);
            Set(grid, "CountZ", 1);
            wave.currentMode.Value = WaveModule.WaveMode.Wave;
            Set(wave, "Stagger", 0.25f);
            Set(wave, "Phase", 0.5f);
            Harness.Frames(2);
            var points = (PointCloud)Read(wave, "PointCloud");
            // With a stagger of a quarter cycle per point, the five weights go 1, 0.5, 0, 0.5, 1.
            // Weights are read only up to Count and rounded to 3 places.
            Assert.Equal(new[] { 1f, 0.5f, 0f, 0.5f, 1f }, points.Weight.Take(points.Count).Select(w => (float)Math.Round(w, 3)));
        }

        [Fact]
        public void ClockTapTempoCountdownAndTriggerNodesFollowTimeAndTriggers()
        {
            Start();
            var clock = Create("Clock");
            var countdown = Create("Countdown");
            var done = Count(countdown, "Done");
            Set(countdown, "Duration", 0.3f);
            Set(clock, "BPM", 480f);                     // eight beats a second
            Fire(clock, "Reset");
            Fire(countdown, "Start");
            float start = Time.time;
            Harness.Until(() => Time.time - start > 0.45f);
            // At 8 beats a second, 0.45 s gives floor(3.6), which is 3 counts, from the reset.
            Assert.Equal(Mathf.FloorToInt((Time.time - start) * 8f), Read(clock, "Count"));
            // The 0.3 s countdown has ended within the 0.45 s, so it fired Done once, with 0
            // remaining and progress 1.
            Assert.Equal((1, 0f, 1f), (done(), Read(countdown, "Remaining"), Read(countdown, "Progress")));

            var sequencer = ModuleFactory.instance.CreateModule<StepSequencerModule>();
            Set(sequencer, "BPM", 60f);
            Set(sequencer, "Toggle Play", true);            // the first step comes a beat after play
            Harness.Frames(3);
            // At 60 BPM a beat lasts a second, so after three frames the step is still 0.
            Assert.Equal(0, sequencer.currentStep.Value);

            var tap = Create("TapTempo");
            var taps = new List<float>();
            for (int i = 0; i < 4; i++)
            {
                Fire(tap, "Tap Input");
                taps.Add(Time.time);
                Harness.Frames(12);
            }
            // The four taps, 12 frames apart, give three intervals, and each one is turned into 60
            // / interval. For example, 0.2 s gives 300 BPM. The node outputs the rounded average.
            float bpm = Enumerable.Range(1, 3).Average(i => 60f / (taps[i] - taps[i - 1]));
            Assert.Equal((float)Mathf.RoundToInt(bpm), Read(tap, "BPM Output"));

            var divide = Create("TriggerDivide");
            var divided = Count(divide, "Out");
            Set(divide, "Divide", 3);
            for (int i = 0; i < 7; i++) Fire(divide, "In");
            // With Divide at 3, seven triggers pass on the 3rd and the 6th, which makes 2.
            Assert.Equal(2, divided());

            var loaded = SaveAndLoad();
            Assert.Equal(480f, In(loaded[clock.moduleData.guidStr], "BPM").Value.Value);
            Assert.Equal(0.3f, In(loaded[countdown.moduleData.guidStr], "Duration").Value.Value);
            Assert.Equal(3, In(loaded[divide.moduleData.guidStr], "Divide").Value.Value);
        }

        [Fact]
        public void TextAndDataNodesCombinePickAndReportErrorsAndKeepThemOverSaveAndLoad()
        {
            Start();
            var hello = Create("string");
            var world = Create("string");
            var combine = Create("StringCombine");
            Connect(hello, "Out", combine, "String A");
            Connect(world, "Out", combine, "String B");
            Set(hello, "In", "Hello");
            Set(world, "In", "World");
            // The two strings are joined with a space between them.
            Assert.Equal("Hello World", Read(combine, "Combined String"));

            var json = Create("string");
            var path = (JsonPathModule)Create("JsonPath");
            Connect(json, "Out", path, "JSON");
            Set(json, "In", "{\"a\":{\"b\":[1,2.5]}}");
            Set(path, "Path", "a.b[1]");
            // "a.b[1]" picks 2.5, which comes out as text, as a number and as found.
            Assert.Equal(("2.5", 2.5f, true), (Read(path, "Out"), Read(path, "Number"), Read(path, "Found")));
            Set(path, "Path", "a.b[");                   // not a path: nothing is found
            Assert.Equal(("", false), (Read(path, "Out"), Read(path, "Found")));
            Assert.Contains(path.GeneratedNode.Query<Label>().ToList(), l => l.text.StartsWith("パス不正"));  // reported as a bad path
            // The new JSON keeps a.b, so the a.b[0] path set below still resolves.
            Set(json, "In", "{\"a\":{\"b\":[1,2.5]},\"t\":\"2024-05-06T07:08:09Z\"}");
            Set(path, "Path", "t");                      // a date string keeps its own text
            Assert.Equal("2024-05-06T07:08:09Z", Read(path, "Out"));
            // The path is left at a.b[0], so the reloaded node should give "1".
            Set(path, "Path", "a.b[0]");

            var http = Create("HttpRequest");
            var errors = Count(http, "Error");
            int closedPort = FreeLocalPort();
            // Nothing listens on this port, so the request gets no HTTP response at all.
            Set(http, "URL", $"http://127.0.0.1:{closedPort}/data.json");
            Harness.Until(() => errors() > 0);
            // Without a response the status stays 0.
            Assert.Equal(0, Read(http, "Status"));
            Assert.Contains(http.GeneratedNode.Query<Label>().ToList(), l => l.text.StartsWith("失敗"));     // no response: failed

            var loaded = SaveAndLoad();
            Assert.Equal("a.b[0]", Loaded<JsonPathModule>(loaded, path).currentPath.Value);
            Assert.Equal("1", Read(loaded[path.moduleData.guidStr], "Out"));
            // The URL is saved even though its request failed.
            Assert.Equal($"http://127.0.0.1:{closedPort}/data.json", Loaded<HttpRequestModule>(loaded, http).currentUrl.Value);
            Assert.Equal("Hello World", Read(loaded[combine.moduleData.guidStr], "Combined String"));
        }

        [Fact]
        public void ButtonPressesCountOnceEachOnTheirRisingEdge()
        {
            Start();
            var counter = Create("Counter");
            var button = Create("Button");
            Connect(button, "Bool Output", counter, "Count Trigger");
            for (int i = 0; i < 2; i++)
            {
                Press(button, true);
                // The counter counts only the change from false to true, so holding the button
                // down adds nothing.
                Harness.Frames(2);                       // held down: still one count
                Press(button, false);
            }
            Assert.Equal(2, Read(counter, "Count Output"));
        }

        [Fact]
        public void IfFilterSendsTheInputDownTheBranchItsConditionPicks()
        {
            Start();
            var filter = (IFFilterModule)Create("IFFilter");
            // B is set before the counters start, so only the triggers from setting A are counted.
            Set(filter, "Value B", 2f);
            var onTrue = Count(filter, "True Trigger");
            var onFalse = Count(filter, "False Trigger");
            Set(filter, "Value A", 3f);
            // The starting condition sends 3 against 2 down the true branch, with one true
            // trigger.
            Assert.Equal((3f, 1, 0), (Read(filter, "True Output"), onTrue(), onFalse()));
            filter.currentCondition.Value = IFFilterModule.Conditions.LessThan;
            // Changing the condition to LessThan checks 3 < 2 again; that is false, so 3 goes out
            // on the false branch.
            Assert.Equal((3f, 1, 1), (Read(filter, "False Output"), onTrue(), onFalse()));
        }

        [Fact]
        public void SwitchForwardsTheChosenSlotAndKeepsItsSlotEdgesOverSaveAndLoad()
        {
            Start();
            var sw = (SwitchModule)Create("SignalSwitch");
            var one = Create("float");
            var two = Create("float");
            Set(one, "In", 1f);
            Set(two, "In", 2f);
            // Slot ports are reached through the switch node itself, and each edge sets that
            // slot's value.
            Assert.True(EdgeManager.instance.CreateConnectionPublic(Out(one, "Out"), sw.SlotPort(0)));
            Assert.True(EdgeManager.instance.CreateConnectionPublic(Out(two, "Out"), sw.SlotPort(1)));
            Set(sw, "Index", 1.7f);                      // floored
            // 1.7 is floored to slot 1, which sends 2; Count is 2 for the two slots.
            Assert.Equal((2f, 1, 2), (sw.OutPort.Value.Value, Read(sw, "CurrentIndex"), Read(sw, "Count")));

            var loaded = Loaded<SwitchModule>(SaveAndLoad(), sw);
            Assert.Equal(2f, loaded.OutPort.Value.Value);
            Set(loaded, "Index", 0f);
            // Index 0 gives 1 after the reload, which shows that both slot edges came back to
            // their own slots.
            Assert.Equal(1f, loaded.OutPort.Value.Value);
        }

        [Fact]
        public void AdsrHoldsSustainWhileTheGateIsOpenThenReleasesToZero()
        {
            Start();
            var adsr = Create("ADSR");
            var ended = Count(adsr, "On Release End");
            Set(adsr, "Attack", 0.05f);
            Set(adsr, "Decay", 0.05f);
            Set(adsr, "Sustain", 0.5f);
            Set(adsr, "Release", 0.1f);
            Set(adsr, "Gate", true);
            float opened = Time.time;
            Harness.Until(() => Time.time - opened > 0.3f);
            // Attack and decay together take 0.1 s, so by 0.3 s the envelope has settled at the
            // 0.5 sustain and no release has ended.
            Assert.Equal((0.5f, 0), (Read(adsr, "Envelope"), ended()));
            Set(adsr, "Gate", false);
            float closed = Time.time;
            Harness.Until(() => Time.time - closed > 0.15f);
            // With a 0.1 s release, 0.15 s after the gate closes the envelope is at 0 and the end
            // has fired once.
            Assert.Equal((0f, 1), (Read(adsr, "Envelope"), ended()));
        }

        [Fact]
        public void EasingInYoyoLoopRunsBackWithTheMirroredEaseAndNeverCompletes()
        {
            Start();
            var easing = (EasingModule)Create("SymeVex.ModularSystemV2.EasingModule");
            var completed = Count(easing, "On Complete");
            easing.currentEase.Value = Ease.InCubic;
            easing.isLoopA.Value = false;                // Yoyo
            Set(easing, "Duration", 0.2f);
            Set(easing, "Is Loop", true);
            float start = Time.time;
            while (Time.time - start < 0.5f)
            {
                Harness.Frames(1);
                float position = (Time.time - start) / 0.2f;
                int loop = Mathf.FloorToInt(position);
                // Even loops run forward and odd loops run backward. For example, position 1.25 is
                // loop 1, so t = 0.75 and the value is 0.421875.
                float t = loop % 2 == 0 ? position - loop : 1f - (position - loop);
                Assert.Equal(t * t * t, (float)Read(easing, "Easing Value"), 1e-3);
            }
            // A looping easing never reaches its completion.
            Assert.Equal(0, completed());
        }

        [Fact]
        public void HttpRequestBodyFromALocalServerFeedsJsonPath()
        {
            Start();
            int port = FreeLocalPort();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // The server answers one request with a fixed body and the listener's default status,
            // 200.
            server.GetContextAsync().ContinueWith(t =>
            {
                var body = System.Text.Encoding.UTF8.GetBytes("{\"temp\": 21.5}");
                t.Result.Response.OutputStream.Write(body, 0, body.Length);
                t.Result.Response.Close();
            });
            var http = Create("HttpRequest");
            var path = Create("JsonPath");
            Connect(http, "Body", path, "JSON");
            Set(path, "Path", "temp");
            var done = Count(http, "Done");
            Set(http, "URL", $"http://127.0.0.1:{port}/weather");
            Harness.Until(() => done() > 0);
            // The body goes into the JSON input, and path "temp" picks 21.5 from it.
            Assert.Equal((200, 21.5f), (Read(http, "Status"), Read(path, "Number")));
        }

        [Fact]
        public void LyricSequenceReadsALyricFileAndFollowsTheWiredTime()
        {
            Start();
            var time = Create("float");
            var lyrics = Create("SymeVex.ModularSystemV2.LyricSequenceModule");
            Connect(time, "Out", lyrics, "Time");
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"lyrics-{Guid.NewGuid():N}.lrc");
            // The file has three timed lines, at 1, 3 and 5 seconds.
            System.IO.File.WriteAllText(file, "[00:01.00]first\n[00:03.00]second\n[00:05.00]third");
            Set(lyrics, "Text", file);                   // a lyric file's path: the file is read
            // Counting starts after the file is read, so only the line change that time 3.5 causes
            // is seen.
            var changed = Count(lyrics, "Changed");
            Set(time, "In", 3.5f);
            Harness.Frames(1);
            // 3.5 falls in the second line, which runs from 3 to 5, so its progress is (3.5 − 3) /
            // 2 = 0.25 and the next line is "third".
            Assert.Equal(("second", "third", 1, 0.25f), (Read(lyrics, "Line"), Read(lyrics, "NextLine"), Read(lyrics, "Index"), Read(lyrics, "Progress")));
            Assert.Equal(1, changed());
            System.IO.File.Delete(file);
        }
    }
}
