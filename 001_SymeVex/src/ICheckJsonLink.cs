/*
 * Contract that returns, for a path, a flag paired with a MaterialInformation.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;

public interface ICheckJsonLink
{
    (bool, MaterialInformation) HaveJson(string path);
}
