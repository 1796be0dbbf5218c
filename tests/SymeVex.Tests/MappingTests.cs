using System;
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
    /// <summary>MIDI and keyboard learn and mapping of node controls (J13), from the start.</summary>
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

        /// <summary>Assign mode on (the inspector opens), then a click on the control's overlay selects it.</summary>
        static void SelectForLearn(SliderModule slider)
        {
            EdgeManager.instance.Content.window.parent.BringToFront(); // above the scene's other windows
            Mapping.ToggleAssignMode();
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
