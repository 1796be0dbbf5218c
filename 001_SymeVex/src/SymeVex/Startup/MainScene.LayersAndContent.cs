/*
 * Builds the layer, content and output objects of the running scene in code, adding components and
 * handing each its references as name/value pairs through Wire. Each group is created inactive,
 * fully wired and then activated. Later groups take components from earlier ones: Contents and
 * Output receive the layer structure manager, and Output also receives the master output. The
 * plain-layer and group-layer templates are built as inactive objects with every child and
 * component wired, then handed to LayerFactory as its prefabs. SetLibraryParent makes sure the
 * content library settings file names an existing folder before any of this happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SymeVex.Command;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.Mapper;
using SymeVex.NativeDragDrop;
using SymeVex.Output;
using SymeVex.UIToolkit;
using SymeVex.VirtualFileSystem;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using BlendMode = SymeVex.Layer.BlendMode;
using Object = UnityEngine.Object;

namespace SymeVex.Startup
{
    public static partial class MainScene
    {
        /// <summary>Layers, compositor and master output, the content library and media browser, outputs and
        /// mapper, the DMX and preview windows.</summary>
        static partial void BuildLayersAndContent()
        {
            // Runs before any component is created, so the settings file already names a real
            // folder when the content components start.
            SetLibraryParent();

            // Components are added while the object is inactive. Unity defers their Awake and
            // OnEnable until the SetActive(true) at the end of this block, so every reference
            // handed in through Wire is already set when those run.
            var layers = Inactive("Layers");
            var structure = layers.AddComponent<LayerStructureManager>();
            var factory = layers.AddComponent<LayerFactory>();
            // Wire returns the component it was given, so each result can be passed straight on as
            // a reference for the next component.
            var deleter = Wire(layers.AddComponent<LayerDeleter>(), ("layerStructureManager", structure));
            var structureCommands = Wire(layers.AddComponent<LayerStructureManagerCommandHandler>(), ("layerStructureManager", structure));
            var hierarchy = Wire(layers.AddComponent<LayerHierarchyViewManager>(), ("layerStructureManagerCommandHandler", structureCommands));
            Wire(layers.AddComponent<LayerFactoryCommandHandler>(), ("layerFactory", factory));
            Wire(layers.AddComponent<LayerDeleterCommandHandler>(), ("LayerDeleter", deleter), ("layerHierarchyViewManager", hierarchy));
            // The factory was added earlier but is wired only here, because its hierarchy view
            // manager needs the structure command handler, which in turn needs the structure
            // manager. LayerTemplate builds two separate inactive templates. LayerRoot is a new
            // active object at scene root.
            Wire(factory, ("layerPrefab", LayerTemplate(false)), ("groupLayerPrefab", LayerTemplate(true)),
                ("layersParent", new GameObject("LayerRoot").transform), ("layerStructureManager", structure),
                ("layerHierarchyViewManager", hierarchy));

            // One 1920x1080 ARGB32 texture with no depth buffer is shared. The preview gets it as
            // masterOutputRT and MasterOutput gets it as masterRenderTexture, so both use the same
            // object. Its size matches the 1920 and 1080 given to the resolution properties below.
            var masterTexture = new RenderTexture(1920, 1080, 0, RenderTextureFormat.ARGB32) { name = "MasterRenderTexture" };
            // The preview is created before MasterOutput because MasterOutput is handed this
            // preview component.
            var preview = Wire(layers.AddComponent<PreviewViewUIToolkit>(), ("preview", View("Preview")),
                ("masterOutputRT", masterTexture), ("aspectRatio", new ReactiveProperty<float>()));
            // The canvas object gets its RectTransform at creation, and it also carries the
            // AspectRatioFitter handed to MasterOutput.
            var masterCanvas = new GameObject("MasterCanvas", typeof(RectTransform)).AddComponent<Canvas>();
            var master = Wire(layers.AddComponent<MasterOutput>(), ("layerStructureManager", structure), ("layerFactory", factory),
                ("masterCanvas", masterCanvas), ("masterCamera", new GameObject("MasterCamera").AddComponent<Camera>()),
                ("masterRenderTexture", masterTexture), ("aspectRatioFitter", masterCanvas.gameObject.AddComponent<AspectRatioFitter>()),
                ("previewViewUIToolkit", preview), ("masterResolutionX", new ReactiveProperty<int>(1920)),
                ("masterResolutionY", new ReactiveProperty<int>(1080)));
            // Shader.Find returns null when the named shader is not in the build, so a missing
            // SymeVex/LayerUpscale reaches the compositor as null instead of failing here.
            Wire(layers.AddComponent<LayerCompositor>(), ("layerStructureManager", structure), ("masterOutput", master),
                ("upscaleShader", Shader.Find("SymeVex/LayerUpscale")));
            layers.SetActive(true);

            // Same pattern as Layers: created inactive and activated once every content component
            // is wired. It comes after Layers because the browser manager and the browser factory
            // take the layer structure manager.
            var content = Inactive("Contents");
            content.AddComponent<ExternalDragDropDriver>();
            var dropHandler = Wire(content.AddComponent<ExternalDragDropHandler>(), ("uiDocument", Document));
            var hapThumbnails = content.AddComponent<HapThumbnailFactory>();
            var videoThumbnails = content.AddComponent<VideoThumbnailFactory>();
            var shaderThumbnails = content.AddComponent<ShaderThumbnailFactory>();
            var imageThumbnails = content.AddComponent<ImageThumbnailFactory>();
            // The four thumbnail factories are single shared instances. The cache loader, cache
            // factory, browser manager, cache utility and browser factory each receive a subset of
            // these same components.
            var loader = Wire(content.AddComponent<ContentCacheLoader>(), ("hapThumbnailFactory", hapThumbnails),
                ("videoThumbnailFactory", videoThumbnails), ("shaderThumbnailFactory", shaderThumbnails),
                ("imageThumbnailFactory", imageThumbnails));
            var storage = Wire(content.AddComponent<ContentDataStorage>(), ("contentCacheLoader", loader));
            Wire(content.AddComponent<ContentCacheFactory>(), ("contentDataStorage", storage),
                ("videoThumbnailFactory", videoThumbnails), ("hapThumbnailFactory", hapThumbnails));
            // Creation order follows dependencies: the loader first, then the storage that takes
            // it, then the virtual file system manager that takes both.
            var vfs = Wire(content.AddComponent<VirtualFileSystemManager>(), ("contentCacheLoader", loader), ("contentDataStorage", storage));
            var browsers = Wire(content.AddComponent<ContentsBrowserManager>(), ("contentDataStorage", storage),
                ("shaderThumbnailFactory", shaderThumbnails), ("externalDropHandler", dropHandler), ("vfsManager", vfs),
                ("layerStructureManager", structure));
            Wire(content.AddComponent<MediaBrowserCacheUtility>(), ("vfsManager", vfs), ("contentDataStorage", storage),
                ("contentsBrowserManager", browsers), ("shaderThumbnailFactory", shaderThumbnails),
                ("imageThumbnailFactory", imageThumbnails));
            // The media browser template is an inactive object at scene root, not under Contents.
            // The browser factory gets it as mediaBrowserPrefab and gets the Contents transform as
            // mediaBrowserParent.
            var browserTemplate = Template("MediaBrowser");
            Wire(browserTemplate.AddComponent<MediaBrowserView>(), ("mediaBrowserTemplate", View("MediaBrowser")));
            // The Spout/Syphon, NDI and node-graph providers are added to Contents at the point
            // where they are handed to the factory.
            Wire(content.AddComponent<ContentsBrowserFactory>(), ("layerStructureManager", structure),
                ("contentsBrowserManager", browsers), ("vfsManager", vfs), ("hapThumbnailFactory", hapThumbnails),
                ("videoThumbnailFactory", videoThumbnails), ("shaderThumbnailFactory", shaderThumbnails),
                ("spoutSyphonProvider", content.AddComponent<SpoutSyphonSourceProvider>()),
                ("ndiProvider", content.AddComponent<NDISourceProvider>()),
                ("nodeGraphProvider", content.AddComponent<NodeGraphSourceProvider>()),
                ("mediaBrowserPrefab", browserTemplate), ("mediaBrowserParent", content.transform));
            content.SetActive(true);

            // Output is built last, since the mapper manager and the display output manager take
            // the master output created in the Layers group.
            var output = Inactive("Output");
            Wire(output.AddComponent<SynapseMapperManager>(), ("layerStructureManager", structure), ("masterOutput", master));
            output.AddComponent<SynapseMapperWindow>();
            Wire(output.AddComponent<DisplayOutputManager>(), ("masterOutput", master));
            // The menu bar is looked up among the loaded objects. When none is found,
            // DisplayOutputMenuController is not added, and the rest of Output is still built.
            var menuBar = Object.FindFirstObjectByType<MenuBarController>();
            if (menuBar != null) Wire(output.AddComponent<DisplayOutputMenuController>(), ("menuBarController", menuBar));
            output.AddComponent<DMX.DMXSimulatorManager>();
            Wire(output.AddComponent<DMXSimulationWindow>(), ("dmxWindowAsset", View("DMXSimulation")));
            output.SetActive(true);
        }

        /// <summary>The content library lives under this machine's user folder: the code's own Settings.json names
        /// its parent, and its default "C:" is no folder here. A parent already set to an existing folder stays.</summary>
        static void SetLibraryParent()
        {
            // The file that is checked and written is persistentDataPath/Settings/Settings.json.
            string folder = Path.Combine(Application.persistentDataPath, "Settings");
            string file = Path.Combine(folder, "Settings.json");
            // Returns without writing only when the file exists and its parentPath names an
            // existing directory. A null parse result passes null on, and Directory.Exists(null)
            // is false, so that case also rewrites the file.
            if (File.Exists(file) && Directory.Exists(JsonUtility.FromJson<ContentPathManager.Settings>(File.ReadAllText(file))?.parentPath))
                return;
            // CreateDirectory does nothing when the Settings folder already exists.
            Directory.CreateDirectory(folder);
            // The file is rewritten from a new Settings object with only parentPath set to the
            // user profile folder, so any other field it held goes back to that type's default.
            File.WriteAllText(file, JsonUtility.ToJson(new ContentPathManager.Settings
            {
                parentPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            }));
        }

        /// <summary>An inactive template the code instantiates, as a prefab was.</summary>
        static GameObject Template(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Deactivating the template stops its components from running in the scene. Unity also
            // copies the inactive state to objects instantiated from it.
            go.SetActive(false);
            go.StandInMarkPrefab();
            return go;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the child's local position, rotation and scale, so it sits at
            // the parent's origin instead of keeping its world placement.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>The layer (or group layer) prefab: its canvas, camera, output image with one mix shader per
        /// blend mode, mask and transform axis, the window views and presenters, and for a layer every content
        /// controller that ContentPlayer plays through.</summary>
        static GameObject LayerTemplate(bool group)
        {
            // The result is a root with Canvas, Camera and OutputRawImage children, with
            // Canvas/Mask/TransformAxis below them. A plain layer also adds Content under
            // TransformAxis.
            var root = Template(group ? "GroupLayer" : "Layer");
            ((RectTransform)root.transform).sizeDelta = new Vector2(400, 300);

            var canvas = Child(root, "Canvas").AddComponent<Canvas>();
            var camera = Child(root, "Camera").AddComponent<Camera>();
            var outputImage = Child(root, "OutputRawImage").AddComponent<RawImage>();
            // Each shader is looked up as SymeVex/LayerMix/<name>. Enum.GetNames orders the names
            // by value, so each list index follows the blend modes in that order, and a shader
            // missing from the build leaves a null entry.
            var mixShaders = Enum.GetNames(typeof(BlendMode)).Select(n => Shader.Find("SymeVex/LayerMix/" + n)).ToList();
            // The output image component gets root as outputRawImageParent, not its own object.
            var output = Wire(outputImage.gameObject.AddComponent<LayerOutputRawImage>(), ("mixShaders", mixShaders),
                ("outputRawImageParent", root.transform), ("outputRawImage", outputImage));
            var mask = Child(canvas.gameObject, "Mask").AddComponent<RectMask2D>();
            // TransformAxis sits inside the RectMask2D, so anything placed under it, such as a
            // plain layer's Content image, is clipped to the mask's rect.
            var axis = (RectTransform)Child(mask.gameObject, "TransformAxis").transform;

            var initializer = root.AddComponent<UIToolkitInitializer>();
            var viewCommon = root.AddComponent<LayerViewCommonUIToolkit>();
            var presenterCommon = root.AddComponent<LayerPresenterCommonUIToolkit>();
            // The list starts with the shared view and presenter. A plain layer appends its own
            // views and presenters later, and the finished list goes to the initializer in that
            // order.
            var initOrder = new List<MonoBehaviour> { viewCommon, presenterCommon };
            LayerAbstract layer;
            if (group)
            {
                // A group layer has no content image or player; its TransformAxis is given as
                // rawImageParent.
                layer = Wire(root.AddComponent<GroupLayer>(), ("rawImageParent", axis));
            }
            else
            {
                var contentImage = Child(axis.gameObject, "Content").AddComponent<RawImage>();
                var player = root.AddComponent<ContentPlayer>();
                var hap = root.AddComponent<HapController>();
                // The Unity video controller gets a VideoPlayer that is added to the same root
                // object.
                var video = Wire(root.AddComponent<Content.UnityVideoController>(), ("videoPlayer", root.AddComponent<VideoPlayer>()));
                var vlc = root.AddComponent<VLCController>();
                // One CrossfadeMix shader is shared by all three crossfade loops.
                var mix = Shader.Find("SymeVex/CrossfadeMix");
                // The keys are the reference names ContentPlayer is wired with. Each speed
                // controller is created already wired to the controller it wraps, and the
                // dictionary is used again below to look them up for the presenter.
                var controllers = new Dictionary<string, Component>
                {
                    ["hapController"] = hap,
                    ["hapPlaySpeedController"] = Wire(root.AddComponent<HapPlaySpeedController>(), ("hapController", hap)),
                    ["unityVideoController"] = video,
                    ["unityVideoPlaySpeedController"] = Wire(root.AddComponent<UnityVideoPlaySpeedController>(), ("unityVideoController", video)),
                    ["vlcController"] = vlc,
                    ["vlcPlaySpeedController"] = Wire(root.AddComponent<VLCPlaySpeedController>(), ("vlcController", vlc)),
                    ["imagePlayerController"] = root.AddComponent<ImagePlayerController>(),
                    ["externalVideoPlayerController"] = root.AddComponent<ExternalVideoPlayerController>(),
                    ["ndiPlayerController"] = root.AddComponent<NDIPlayerController>(),
                    ["customContentPlayer"] = root.AddComponent<CustomContentPlayer>(),
                    ["shaderPlayerController"] = root.AddComponent<ShaderPlayerController>(),
                    ["nodeGraphPlayerController"] = root.AddComponent<NodeGraphPlayerController>(),
                };
                // Each dictionary entry becomes a name/object pair, with the component typed as
                // object for Wire.
                Wire(player, controllers.Select(c => (c.Key, (object)c.Value)).ToArray());
                // Order matters here: index 0 is Hap, 1 is Unity video and 2 is VLC, and the
                // presenter below picks them out by these indices.
                var crossfades = new Component[]
                {
                    Wire(root.AddComponent<HapCrossfadeLoop>(), ("hapController", hap), ("mixShader", mix)),
                    Wire(root.AddComponent<UnityVideoCrossfadeLoop>(), ("unityVideoController", video), ("mixShader", mix)),
                    Wire(root.AddComponent<VLCCrossfadeLoop>(), ("vlcController", vlc), ("mixShader", mix)),
                };
                var layerView = Wire(root.AddComponent<LayerViewUIToolkit>(), ("layerViewCommon", viewCommon));
                var playerView = Wire(root.AddComponent<HapPlayerViewUIToolkit>(), ("layerViewCommon", viewCommon));
                // The presenter receives the controller, speed controller and crossfade loop for
                // each of the three playback backends, plus the content player and the player
                // view.
                var playerPresenter = Wire(root.AddComponent<VideoPlayerPresenterUIToolkit>(), ("playerView", playerView),
                    ("contentPlayer", player), ("hapController", hap), ("hapSpeedController", controllers["hapPlaySpeedController"]),
                    ("hapCrossfadeLoop", crossfades[0]), ("videoController", video),
                    ("videoSpeedController", controllers["unityVideoPlaySpeedController"]), ("videoCrossfadeLoop", crossfades[1]),
                    ("vlcController", vlc), ("vlcSpeedController", controllers["vlcPlaySpeedController"]),
                    ("vlcCrossfadeLoop", crossfades[2]));
                // A plain layer is wired here with the content image, player and both views. The
                // references common to both kinds are added after the branch.
                layer = Wire(root.AddComponent<Layer.Layer>(), ("contentRawImage", contentImage), ("contentPlayer", player),
                    ("layerView", layerView), ("hapPlayerView", playerView));
                var presenter = Wire(root.AddComponent<LayerPresenterUIToolkit>(), ("layer", layer), ("layerView", layerView));
                // After the common pair, the order is layer view, layer presenter, player view,
                // then player presenter.
                initOrder.AddRange(new MonoBehaviour[] { layerView, presenter, playerView, playerPresenter });
            }
            // Wired after the branch so plain and group layers get one shared set of canvas,
            // camera, mask, axis, output and initializer references.
            Wire(layer, ("outputRawImage", outputImage), ("layerOutputRawImage", output), ("layerCanvas", canvas),
                ("layerCamera", camera), ("transformAxis", axis), ("rectMask2D", mask), ("uiToolkitInitializer", initializer),
                ("windowView", viewCommon));
            // The view asset is chosen by name, so groups and plain layers get different layouts.
            Wire(viewCommon, ("layerAbstract", layer), ("layer", View(group ? "GroupLayer" : "Layer")));
            Wire(presenterCommon, ("layer", layer), ("layerViewCommon", viewCommon));
            Wire(initializer, ("initOrder", initOrder));
            return root;
        }
    }
}
