/*
 * Contract that returns a list of MaterialInformation asynchronously through a UniTask.
 */
using UnityEngine;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
public interface IGetRawMatInfoList
{
    UniTask<List<MaterialInformation>> GetRawMaterialInfoList();
}
