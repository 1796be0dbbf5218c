/*
 * Collects a name and a layer type and asks the LayerFactory to create a layer from them.
 * SetLayerType records the type beforehand; CreateLayerFromButton then builds a new
 * LayerInfomation from the input field text and that recorded type and passes it on.
 */
using TMPro;
using UnityEngine;
using VJUI;

public class CreateLayerButtonManager : MonoBehaviour
{
    [SerializeField] private LayerFactory layerFactory;
    [SerializeField] private LayerInfomation layerInfo;

    [SerializeField] private LayerInfomation.LayerType layerType;

    [SerializeField] private TMP_InputField inputFieldTMP;


    private void InitLayerInfo()
    {
        layerInfo = new LayerInfomation();
        if (inputFieldTMP.text == null)
        {
            layerInfo.Layer_Name = null;
        }
        else
        {
            layerInfo.Layer_Name = inputFieldTMP.text;   
        }
        layerInfo.Layer_Type = layerType;
    }

    /// <summary>
    /// Maps 0 to UnityVideo, 1 to Group, 2 to NDI and 3 to Spout; any other value leaves the
    /// previous type in place.
    /// </summary>
    public void SetLayerType(int value)
    {
        if (value == 0)
        {
            layerType = LayerInfomation.LayerType.UnityVideo;
        }
        else if (value == 1)
        {
            layerType = LayerInfomation.LayerType.Group;
        }
        else if (value == 2)
        {
            layerType = LayerInfomation.LayerType.NDI;
        }
        else if (value == 3)
        {
            layerType = LayerInfomation.LayerType.Spout;
        }
    }


    public void CreateLayerFromButton()
    {
        InitLayerInfo();
        layerFactory.CreateLayer(layerInfo);
    }
}
