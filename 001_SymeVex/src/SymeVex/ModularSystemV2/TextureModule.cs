/*
 * Draws a solid-color rectangle on an off-screen canvas and passes the result on as a render
 * texture. Color, size and position are held in reactive properties that the input ports, the node
 * UI and the control UI all write. Subscriptions push each change onto a RawImage placed under a
 * canvas that is instantiated from a Resources prefab. Every frame, Update blits that canvas's
 * render texture into an output buffer, which is sent on the output port once, a few frames after
 * setup. SetupEvent reads textureModuleData, so the init or load path must have set it first.
 */
using System;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using UniRx;
using System.Reflection;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Generator", "Color Texture", "ColorTexture", 1, "ColorTexture")]
    public class TextureModule : Module
    {
        [Serializable]
        public class TextureModuleData : PolymorphicModuleData
        {
            public float posX, posY;
            public Color color = Color.white;
            /// <summary>
            /// Sizes default to 100 in each axis, the same as the reactive property defaults below,
            /// so a fresh module and a new data object agree.
            /// </summary>
            public float sizeX = 100, sizeY = 100;
        }

        /// <summary>
        /// Holds the data object from the last init, load or save call; GetDerivedModuleData
        /// replaces it with whatever object it is given.
        /// </summary>
        [SerializeField]
        private TextureModuleData textureModuleData;

        // バッファー
        private SymeVex.ModularSystem.CustomCanvasManager customCanvasManager;
        /// <summary>
        /// Stays null if the canvas prefab or its image parent could not be found; every subscriber
        /// and Update check for that before touching it.
        /// </summary>
        private RawImage rawImage;
        private RectTransform rawImageRect;
        /// <summary>
        /// Created in SetupEvent at the global output resolution; it is both the blit target and
        /// the object sent on the output port.
        /// </summary>
        private RenderTexture outputBuffer;

        /// <summary>
        /// Writes the defaults into the reactive properties right away, so any UI built from them
        /// shows the same values that will be saved.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            textureModuleData = new TextureModuleData();
            textureModuleData.moduleType = ModuleType.Normal;
            textureModuleData.moduleID = id;
            textureModuleData.color = Color.white;
            textureModuleData.sizeX = 100f;
            textureModuleData.sizeY = 100f;
            textureModuleData.posX = 0f;
            textureModuleData.posY = 0f;
            currentColor.Value = textureModuleData.color;
            sizeX.Value = textureModuleData.sizeX;
            sizeY.Value = textureModuleData.sizeY;
            posX.Value = textureModuleData.posX;
            posY.Value = textureModuleData.posY;

            return textureModuleData;
        }

        /// <summary>
        /// On a failed cast it returns false and leaves the current data and properties unchanged.
        /// On success it assigns moduleData itself, whereas the init path hands its object back
        /// through the return value.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<TextureModuleData>(baseData, rawJson, out var data))
            {
                textureModuleData = data;
                currentColor.Value = textureModuleData.color;
                sizeX.Value = textureModuleData.sizeX;
                sizeY.Value = textureModuleData.sizeY;
                posX.Value = textureModuleData.posX;
                posY.Value = textureModuleData.posY;
                moduleData = textureModuleData;
                return true;
            }
            return false;
        }

        [InputPort("Color", "Color")]
        public ColorInput colorInput = new ColorInput();

        [InputPort("SizeX", "Size X", 1)]
        public FloatInput sizeXInput = new FloatInput();

        [InputPort("SizeY", "Size Y", 2)]
        public FloatInput sizeYInput = new FloatInput();

        [InputPort("PosX", "Position X", 3)]
        public FloatInput posXInput = new FloatInput();

        [InputPort("PosY", "Position Y", 4)]
        public FloatInput posYInput = new FloatInput();

        [OutputPort("Out", "Render Texture")]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        /// <summary>
        /// These properties are the single source of truth for the rectangle. A ReactiveProperty
        /// only notifies when the value changes, so writing the same value twice triggers one
        /// update.
        /// </summary>
        public ReactiveProperty<Color> currentColor = new ReactiveProperty<Color>(Color.white);
        public ReactiveProperty<float> sizeX = new ReactiveProperty<float>(100f);
        public ReactiveProperty<float> sizeY = new ReactiveProperty<float>(100f);
        public ReactiveProperty<float> posX = new ReactiveProperty<float>(0f);
        public ReactiveProperty<float> posY = new ReactiveProperty<float>(0f);


        protected override void SetupEvent()
        {
            //  == variables == 
            int outputWidth = GlobalSettings.Instance.Global_x_width;
            int outputHeight = GlobalSettings.Instance.Global_y_height;

            // RenderTexture作成
            outputBuffer = new RenderTexture(outputWidth, outputHeight, 0, RenderTextureFormat.ARGB32);
            // Create allocates the GPU surface now rather than on first use, so the buffer is
            // valid before anything blits into it or receives it.
            outputBuffer.Create();

            // プレハブからCustomCanvasManagerを生成
            CreateCustomCanvasFromPrefab();

            // RawImageを生成
            CreateRawImage();

            // Port values go through the properties instead of straight to the image, so the
            // pickers, the sliders and the saved data follow port input as well.
            colorInput.OnColorChanged.Subscribe(value => currentColor.Value = value).AddTo(this);
            sizeXInput.OnFloatChanged.Subscribe(value => sizeX.Value = value).AddTo(this);
            sizeYInput.OnFloatChanged.Subscribe(value => sizeY.Value = value).AddTo(this);
            posXInput.OnFloatChanged.Subscribe(value => posX.Value = value).AddTo(this);
            posYInput.OnFloatChanged.Subscribe(value => posY.Value = value).AddTo(this);

            // 色変更時
            currentColor.Subscribe(value =>
            {
                if (rawImage != null)
                {
                    rawImage.color = value;
                }
            }).AddTo(this);

            // サイズ変更時
            sizeX.Subscribe(value =>
            {
                if (rawImageRect != null)
                {
                    // Because the anchors are collapsed to the center, sizeDelta is the actual
                    // width and height. Each axis keeps the other one's current value.
                    rawImageRect.sizeDelta = new Vector2(value, rawImageRect.sizeDelta.y);
                }
            }).AddTo(this);

            sizeY.Subscribe(value =>
            {
                if (rawImageRect != null)
                {
                    rawImageRect.sizeDelta = new Vector2(rawImageRect.sizeDelta.x, value);
                }
            }).AddTo(this);

            // 位置変更時
            posX.Subscribe(value =>
            {
                if (rawImageRect != null)
                {
                    // Z is forced to 0 so the rectangle stays on the canvas plane.
                    rawImageRect.localPosition = new Vector3(
                        value,
                        rawImageRect.localPosition.y,
                        0f
                    );
                }
            }).AddTo(this);

            posY.Subscribe(value =>
            {
                if (rawImageRect != null)
                {
                    rawImageRect.localPosition = new Vector3(
                        rawImageRect.localPosition.x,
                        value,
                        0f
                    );
                }
            }).AddTo(this);

            // 初期値設定
            currentColor.SetValueAndForceNotify(textureModuleData.color);
            // Resets each property to the stored value and notifies even when nothing changed, so
            // the image ends up exactly matching the loaded or initial data.
            sizeX.SetValueAndForceNotify(textureModuleData.sizeX);
            sizeY.SetValueAndForceNotify(textureModuleData.sizeY);
            posX.SetValueAndForceNotify(textureModuleData.posX);
            posY.SetValueAndForceNotify(textureModuleData.posY);

            // Fire-and-forget: SetupEvent returns at once, and the output is emitted later from
            // the player loop.
            OutputTextureAsync().Forget();
        }

        private void CreateCustomCanvasFromPrefab()
        {
            // プレハブを読み込み
            GameObject prefab = Resources.Load<GameObject>("CustomCanvasManager");
            // If the prefab is missing, customCanvasManager stays null. CreateRawImage then logs
            // and returns, and the output buffer is never drawn into.
            if (prefab == null)
            {
                Debug.LogError("CustomCanvasManager prefab not found in Resources folder");
                return;
            }

            // プレハブを生成
            GameObject instance = UnityEngine.Object.Instantiate(prefab);

            // CustomCanvasManagerコンポーネントを取得
            customCanvasManager = instance.GetComponent<SymeVex.ModularSystem.CustomCanvasManager>();
            if (customCanvasManager == null)
            {
                Debug.LogError("CustomCanvasManager component not found on prefab");
                // The instance without the component is destroyed, and customCanvasManager keeps
                // the null result from GetComponent.
                UnityEngine.Object.Destroy(instance);
            }
        }

        private void CreateRawImage()
        {
            if (customCanvasManager == null || customCanvasManager.rawImageparent == null)
            {
                Debug.LogError("CustomCanvasManager or RawImageParent is null");
                return;
            }

            // 新しいGameObjectを作成
            GameObject rawImageObj = new GameObject("ColorRect");

            // 親を設定
            rawImageObj.transform.SetParent(customCanvasManager.rawImageparent, false);

            // レイヤーを設定（RawImageParentと同じレイヤーに設定）
            rawImageObj.layer = customCanvasManager.rawImageparent.gameObject.layer;

            // RawImageコンポーネントを追加
            rawImage = rawImageObj.AddComponent<RawImage>();

            // 色を設定
            rawImage.color = currentColor.Value;

            // RectTransformの設定
            rawImageRect = rawImage.GetComponent<RectTransform>();

            // アンカーとピボットを中央に設定
            rawImageRect.anchorMin = new Vector2(0.5f, 0.5f);
            // With a centered anchor and pivot, position (0, 0) is the center of the parent. The
            // Pos sliders are therefore symmetric around zero, for example -960 to 960.
            rawImageRect.anchorMax = new Vector2(0.5f, 0.5f);
            rawImageRect.pivot = new Vector2(0.5f, 0.5f);

            // サイズを設定
            rawImageRect.sizeDelta = new Vector2(
                sizeX.Value,
                sizeY.Value);

            // 位置を設定
            rawImageRect.localPosition = new Vector3(
                posX.Value,
                posY.Value,
                0f);
        }

        private async UniTaskVoid OutputTextureAsync()
        {
            // Waits 15 frames in the Update timing before sending the buffer. The buffer is a
            // single object, so later blits show up in it without being emitted again.
            await UniTask.DelayFrame(15, PlayerLoopTiming.Update);
            // 出力
            renderTextureOutput.OnNext(outputBuffer);
        }

        /// <summary>
        /// Copies the canvas's render texture into the output buffer every frame, but only while
        /// the canvas, its texture and the buffer all exist.
        /// </summary>
        private void Update()
        {
            if (customCanvasManager != null && customCanvasManager.RenderTexture != null && outputBuffer != null)
            {
                Graphics.Blit(customCanvasManager.RenderTexture, outputBuffer);
            }
        }

        /// <summary>
        /// Builds the compact in-node editor: a color picker without alpha or sliders, followed by
        /// four numeric fields bound to the same properties as the ports.
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // カラーピッカー
            var colorPicker = new SynapseColorPicker();
            colorPicker.style.width = 180;
            colorPicker.style.height = 200;
            colorPicker.SliderMode = ColorSliderMode.None;
            colorPicker.ShowAlpha = false;
            colorPicker.ShowModeDropdown = false;
            colorPicker.Value = currentColor.Value;
            colorPicker.OnColorChanged
                .Subscribe(value => currentColor.Value = value)
                .AddTo(this);
            // Keeps the picker in sync with changes from ports or other UI. Since the property
            // ignores equal values, a picker-to-property-to-picker round trip stops there.
            currentColor.Subscribe(value => colorPicker.Value = value).AddTo(this);
            container.Add(colorPicker);

            // Size X
            var sizeXField = ModuleUIHelper.CreateFloatField(sizeX, this, "F0");
            var sizeXRow = CreateLabeledRow("Size X", sizeXField);
            container.Add(sizeXRow);

            // Size Y
            var sizeYField = ModuleUIHelper.CreateFloatField(sizeY, this, "F0");
            var sizeYRow = CreateLabeledRow("Size Y", sizeYField);
            container.Add(sizeYRow);

            // Pos X
            var posXField = ModuleUIHelper.CreateFloatField(posX, this, "F0");
            var posXRow = CreateLabeledRow("Pos X", posXField);
            container.Add(posXRow);

            // Pos Y
            var posYField = ModuleUIHelper.CreateFloatField(posY, this, "F0");
            var posYRow = CreateLabeledRow("Pos Y", posYField);
            container.Add(posYRow);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Produces a row with a fixed 50-wide label, while the field grows to fill the rest of the
        /// width.
        /// </summary>
        private VisualElement CreateLabeledRow(string labelText, VisualElement field)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 2;
            row.style.marginBottom = 2;

            var label = new Label(labelText);
            label.style.width = 50;
            label.style.fontSize = 11;
            row.Add(label);

            field.style.flexGrow = 1;
            row.Add(field);

            return row;
        }

        /// <summary>
        /// The cast throws if md is not a TextureModuleData. The live property values are copied
        /// onto the object that is passed in and returned.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            textureModuleData = (TextureModuleData)md;
            textureModuleData.color = currentColor.Value;
            textureModuleData.sizeX = sizeX.Value;
            textureModuleData.sizeY = sizeY.Value;
            textureModuleData.posX = posX.Value;
            textureModuleData.posY = posY.Value;
            md = textureModuleData;
            return md;
        }

        /// <summary>
        /// Builds the larger control panel: a full picker with alpha and mode dropdown, plus
        /// sliders. Each call adds subscriptions tied to the module's lifetime.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();

            // カラーピッカー
            var colorPicker = new SynapseColorPicker();
            colorPicker.style.width = 220;
            colorPicker.style.height = 350;
            colorPicker.SliderMode = ColorSliderMode.Both;
            colorPicker.ShowAlpha = true;
            colorPicker.ShowModeDropdown = true;
            colorPicker.Value = currentColor.Value;
            colorPicker.OnColorChanged
                .Subscribe(value => currentColor.Value = value)
                .AddTo(this);
            currentColor.Subscribe(value => colorPicker.Value = value).AddTo(this);
            container.Add(colorPicker);

            // Size X スライダー
            var sizeXSlider = ModuleUIHelper.CreateSlider(sizeX, this, 1f, 1920f);
            sizeXSlider.label = "Size X";
            sizeXSlider.showInputField = true;
            container.Add(sizeXSlider);

            // Size Y スライダー
            var sizeYSlider = ModuleUIHelper.CreateSlider(sizeY, this, 1f, 1080f);
            sizeYSlider.label = "Size Y";
            sizeYSlider.showInputField = true;
            container.Add(sizeYSlider);

            // Pos X スライダー
            var posXSlider = ModuleUIHelper.CreateSlider(posX, this, -960f, 960f);
            posXSlider.label = "Pos X";
            posXSlider.showInputField = true;
            container.Add(posXSlider);

            // Pos Y スライダー
            var posYSlider = ModuleUIHelper.CreateSlider(posY, this, -540f, 540f);
            posYSlider.label = "Pos Y";
            posYSlider.showInputField = true;
            container.Add(posYSlider);

            return container;
        }

        /// <summary>
        /// Releases the GPU memory before destroying the texture object. It also removes the image
        /// and the instantiated canvas, since nothing else owns them.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            // RenderTextureのリリース
            if (outputBuffer != null)
            {
                outputBuffer.Release();
                UnityEngine.Object.Destroy(outputBuffer);
            }

            // 生成したGameObjectを破棄
            if (rawImage != null)
            {
                UnityEngine.Object.Destroy(rawImage.gameObject);
            }

            if (customCanvasManager != null)
            {
                UnityEngine.Object.Destroy(customCanvasManager.gameObject);
            }
        }
    }
}
