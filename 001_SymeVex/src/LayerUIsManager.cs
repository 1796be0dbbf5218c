/*
 * Holds a shared list of layer UI managers, set in the Inspector or by other code.
 */
using System.Collections.Generic;
using UnityEngine;

public class LayerUIsManager : MonoBehaviour
{
    [SerializeField] public List<LayerUISettingsManager> layerUISettingManagerList = new List<LayerUISettingsManager>();
}
