/*
 * Animates the _OutlineWidth float of the text's font material from its current value up by 2 over
 * animDuration with InOutSine.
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
public class TextOutlineAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // One material reference serves both the initial GetFloat read and every SetFloat write in
        // the callback.
        Material originalMaterial = tmpText.fontMaterial;

        // アウトラインの太さを取得
        float originalOutlineWidth = originalMaterial.GetFloat("_OutlineWidth");
        // アニメーション後のアウトラインの太さを設定
        float endOutlineWidth = originalOutlineWidth + 2.0f;

        // アウトラインの太さをアニメーションさせる
        tween = DOVirtual.Float(originalOutlineWidth, endOutlineWidth, animDuration, value
            =>
        {
            // The width is left at its end value: 0.2 becomes 2.2, and a later run starts from
            // there.
            originalMaterial.SetFloat("_OutlineWidth", value);
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextOutlineAnimation();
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
