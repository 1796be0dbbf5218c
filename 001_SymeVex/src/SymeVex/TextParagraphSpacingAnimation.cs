/*
 * Raises paragraphSpacing by 10 from whatever it currently is, over animDuration with InOutSine,
 * and leaves it raised.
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
public class TextParagraphSpacingAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストの段落間隔を取得
        float originalParagraphSpacing = tmpText.paragraphSpacing;
        // アニメーション後の段落間隔を設定
        float endParagraphSpacing = originalParagraphSpacing + 10.0f;

        // 段落間隔をアニメーションさせる
        tween = DOVirtual.Float(originalParagraphSpacing, endParagraphSpacing, animDuration, value
            =>
        {
            // Written on every tween step. Example: spacing 5 ends at 15.
            tmpText.paragraphSpacing = value;
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextParagraphSpacingAnimation();
    }
    /// <summary>
    /// Kills and nulls the tween, so repeated calls do nothing.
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
