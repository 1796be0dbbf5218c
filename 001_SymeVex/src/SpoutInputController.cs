/*
 * Receives a Spout stream into a render texture sized to the layer and lets the user pick the
 * sender from a dropdown. Start wires the dropdown to OnChangeValue and the button to a rescan,
 * then creates the texture and fills the list. The dropdown options and _sourceNames are filled
 * from the same list, so a dropdown index picks the name at that index.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using Klak.Spout;


public class SpoutInputController : MonoBehaviour
{
    [SerializeField]
    private LayerSettingsManager layerSettingsManager;
    [SerializeField]
    private int x_width;
    [SerializeField]
    private int y_height;

    private List<string> _sourceNames = new List<string>();
    [SerializeField]
    private RenderTexture renderTexture;
    public RenderTexture SpoutRenderTexture { get { return renderTexture; } private set { renderTexture = value; } }
    [SerializeField]
    private SpoutReceiver _receiver;


//UIを実装するために参照するやつここから
    [Header("UI")]
    [SerializeField]
    private TMP_Dropdown _dropdownTMP;
    [SerializeField]
    private Button button;
//UIを実装するために参照するやつここまで

    private void Awake()
    {
        x_width = layerSettingsManager.Local_x_width;
        y_height = layerSettingsManager.Local_y_height;
    }

    private void Start()
    {
        _dropdownTMP.onValueChanged.AddListener(value =>
        {
            OnChangeValue(value);
        });
        
        button.onClick.AddListener(()=>{
            RefleshDropdown();
        });
        
        SetupSpoutInput();
    }

    public void SetupSpoutInput()
    {
        InitSpoutReceiver();
        InitDropdown();
    }

    void InitSpoutReceiver()
    {
        renderTexture = new RenderTexture(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        renderTexture.Create();
        // The receiver writes each incoming frame into this texture, which the sender component
        // hands on.
        _receiver.targetTexture = renderTexture;
    }

    void InitDropdown()
    {
        _sourceNames = SpoutManager.GetSourceNames().ToList();
        _dropdownTMP.ClearOptions();
        _dropdownTMP.AddOptions(_sourceNames);
        _dropdownTMP.value = 0;
        _dropdownTMP.RefreshShownValue();
        // Selects the first sender only when at least one is found.
        if(_sourceNames?.Count != 0)
        {
        OnChangeValue(0);

        }

    }


    /// <summary>
    /// Rescans without changing the receiver's source, so the user must pick again to switch.
    /// </summary>
    void RefleshDropdown()
    {
        _sourceNames = SpoutManager.GetSourceNames().ToList();
        _dropdownTMP.ClearOptions();
        _dropdownTMP.AddOptions(_sourceNames);
        _dropdownTMP.RefreshShownValue();
    }

    public void OnChangeValue(int value)
    {

        // Throws if the index is past the end of the list.
        _receiver.sourceName = (_sourceNames[value]);

    }



    public void SetClearSpoutInput()
    {
        Destroy(renderTexture);
    }
}
