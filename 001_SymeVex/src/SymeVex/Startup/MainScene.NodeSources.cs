using SymeVex.ModularSystem;
using SymeVex.ModularSystemV2;
using UnityEngine;

namespace SymeVex.Startup
{
    public static partial class MainScene
    {
        /// <summary>What the source, 3D, text, layer-control, group, script and DMX nodes need from the scene: the
        /// plug-in loader (EdgeManager.Start loads the plug-ins), the bundled font registry, the off-screen canvas
        /// pool with the canvas template that the Texture node instantiates from Resources, and the layer template as
        /// the Offscreen Layer and Headless ContentPlayer prefabs (the media player nodes use its ContentPlayer and
        /// controllers; its layer parts stay uninitialised).</summary>
        static partial void BuildNodeSources()
        {
            var sources = Inactive("NodeSources");
            sources.AddComponent<PluginLoader>();
            Wire(sources.AddComponent<BundledFontRegistry>(), ("database", ScriptableObject.CreateInstance<BundledFontDatabase>()));
            new GameObject("CustomCanvasPool");
            sources.SetActive(true);

            var canvasManager = Template("CustomCanvasManager");
            var canvas = Child(canvasManager, "CustomCanvas");
            Wire(canvasManager.AddComponent<CustomCanvasManager>(), ("canvas", canvas.AddComponent<Canvas>()),
                ("canvasRect", canvas.transform), ("camera", Child(canvasManager, "Camera").AddComponent<Camera>()),
                ("customCanvasObj", canvas), ("rawImageparent", Child(canvas, "RawImageParent").transform));
            Resources.StandInAdd("CustomCanvasManager", canvasManager);
            Resources.StandInAdd("OffscreenLayer", LayerTemplate(false));
            Resources.StandInAdd("HeadlessContentPlayer", LayerTemplate(false));
        }
    }
}
