/*
 * Drives a MIDI mapping mode from a single button. Turning it on shows the inspector window
 * through WindowController and reveals all mapping toggles. Turning it off minimizes the window
 * and hides and clears those toggles. The isMappingMode flag decides which of the two happens on
 * the next press.
 */
using UnityEngine;
using VJUI;

namespace VJUI
{
public class MidiMappingManager : MonoBehaviour {
  /// <summary>
  /// MappingToggleControllerの参照
  /// インスペクタから代入
  /// </summary>
  [SerializeField] MappingToggleController mappingToggleController;

  /// <summary>
  /// 参照の管理用
  /// </summary>
  [SerializeField] RectTransform uIInspectorWindowTransform;

  /// <summary>
  /// ウィンドウの制御
  /// </summary>
  [SerializeField] WindowController windowController;

  /// <summary>
  /// UIInspectroの制御
  /// </summary>
  [SerializeField] UIInspectorGUIManager uiInspectorGUIManager;

  /// <summary>
  /// UIInspectorGUIに一つの処理群を渡したいためにターゲットのUIをUIInspectorに渡すために使用
  /// </summary>
  [Header("UIInspectorに参照を渡すだけ")]
  public UIInspectorGUIManager uIInspectorGUIManager;

  /// <summary>
  /// The flag is set only in ShowUIInspectorWindow and cleared only in MinimizeUIInspectorWindow.
  /// Because that method is public, minimizing from outside also ends mapping mode, and the next
  /// button press reopens the window.
  /// </summary>
  bool isMappingMode; // マッピングモードかどうかを判断するフラグ
  #region ウィンドウ制御系のメソッド

  void ShowUIInspectorWindow() {
    windowController.ShowWindowFromButton();
    isMappingMode = true;
  }

  public void MinimizeUIInspectorWindow() {
    windowController.MinimizeWindowFromButton();

    // Hides the mapping toggles whenever the window is minimized, so they never stay visible under
    // a minimized inspector.
    SetInactiveMappingMode();

    // ミニマイズされるタイミングでマッピングモードが解除されるため、フラグをfalseにする
    isMappingMode = false;
  }
  #endregion

  #region マッピングモードの状態切り替え系のメソッド
  /// <summary>
  /// マッピングモードを開始するメソッド
  /// UIInspectorを表示する
  /// </summary>
  void SetActiveMappingMode() {
    mappingToggleController.SetActiveMappingToggles();
  }

  /// <summary>
  /// UIInspectorを最小化する
  /// </summary>
  void SetInactiveMappingMode() {
    mappingToggleController.SetInactiveMappingToggles();
  }

  /// <summary>
  /// MIDIマッピングを行うためにボタンを押すと
  /// </summary>
  public void ToggleMappingModeFromButton() {
    // The flag is read before either branch changes it. For example, false leads to
    // ShowUIInspectorWindow, which sets it to true, so the next press takes the other branch.
    if (isMappingMode) {
      MinimizeUIInspectorWindow();
      SetInactiveMappingMode();
    }
    else {
      ShowUIInspectorWindow();
      SetActiveMappingMode();
    }
  }

  #endregion

  void Update() {
  }
}
}
