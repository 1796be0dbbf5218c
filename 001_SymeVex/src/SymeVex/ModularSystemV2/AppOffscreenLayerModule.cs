/*
 * Hosts a headless Layer instantiated from a Resources prefab and streams the textures it renders
 * out through the node's output port. EnsureLayer creates the layer on first use, from SetupEvent
 * or on demand from PlayContent and PlayPath, and does nothing once a layer exists. Opacity,
 * rotation, position and scale are reactive properties whose subscriptions, made after the layer
 * exists, push each change straight into it. Resolution lives only in the serialized data until
 * the layer exists; after that SetResolution resizes the layer and GetDerivedModuleData reads the
 * live size back for saving. OnDestroy disposes the output subscription and the properties, then
 * destroys the layer object.
 */
using System;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Source", "App Offscreen Layer", "App-owned offscreen (headless) Layer", 5, "AppOffscreenLayer", false)]
    public class AppOffscreenLayerModule : Module
    {
        [OutputPort("Out", "Render Texture")]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        /// <summary>
        /// Opacity reaches the layer through SetOpacity and, when the prefab has a canvas, also
        /// through a CanvasGroup alpha added in EnsureLayer.
        /// </summary>
        public ReactiveProperty<float> opacity = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> rotationZ = new ReactiveProperty<float>(0f);
        public ReactiveProperty<float> positionX = new ReactiveProperty<float>(0f);
        public ReactiveProperty<float> positionY = new ReactiveProperty<float>(0f);
        public ReactiveProperty<float> scaleX = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> scaleY = new ReactiveProperty<float>(1f);

        [SerializeField]
        private AppOffscreenLayerModuleData data;

        private const string OffscreenLayerPrefabResourceName = "OffscreenLayer";

        private SymeVex.Layer.Layer layer;
        private IDisposable outputSubscription;
        private CanvasGroup opacityGroup;

        /// <summary>
        /// Both sizes report 0 when no data has been initialized or loaded yet. PlayContent passes
        /// them to EnsureLayer, where they only matter if the layer does not exist yet.
        /// </summary>
        public int LayerWidth => data != null ? data.layerWidth : 0;
        public int LayerHeight => data != null ? data.layerHeight : 0;
        public SymeVex.Layer.Layer Layer => layer;

        [Serializable]
        public class AppOffscreenLayerModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Target render size in pixels. SetupEvent replaces a zero or negative value with the
            /// global size.
            /// </summary>
            public int layerWidth;
            public int layerHeight;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // New modules start at the global canvas size.
            data = new AppOffscreenLayerModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                layerWidth = GlobalSettings.Instance.Global_x_width,
                layerHeight = GlobalSettings.Instance.Global_y_height
            };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out AppOffscreenLayerModuleData loaded))
                return false;

            data = loaded;
            moduleData = data;
            // If the layer already exists this resizes it; otherwise it only writes the loaded
            // size back into data. Non-positive sizes are ignored here and left for SetupEvent to
            // replace.
            SetResolution(data.layerWidth, data.layerHeight);
            return true;
        }

        protected override void SetupEvent()
        {
            // Unset sizes fall back to the global size. For example, a stored width of 0 with a
            // global width of 1920 yields 1920.
            int width = data.layerWidth > 0 ? data.layerWidth : GlobalSettings.Instance.Global_x_width;
            int height = data.layerHeight > 0 ? data.layerHeight : GlobalSettings.Instance.Global_y_height;
            // The layer must exist before these subscriptions. ReactiveProperty emits its current
            // value on Subscribe, and the opacity and rotation handlers use layer without a null
            // check.
            EnsureLayer(width, height);

            opacity.Subscribe(v =>
            {
                layer.SetOpacity(v);
                if (opacityGroup != null)
                {
                    opacityGroup.alpha = v;
                }
            }).AddTo(this);
            rotationZ.Subscribe(v => layer.SetRotation(new Vector3(0f, 0f, v))).AddTo(this);
            // Both axes feed one SetPosition call, so a change to either axis re-sends the full
            // position from the current values.
            positionX.Subscribe(_ => ApplyPosition()).AddTo(this);
            positionY.Subscribe(_ => ApplyPosition()).AddTo(this);
            scaleX.Subscribe(_ => ApplyScale()).AddTo(this);
            scaleY.Subscribe(_ => ApplyScale()).AddTo(this);
        }

        private void ApplyPosition()
        {
            layer?.SetPosition(new Vector3(positionX.Value, positionY.Value, 0f));
        }

        private void ApplyScale()
        {
            layer?.SetScale(new Vector2(scaleX.Value, scaleY.Value));
        }

        private void EnsureLayer(int width, int height)
        {
            // At most one layer is created per module. Later calls ignore the requested size, so
            // resizing goes through SetResolution.
            if (layer != null)
            {
                return;
            }

            GameObject prefab = Resources.Load<GameObject>(OffscreenLayerPrefabResourceName);
            if (prefab == null)
            {
                throw new InvalidOperationException($"Offscreen Layer prefab '{OffscreenLayerPrefabResourceName}' not found under a Resources folder");
            }

            // Parenting under this module's transform places the layer in the module's hierarchy,
            // so Unity destroys it along with the module.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, transform);
            instance.name = OffscreenLayerPrefabResourceName;
            layer = instance.GetComponent<SymeVex.Layer.Layer>();
            if (layer == null)
            {
                throw new InvalidOperationException("OffscreenLayer prefab has no Layer component on its root");
            }

            layer.MarkHeadless(true);

            // The initial layer data carries the current opacity and an identity transform. The
            // subscriptions in SetupEvent then apply the current property values.
            var layerData = new SymeVex.Layer.Layer.LayerData
            {
                layerName = "AppOffscreenLayer",
                guid = Guid.NewGuid().ToString("N"),
                layerType = SymeVex.Layer.LayerType.Layer,
                blendMode = BlendMode.Add,
                opacity = opacity.Value,
                canvasPos = Vector3.zero,
                canvasRot = Vector3.zero,
                canvasScale = Vector2.one,
                rectMaskPadding = Vector4.zero,
                rectMaskSoftness = Vector2Int.zero
            };
            layerData.SetFitMode(SymeVex.Layer.Layer.FitMode.Stretch);

            layer.Init(layerData, width, height);
            layer.SetResolution(width, height);

            if (layer.LayerCanvas != null)
            {
                // Without a canvas, opacityGroup stays null and only layer.SetOpacity carries
                // opacity changes.
                opacityGroup = layer.LayerCanvas.gameObject.AddComponent<CanvasGroup>();
                opacityGroup.alpha = opacity.Value;
            }

            // Recording the size actually used means a fallback size chosen in SetupEvent is what
            // gets saved.
            data.layerWidth = width;
            data.layerHeight = height;

            // Null textures are filtered out, so the output port only receives real textures. This
            // subscription is not tied to the module with AddTo, so OnDestroy disposes it
            // explicitly.
            outputSubscription = layer.GetOutputTexture()
                .Where(rt => rt != null)
                .Subscribe(rt => renderTextureOutput.OnNext(rt));
        }

        public void SetResolution(int width, int height)
        {
            // Non-positive sizes leave both the data and the layer unchanged.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Before the Layer exists only the model data is synced,
            // so the new size is what gets serialized.
            if (layer == null)
            {
                data.layerWidth = width;
                data.layerHeight = height;
                return;
            }

            // The layer is resized only when the size differs. For example, requesting 1920x1080
            // twice resizes it once.
            if (layer.CurrentResolutionX == width && layer.CurrentResolutionY == height)
            {
                return;
            }

            // Data is updated after the layer, so it tracks the size the layer was asked for.
            layer.SetResolution(width, height);
            data.layerWidth = width;
            data.layerHeight = height;
        }

        public async UniTask PlayContent(PolymorphicContentData content)
        {
            if (content == null)
            {
                throw new InvalidOperationException("content is required");
            }

            // This creates the layer if SetupEvent has not run yet, then awaits the layer's
            // asynchronous render of the content.
            EnsureLayer(LayerWidth, LayerHeight);
            await layer.RenderContent(content);
        }

        public async UniTask PlayPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("path is required");
            }

            // The path is classified into content data. A null result means the media type was not
            // recognised, and it is reported as an exception.
            PolymorphicContentData content = await ContentClassifier.ClassifyAsync(path, null);
            if (content == null)
            {
                throw new InvalidOperationException($"Unsupported media path: {path}");
            }

            await PlayContent(content);
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // The label text is fixed at the size known when the UI is built.
            var sizeLabel = new Label($"Offscreen Layer {LayerWidth}x{LayerHeight}");
            container.Add(sizeLabel);

            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // When the layer exists, the stored size is overwritten with the layer's current
            // resolution, so the saved size matches what is rendered.
            data = (AppOffscreenLayerModuleData)md;
            if (layer != null)
            {
                data.layerWidth = layer.CurrentResolutionX;
                data.layerHeight = layer.CurrentResolutionY;
            }
            return data;
        }

        private void OnDestroy()
        {
            // The output stream is disposed first, so no further textures are forwarded while the
            // layer is torn down.
            outputSubscription?.Dispose();
            outputSubscription = null;

            opacity.Dispose();
            rotationZ.Dispose();
            positionX.Dispose();
            positionY.Dispose();
            scaleX.Dispose();
            scaleY.Dispose();

            if (layer != null)
            {
                // Destroys the instantiated prefab object and drops the reference.
                UnityEngine.Object.Destroy(layer.gameObject);
                layer = null;
            }

            base.OnDestroy();
        }
    }
}
