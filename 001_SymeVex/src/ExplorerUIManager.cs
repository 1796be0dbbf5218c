/*
 * Fills one panel's scrollable content with a button per material record, giving each button its
 * record and asking it to load its image.
 */
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;
using UnityEngine.UI;

public class ExplorerUIManager : MonoBehaviour
{
    [SerializeField] GameObject contentObj;
    [SerializeField] Button buttonForExplorerPrefab;
    
    
    /// <summary>
    /// async void and not awaited by its caller; it creates one button per frame, so 30 records
    /// take about 30 frames.
    /// </summary>
    public async void SetUpButtonUI(List<MaterialInformation> targetMatInfoList)
    {
        foreach(MaterialInformation matInfo in targetMatInfoList)
        {
            await UniTask.DelayFrame(1);
            GameObject targetButtonObj = Instantiate(buttonForExplorerPrefab.gameObject, new Vector3(0, 0, 0), Quaternion.identity, contentObj.transform);
            ButtonForExplorerManager buttonForExplorerManager = targetButtonObj.GetComponent<ButtonForExplorerManager>();
            buttonForExplorerManager.materialInformation = matInfo;
            buttonForExplorerManager.SetUpImage();
        }
    }
}
