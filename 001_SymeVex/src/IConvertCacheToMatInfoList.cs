/*
 * Contract that produces a list of MaterialInformation and takes no arguments.
 */
using UnityEngine;
using System.Collections.Generic;

public interface IConvertCacheToMatInfoList
{
    List<MaterialInformation> GetMatInfoList();
}
