/*
 * Mirrors a UI toggle onto a bool output. Each change of the toggle is sent to the output, and the
 * toggle state is saved in and restored from the module data along with the module's position.
 */
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class ToggleModule : Module
    {
        [System.Serializable]
        public class ToggleModuleData : PolymorphicModuleData
        {
            public bool toggleBool;
        }
        [SerializeField] private ToggleModuleData toggleModuleData;

        [Header("In/Out")]
        [SerializeField] private BoolOutput boolOutput;

        [Header("uGUI")]
        [SerializeField] private Toggle toggle;

        public override void Init(PolymorphicModuleData _moduleData,string rawJson,string id = null)
        {
            // Module data starts fresh on every Init. Without saved data it gets a new hyphen-free
            // GUID and the object's name. A failed cast logs an error and keeps the fresh data.
            toggleModuleData = new ToggleModuleData();
            base.Init(null, null, id);
            toggleModuleData.moduleType = ModuleType.Normal;
            toggleModuleData.moduleID = id;
            if(_moduleData is null)
            {
                // 初期データを設定する
                toggleModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                toggleModuleData.moduleName = this.gameObject.name;
            }
            else
            {
                // JSONデータを適用する
                if(PolymorphicModuleData.TryCast<ToggleModuleData>(_moduleData, rawJson, out var dat))
                {
                    toggleModuleData = dat;
                    // Setting isOn raises the toggle's change event when the value differs, so a
                    // restored state reaches the output if SetupEvent has already subscribed.
                    toggle.isOn = toggleModuleData.toggleBool;
                    this.gameObject.transform.localPosition = toggleModuleData.position;
                    SetupMidiFromModuleData(toggleModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }
            //基本データ部分を作る(moduleDataはnullを避ける)
            this.moduleData = toggleModuleData;
        }

        protected override void SetupEvent()
        {
            toggle.OnValueChangedAsObservable().Subscribe(value =>{boolOutput.OnNext(value);}).AddTo(this);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be a ToggleModuleData, or the cast throws; the current toggle state
            // overwrites the saved one.
            toggleModuleData = (ToggleModuleData)md;
            toggleModuleData.toggleBool = toggle.isOn;
            md = toggleModuleData;
            return md;
        }

    }

}
