/*
 * A no-op effect: AnimateText finishes at once without changing the text.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;
using DG.Tweening;
using UniRx;
using Cysharp.Threading.Tasks;

namespace SymeVex {
public class TextPlaneAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // NOP
    }

    public ITextAnimation Clone()
    {
        return new TextPlaneAnimation();
    }
    /// <summary>
    /// tween is never assigned in this class, so this always finds null and returns.
    /// </summary>
    public void Dispose() 
    {
        if (tween != null) 
        {
            tween.Kill();
            tween = null;
        }
    }
}
}
