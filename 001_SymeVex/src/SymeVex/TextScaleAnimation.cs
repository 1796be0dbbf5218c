/*
 * Resets the text's local scale to one and grows it uniformly to two over animDuration with
 * InOutSine.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;
using DG.Tweening;
using UniRx;
using System;
using Cysharp.Threading.Tasks;

namespace SymeVex {
public class TextScaleAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストのスケールを初期化
        tmpText.transform.localScale = Vector3.one;

        // テキストのスケールをアニメーションさせる
        tween = DOVirtual.Float(1, 2, animDuration, value
            =>
        {
            // Multiplying Vector3.one scales z too, and any scale set by TextAnimator.SetSize is
            // replaced. Example: value 1.5 gives (1.5,1.5,1.5).
            tmpText.transform.localScale = Vector3.one * value;
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextScaleAnimation();
    }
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
