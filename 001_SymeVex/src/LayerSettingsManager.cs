/*
 * Holds a layer's settings and hands out references to the components that make up the layer.
 * Awake takes the output size from GlobalSettings and finds the scene object named LayerFactory.
 * Start names the GameObject after its LayerInfomation, links that info back to this component,
 * and copies the name onto the camera, opacity slider, preview toggle and label. The video, PNG,
 * mask and Spout controllers read the size through Local_x_width and Local_y_height.
 */
using UnityEngine;
using VJUI;
using TMPro;

public class LayerSettingsManager : MonoBehaviour
{
	[SerializeField]
	public bool isLayerGroup;
	[SerializeField]
	public LayerInfomation layerInfo;
	public LayerInfomation LayerInfo { get { return layerInfo; } set { layerInfo = value; } }
	[SerializeField]
	private LayerFactory layerFactory;

	[SerializeField]
	public int local_x_width;
	/// <summary>
	/// Overwritten in Awake with the global width, so a component that reads this in its own Awake
	/// sees the global value only if this Awake ran first.
	/// </summary>
	public int Local_x_width { get { return local_x_width; } private set { local_x_width = value; } }
	[SerializeField]
	public int local_y_height;
	public int Local_y_height { get { return local_y_height; } private set { local_y_height = value; } }

	[Header("名前を変更するオブジェクト")]
	[SerializeField]
	private GameObject fxCamera;
	[SerializeField]
	private GameObject opacitySlider;
	[SerializeField]
	private GameObject previewToggle;
	[SerializeField]
	private TMP_Text textTMP;


	[Header("UIInspectorの参照を持つだけ")]
	[SerializeField]
	private UIInspector uIInspector;
	public UIInspector UIInspector { get { return uIInspector; } private set { uIInspector = value; } }

	[Header("AdjustLayerCanvasの参照を持つだけ")]
	[SerializeField]
	private AdjustLayerCanvas adjustLayerCanvas;
	public AdjustLayerCanvas AdjustLayerCanvas { get { return adjustLayerCanvas; } private set { adjustLayerCanvas = value; } }
	[Header("SoftMaskUIManagerの参照を持つだけ")]
	[SerializeField]
	private SoftMaskUIManager softMaskUIManager;
	public SoftMaskUIManager SoftMaskUIManager { get { return softMaskUIManager; } private set { softMaskUIManager = value; } }

	[Header("LayerUISettingsManagerの参照を持つだけ")]
	[SerializeField]
	private LayerUISettingsManager layerUISettingsManager;
	public LayerUISettingsManager LayerUISettingsManager { get { return layerUISettingsManager; } private set { layerUISettingsManager = value; } }

	[Header("CustomContentTexSenderの参照を持つだけ")]
	[SerializeField]
	private CustomContentTexSender customContentTexSender;
	public CustomContentTexSender CustomContentTexSender { get { return customContentTexSender; } private set { customContentTexSender = value; } }


	[Header("FxedContentControllerの参照持つだけ")]
	[SerializeField]
	private FxedContentController fxedContentController;
	public FxedContentController FxedContentController { get { return fxedContentController; } private set { fxedContentController = value; } }

	[Header("LayerGroupControllerの参照持つだけ")]
	[SerializeField]
	private LayerGroupController layerGroupController;
	public LayerGroupController LayerGroupController { get { return layerGroupController; } }
	
	[Header("BlendModeのDropDownの参照持つだけ")]
	[SerializeField]
	private TMP_Dropdown blendModeDropdownTMP;
	public TMP_Dropdown BlendModeDropdownTMP { get { return blendModeDropdownTMP; } }



	private void Awake() {
		local_x_width = GlobalSettings.Instance.Global_x_width;
		local_y_height = GlobalSettings.Instance.Global_y_height;

		// The object is looked up by exact name. If no such object exists, GetComponent is called
		// on null and throws.
		layerFactory = GameObject.Find("LayerFactory").GetComponent<LayerFactory>();
	}

	private void Start()
	{
		gameObject.name = layerInfo.Layer_Name;
		// Gives the layer info a way back to this manager, and the lookup returns this same
		// component.
		layerInfo.layerSettingsManager = this.gameObject.GetComponent<LayerSettingsManager>();

		fxCamera.name = gameObject.name;
		opacitySlider.name = gameObject.name;
		textTMP.text = gameObject.name;
		// The preview toggle is optional, while the camera, slider and label must be assigned.
		if(previewToggle != null)
		{
			previewToggle.name = gameObject.name;
		}

	}



}
