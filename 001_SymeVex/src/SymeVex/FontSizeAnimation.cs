/*
 * Grows a TextMeshPro text's font size from a fixed 40 to 80 over the given duration, and the
 * caller can await the end. Dispose kills an unfinished tween, and Clone returns a fresh instance.
 */
using UnityEngine;
using TMPro;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using System;

namespace SymeVex
{
    public class FontSizeAnimation : ITextAnimation, IDisposable
    {
        private Tween tween;

        public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
        {
            //開始時にフォントサイズを初期値に戻しておく
            tmpText.fontSize = 40; 

            tween = DOVirtual.Float(40, 80, animDuration, (value) =>
            {
                // The cast drops the fraction, so the size moves in whole steps: a tween value of
                // 57.8 is shown as 57.
                tmpText.fontSize = (int)value;
            })
            .SetEase(Ease.InOutSine)
            .SetLink(tmpText.gameObject);

            await tween.AsyncWaitForCompletion();
        }

        public ITextAnimation Clone()
        {
            return new FontSizeAnimation();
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
