/*
 * Spins the text one full turn about z over animDuration, starting from identity. It uses
 * transform.rotation, not localRotation, so the world orientation is set regardless of the parent.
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
public class TextRotationAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストの回転を初期化
        tmpText.transform.rotation = Quaternion.Euler(0, 0, 0);

        // テキストの回転をアニメーションさせる
        tween = DOVirtual.Float(0, 360, animDuration, value
            =>
        {
            // At 360 the orientation matches the start again; for example, value 90 gives a
            // quarter turn.
            tmpText.transform.rotation = Quaternion.Euler(0, 0, value);
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextRotationAnimation();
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
