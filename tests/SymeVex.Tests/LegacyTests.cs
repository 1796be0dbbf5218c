using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SymeVex.Layer;
using SymeVex.ModularSystemV2;
using SymeVex.Startup;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

namespace SymeVex.Tests
{
    /// <summary>J49: the other versions' classes that the current version calls, on the paths no other area's test
    /// takes: MIDI from a device through MidiInputManager, a file dragged from the OS through ExternalDragDropHandler,
    /// Layer FX through LayerEffectsManager in the compositor.</summary>
    public class LegacyTests
    {
        [DllImport("SynapseDragDrop")] static extern void DD_StandInPost(int type, int windowId, float x, float y, string paths);
        [DllImport("SynapseDragDrop")] static extern int DD_StandInDropOperation(int windowId);
        const int Enter = 1, Over = 2, Drop = 4, MainWindow = 1;

        static Layer.Layer NewLayer() =>
            (Layer.Layer)Object.FindFirstObjectByType<LayerStructureManager>().FindLayerFromID(Object.FindFirstObjectByType<LayerFactory>().CreateNewLayer().guid);

        static T Private<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        /// <summary>A note from a plugged device is learned by the control chosen in assign mode and then drives it;
        /// a soft note (velocity 0.6 or less) is dropped, the note-off releases the control.</summary>
        [Fact]
        public void DeviceNotesReachTheMappedControlAndSoftNotesAreDropped()
        {
            RtMidi.MidiIn.Ports.Add("Legacy Pad");
            try
            {
                Harness.Start();
                EdgeManager.instance.Content.window.style.width = 480;
                var slider = (SliderModule)ModuleFactory.instance.CreateModule(typeof(SliderModule));
                slider.GeneratedNode.SetPosition(new Vector2(20, 20));
                Harness.Frames(1);
                EdgeManager.instance.Content.window.parent.BringToFront();
                MidiMappingManager.instance.ToggleAssignMode();
                UIElementsInput.Click(slider.GeneratedNode.Q<MidiAssignOverlay>());
                Harness.Frames(1);

                RtMidi.MidiIn.Receive("Legacy Pad", 0x91, 60, 70); // soft: not learned
                Harness.Frames(2);
                Assert.Empty(slider.moduleData.midiMappings);
                RtMidi.MidiIn.Receive("Legacy Pad", 0x91, 60, 127);
                Harness.Frames(2);
                MidiMappingManager.instance.ToggleAssignMode();
                Assert.Equal((1, 60), (slider.moduleData.midiMappings.Single().channel, slider.moduleData.midiMappings.Single().number));

                RtMidi.MidiIn.Receive("Legacy Pad", 0x81, 60, 0);
                Harness.Frames(2);
                Assert.Equal(0f, slider.sliderValue.Value);
                RtMidi.MidiIn.Receive("Legacy Pad", 0x91, 60, 100);
                Harness.Frames(2);
                Assert.Equal(100 / 127f, slider.sliderValue.Value);
                RtMidi.MidiIn.Receive("Legacy Pad", 0x81, 60, 0);
                RtMidi.MidiIn.Receive("Legacy Pad", 0x91, 60, 64);
                Harness.Frames(2);
                Assert.Equal(0f, slider.sliderValue.Value);
            }
            finally
            {
                RtMidi.MidiIn.Ports.Remove("Legacy Pad");
            }
        }

        /// <summary>A file dragged from the OS: the drop target under the cursor is lit and the OS is told a copy can be
        /// made, off every target neither; dropped on a layer's row the file is imported and plays in that layer.</summary>
        [Fact]
        public void FileDraggedFromTheOsIsImportedIntoTheLayerItIsDroppedOn()
        {
            string file = Path.Combine(Path.GetTempPath(), "symevex-legacy-drop-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(file, new Texture2D(24, 12).EncodeToPNG());
            try
            {
                Harness.Start();
                var layer = NewLayer();
                Harness.Frames(2);
                var target = MainScene.Document.rootVisualElement.Query(className: LayerDropTarget.TargetClass).ToList()
                    .First(e => LayerDropTarget.TryResolve(e, out var id, out _) && id == layer.CurrentGuid);
                // the plug-in gives screen positions; the panel's scale maps them to panel space
                var at = target.worldBound.center / RuntimePanelUtils.ScreenToPanel(target.panel, Vector2.one).x;

                DD_StandInPost(Enter, MainWindow, at.x, at.y, file);
                DD_StandInPost(Over, MainWindow, at.x, at.y, null);
                Harness.Frames(1);
                Assert.True(target.ClassListContains(LayerDropTarget.HoverClass));
                Assert.Equal(1, DD_StandInDropOperation(MainWindow));
                DD_StandInPost(Over, MainWindow, 1, 1, null);
                Harness.Frames(1);
                Assert.False(target.ClassListContains(LayerDropTarget.HoverClass));
                Assert.Equal(0, DD_StandInDropOperation(MainWindow));

                DD_StandInPost(Over, MainWindow, at.x, at.y, null);
                DD_StandInPost(Drop, MainWindow, at.x, at.y, null);
                Harness.Until(() => layer.ContentRenderTexture.width == 24);
                Assert.Equal(12, layer.ContentRenderTexture.height);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>Effect nodes plugged into Layer FX run in slot order in the chain the compositor applies to the
        /// chosen layer, each reading what the one before it wrote; the Enable input off turns the chain off.</summary>
        [Fact]
        public void LayerFxRunsItsEffectsInSlotOrderOnTheChosenLayer()
        {
            Harness.Start();
            var layer = NewLayer();
            var first = (FxShaderModule)ModuleFactory.instance.CreateFxShaderModuleByID("fx.fx.colormultiply");
            var second = (FxShaderModule)ModuleFactory.instance.CreateFxShaderModuleByID("fx.fx.colormultiply");
            var fx = (LayerFxModule)ModuleFactory.instance.CreateModule(typeof(LayerFxModule));
            Assert.True(EdgeManager.instance.CreateConnectionPublic(first.fxChainOutput.Port, fx.GeneratedNode.FindPort("fx_0", false)));
            Assert.True(EdgeManager.instance.CreateConnectionPublic(second.fxChainOutput.Port, fx.GeneratedNode.FindPort("fx_1", false)));
            var target = fx.GeneratedNode.Q<DropdownField>();
            target.value = target.choices[1];
            Harness.Frames(2);

            var manager = layer.GetFxCamera().GetComponent<LayerEffectsManager>();
            var firstMaterial = ((MaterialFxChainStep)first.ChainStep).Material;
            var secondMaterial = ((MaterialFxChainStep)second.ChainStep).Material;
            var between = Private<RenderTexture>(manager, "evenTmp");
            Assert.Equal((1920, 1080), (between.width, between.height));
            Assert.NotNull(firstMaterial.mainTexture);
            Assert.NotSame(between, firstMaterial.mainTexture);
            Assert.Same(between, secondMaterial.mainTexture);

            fx.enableInput.Value = false;
            firstMaterial.mainTexture = null;
            Harness.Frames(2);
            Assert.Null(firstMaterial.mainTexture);
        }

        /// <summary>The Color Texture node draws its rectangle on an off-screen canvas of its own, kept in the scene's
        /// canvas pool and rendered by its camera at the global size; the ports colour, size and move the rectangle.</summary>
        [Fact]
        public void ColorTextureNodeDrawsOnItsOwnPooledCanvas()
        {
            Harness.Start();
            var node = (TextureModule)ModuleFactory.instance.CreateModule(typeof(TextureModule));
            node.colorInput.Value = Color.red;
            node.sizeXInput.Value = 300;
            node.posYInput.Value = -40;
            Harness.Frames(16);

            var rect = GameObject.Find("CustomCanvasPool").GetComponentsInChildren<UnityEngine.UI.RawImage>().Single();
            Assert.Equal(Color.red, rect.color);
            Assert.Equal(new Vector2(300, 100), rect.rectTransform.sizeDelta);
            Assert.Equal(-40f, rect.rectTransform.localPosition.y);
            var canvas = rect.GetComponentInParent<Canvas>();
            Assert.Equal(RenderMode.ScreenSpaceCamera, canvas.renderMode);
            Assert.Equal((1920, 1080), (canvas.worldCamera.targetTexture.width, canvas.worldCamera.targetTexture.height));
            Assert.NotNull(node.renderTextureOutput.RenderTexture);
        }
    }
}
