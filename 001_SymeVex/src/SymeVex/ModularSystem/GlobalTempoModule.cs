/*
 * A module that mirrors the shared global BPM. Incoming floats, throttled by one frame, set the
 * global BPM. Every BPM change, whatever its source, flows through currentValue to the float
 * output and the label. Nothing beyond the base data is saved.
 */
using System;
using TMPro;
using UniRx;
using UnityEngine;
using SymeVex.Wrapper;


namespace SymeVex.ModularSystem
{
    /// <summary>
    /// グローバルテンポモジュール
    /// </summary>
    public class GlobalTempoModule : Module
    {
        // ModuleData
        [SerializeField] GlobalTempoModuleData globalTempoModuleData;

        //In/Out
        [Header("In/Out")]
        [SerializeField] private FloatInput floatInput;
        [SerializeField] private FloatOutput floatOutput;

        //--uGUI
        [Header("uGUI")]
        [SerializeField] private TMP_Text text;

        /// <summary>
        /// Local copy of the global BPM that drives the output and the label.
        /// </summary>
        public ReactiveProperty<float> currentValue = new ReactiveProperty<float>();

        #region loadModuleData

        //ModuleDataを保存
        [Serializable]
        public class GlobalTempoModuleData : PolymorphicModuleData
        {
        }

        /// <summary>
        /// Builds fresh data or restores the position and MIDI setup from saved data. A failed cast
        /// logs an error and keeps the fresh data.
        /// </summary>
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            //最初に作成
            globalTempoModuleData = new GlobalTempoModuleData();
            base.Init(null, null, id);
            globalTempoModuleData.moduleType = ModuleType.Normal;
            globalTempoModuleData.moduleID = id;


            if (_moduleData == null)
            {
                // GUID format "N" gives 32 hex digits without hyphens.
                globalTempoModuleData.guidStr = Guid.NewGuid().ToString("N");
                globalTempoModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out GlobalTempoModuleData data))
                {
                    globalTempoModuleData = data;

                    this.gameObject.transform.localPosition = globalTempoModuleData.position;
                    this.SetupMidiFromModuleData(globalTempoModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            moduleData = globalTempoModuleData;
        }

        #endregion

        protected override void SetupEvent()
        {
            //--処理
            {
                // Follows the global BPM, so changes made by other modules show up here too.
                GlobalTempoWrapper.Instance.globalTempo.bpm
                    .Subscribe((value) =>
                    {
                        currentValue.Value = value;
                    })
                    .AddTo(this);
                
                // ThrottleFrame(1) waits for one quiet frame and passes on only the last value, so
                // several inputs in the same frame set the BPM once.
                floatInput.OnFloatChanged
                    .ThrottleFrame(1)
                    .Subscribe((value) =>
                    {
                        GlobalTempoWrapper.Instance.globalTempo.bpm.Value = value;
                    })
                    .AddTo(this);

                currentValue.Subscribe((value) =>
                {
                    floatOutput.OnNext(value);
                    // "F2" gives two decimals, so 120 shows as "BPM:120.00".
                    text.text = "BPM:" + value.ToString("F2");
                }).AddTo(this);
            }
        }

        /// <summary>
        /// There are no extra fields to copy; the data is passed back as given.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            globalTempoModuleData = (GlobalTempoModuleData)md;
            //データを転移
            md = globalTempoModuleData;
            return md;
        }
    }
}
