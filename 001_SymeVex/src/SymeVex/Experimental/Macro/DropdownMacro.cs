using TMPro;
using UniRx;

namespace SymeVex.Experimental.Macro
{
    /// <summary>
    /// UI外部スクリプト用のインターフェイスクラス
    /// MIDIマップ用
    /// </summary>
    [System.Serializable]
    public class DropdownMacro : GUIMacro
    {
        /// <summary>
        /// 対象のドロップダウン
        /// </summary>
        TMP_Dropdown dropdown;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="d">トラック用のドロップダウン</param>
        public DropdownMacro(TMP_Dropdown d)
        {
            dropdown = d;
            Init();
        }

        /// <summary>
        /// tmp_dropdownの初期化系
        /// </summary>
        protected override void Init()
        {
            // The event sends nothing on subscribing, so every value change is recorded.
            dropdown.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    Record(value);
                }).AddTo(disposables);
        }

        /// <summary>
        /// 再生用
        /// </summary>
        public override void Play()
        {
            if (macroDataList.Count == 0)
            {
                return;
            }
            // Picks the last entry earlier than the current time, assuming the list is in time
            // order.
            MacroData mdd = null;
            foreach (var md in macroDataList)
            {
                if (time > md.time)
                {
                    mdd = md;
                }
            }
            if (mdd == null)
            {
                return;
            }
            // Setting value fires onValueChanged, so playback is recorded again unless recording
            // is off.
            dropdown.value = (int)mdd.value;
        }
    }
}
