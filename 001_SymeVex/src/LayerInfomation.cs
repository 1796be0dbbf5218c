/*
 * A serializable record of one layer's saved parameters: its name, type, id and hierarchy
 * position, window transform, material and mask material, blend mode index, the states of its
 * toggle, slider, button and dropdown controls, position, rotation, scale, edge values and
 * softness.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.UI;

/// <summary>
/// LayerInfomation と　それに付随するクラス群
/// パラメータ保存のために必要
/// </summary>
[Serializable]
public class LayerInfomation
{
    public string Layer_Name;
    public LayerType Layer_Type;
    public enum LayerType
    {
        UnityVideo,
        UnityImage,
        Hap,
        Spout,
        NDI,
        Custom,
        Group
    }
    public int Id;
    public int Hierarchy_Num;

    public LayerSettingsManager layerSettingsManager;

    public Vector3 WindowTransform;
    public Vector3 WindowScale;

    public MaterialInformation MatInfo;

    public int blendModeIndex;

    public List<ToggleUIInformation> ToggleUIInfoList;
    public List<SliderUIInformation> SliderUIInfoList;
    public List<ButtonUIInformation> ButtonUIInfoList;
    public List<DropdownTMPUIInformation> DropdownTMPUIInfoList;

    public float xPos, yPos;
    public float xRot, yRot, zRot;
    public float xScale, yScale;

    public float left, right, top, bottom;

    public int x_Softness, y_Softness;

    public MaterialInformation MaskMatInfo;

    /// <summary>
    /// Holds records of the same type, so a group layer's children are stored recursively inside
    /// it.
    /// </summary>
    public List<LayerInfomation> childLayerInfomations;

}
