/*
 * Records each click of the wrapped button as a macro entry with value 1. On playback, it calls
 * the button's IButtonCanMidiMapping.OnButton once for each entry that the playback time moves
 * past.
 */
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

        [System.NonSerialized]
        MacroData lastPlayed;
        [System.NonSerialized]
        float lastTime;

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
            // Every click is recorded.
            button.OnClickAsObservable()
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
            if (macroDataList.Count == 0)
            {
                return;
            }
            // Time going back (the loop wrapped or the take was scrubbed back) plays the press again.
            if (time < lastTime) lastPlayed = null;
            lastTime = time;
            // Picks the last entry in list order whose time is below the current time; if several
            // are passed in one frame, only that last one fires.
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
                lastPlayed = null;
                return;
            }
            // lastPlayed keeps a press from firing again on every frame while time stays after it.
            if (mdd == lastPlayed)
            {
                return;
            }
            lastPlayed = mdd;
            // Recorded clicks carry 1, so they pass this 0.9 threshold.
            if (mdd.value > 0.9)
            {
                button.gameObject.GetComponent<IButtonCanMidiMapping>().OnButton();
            }
        }
    }
}
