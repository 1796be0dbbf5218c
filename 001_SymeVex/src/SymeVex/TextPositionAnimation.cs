/*
 * Snaps the text to local position zero, then slides it along local x from 0 to 100 over
 * animDuration with InOutSine, keeping y and z at 0.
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
public class TextPositionAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストの位置を初期化
        tmpText.transform.localPosition = Vector3.zero;

        // テキストの位置をアニメーションさせる
        tween = DOVirtual.Float(0, 100, animDuration, value =>
        {
            // This overwrites any position set by TextAnimator.SetPosition for the whole run.
            // Example: at tween value 50 the local position is (50,0,0).
            tmpText.transform.localPosition = new Vector3(value, 0, 0);
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextPositionAnimation();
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
