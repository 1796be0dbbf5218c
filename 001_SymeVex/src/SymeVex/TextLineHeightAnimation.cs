/*
 * Widens the text's lineSpacing by 10 from its current value over animDuration with an InOutSine
 * ease, and leaves it at the new value.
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
public class TextLineHeightAnimation : ITextAnimation
{
    /// <summary>
    /// Kept so Dispose can kill the tween; it stays null until AnimateText runs.
    /// </summary>
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストの行の高さを取得
        float originalLineHeight = tmpText.lineSpacing;
        // アニメーション後の行の高さを設定
        float endLineHeight = originalLineHeight + 10.0f;

        // 行の高さをアニメーションさせる
        tween = DOVirtual.Float(originalLineHeight, endLineHeight, animDuration, value
            =>
        {
            tmpText.lineSpacing = value;
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        // Example: lineSpacing 0 ends at 10, and a second run on the same text starts from 10 and
        // ends at 20.
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextLineHeightAnimation();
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
