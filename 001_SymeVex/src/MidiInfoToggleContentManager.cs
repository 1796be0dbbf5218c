using TMPro;
using UnityEngine;

public class MidiInfoToggleContentManager : MonoBehaviour {
  /// <summary>
  /// TMP_Textへの参照
  /// インスペクターから代入する
  /// </summary>
  [SerializeField] TMP_Text textTMP;

  #region UIの情報保持用のデータ

  /// <summary>
  /// modが「Note」かどうかを保持するデータ
  /// </summary>
  [SerializeField] MidiType _midiType;

  /// <summary>
  /// Plain pass-through so other scripts can read and set the serialized field.
  /// </summary>
  public MidiType _MidiType {
    get { return _midiType; }
    set { _midiType = value; }
  }

  /// <summary>
  /// 値参照用のインデックス
  /// </summary>
  [SerializeField] int index;

  public int Index {
    get { return index; }
    set { index = value; }
  }

  #endregion

  /// <summary>
  /// ミドルボタンの情報の初期化を行うメソッド
  /// </summary>
  /// <param name="midiChannel"></param>
  /// <param name="midiNum"></param>
  /// <param name="keyCode"></param>
  /// <param name="isKeybord"></param>
  public void InitMidiInfoToggleContent(
      MidiInputManager.MidiChannel midiChannel,
      int midiNum,
      KeyCode keyCode,
      bool isKeybord = false) {
    // Keyboard links show only the key name; otherwise the label reads channel, "Num", then the
    // number, e.g. a channel enum value followed by "Num36".
    if (isKeybord) {
      textTMP.text = keyCode.ToString();
    }
    else {
      textTMP.text = midiChannel.ToString() + "Num" + midiNum.ToString();
    }
  }
}
