/*
 * Holds a single float value and sends it out of its output port, taking new values from a
 * non-connectable input port and from a bound UI field. A trigger input re-sends the current
 * value. The value lives in currentValue, is copied into FloatModuleData when saving, and is read
 * back from it when loading.
 */
using System;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// floatモジュールクラス
    /// </summary>
    [NodeCategory("Variable", "Float", "float", 0, "float")]
    public class FloatModule : Module
    {
        /// <summary>
        /// floatモジュールデータクラス
        /// </summary>
        [Serializable]
        public class FloatModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Persisted value. GetDerivedModuleData fills it from currentValue, and
            /// TryLoadModuleData copies it back into currentValue.
            /// </summary>
            public float value = 0.0f;
        }

        // ポート

        // 入力
        [InputPort("In", "In", 0)]
        public FloatInput inputA = new FloatInput(connectable: false);
        /// <summary>
        /// A trigger does not change the value. It only re-emits currentValue through the output.
        /// </summary>
        [InputPort("Trigger", "Trigger", 0)]
        public TriggerInput triggerA = new TriggerInput(connectable: true);

        // 出力
        [OutputPort("Out", "Out", 0)]
        public FloatOutput output = new FloatOutput();

        // Rx プロパティ
        public ReactiveProperty<float> currentValue = new ReactiveProperty<float>();

        // 【重要】 serialize属性の付いたフィールドはC#側の型定義アセンブリ名まで保存されるため、リネームできない
        [SerializeField] private FloatModuleData floatModuleData;

        #region module data

        /// <summary>
        /// モジュールデータ初期化処理
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // 新規モジュールデータを作成
            floatModuleData = new FloatModuleData();

            // The returned instance becomes the data object that GetDerivedModuleData later
            // receives and fills.
            floatModuleData.moduleType = ModuleType.Normal;
            floatModuleData.moduleID = id;

            return floatModuleData;
        }

        /// <summary>
        /// モジュールデータ読込処理
        /// </summary>
        override protected bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // JSONのsubclassTypeに対応した型へ安全に変換
            if (PolymorphicModuleData.TryCast<FloatModuleData>(baseData, rawJson, out var floatData))
            {
                // The module keeps the loaded instance, so later saves write into the same object.
                floatModuleData = floatData;

                // 各パラメータを反映
                currentValue.Value = floatModuleData.value;

                // 型が一致すれば共通データに読み込み完了を通知
                moduleData = floatModuleData;

                // When this returns false, currentValue and floatModuleData are left unchanged.
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// イベント購読
        /// </summary>
        protected override void SetupEvent()
        {
            // 値の変更を出力
            currentValue.Subscribe(value =>
            {
                // A UniRx ReactiveProperty pushes its current value on subscribe and skips equal
                // values. The output therefore gets the initial value at once but no repeats of
                // the same number.
                output.OnNext(value);
            }).AddTo(this);

            // 入力ポートの値を反映
            inputA.OnFloatChanged.Subscribe(value =>
            {
                // Input goes through currentValue, so the output and the UI field both follow it.
                currentValue.Value = value;
            }).AddTo(this);

            // トリガー受信時に現在値を出力
            triggerA.OnTriggerChanged.Subscribe(_ =>
            {
                // This emits even when the value is unchanged, which the currentValue subscription
                // above would not do.
                output.OnNext(currentValue.Value);
            }).AddTo(this);
        }
        /// <summary>
        /// カスタムUI初期化処理
        /// </summary>
        public override void InitCustomUI()
        {
            // 数値表示UI
            var textField = ModuleUIHelper.CreateFloatField(currentValue, this, "F2");
            // The "F2" format shows two decimal places, for example 1.5 shows as 1.50.
            GeneratedNode.AddContent(textField);
        }

        /// <summary>
        /// モジュールデータ取得処理
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // 各パラメータを値を設定
            floatModuleData = (FloatModuleData)md;

            // Copies the live value into the data object before it is handed back for saving.
            floatModuleData.value = currentValue.Value;

            md = floatModuleData;

            return md;
        }
    }
}
