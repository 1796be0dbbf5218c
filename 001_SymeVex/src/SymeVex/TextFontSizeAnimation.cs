/*
 * Enlarges a TextMeshPro text's font size by 10 from its current value over the given duration,
 * and the caller can await the end. Dispose kills an unfinished tween, and Clone returns a fresh
 * instance.
 */
using UnityEngine;
using TMPro;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using System;

namespace SymeVex
{
    public class TextFontSizeAnimation : ITextAnimation, IDisposable
    {
        private Tween tween;

        public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
        {
            float currentFontSize = tmpText.fontSize;
            // Each run starts from the size the last one left, so sizes climb: 36 becomes 46, then
            // 46 becomes 56.
            float targetFontSize = currentFontSize + 10f;

            tween = DOVirtual.Float(currentFontSize, targetFontSize, animDuration, (value) =>
            {
                tmpText.fontSize = value;
            })
            .SetEase(Ease.InOutSine)
            .SetLink(tmpText.gameObject);

            await tween.AsyncWaitForCompletion();
        }

        public ITextAnimation Clone()
        {
            return new TextFontSizeAnimation();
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
