/*
 * One recorded sample that pairs a control value with the macro time it was captured at. GUIMacro
 * appends these, and the Play implementations read them back.
 */
using System;
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SymeVex.Experimental.Macro
{
    [Serializable]
    public class MacroData
    {
        public float value;
        public float time;

        public MacroData(float v, float t)
        {
            value = v;
            time = t;
        }
    }
}
