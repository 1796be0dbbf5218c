/*
 * Keeps a list of layer settings managers for other code to read.
 */
using System.Collections.Generic;
using UnityEngine;

public class LayersManager : MonoBehaviour
{
    [SerializeField]
    public List<LayerSettingsManager> layerSettingsManagerList = new List<LayerSettingsManager>();

}
