/*
 * Keeps one current color that the color input port, an HSV picker and a trigger all feed, and
 * sends colors out through the color output. Init either starts fresh data with a new GUID or
 * restores color, position, MIDI setup and window state from saved data. GetDerivedModuleData
 * writes the live color and window state back for saving. Input updates the stored color and the
 * picker, picker changes go to the output, and a trigger resends the stored color unchanged.
 */
using UnityEngine;
using HSVPicker;
using UniRx;

namespace SymeVex.ModularSystem
{
    public class ColorModule : Module
    {
        [SerializeField] private ColorModuleData colorModuleData;
        [SerializeField] private ColorModuleWindow colorModuleWindow;

        [Header("In/Out")]
        [SerializeField] private ColorInput colorInput;
        [SerializeField] private ColorOutput colorOutput;
        [SerializeField] private TriggerInput triggerInput;
        [Header("uGUI")]
        [SerializeField] private ColorPicker picker;

        /// <summary>
        /// Starts as white, so a trigger before any input or picker change sends white.
        /// </summary>
        private Color currentColor = Color.white;
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // Made first so a data object exists even when the saved data fails to cast.
            colorModuleData = new ColorModuleData();
            base.Init(null, null, id);//ここでmoduleDataがnullになっている。
            
            colorModuleData.moduleType = ModuleType.Normal;
            colorModuleData.moduleID = id;
            if (_moduleData == null)//読み込まない場合
            {
                // Format "N" gives the 32 hex digits with no hyphens.
                colorModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                colorModuleData.moduleName = gameObject.name;
            }
            else//モジュールを読み込んだ場合
            { 
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out ColorModuleData tmpColorModuleData))
                {
                    colorModuleData = tmpColorModuleData;
                    currentColor = colorModuleData.color;
                    picker.CurrentColor = colorModuleData.color;
                    gameObject.transform.localPosition = colorModuleData.position;
                    SetupMidiFromModuleData(colorModuleData);
                    // モジュールウィンドウデータの復元
                    colorModuleWindow.SetModuleDataWindow(tmpColorModuleData.moduleWindowData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            // Replaces the null left by base.Init with the subclass data; after a failed cast this
            // is the fresh object carrying only type and ID.
            moduleData = colorModuleData;
        }
        protected override void SetupEvent()
        {
            colorInput.OnColorChanged.Subscribe(value =>
            {
                currentColor = value;
                picker.CurrentColor = value;
            }).AddTo(this);

            picker.onValueChanged.AsObservable().Subscribe(value =>
            {
                currentColor = value;
                colorOutput.OnNext(value);
            }).AddTo(this);

            triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                colorOutput.OnNext(currentColor);
            }).AddTo(this);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The direct cast throws InvalidCastException if md is not a ColorModuleData.
            colorModuleData = (ColorModuleData)md;
            colorModuleData.color = currentColor;
            colorModuleData.moduleWindowData = colorModuleWindow.GetModuleWindowData();
            md = colorModuleData;
            return md;
        }
        [System.Serializable]
        public class ColorModuleData : PolymorphicModuleData
        {
            public Color color;
        }
    }
}
