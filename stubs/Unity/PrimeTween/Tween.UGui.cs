// Stand-in for PrimeTween's uGUI tweens: alpha of a CanvasGroup or Graphic, an Image's fill amount.
using UnityEngine;
using UnityEngine.UI;

namespace PrimeTween
{
    public partial struct Tween
    {
        public static Tween Alpha(CanvasGroup target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, (float?)null, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.alpha, (t, v) => t.alpha = v);
        public static Tween Alpha(CanvasGroup target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, startValue, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.alpha, (t, v) => t.alpha = v);
        public static Tween Alpha(Graphic target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, (float?)null, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.color.a, SetAlpha);
        public static Tween Alpha(Graphic target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, startValue, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.color.a, SetAlpha);
        public static Tween UIFillAmount(Image target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, (float?)null, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.fillAmount, (t, v) => t.fillAmount = v);
        public static Tween UIFillAmount(Image target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, startValue, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.fillAmount, (t, v) => t.fillAmount = v);

        private static void SetAlpha(Graphic g, float a)
        {
            var c = g.color;
            c.a = a;
            g.color = c;
        }
    }
}
