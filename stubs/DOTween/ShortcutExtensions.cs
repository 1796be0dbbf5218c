// Stand-in for DOTween (ShortcutExtensions, DOTweenModuleUI): tweens of Unity components' values, killed when the
// component is destroyed (DOTween's safe mode).
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        /// <summary>
        /// DOTween's DOMove also accepts a snapping flag that rounds the position to whole numbers;
        /// this stub has no such parameter.
        /// </summary>
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration) =>
            DOTween.AddFor(target, new ValueTweener<Vector3>(() => target.position, x => target.position = x, endValue, duration, Vector3.LerpUnclamped));

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration) =>
            DOTween.AddFor(target, new ValueTweener<Vector3>(() => target.localPosition, x => target.localPosition = x, endValue, duration, Vector3.LerpUnclamped));

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            DOTween.AddFor(target, new ValueTweener<Vector3>(() => target.localScale, x => target.localScale = x, new Vector3(endValue, endValue, endValue), duration,
                Vector3.LerpUnclamped));

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            DOTween.AddFor(target, new ValueTweener<float>(() => target.alpha, x => target.alpha = x, endValue, duration, Mathf.LerpUnclamped));

        public static Tweener DOFade(this TMPro.TMP_Text target, float endValue, float duration) =>
            DOTween.AddFor(target, new ValueTweener<float>(() => target.alpha, x => target.alpha = x, endValue, duration, Mathf.LerpUnclamped));

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration) =>
            DOTween.AddFor(target, new ValueTweener<Vector2>(() => target.anchoredPosition, x => target.anchoredPosition = x, endValue, duration, Vector2.LerpUnclamped));
    }
}
