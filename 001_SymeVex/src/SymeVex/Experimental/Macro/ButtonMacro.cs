using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Experimental.Macro
{
    /// <summary>
    /// UI外部スクリプト用のインターフェイスクラス
    /// MIDIマップ用
    /// </summary>
    [System.Serializable]
    public class ButtonMacro:GUIMacro
    {
        Button button;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ButtonMacro(Button b)
        {
            button = b;
            Init();
        }

        /// <summary>
        /// ボタンの初期化系
        /// </summary>
        protected override void Init()
        {
            // Skip(1) drops the first click, so that press is never recorded.
            button.OnClickAsObservable()
                .Skip(1)
                .Subscribe(value =>
                {
                    Record(1);
                }).AddTo(disposables);
        }

        /// <summary>
        /// 再生用
        /// </summary>
        public override void Play()
        {
            // Does nothing until something has been recorded.
            if (macroDataList.Count == 0)
            {
                return;
            }
            MacroData mdd = null;
            foreach (var md in macroDataList)
            {
                // Picks the last entry earlier than the current time; this relies on the list
                // being in time order.
                if (time > md.time)
                {
                    mdd = md;
                }
            }
            if (mdd == null)
            {
                return;
            }
            // A value of 1 is a recorded press; the 0.9 threshold allows for float error.
            if (mdd.value > 0.9)
            {
                button.gameObject.GetComponent<IButtonCanMidiMapping>().OnButton();
            }
        }
    }
}
