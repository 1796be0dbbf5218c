using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// MIDIマッピングを行うGUI要素のうち、マッピングを行うUIではないもののスクリプト
/// </summary>
public class MappingToggle : MonoBehaviour
{
    /// <summary>
    /// マッピングモードを判定するToggle(自身)
    /// </summary>
    Toggle mappingToggle;

    /// <summary>
    /// マッピング対象のGUI
    /// インスペクタから代入
    /// </summary>
    [SerializeField] GameObject targetGUI;

    /// <summary>
    /// マッピング対象のToggle
    /// 現在は特になし
    /// </summary>
    Toggle targetToggle;

        /// <summary>
    /// マッピング対象のSlider
    /// 現在は特になし
    /// </summary>
    Slider targetSlider;

    /// <summary>
    /// マッピング対象のButton
    /// 現在は特になし
    /// </summary>
    Button targetButton;

    /// <summary>
    /// マッピング対象のTMPProDropdown
    /// </summary>
    TMP_Dropdown targetDropdown;

    #region Monobehaviorメソッド

    // Start is called before the first frame update
    void Start()
    {
        // The Toggle must sit on this same GameObject; without it the group assignment below
        // throws.
        mappingToggle = this.gameObject.GetComponent<Toggle>();

        // Walks a fixed scene path by name, so renaming or moving any of these objects breaks it.
        // Joining the group lets only one mapping toggle be on at a time.
        ToggleGroup toggleGroup = GameObject.Find("UserInterface").transform.Find("GUI").transform.Find("UICanvas").transform.Find("UIInspector").transform.Find("MappingToggleGroup").gameObject.GetComponent<ToggleGroup>();
        mappingToggle.group = toggleGroup;
    }

    #endregion

    /// <summary>
    /// マッピング対象のUIコンポーネントの名前を取得する
    /// </summary>
    public string GetGUIName()
    {
        // Toggleの場合
        if (targetGUI.TryGetComponent(out Toggle toggle))
        {
            // Checks run in the order Toggle, Slider, Button, Dropdown, so a target carrying more
            // than one of these reports the first match and caches only that one.
            targetToggle = toggle;
            return targetToggle.name;
        }
        // Sliderの場合
        if (targetGUI.TryGetComponent(out Slider slider))
        {
            targetSlider = slider;
            return targetSlider.name;
        }
        // Buttonの場合
        if (targetGUI.TryGetComponent(out Button button))
        {
            targetButton = button;
            return targetButton.name;
        }
        // Dropdown(TMProVer)の場合
        if (targetGUI.TryGetComponent(out TMP_Dropdown dropdown))
        {
            targetDropdown = dropdown;
            return targetDropdown.name;
        }
        // Returned when the target has none of the four components; callers get this literal text
        // rather than a null reference.
        return "Null";
    }
}
