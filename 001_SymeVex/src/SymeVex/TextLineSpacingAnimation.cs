/*
 * Tweens lineSpacing from its current value to that value plus 10 over animDuration with
 * InOutSine, and does not restore the original afterwards.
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
public class TextLineSpacingAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストの行の高さを取得
        float originalLineSpacing = tmpText.lineSpacing;
        // アニメーション後の行の高さを設定
        float endLineSpacing = originalLineSpacing + 10.0f;

        // 行の高さをアニメーションさせる
        tween = DOVirtual.Float(originalLineSpacing, endLineSpacing, animDuration, value
            =>
        {
            tmpText.lineSpacing = value;
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        // Returns once the tween finishes; SetLink kills the tween if the text's GameObject is
        // destroyed.
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextLineSpacingAnimation();
    }
    /// <summary>
    /// Kills and clears the tween, so a second call does nothing.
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
