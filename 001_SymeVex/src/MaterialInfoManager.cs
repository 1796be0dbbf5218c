/*
 * Supplies material records by reloading every cached JSON through the converter after a one-frame
 * yield, then returning the new list.
 */
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;

public class MaterialInfoManager : MonoBehaviour, IGetRawMatInfoList
{
    [Header("MatInfos")]
    [SerializeField] List<MaterialInformation> materialInfoList = new List<MaterialInformation>();

    [SerializeField] JsonToMatInfoListConverter jsonToMatInfoListConverter;

    /// <summary>
    /// Each call replaces materialInfoList with a new list, so lists returned earlier are not
    /// updated.
    /// </summary>
    public async UniTask<List<MaterialInformation>> GetRawMaterialInfoList()
    {
        await LoadMaterialInfomations();
        return materialInfoList;
    }


    async UniTask LoadMaterialInfomations()
    {
        await UniTask.Yield();
        materialInfoList = jsonToMatInfoListConverter.GetMatInfoList();
    }
}
