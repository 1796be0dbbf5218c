using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Crosstales.FB;
using SymeVex.ModularSystemV2;
using SymeVex.Serialize;
using SymeVex.Startup;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SymeVex.Tests
{
    /// <summary>MIDI, keyboard and OSC learn and mapping of node controls (J13), from the start.</summary>
    public class MappingTests
    {
        static MidiMappingManager Mapping => MidiMappingManager.instance;

        /// <summary>A Slider node, with the editor window sized so that it and the inspector window both show.</summary>
        static SliderModule StartWithSlider()
        {
            Harness.Start();
            EdgeManager.instance.Content.window.style.width = 480;
            var slider = ModuleFactory.instance.CreateModule<SliderModule>();
            slider.GeneratedNode.SetPosition(new Vector2(20, 20));
            Harness.Frames(1);
            return slider;
        }

        /// <summary>Assign mode on from the menu bar (the inspector opens), then a click on the control's overlay selects it.</summary>
        static void SelectForLearn(SliderModule slider)
        {
            var root = MainScene.Document.rootVisualElement;
            UIElementsInput.Click(root.Query<Button>(className: "menu-button").ToList().Single(b => b.text == "Window"));
            Harness.Frames(1);
            UIElementsInput.Click(root.Query<Button>(className: "menu-item").ToList().Single(b => b.text == "MIDI Assign Mode"));
            EdgeManager.instance.Content.window.parent.BringToFront(); // above the scene's other windows
            UIElementsInput.Click(slider.GeneratedNode.Q<MidiAssignOverlay>());
            Harness.Frames(1);
        }

        [Fact]
        public void LearnedCcMovesControlUntilUnmappedAndVanishedControlIsDropped()
        {
            var slider = StartWithSlider();
            SelectForLearn(slider);
            // the MIDI input path hands each message to the mapping manager
            Mapping.OnMidiCC(0, 7, 0.25f);
            Mapping.ToggleAssignMode();
            Assert.Equal(0.25f, slider.sliderValue.Value);
            Mapping.OnMidiCC(0, 7, 0.75f);
            Assert.Equal(0.75f, slider.sliderValue.Value);
            Mapping.OnMidiCC(0, 8, 0.1f);
            Assert.Equal(0.75f, slider.sliderValue.Value);
            Assert.Equal(7, Assert.Single(slider.moduleData.midiMappings).number); // kept with the node's data

            // the inspector lists the mapping; its × removes it
            SelectForLearn(slider);
            var inspector = UIManager.instance.GetWindow("MidiInspector");
            Assert.Contains(inspector.Query<Label>().ToList(), l => l.text == "CC 7 @ Ch1");
            UIElementsInput.Click(inspector.Query<Button>().ToList().Single(b => b.text == "×"));
            Mapping.ToggleAssignMode();
            Mapping.OnMidiCC(0, 7, 0.1f);
            Assert.Equal(0.75f, slider.sliderValue.Value);
            Assert.Empty(slider.moduleData.midiMappings);

            // learn again, then the node goes: its mapping is dropped and the CC reaches nothing
            SelectForLearn(slider);
            Mapping.OnMidiCC(0, 7, 0.5f);
            Mapping.ToggleAssignMode();
            SelectionManager.instance.Select(slider);
            SelectionManager.instance.DeleteSelected();
            Harness.Frames(2);
            Mapping.OnMidiCC(0, 7, 0.9f);
            Assert.Equal(0.5f, slider.sliderValue.Value);
            Assert.Empty(Mapping.GetMappingsForTarget($"module:{slider.moduleData.guidStr}:slider"));
        }

        [Fact]
        public void LearnedKeyPressesAndReleasesControl()
        {
            var slider = StartWithSlider();
            SelectForLearn(slider);
            Input.StandInPress(KeyCode.K);
            Harness.Frames(3);
            Mapping.ToggleAssignMode();

            Input.StandInPress(KeyCode.K);
            Harness.Frames(1);
            Assert.Equal(1f, slider.sliderValue.Value);
            Harness.Frames(1);
            Assert.Equal(0f, slider.sliderValue.Value);
            Assert.Equal(SignalSourceType.Keyboard, slider.moduleData.midiMappings.Single().sourceType);
        }

        [Fact]
        public void LearnedOscAddressMovesControlUntilUnmapped()
        {
            var settings = SystemSettings.Values;
            string previous = JsonUtility.ToJson(settings);
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                settings.oscInputPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            settings.oscInputEnabled = true;
            try
            {
                var slider = StartWithSlider();
                int received = 0;
                using var counting = UnityEngine.Object.FindFirstObjectByType<OSCManager>().OnDataReceived.Subscribe(_ => received++);
                void Send(float value)
                {
                    // "/fader" ,f value as OSC 1.0 puts it on the wire, to the input port set in the settings
                    var packet = Encoding.ASCII.GetBytes("/fader\0\0,f\0\0").Concat(BitConverter.GetBytes(value).Reverse()).ToArray();
                    using var sender = new UdpClient();
                    sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, settings.oscInputPort));
                    int expected = received + 1;
                    Harness.Until(() => received == expected, 300);
                }

                // in assign mode the address that arrives is offered in the inspector; choosing it maps it
                SelectForLearn(slider);
                Send(0.25f);
                var inspector = UIManager.instance.GetWindow("MidiInspector");
                UIElementsInput.Click(inspector.Query<Button>().ToList().Single(b => b.text.StartsWith("/fader [0]")));
                Mapping.ToggleAssignMode();
                Send(0.75f);
                Assert.Equal(0.75f, slider.sliderValue.Value);
                Assert.Equal("/fader", Assert.Single(slider.moduleData.midiMappings).oscAddress);

                // unmapped with the inspector's ×, the address moves it no more
                SelectForLearn(slider);
                UIElementsInput.Click(inspector.Query<Button>().ToList().Single(b => b.text == "×"));
                Mapping.ToggleAssignMode();
                Send(0.1f);
                Assert.Equal(0.75f, slider.sliderValue.Value);
                Assert.Empty(slider.moduleData.midiMappings);
            }
            finally
            {
                JsonUtility.FromJsonOverwrite(previous, settings);
            }
        }

        [Fact]
        public void SavedKeyMappingWithoutSourceFieldIsRestoredAsKeyboard()
        {
            var slider = StartWithSlider();
            SelectForLearn(slider);
            Input.StandInPress(KeyCode.K);
            Harness.Frames(3);
            Mapping.ToggleAssignMode();
            var file = Path.Combine(Path.GetTempPath(), "symevex-mapping-" + Guid.NewGuid().ToString("N") + ".node");
            FileBrowser.NextAnswers.Enqueue(file);
            EdgeManager.instance.NodeProjectSerializer.SaveProject();
            Harness.Frames(2);
            // a graph saved before mappings named their source: the field is absent, so it reads as MIDI (0)
            var saved = File.ReadAllText(file);
            Assert.Contains("\\\"sourceType\\\":1,", saved); // module JSON sits escaped in the file
            File.WriteAllText(file, saved.Replace("\\\"sourceType\\\":1,", ""));

            try
            {
                Harness.Start();
                FileBrowser.NextAnswers.Enqueue(file);
                EdgeManager.instance.NodeProjectSerializer.LoadProject();
                Harness.Until(() => EdgeManager.instance.ProjectManager.ActiveProject.modules.OfType<SliderModule>().Any());
                var loaded = EdgeManager.instance.ProjectManager.ActiveProject.modules.OfType<SliderModule>().Single();
                Input.StandInPress(KeyCode.K);
                Harness.Frames(1);
                Assert.Equal(1f, loaded.sliderValue.Value);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
