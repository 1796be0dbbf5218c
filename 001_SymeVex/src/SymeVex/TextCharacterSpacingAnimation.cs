/*
 * Widens a TextMeshPro text's character spacing by 10 from its current value over the given
 * duration, and the caller can await the end. Dispose kills an unfinished tween, and Clone returns
 * a fresh instance.
 */
using UnityEngine;
using TMPro;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using System;

namespace SymeVex
{
    public class TextCharacterSpacingAnimation : ITextAnimation, IDisposable
    {
        private Tween tween;

        public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
        {
            float currentSpacing = tmpText.characterSpacing;
            // The target is relative, so runs add up: spacing 0 goes to 10, and a second run goes
            // from 10 to 20.
            float targetSpacing = currentSpacing + 10f;

            tween = DOVirtual.Float(currentSpacing, targetSpacing, animDuration, (value) =>
            {
                tmpText.characterSpacing = value;
            })
            .SetEase(Ease.InOutSine)
            .SetLink(tmpText.gameObject);

            await tween.AsyncWaitForCompletion();
        }

        public ITextAnimation Clone()
        {
            return new TextCharacterSpacingAnimation();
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
