// Stand-in for DOTween (Ease, EaseManager): the ease curves. Penner's formulas for the classic eases; the Flash
// family is this stand-in's own triangle-wave form (overshoot = number of flashes).
using System;

namespace DG.Tweening
{
    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc, InOutCirc,
        InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce,
        Flash, InFlash, OutFlash, InOutFlash, INTERNAL_Zero, INTERNAL_Custom
    }
}

namespace DG.Tweening.Core.Easing
{
    public static class EaseManager
    {
        const float PiOver2 = MathF.PI * 0.5f;
        const float TwoPi = MathF.PI * 2f;

        /// <summary>Eased progress (0 at the start, 1 at the end; may overshoot) at time of duration.</summary>
        public static float Evaluate(Ease easeType, float time, float duration, float overshootOrAmplitude, float period)
        {
            if (duration <= 0f) return 1f;
            float t = time / duration;
            switch (easeType)
            {
                // INTERNAL_Custom returns linear progress in this stub, whereas DOTween evaluates
                // the tween's custom ease function or curve at this point. This stub's Evaluate
                // has no parameter for a custom ease.
                case Ease.Linear: case Ease.INTERNAL_Custom: return t;
                case Ease.INTERNAL_Zero: return 1f;
                case Ease.InSine: return 1f - MathF.Cos(t * PiOver2);
                case Ease.OutSine: return MathF.Sin(t * PiOver2);
                case Ease.InOutSine: return -0.5f * (MathF.Cos(MathF.PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad:
                    t *= 2f;
                    if (t < 1f) return 0.5f * t * t;
                    t -= 1f;
                    return -0.5f * (t * (t - 2f) - 1f);
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: t -= 1f; return t * t * t + 1f;
                case Ease.InOutCubic:
                    t *= 2f;
                    if (t < 1f) return 0.5f * t * t * t;
                    t -= 2f;
                    return 0.5f * (t * t * t + 2f);
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: t -= 1f; return -(t * t * t * t - 1f);
                case Ease.InOutQuart:
                    t *= 2f;
                    if (t < 1f) return 0.5f * t * t * t * t;
                    t -= 2f;
                    return -0.5f * (t * t * t * t - 2f);
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: t -= 1f; return t * t * t * t * t + 1f;
                case Ease.InOutQuint:
                    t *= 2f;
                    if (t < 1f) return 0.5f * t * t * t * t * t;
                    t -= 2f;
                    return 0.5f * (t * t * t * t * t + 2f);
                case Ease.InExpo: return t == 0f ? 0f : MathF.Pow(2f, 10f * (t - 1f));
                case Ease.OutExpo: return t == 1f ? 1f : 1f - MathF.Pow(2f, -10f * t);
                case Ease.InOutExpo:
                    if (t == 0f) return 0f;
                    if (t == 1f) return 1f;
                    t *= 2f;
                    if (t < 1f) return 0.5f * MathF.Pow(2f, 10f * (t - 1f));
                    return 0.5f * (2f - MathF.Pow(2f, -10f * (t - 1f)));
                case Ease.InCirc: return -(MathF.Sqrt(1f - t * t) - 1f);
                case Ease.OutCirc: t -= 1f; return MathF.Sqrt(1f - t * t);
                case Ease.InOutCirc:
                    t *= 2f;
                    if (t < 1f) return -0.5f * (MathF.Sqrt(1f - t * t) - 1f);
                    t -= 2f;
                    return 0.5f * (MathF.Sqrt(1f - t * t) + 1f);
                case Ease.InElastic:
                {
                    if (t == 0f || t == 1f) return t;
                    float p = period == 0f ? 0.3f : period;
                    float s = ElasticShift(ref overshootOrAmplitude, p);
                    t -= 1f;
                    return -(overshootOrAmplitude * MathF.Pow(2f, 10f * t) * MathF.Sin((t - s) * TwoPi / p));
                }
                case Ease.OutElastic:
                {
                    if (t == 0f || t == 1f) return t;
                    float p = period == 0f ? 0.3f : period;
                    float s = ElasticShift(ref overshootOrAmplitude, p);
                    return overshootOrAmplitude * MathF.Pow(2f, -10f * t) * MathF.Sin((t - s) * TwoPi / p) + 1f;
                }
                case Ease.InOutElastic:
                {
                    if (t == 0f || t == 1f) return t;
                    float p = period == 0f ? 0.3f * 1.5f : period;
                    float s = ElasticShift(ref overshootOrAmplitude, p);
                    t = t * 2f - 1f;
                    if (t < 0f) return -0.5f * (overshootOrAmplitude * MathF.Pow(2f, 10f * t) * MathF.Sin((t - s) * TwoPi / p));
                    return overshootOrAmplitude * MathF.Pow(2f, -10f * t) * MathF.Sin((t - s) * TwoPi / p) * 0.5f + 1f;
                }
                case Ease.InBack: return t * t * ((overshootOrAmplitude + 1f) * t - overshootOrAmplitude);
                case Ease.OutBack: t -= 1f; return t * t * ((overshootOrAmplitude + 1f) * t + overshootOrAmplitude) + 1f;
                case Ease.InOutBack:
                {
                    float s = overshootOrAmplitude * 1.525f;
                    t *= 2f;
                    if (t < 1f) return 0.5f * (t * t * ((s + 1f) * t - s));
                    t -= 2f;
                    return 0.5f * (t * t * ((s + 1f) * t + s) + 2f);
                }
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1f - OutBounce(1f - t * 2f)) * 0.5f : OutBounce(t * 2f - 1f) * 0.5f + 0.5f;
                case Ease.Flash: return Flash(t, overshootOrAmplitude);
                case Ease.InFlash: return Flash(t, overshootOrAmplitude) * t;
                case Ease.OutFlash: return Flash(t, overshootOrAmplitude) * (1f - t) + t;
                case Ease.InOutFlash:
                    return t < 0.5f ? Flash(t * 2f, overshootOrAmplitude) * t : (Flash(t * 2f - 1f, overshootOrAmplitude) * (1f - t) + t);
                default: // Unset and OutQuad
                    return -t * (t - 2f);
            }
        }

        // Penner: an amplitude below 1 is raised to 1; the sine's phase shift follows from amplitude and period.
        static float ElasticShift(ref float amplitude, float period)
        {
            if (amplitude < 1f) { amplitude = 1f; return period / 4f; }
            return period / TwoPi * MathF.Asin(1f / amplitude);
        }

        static float OutBounce(float t)
        {
            if (t < 1f / 2.75f) return 7.5625f * t * t;
            if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
            if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
            t -= 2.625f / 2.75f;
            return 7.5625f * t * t + 0.984375f;
        }

        // Triangle wave over the given number of flashes (at least one): 0 -> 1 -> 0 ...
        static float Flash(float t, float flashes)
        {
            int n = Math.Max(1, (int)MathF.Round(flashes));
            float x = t * n;
            int segment = Math.Min((int)x, n - 1);
            float local = x - segment;
            return segment % 2 == 0 ? local : 1f - local;
        }
    }
}
