/*
 * Shows a colored, sized and positioned RawImage on a canvas owned by a CustomCanvasManager, and
 * publishes that canvas's render texture through a render texture output. Color comes straight
 * from a color input, while size and position go through four text fields. The float inputs write
 * into those fields, and each field's change handler parses the text and updates the image rect.
 * Saving reads the rect back, and loading writes the saved numbers into the fields. Destroying the
 * module also destroys the canvas manager's object, which releases its texture.
 */
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using DG.Tweening;

namespace SymeVex.ModularSystem
{
    public class TextureModule : Module
    {
        [System.Serializable]
        public class TextureModuleData : PolymorphicModuleData
        {
            public Color color;
            public float sizeX;
            public float sizeY;
            public float posX;
            public float posY;
        }
        [SerializeField] private TextureModuleData textureModuleData;


        #region 引数

        [Header("In")]
        [SerializeField] private ColorInput colorInput;
        [SerializeField] private FloatInput sizeXInput;
        [SerializeField] private FloatInput sizeYInput;
        [SerializeField] private FloatInput posXInput;
        [SerializeField] private FloatInput posYInput;

        [SerializeField] private CustomCanvasManager customCanvasManager;
        [Header("Out")]
        [SerializeField] private RenderTextureOutput renderTextureOutput;
        [SerializeField] private RawImage rawImage;
        [SerializeField] private RectTransform rawImageRect;
        [Header("UI")]
        [SerializeField] private TMP_InputField sizeXInputField;
        [SerializeField] private TMP_InputField sizeYInputField;
        [SerializeField] private TMP_InputField posXInputField;
        [SerializeField] private TMP_InputField posYInputField;
        #endregion

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id = null)
        {
            textureModuleData = new TextureModuleData();
            base.Init(null, null, id);
            textureModuleData.moduleType = ModuleType.Normal;
            textureModuleData.moduleID = id;
            if (_moduleData is null)
            {
                // 初期データを設定する
                textureModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                textureModuleData.moduleName = this.gameObject.name;
            }
            else
            {
                // JSONデータを適用する
                if (PolymorphicModuleData.TryCast<TextureModuleData>(_moduleData, rawJson, out var dat))
                {
                    textureModuleData = dat;
                    // Color is applied to the image directly, while size and position below are
                    // restored only as field text.
                    SetImageColor(textureModuleData.color);
                    // These numbers reach the rect only through the field change handlers
                    // subscribed in SetupEvent.
                    sizeXInputField.text = textureModuleData.sizeX.ToString();
                    sizeYInputField.text = textureModuleData.sizeY.ToString();
                    posXInputField.text = textureModuleData.posX.ToString();
                    posYInputField.text = textureModuleData.posY.ToString();
                    this.gameObject.transform.localPosition = textureModuleData.position;
                    SetupMidiFromModuleData(textureModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }
            //基本データ部分を作る(moduleDataはnullを避ける)
            this.moduleData = textureModuleData;
        }

        protected override void SetupEvent()
        {
            // Every field edit is parsed into the rect, whether it was typed by hand or written by
            // a float input.
            sizeXInputField.onValueChanged.AsObservable().Subscribe(value => SetImageSizeX(value)).AddTo(this);
            sizeYInputField.onValueChanged.AsObservable().Subscribe(value => SetImageSizeY(value)).AddTo(this);
            posXInputField.onValueChanged.AsObservable().Subscribe(value => SetImagePosX(value)).AddTo(this);
            posYInputField.onValueChanged.AsObservable().Subscribe(value => SetImagePosY(value)).AddTo(this);

            colorInput.OnColorChanged.Subscribe(value => SetImageColor(value)).AddTo(this);
            // External values are written into the fields, so the shown text and the rect stay in
            // step and both paths share the same parsing.
            sizeXInput.OnFloatChanged.Subscribe(value => sizeXInputField.text = value.ToString());
            sizeYInput.OnFloatChanged.Subscribe(value => sizeYInputField.text = value.ToString());
            posXInput.OnFloatChanged.Subscribe(value => posXInputField.text = value.ToString());
            posYInput.OnFloatChanged.Subscribe(value => posYInputField.text = value.ToString());

            // Started without awaiting; it runs over later frames while setup continues.
            SetRenderTexture();
        }
        /// <summary>
        /// Waits frame by frame until the output holds a texture. Then it keeps sending this
        /// canvas's render texture each frame until the output's texture is no longer named
        /// "Default".
        /// </summary>
        async UniTaskVoid SetRenderTexture()
        {
            Debug.Log("A1");
            while (renderTextureOutput.RenderTexture == null)
            {
                await UniTask.DelayFrame(1);
            }
            while (renderTextureOutput.RenderTexture.name == "Default")
            {
                Debug.Log("A2");
                renderTextureOutput.OnNext(customCanvasManager.RenderTexture);
                await UniTask.DelayFrame(1);
            }
            Debug.Log("A3");
        }
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be a TextureModuleData, or the cast throws. Values are read from the image
            // itself, so a field holding unparsable text is saved as the last value that did
            // parse.
            textureModuleData = (TextureModuleData)md;
            textureModuleData.color = rawImage.color;
            Vector2 imageSize = rawImageRect.sizeDelta;
            textureModuleData.sizeX = imageSize.x;
            textureModuleData.sizeY = imageSize.y;
            Vector3 imagePos = rawImageRect.localPosition;
            textureModuleData.posX = imagePos.x;
            textureModuleData.posY = imagePos.y;
            md = textureModuleData;
            return md;
        }
        public void SetImageColor(Color color)
        {
            rawImage.color = color;
        }
        /// <summary>
        /// Text that float.TryParse rejects, such as an empty field or a lone minus sign while
        /// typing, is ignored and the old size kept. Only the width changes.
        /// </summary>
        private void SetImageSizeX(string value)
        {
            float i;
            if (float.TryParse(value, out i))
            {
                rawImageRect.sizeDelta = new Vector2((float)i, rawImageRect.sizeDelta.y);
            }
        }
        private void SetImageSizeY(string value)
        {
            float i;
            if (float.TryParse(value, out i))
            {
                rawImageRect.sizeDelta = new Vector2(rawImageRect.sizeDelta.x, (float)i);
            }
        }

        /// <summary>
        /// Changes only the local x position, keeping y and z as they are.
        /// </summary>
        private void SetImagePosX(string value)
        {
            float i;
            if (float.TryParse(value, out i))
            {
                rawImageRect.localPosition = new Vector3(i, rawImageRect.localPosition.y, rawImageRect.localPosition.z);
            }
        }
        private void SetImagePosY(string value)
        {
            float i;
            if (float.TryParse(value, out i))
            {
                rawImageRect.localPosition = new Vector3(rawImageRect.localPosition.x, i, rawImageRect.localPosition.z);
            }
        }
        private void OnDestroy()
        {
            // Destroying the manager's object runs its OnDestroy, which destroys its render
            // texture and canvas object along with it.
            Destroy(customCanvasManager.gameObject);
        }
    }

}
