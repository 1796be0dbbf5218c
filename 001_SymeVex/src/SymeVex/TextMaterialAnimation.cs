/*
 * Thickens the outline of the text's font material by 2 over animDuration with InOutSine, reading
 * and writing the _OutlineWidth shader float on one material reference.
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
public class TextMaterialAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // The material is captured once, so every tween step writes to this same object.
        Material originalMaterial = tmpText.fontMaterial;

        // テキストのアウトラインの太さを取得
        float originalOutlineWidth = originalMaterial.GetFloat("_OutlineWidth");
        // アニメーション後のアウトラインの太さを設定
        float endOutlineWidth = originalOutlineWidth + 2.0f;

        // アウトラインの太さをアニメーションさせる
        tween = DOVirtual.Float(originalOutlineWidth, endOutlineWidth, animDuration, value
            =>
        {
            // Example: a width of 0.1 reaches 2.1 at the end, and the value is not set back
            // afterwards.
            originalMaterial.SetFloat("_OutlineWidth", value);
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextMaterialAnimation();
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
