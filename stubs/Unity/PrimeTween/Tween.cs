// Stand-in for PrimeTween's Tween: a handle on a running tween, and the factories the game calls (Custom, StopAll, Delay, Transform and RectTransform tweens).
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PrimeTween
{
    /// <summary>
    /// A handle on a tween. The default value is not alive; Stop and Complete on a dead handle do nothing.
    /// Other parts add their own target types through the internal Animate overloads (target, start or null for
    /// "from the current value", end, settings, getter, setter).
    /// </summary>
    public partial struct Tween : IEquatable<Tween>
    {
        internal readonly TweenCore core;
        private readonly long _id;

        internal Tween(TweenCore core) { this.core = core; _id = core.id; }

        public bool isAlive => core != null && core.id == _id && core.alive;

        /// <summary>Stops where it is, without onComplete. A tween inside a sequence is stopped with its sequence.</summary>
        public void Stop()
        {
            if (!isAlive) return;
            if (core.parent != null) { Debug.LogError("PrimeTween: a tween inside a Sequence can't be stopped on its own; stop the Sequence."); return; }
            core.Stop();
        }

        /// <summary>
        /// The warnIfTargetDestroyed argument is ignored in this stub, so the callback runs
        /// whenever the tween completes, while PrimeTween skips it when the tween's target was
        /// destroyed by then.
        /// </summary>
        public Tween OnComplete(Action onComplete, bool warnIfTargetDestroyed = true)
        {
            if (isAlive && onComplete != null) core.onComplete += onComplete;
            return this;
        }

        /// <summary>Runs <paramref name="onComplete"/> with <paramref name="target"/> at the end, unless the target was destroyed by then.</summary>
        public Tween OnComplete<T>(T target, Action<T> onComplete, bool warnIfTargetDestroyed = true) where T : class
        {
            if (isAlive && onComplete != null) core.onComplete += Guarded(target, onComplete, warnIfTargetDestroyed);
            return this;
        }

        internal static Action Guarded<T>(T target, Action<T> callback, bool warn) where T : class => () =>
        {
            if (Animation.Destroyed(target))
            {
                if (warn) Debug.LogWarning("PrimeTween: a callback was skipped because its target was destroyed.");
                return;
            }
            callback(target);
        };

        public bool Equals(Tween other) => core == other.core && _id == other._id;
        public override bool Equals(object obj) => obj is Tween t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(core, _id);

        // ── The generic core: one tween of a value on a target ──

        private static readonly object NoTarget = new object();

        private static Tween Make<TT, TV>(TT target, TV? from, TV to, in TweenSettings s, Func<TT, TV> get, Action<TT, TV> set, Func<TV, TV, float, TV> lerp)
            where TT : class where TV : struct
        {
            if (target == null || Animation.Destroyed(target))
            {
                Debug.LogError("PrimeTween: the tween's target is null or destroyed.");
                return default;
            }
            var start = from ?? default;
            var core = new TweenCore(target, s);
            if (!from.HasValue) core.begin = () => start = get(target);
            core.apply = t => set(target, lerp(start, to, t));
            TweenManager.Add(core);
            return new Tween(core);
        }

        internal static Tween Animate<T>(T target, float? from, float to, in TweenSettings s, Func<T, float> get, Action<T, float> set) where T : class
            => Make(target, from, to, s, get, set, Mathf.LerpUnclamped);
        internal static Tween Animate<T>(T target, Vector2? from, Vector2 to, in TweenSettings s, Func<T, Vector2> get, Action<T, Vector2> set) where T : class
            => Make(target, from, to, s, get, set, Vector2.LerpUnclamped);
        internal static Tween Animate<T>(T target, Vector3? from, Vector3 to, in TweenSettings s, Func<T, Vector3> get, Action<T, Vector3> set) where T : class
            => Make(target, from, to, s, get, set, Vector3.LerpUnclamped);

        private static TweenSettings S(float duration, Ease ease, int cycles, CycleMode cycleMode, float startDelay, float endDelay, bool useUnscaledTime)
            => new TweenSettings(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        // ── Custom ──

        public static Tween Custom<T>(T target, float startValue, float endValue, float duration, Action<T, float> onValueChange, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false) where T : class
            => Animate(target, startValue, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), null, onValueChange);

        /// <summary>
        /// This stub returns nothing and takes no default target, while PrimeTween's StopAll
        /// returns how many tweens it stopped and, with a null target, stops every tween.
        /// </summary>
        public static void StopAll(object onTarget) => TweenManager.StopAll(onTarget);

        // ── Delay ──

        public static Tween Delay(float duration, Action onComplete = null, bool useUnscaledTime = false)
        {
            var t = Animate(NoTarget, 0f, 0f, S(duration, Ease.Linear, 1, CycleMode.Restart, 0f, 0f, useUnscaledTime), null, (_, __) => { });
            return onComplete != null ? t.OnComplete(onComplete) : t;
        }

        // ── Transform ──

        public static Tween Scale(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, (Vector3?)null, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.localScale, (t, v) => t.localScale = v);
        public static Tween Scale(Transform target, Vector3 startValue, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, startValue, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.localScale, (t, v) => t.localScale = v);
        /// <summary>Uniform scale: every axis to <paramref name="endValue"/>.</summary>
        public static Tween Scale(Transform target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Scale(target, Vector3.one * endValue, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Scale(Transform target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Scale(target, Vector3.one * startValue, Vector3.one * endValue, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        public static Tween LocalEulerAngles(Transform target, Vector3 startValue, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, startValue, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.localEulerAngles, (t, v) => t.localEulerAngles = v);

        // ── RectTransform ──

        public static Tween UIAnchoredPosition(RectTransform target, Vector2 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, (Vector2?)null, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.anchoredPosition, (t, v) => t.anchoredPosition = v);
        public static Tween UIAnchoredPosition(RectTransform target, Vector2 startValue, Vector2 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, startValue, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.anchoredPosition, (t, v) => t.anchoredPosition = v);
        public static Tween UIAnchoredPositionX(RectTransform target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, (float?)null, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.anchoredPosition.x, (t, v) => t.anchoredPosition = new Vector2(v, t.anchoredPosition.y));
        public static Tween UIAnchoredPositionX(RectTransform target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, startValue, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.anchoredPosition.x, (t, v) => t.anchoredPosition = new Vector2(v, t.anchoredPosition.y));
        public static Tween UIAnchoredPositionY(RectTransform target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, (float?)null, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.anchoredPosition.y, (t, v) => t.anchoredPosition = new Vector2(t.anchoredPosition.x, v));
        public static Tween UIAnchoredPositionY(RectTransform target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Animate(target, startValue, endValue, S(duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime), t => t.anchoredPosition.y, (t, v) => t.anchoredPosition = new Vector2(t.anchoredPosition.x, v));
    }
}
