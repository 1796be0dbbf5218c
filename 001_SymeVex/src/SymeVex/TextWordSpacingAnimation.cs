/*
 * Increases wordSpacing by 10 from its current value over animDuration with InOutSine, and leaves
 * it there.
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
public class TextWordSpacingAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストの単語間隔を取得
        float originalWordSpacing = tmpText.wordSpacing;
        // アニメーション後の単語間隔を設定
        float endWordSpacing = originalWordSpacing + 10.0f;

        // 単語間隔をアニメーションさせる
        tween = DOVirtual.Float(originalWordSpacing, endWordSpacing, animDuration, value =>
        {
            // Example: wordSpacing 0 ends at 10, and each later run on the same text adds another
            // 10.
            tmpText.wordSpacing = value;
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextWordSpacingAnimation();
    }
    /// <summary>
    /// Kill stops the tween if it is still running, and nulling it makes a second Dispose a no-op.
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
