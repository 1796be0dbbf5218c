/*
 * Shows a watermark RawImage over the master canvas in trial mode; otherwise the component removes
 * itself after ten seconds.
 */
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;

public class WaterMarkManager : MonoBehaviour
{
    [SerializeField]
    Transform rawImageTrans;

    [SerializeField]
    Transform masterCanvas;

    [SerializeField]
    bool isTrialVer;

    private async void Start()
    {
        await UniTask.Delay(TimeSpan.FromSeconds(10));
       
        if (!isTrialVer)
        {
            Destroy(this.gameObject);
        }
    }
    public void OnExpired()
    {
        rawImageTrans.SetParent(masterCanvas,false);
        rawImageTrans.localPosition = Vector3.zero;
        isTrialVer = true;
    }

    private void Update()
    {
        if (isTrialVer)
        {
            // Moving it to the last sibling each frame keeps it drawn above canvas children added
            // later.
            rawImageTrans.SetAsLastSibling();
        }
    }
}
