/*
 * Checks layers through the running program: layers made from the Layer menu, reparented and
 * reordered through the command handler, and deleted through the hierarchy's delete request. Tree
 * flattens the hierarchy view into "name:depth" rows so whole trees can be compared at once. The
 * compositor test subscribes to the captured draw list for one frame. It then checks the layer's
 * bake into its own texture and the master's mix of all layers. The theory cycles a layer's fit
 * mode and checks the content quad size for a 32x16 image.
 */
using System.Collections.Generic;
using System.Linq;
using SymeVex.Command;
using SymeVex.Layer;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Xunit;
using BlendMode = SymeVex.Layer.BlendMode;

namespace SymeVex.Tests
{
    /// <summary>J30: layers made from the Layer menu, grouped, reordered and deleted through the hierarchy; a layer
    /// window's values reach the layer and the compositor's draws.</summary>
    public class LayersTests
    {
        /// <summary>
        /// The first object of the type in the scene is used, so each manager is expected once per
        /// session.
        /// </summary>
        static T Find<T>() where T : Object => Object.FindFirstObjectByType<T>();

        /// <summary>
        /// Rows follow the view's order; for example, "Layer_0:1" is Layer_0 one level inside a
        /// group.
        /// </summary>
        static string[] Tree() => Find<LayerHierarchyViewManager>().LayerHierarchyViewUIToolkit
            .Query<LayerHierarchyElement>().ToList().Select(e => e.LayerName + ":" + e.Depth).ToArray();

        [Fact]
        public void NewLayersAndGroupAppearInTheTreeReorderAndDelete()
        {
            Harness.Start();
            Harness.ChooseMenu("Layer", "New Layer");
            Harness.ChooseMenu("Layer", "New Layer");
            Harness.ChooseMenu("Layer", "New Group Layer");
            Harness.Frames(2);
            Assert.Equal(new[] { "Layer_0:0", "Layer_1:0", "GroupLayer_0:0" }, Tree());
            // LayerTree lists the layers in creation order, so ids are the two layers followed by
            // the group.
            var ids = Find<LayerStructureManager>().LayerTree.Select(l => l.CurrentGuid).ToArray();
            string a = ids[0], b = ids[1], g = ids[2];
            Assert.True(UIManager.instance.Windows.ContainsKey(a));

            var commands = Find<LayerStructureManagerCommandHandler>();
            commands.AddChild(a, g);
            // Layer a goes into the group at depth 1, and b is placed above the group, giving
            // Layer_1, GroupLayer_0, Layer_0.
            commands.InsertUp(b, g);
            Harness.Frames(1);
            Assert.Equal(new[] { "Layer_1:0", "GroupLayer_0:0", "Layer_0:1" }, Tree());

            // the hierarchy's delete request deletes the group with its child, and their windows
            var structure = Find<LayerStructureManager>();
            Find<LayerHierarchyViewManager>().LayerHierarchyViewUIToolkit.layerDeleteRequestSubject.OnNext(structure.FindLayerFromID(g));
            Harness.Frames(1);
            Assert.Equal(new[] { "Layer_1:0" }, Tree());
            // The deleted child's window goes with it, not only the group's window.
            Assert.False(UIManager.instance.Windows.ContainsKey(a));
            Assert.Null(structure.FindLayerFromID(a));
        }

        [Fact]
        public void EveryChildOfAGroupSitsOneLevelBelowIt()
        {
            Harness.Start();
            Harness.ChooseMenu("Layer", "New Layer");
            Harness.ChooseMenu("Layer", "New Layer");
            Harness.ChooseMenu("Layer", "New Group Layer");
            Harness.Frames(2);
            var ids = Find<LayerStructureManager>().LayerTree.Select(l => l.CurrentGuid).ToArray();
            var commands = Find<LayerStructureManagerCommandHandler>();
            commands.AddChild(ids[0], ids[2]);
            commands.AddChild(ids[1], ids[2]);
            Harness.Frames(1);
            // Only the child rows are compared, sorted, so the check does not depend on the order
            // of children inside the group.
            Assert.Equal(new[] { "Layer_0:1", "Layer_1:1" }, Tree().Where(row => row.StartsWith("Layer_")).OrderBy(row => row));
        }

        [Fact]
        public void LayerWindowValuesReachTheLayerAndTheCompositorDraws()
        {
            Harness.Start();
            var factory = Find<LayerFactory>();
            var structure = Find<LayerStructureManager>();
            // The back layer is created first, so it comes first in tree order and is mixed into
            // the master first.
            var back = (Layer.Layer)structure.FindLayerFromID(factory.CreateNewLayer().guid);
            var front = (Layer.Layer)structure.FindLayerFromID(factory.CreateNewLayer().guid);
            Harness.Frames(2);

            var window = UIManager.instance.Windows[front.CurrentGuid];
            window.Q<OpacitySlider>("OpacitySlider").Value = 0.5f;
            Assert.Contains("0.50", window.Q<OpacitySlider>("OpacitySlider").Query<Label>().ToList().Select(l => l.text)); // its readout
            window.Q<LayerDropdown>("BlendDropdown").Dropdown.value = "Multiply";
            var properties = window.Q<LayerPropertiesPanel>();
            properties.PosX.value = 100;
            properties.PosY.value = 50;
            properties.RotZ.value = 90;
            properties.ScaleX.value = 0.5f;
            properties.ScaleY.value = 2;
            properties.Left.value = 10;
            properties.Top.value = 40;
            Assert.Equal(0.5f, front.currentOpacity.Value);
            Assert.Equal(BlendMode.Multiply, front.currentBlendMode.Value);
            Assert.Equal(new Vector3(100, 50, 0), front.currentCanvasPos.Value);
            // Left goes to x and Top goes to w; the padding's y and z stay 0.
            Assert.Equal(new Vector4(10, 0, 0, 40), front.currentRectMaskPadding.Value);

            var draws = new List<CommandBuffer.StandInDraw>();
            CommandBuffer.StandInDrawn += draws.Add;
            // Unsubscribing in finally keeps later frames and tests from adding to this list.
            try { Harness.Frames(1); }
            finally { CommandBuffer.StandInDrawn -= draws.Add; }

            // each layer bakes its content into its own texture; the front one through its transform and mask
            var bake = draws.Single(d => d.Target == front.OwnedLayerRenderTexture);
            Assert.Same(front.ContentRenderTexture, bake.Properties.GetTexture(Shader.PropertyToID("_MainTex")));
            // 1920x1080 quad, scaled (0.5, 2), turned 90 degrees, moved by (100, 50): its first corner
            Assert.True(Vector3.Distance(new Vector3(1180, -430, 0), bake.Vertices[0]) < 0.01f);
            // The canvas spans ±960 by ±540; Left 10 raises the minimum x to -950 and Top 40
            // lowers the maximum y to 500.
            Assert.Equal(new Vector4(-950, -540, 960, 500), bake.Properties.GetVector(Shader.PropertyToID("_ClipRect")));
            // 60 degree perspective with one unit a pixel: the eye 540 / tan 30 from the plane
            Assert.Equal(-540f / Mathf.Tan(30 * Mathf.Deg2Rad), bake.View.m23, 3);

            // then the master gets the layers in tree order, each through its blend mode's mix material
            var master = draws.Where(d => d.Target == Find<MasterOutput>().MasterRenderTexture).ToList();
            // There is one master draw per layer, in tree order, so back comes before front.
            Assert.Equal(new Texture[] { back.OwnedLayerRenderTexture, front.OwnedLayerRenderTexture },
                master.Select(d => d.Properties.GetTexture(Shader.PropertyToID("_MainTex"))));
            Assert.Equal("SymeVex/LayerMix/Multiply", master[1].Material.shader.name);
            // The front layer's 0.5 opacity reaches the master through the mix material's alpha.
            Assert.Equal(0.5f, master[1].Material.color.a);
        }

        /// <summary>
        /// The sizes are for a 32x16 image on a 1920x1080 canvas: Original keeps 32x16, Stretch
        /// fills the canvas, Fit keeps 2:1 within the width (1920x960), and Fill keeps 2:1 covering
        /// the height (2160x1080).
        /// </summary>
        [Theory]
        [InlineData(0, "1:1", 32, 16)]
        [InlineData(1, "STR", 1920, 1080)]
        [InlineData(2, "FIT", 1920, 960)]
        [InlineData(3, "FILL", 2160, 1080)]
        public void FitModeSizesTheContentQuadOnTheCanvas(int presses, string label, float width, float height)
        {
            string png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".png");
            // A blank 32x16 texture is enough, since only its 2:1 aspect matters.
            var image = new Texture2D(32, 16);
            System.IO.File.WriteAllBytes(png, image.EncodeToPNG());
            try
            {
                Harness.Start();
                var layer = (Layer.Layer)Find<LayerStructureManager>().FindLayerFromID(Find<LayerFactory>().CreateNewLayer().guid);
                ((Content.IContentAssignTarget)layer).AssignContent(new Content.ImageContent { uniqueName = "fit", contentType = Content.ContentType.Image, filePath = png });
                Harness.Frames(2);
                // a new layer stretches; the window's fit button cycles Fit, Fill, Original
                for (int i = 0; i < (presses + 3) % 4; i++) layer.CycleFitMode();
                Assert.Equal(label, UIManager.instance.Windows[layer.CurrentGuid].Q<LayerButton>("FitModeButton").Text);
                Assert.Equal(new Vector2(width, height), layer.ContentQuadSize(1920, 1080));
            }
            finally { System.IO.File.Delete(png); }
        }
    }
}
