/*
 * Tests widgets and control panels bound to node endpoints, driven by simulated pointer input, and
 * checks that those bindings come back after a save and a load in a fresh Harness session. Place
 * brings the node editor window to the front, gives it a fixed size and creates a module at a
 * given position. SaveThenLoadInNewSession queues this instance's temp file as the file browser's
 * answer, once before the save and once before the load. Each test instance owns one uniquely
 * named file, which Dispose deletes.
 */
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
    /// <summary>Control panels and widget panels bound to node endpoints (J12), from the start.</summary>
    public class PanelTests : IDisposable
    {
        readonly string file = Path.Combine(Path.GetTempPath(), "symevex-panels-" + Guid.NewGuid().ToString("N") + ".node");

        public void Dispose() => File.Delete(file);

        static EdgeManager Edge => EdgeManager.instance;

        static T Place<T>(float x, float y) where T : Module
        {
            Harness.Frames(2); // the scene's other windows open in the first frames
            Edge.Content.window.parent.BringToFront(); // above them, as a click on it would
            Edge.Content.window.style.width = 600;
            Edge.Content.window.style.height = 500;
            var module = ModuleFactory.instance.CreateModule<T>();
            module.GeneratedNode.SetPosition(new Vector2(x, y));
            // One frame passes before callers read the new node's worldBound to aim clicks.
            Harness.Frames(1);
            return module;
        }

        static void ClickMenuItem(IPanel panel, string text)
        {
            UIElementsInput.Click(panel.visualTree.Query<Label>().ToList().First(l => l.text == text));
            Harness.Frames(1);
        }

        static void SaveThenLoadInNewSession(string file)
        {
            // Each dialog takes one queued answer, so the path is queued again before LoadProject.
            FileBrowser.NextAnswers.Enqueue(file);
            Edge.NodeProjectSerializer.SaveProject();
            Harness.Frames(2);
            Harness.Start();
            FileBrowser.NextAnswers.Enqueue(file);
            Edge.NodeProjectSerializer.LoadProject();
            // The load is done once the active project's name equals the file name without
            // ".node". Five more frames then let the panels rebuild.
            Harness.Until(() => Edge.ProjectManager.ActiveProject.projectName == Path.GetFileNameWithoutExtension(file));
            Harness.Frames(5);
        }

        [Fact]
        public void PickedFaderDrivesNodeFollowsItAndSurvivesSaveAndLoad()
        {
            Harness.Start();
            var number = Place<FloatModule>(20, 20);
            Edge.WidgetPanelManager.Create();
            var panel = Edge.WidgetPanelManager.widgetPanels.Single();
            UIManager.instance.GetWindow(panel.PanelID).parent.style.left = 800; // beside the editor
            panel.AddUnboundWidget("Fader");
            Harness.Frames(1);

            // pick: the unbound fader's label starts a session that highlights the node's controls
            var fader = panel.Q<PanelWidget>();
            // The point is 8 pixels below the widget's top edge, where its label sits, not the
            // widget's centre.
            UIElementsInput.Click(fader.panel, fader.worldBound.center + new Vector2(0, -fader.worldBound.height / 2 + 8));
            var inRow = number.GeneratedNode.GetInputPorts()[0].parent;
            UIElementsInput.Click(inRow.panel, inRow.worldBound.center);
            Harness.Frames(1);
            // Binding replaces the PanelWidget with a FaderWidget, so the element is queried
            // again. The same holds after "Freeze Layout" below.
            fader = panel.Q<FaderWidget>();
            Harness.Frames(1);
            Assert.Equal(number.moduleData.guidStr, fader.Data.moduleGUID);
            Assert.Equal("In", fader.Data.endpointID);

            // frozen, the fader is played: its middle sets the node to half its range
            UIElementsInput.Click(fader.panel, fader.worldBound.center, 1);
            ClickMenuItem(fader.panel, "Freeze Layout");
            fader = panel.Q<FaderWidget>();
            UIElementsInput.PointerDown(fader.panel, fader.worldBound.center);
            UIElementsInput.PointerUp(fader.panel, fader.worldBound.center);
            Assert.Equal(0.5f, number.currentValue.Value);

            // the node's control moves the fader back
            var endpoint = (FloatEndpoint)number.GetControlEndpoints().First(e => e.Id == "In");
            endpoint.Value = 0.8f;
            // The fader's label shows the endpoint value with two decimals, so 0.8 reads "0.80".
            Assert.Contains(fader.Query<Label>().ToList(), l => l.text == "0.80");

            SaveThenLoadInNewSession(file);
            var loaded = Edge.ProjectManager.ActiveProject.modules.OfType<FloatModule>().Single();
            var restored = Edge.WidgetPanelManager.widgetPanels.Single().Q<FaderWidget>();
            Assert.Same(loaded, restored.BoundModule);
            // Pressing a quarter of the height below the centre, at three quarters from the top,
            // gives 0.25; the middle gave 0.5. The value stays 0.25 after the pointer is released
            // at the centre.
            UIElementsInput.PointerDown(restored.panel, restored.worldBound.center + new Vector2(0, restored.worldBound.height / 4));
            UIElementsInput.PointerUp(restored.panel, restored.worldBound.center);
            Assert.Equal(0.25f, loaded.currentValue.Value, 3);
        }

        [Fact]
        public void ControlPanelHoldsNodeControlAndIsRestored()
        {
            Harness.Start();
            var slider = Place<SliderModule>(20, 20);
            Edge.ControlPanels.Create();
            var controlPanel = Edge.ControlPanels.controlPanels.Single();
            UIElementsInput.Click(controlPanel.Query<Button>().ToList().First(b => b.text == "+ Add Control"));
            var root = controlPanel.panel.visualTree;
            // The last toggle in the add dialog is ticked before "Add Selected" adds it.
            UIElementsInput.Click(root.Query<Toggle>().ToList().Last());
            UIElementsInput.Click(root.Query<Button>().ToList().First(b => b.text == "Add Selected"));
            Harness.Frames(1);
            Assert.True(controlPanel.HasControlsFor(slider));
            slider.sliderValue.Value = 0.4f;
            Assert.Equal(0.4f, controlPanel.Q<SynapseSlider>().Value);

            SaveThenLoadInNewSession(file);
            var loaded = Edge.ProjectManager.ActiveProject.modules.OfType<SliderModule>().Single();
            var restoredPanel = Edge.ControlPanels.controlPanels.Single();
            Assert.True(restoredPanel.HasControlsFor(loaded));

            // the control's remove button takes it out of the panel, so it is not saved again
            UIElementsInput.Click(restoredPanel.Query<Button>().ToList().First(b => b.text == "×"));
            Assert.False(restoredPanel.HasControlsFor(loaded));
        }
    }
}
