/*
 * Fades the whole color of a TextMeshPro text over the given duration with a sine in-out ease, and
 * the caller can await the end of the fade. Clone hands out a fresh instance with no tween, and
 * Dispose kills a tween that is still running.
 */
using UnityEngine;
using TMPro;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using System;

namespace SymeVex
{
    /// <summary>
    /// テキスト全体の色を白から黒へ変化させるアニメーションを実装するクラス
    /// </summary>
    public class ColorFadeAnimation : ITextAnimation, IDisposable
    {
        private Tween tween;

        public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
        {
            // 色の初期化
            tmpText.color = Color.white;

            // DOTweenを使って時間経過で色を変化
            tween = DOVirtual.Float(0, 1f, animDuration, (value) =>
            {
                // テキスト全体を白から黒へ変化
                tmpText.color = Color.Lerp(Color.white, Color.black, value);
            })
            .SetEase(Ease.InOutSine)
            .SetLink(tmpText.gameObject);

            // SetLink kills the tween if the text's GameObject is destroyed, and that also ends
            // this wait.
            await tween.AsyncWaitForCompletion();

        }

        public ITextAnimation Clone()
        {
            return new ColorFadeAnimation();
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
