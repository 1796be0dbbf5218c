/*
 * Runs a lyric display whose settings live in reactive properties and drive a LyricGenerator, with
 * the rendered image exposed through a render-texture output. Init builds the module data, either
 * fresh with a new GUID or cast from saved data, and loads any saved values into the properties.
 * SetupEvent links three sources of change to those properties: the text fields, a file dialog and
 * connected input ports. It also forwards every property change to the generator and back to the
 * fields. GetDerivedModuleData copies the current values out again for saving.
 */
using System;
using UniRx;
using SymeVex.Content;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Crosstales.FB;
using Cysharp.Threading.Tasks;


namespace SymeVex.ModularSystem
{

    public class LyricModule : Module
    {
        /// <summary>
        /// The persisted settings; the same ten fields are read in Init and written in
        /// GetDerivedModuleData, so a new setting needs this class and both methods changed
        /// together.
        /// </summary>
        [Serializable]
        public class LyricModuleData : PolymorphicModuleData
        {
            [PackageDependency(PackageDependencyKind.File)]
            public string lyricFilePath;
            public Color color;
            public float fadeInDuration;
            public float fadeOutDuration;
            public float animationDuration;
            public float sizeX;
            public float sizeY;
            public float posX;
            public float posY;
            public int animationIndex;
        }

        /// <summary>
        /// Working copy that Init fills or replaces and GetDerivedModuleData writes back into; Init
        /// also hands it to the base as moduleData.
        /// </summary>
        [SerializeField]
        LyricModuleData lyricModuleData;

        /// <summary>
        /// Input ports fed by connected output modules; in SetupEvent each port's stream overwrites
        /// the matching current value, and the three triggers step or reset the lyric index.
        /// </summary>
        [Header("In")]
        [SerializeField]
        ColorInput colorInput;
        [SerializeField]
        FloatInput fadeInDurationInput;
        [SerializeField]
        FloatInput fadeOutDurationInput;
        [SerializeField]
        FloatInput animationDurationInput;
        [SerializeField]
        FloatInput sizeXInput;
        [SerializeField]
        FloatInput sizeYInput;
        [SerializeField]
        FloatInput posXInput;
        [SerializeField]
        FloatInput posYInput;
        [SerializeField]
        IntInput indexInput;
        [SerializeField]
        TriggerInput nextTriggerInput;
        [SerializeField]
        TriggerInput prevInput;
        [SerializeField]
        TriggerInput resetInput;

        /// <summary>
        /// Source of the render texture that SetRenderTexture keeps pushing into
        /// renderTextureOutput.
        /// </summary>
        [SerializeField]
        CustomCanvasManager customCanvasManager;

        [Header("Out")]
        [SerializeField]
        RenderTextureOutput renderTextureOutput;

        [SerializeField]
        LyricGenerator lyricGenerator;

        /// <summary>
        /// Every setting lives in these properties. Saved data, UI fields and input ports all write
        /// here, and subscribers forward each change to lyricGenerator and back to the fields. The
        /// defaults only hold for a new module, since loaded data overwrites them; the path starts
        /// as null.
        /// </summary>
        [Header("Value")]
        [SerializeField]
        ReactiveProperty<string> currentLyricFilePath = new ReactiveProperty<string>();

        [SerializeField]
        ReactiveProperty<UnityEngine.Color> currentColor = new ReactiveProperty<UnityEngine.Color>(UnityEngine.Color.white);

        [SerializeField]
        ReactiveProperty<float> currentFadeInDuration = new ReactiveProperty<float>(0.5f);

        [SerializeField]
        ReactiveProperty<float> currentFadeOutDuration = new ReactiveProperty<float>(0.5f);

        [SerializeField]
        ReactiveProperty<float> currentAnimationDuration = new ReactiveProperty<float>(0.5f);

        [SerializeField]
        ReactiveProperty<float> currentSizeX = new ReactiveProperty<float>(1f);

        [SerializeField]
        ReactiveProperty<float> currentSizeY = new ReactiveProperty<float>(1f);

        [SerializeField]
        ReactiveProperty<float> currentPosX = new ReactiveProperty<float>(0f);

        [SerializeField]
        ReactiveProperty<float> currentPosY = new ReactiveProperty<float>(0f);

        [SerializeField]
        ReactiveProperty<int> currentAnimationIndex = new ReactiveProperty<int>(0);
        
        /// <summary>
        /// The text fields mirror the current values in both directions; color has no field and
        /// changes only through colorInput or saved data.
        /// </summary>
        [Header("UI")]
        [SerializeField]
        private TMP_InputField lyricFilePathInputField;

        [SerializeField]
        private Button lyricFilePathButton;

        [SerializeField]
        private TMP_InputField fadeInDurationInputField;

        [SerializeField]
        private TMP_InputField fadeOutDurationInputField;

        [SerializeField]
        private TMP_InputField animationDurationInputField;

        [SerializeField]
        private TMP_InputField sizeXInputField;

        [SerializeField]
        private TMP_InputField sizeYInputField;

        [SerializeField]
        private TMP_InputField posXInputField;

        [SerializeField]
        private TMP_InputField posYInputField;

        [SerializeField]
        private TMP_InputField indexInputField;

        [SerializeField]
        LyricModuleWindow lyricModuleWindow;

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {

            // Starts from empty data so that a failed cast below still leaves an object carrying
            // the id and module type.
            lyricModuleData = new LyricModuleData();
            // The base receives nulls here; moduleData is only assigned at the end, once this data
            // has been built.
            base.Init(null, null, id);
            lyricModuleData.moduleType = ModuleType.Normal;
            lyricModuleData.moduleID = id;

            if (_moduleData == null)
            {
                // A new module gets a 32-digit hex GUID without hyphens (format "N") and takes the
                // GameObject's name.
                lyricModuleData.guidStr = Guid.NewGuid().ToString("N");
                lyricModuleData.moduleName = gameObject.name;
            }
            else
            {
                // TryCast also gets the raw JSON; on success its object replaces the working copy,
                // and each saved value is pushed into its reactive property, notifying any
                // subscribers already attached.
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out LyricModuleData castedModuleData))
                {
                    lyricModuleData = castedModuleData;
                    currentLyricFilePath.Value = lyricModuleData.lyricFilePath;
                    currentColor.Value = lyricModuleData.color;
                    currentFadeInDuration.Value = lyricModuleData.fadeInDuration;
                    currentFadeOutDuration.Value = lyricModuleData.fadeOutDuration;
                    currentAnimationDuration.Value = lyricModuleData.animationDuration;
                    currentSizeX.Value = lyricModuleData.sizeX;
                    currentSizeY.Value = lyricModuleData.sizeY;
                    currentPosX.Value = lyricModuleData.posX;
                    currentPosY.Value = lyricModuleData.posY;
                    currentAnimationIndex.Value = lyricModuleData.animationIndex;
                    lyricModuleWindow.SetModuleDataWindow(lyricModuleData.moduleWindowData);

                    // Position and MIDI setup are restored only on this loaded path.
                    gameObject.transform.localPosition = lyricModuleData.position;
                    SetupMidiFromModuleData(lyricModuleData);
                }
                else
                {
                    // On a failed cast the fresh data from above is kept and nothing is loaded.
                    Debug.LogError("キャスト失敗");
                }
            }

            // Assigning last means that on a successful cast the base gets the loaded object
            // rather than the empty one made at the start.
            moduleData = lyricModuleData;
        }

        /// <summary>
        /// Wires three layers: property to generator, UI and input ports to property, and property
        /// back to UI. A UniRx ReactiveProperty emits its current value on Subscribe, so the first
        /// block at once pushes the current settings into lyricGenerator, and the later echo block
        /// fills the fields.
        /// </summary>
        protected override void SetupEvent()
        {

            // モジュールのプロパティの更新

            currentLyricFilePath.Subscribe(value =>
            {
                // Runs on every change of path, including each keystroke in the path field.
                lyricGenerator.Init(value);
            }).AddTo(this);

            currentColor.Subscribe(value =>
            {
                lyricGenerator.SetColor(value);
            }).AddTo(this);

            currentFadeInDuration.Subscribe(value =>
            {
                lyricGenerator.SetFadeInDuration(value);
            }).AddTo(this);

            currentFadeOutDuration.Subscribe(value =>
            {
                lyricGenerator.SetFadeOutDuration(value);
            }).AddTo(this);

            currentAnimationDuration.Subscribe(value =>
            {
                lyricGenerator.SetAnimationDuration(value);
            }).AddTo(this);

            currentSizeX.Subscribe(value =>
            {
                // SetSize takes both axes, so each handler reads the other axis's current value:
                // changing sizeX from 1 to 2 with sizeY at 1 calls SetSize(2, 1). Position works
                // the same way.
                lyricGenerator.SetSize(value, currentSizeY.Value);
            }).AddTo(this);

            currentSizeY.Subscribe(value =>
            {
                lyricGenerator.SetSize(currentSizeX.Value, value);
            }).AddTo(this);

            currentPosX.Subscribe(value =>
            {
                lyricGenerator.SetPosition(value, currentPosY.Value);
            }).AddTo(this);

            currentPosY.Subscribe(value =>
            {
                lyricGenerator.SetPosition(currentPosX.Value, value);
            }).AddTo(this);

            currentAnimationIndex.Subscribe(value =>
            {
                lyricGenerator.SetAnimationIndex(value);
            }).AddTo(this);

            // UI操作によるモジュールのプロパティの更新

            lyricFilePathInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                currentLyricFilePath.Value = value;
            }).AddTo(this);

            lyricFilePathButton.OnClickAsObservable().Subscribe(_ =>
            {
                FileBrowser.Instance.OnOpenFilesComplete += onOpenFilesComplete;
                // The handler is attached before the dialog opens so that its completion event is
                // caught; the last argument limits the dialog to the csv extension.
                FileBrowser.Instance.OpenSingleFileAsync("Open file", "", "", "csv");
            }).AddTo(this);

            fadeInDurationInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // float.TryParse fails on partial or empty text, such as a cleared field or a lone
                // "-" while typing, and uses the current culture's decimal separator. On a failed
                // parse the property keeps its old value.
                if (float.TryParse(value, out float parsed)) currentFadeInDuration.Value = parsed;
            }).AddTo(this);

            // ReactiveProperty skips a value equal to its current one, so retyping 0.5 as 0.50
            // reaches neither the generator nor the echo, and the field keeps the typed text.
            fadeOutDurationInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float parsed)) currentFadeOutDuration.Value = parsed;
            }).AddTo(this);

            animationDurationInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float parsed)) currentAnimationDuration.Value = parsed;
            }).AddTo(this);

            sizeXInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float parsed)) currentSizeX.Value = parsed;
            }).AddTo(this);

            sizeYInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float parsed)) currentSizeY.Value = parsed;
            }).AddTo(this);

            posXInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float parsed)) currentPosX.Value = parsed;
            }).AddTo(this);

            posYInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float parsed)) currentPosY.Value = parsed;
            }).AddTo(this);

            indexInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // The index field is parsed the same way with int.TryParse, so the same partial-input
                // case applies.
                if (int.TryParse(value, out int parsed)) currentAnimationIndex.Value = parsed;
            }).AddTo(this);

            // UIの表示を更新

            currentFadeInDuration.Subscribe(value =>
            {
                // SetTextWithoutNotify changes the text without raising onValueChanged, so echoing
                // a value does not re-enter the parse handlers above. ToString uses the current
                // culture, the same one TryParse reads with.
                fadeInDurationInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            currentFadeOutDuration.Subscribe(value =>
            {
                fadeOutDurationInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            currentAnimationDuration.Subscribe(value =>
            {
                animationDurationInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            currentSizeX.Subscribe(value =>
            {
                sizeXInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            currentSizeY.Subscribe(value =>
            {
                sizeYInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            currentPosX.Subscribe(value =>
            {
                posXInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            currentPosY.Subscribe(value =>
            {
                posYInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            currentLyricFilePath.Subscribe(value =>
            {
                lyricFilePathInputField.SetTextWithoutNotify(value);
            }).AddTo(this);

            currentAnimationIndex.Subscribe(value =>
            {
                indexInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            // Values from connected modules overwrite whatever the UI or saved data set, and the
            // echo subscriptions above then show them in the fields.
            colorInput.OnColorChanged.Subscribe(value =>
            {
                currentColor.Value = value;
            }).AddTo(this);

            fadeInDurationInput.OnFloatChanged.Subscribe(value =>
            {
                currentFadeInDuration.Value = value;
            }).AddTo(this);

            fadeOutDurationInput.OnFloatChanged.Subscribe(value =>
            {
                currentFadeOutDuration.Value = value;
            }).AddTo(this);

            animationDurationInput.OnFloatChanged.Subscribe(value =>
            {
                currentAnimationDuration.Value = value;
            }).AddTo(this);

            sizeXInput.OnFloatChanged.Subscribe(value =>
            {
                currentSizeX.Value = value;
            }).AddTo(this);

            sizeYInput.OnFloatChanged.Subscribe(value =>
            {
                currentSizeY.Value = value;
            }).AddTo(this);

            posXInput.OnFloatChanged.Subscribe(value =>
            {
                currentPosX.Value = value;
            }).AddTo(this);

            posYInput.OnFloatChanged.Subscribe(value =>
            {
                currentPosY.Value = value;
            }).AddTo(this);

            indexInput.OnIntChanged.Subscribe(value =>
            {
                currentAnimationIndex.Value = value;
            }).AddTo(this);

            // The trigger payload is ignored; each firing steps lyricGenerator once.
            nextTriggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                lyricGenerator.ShowNextLyric();
            }).AddTo(this);

            prevInput.OnTriggerChanged.Subscribe(_ =>
            {
                lyricGenerator.ShowPreviousLyric();
            }).AddTo(this);

            resetInput.OnTriggerChanged.Subscribe(_ =>
            {
                lyricGenerator.ResetIndex();
            }).AddTo(this);

            // Started without awaiting, so SetupEvent returns while the texture setup carries on
            // over later frames.
            SetRenderTexture();
        }

        /// <summary>
        /// Detaches itself before storing the result, so each click is handled by a single
        /// completion. The path is assigned only when selected is true.
        /// </summary>
        private void onOpenFilesComplete(bool selected, string singleFile, string[] files)
        {
            FileBrowser.Instance.OnOpenFilesComplete -= onOpenFilesComplete;
            if (selected) currentLyricFilePath.Value = singleFile;
        }

        /// <summary>
        /// Waits frame by frame until renderTextureOutput has a texture. It then pushes
        /// customCanvasManager's texture once per frame for as long as the texture read back is
        /// named Default, and ends once that name differs.
        /// </summary>
        async UniTaskVoid SetRenderTexture()
        {
            Debug.Log("A1");
            while (renderTextureOutput.RenderTexture == null)
            {
                await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
            }

            while (renderTextureOutput.RenderTexture.name == "Default")
            {
                Debug.Log("A2");
                renderTextureOutput.OnNext(customCanvasManager.RenderTexture);
                await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
            }
            Debug.Log("A3");

        }

        /// <summary>
        /// The explicit cast throws InvalidCastException if md is not a LyricModuleData. Copies
        /// every current value and the window state into it, the reverse of Init's loading, and
        /// keeps it as the working copy.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            lyricModuleData = (LyricModuleData)md;
            lyricModuleData.lyricFilePath = currentLyricFilePath.Value;
            lyricModuleData.color = currentColor.Value;
            lyricModuleData.fadeInDuration = currentFadeInDuration.Value;
            lyricModuleData.fadeOutDuration = currentFadeOutDuration.Value;
            lyricModuleData.animationDuration = currentAnimationDuration.Value;
            lyricModuleData.sizeX = currentSizeX.Value;
            lyricModuleData.sizeY = currentSizeY.Value;
            lyricModuleData.posX = currentPosX.Value;
            lyricModuleData.posY = currentPosY.Value;
            lyricModuleData.animationIndex = currentAnimationIndex.Value;
            lyricModuleData.moduleWindowData = lyricModuleWindow.GetModuleWindowData();
            md = lyricModuleData;
            return md;
        }

    }
}
