/*
 * Resets characterSpacing to 0 and widens it to 10 over animDuration; the previous spacing is
 * discarded, not restored.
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
public class TextSpread : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // 文字スペースを初期化
        tmpText.characterSpacing = 0f;

        // 文字スペースをアニメーションさせる
        tween = DOVirtual.Float(0f, 10f, animDuration, value 
            => 
        {
            // InSine starts slow and speeds up, unlike the InOutSine used by the other effects in
            // this set.
            tmpText.characterSpacing = value;
        })
        .SetEase(Ease.InSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextSpread();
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
