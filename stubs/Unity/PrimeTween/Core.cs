// Stand-in for PrimeTween's tween manager: the running tweens and sequences, advanced on the loop after Update (scaled or unscaled time).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PrimeTween
{
    public struct TweenSettings
    {
        public float duration;
        public Ease ease;
        public int cycles;
        public CycleMode cycleMode;
        public float startDelay;
        public float endDelay;
        public bool useUnscaledTime;

        public TweenSettings(float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
        {
            this.duration = duration;
            this.ease = ease;
            this.cycles = cycles;
            this.cycleMode = cycleMode;
            this.startDelay = startDelay;
            this.endDelay = endDelay;
            this.useUnscaledTime = useUnscaledTime;
        }
    }

    /// <summary>A tween or a sequence that the manager advances while it is alive.</summary>
    internal abstract class Animation
    {
        private static long _ids;
        internal readonly long id = ++_ids;
        internal bool alive = true;
        internal bool unscaled;
        /// <summary>Not updated yet: the first update applies the start value (no time passes).</summary>
        internal bool fresh = true;
        internal float elapsed;
        internal Action onComplete;
        internal SequenceCore parent;

        /// <summary>Moves to <paramref name="total"/> seconds since the start: applies the value, completes when past the end.</summary>
        internal abstract void Evaluate(float total);
        internal abstract float TotalDuration { get; }
        internal abstract bool TargetDestroyed { get; }

        internal virtual void Stop() => alive = false;

        internal void Complete()
        {
            if (!alive) return;
            Evaluate(float.IsPositiveInfinity(TotalDuration) ? elapsed : TotalDuration);
            if (alive) Finish();
        }

        protected void Finish()
        {
            alive = false;
            var cb = onComplete;
            onComplete = null;
            if (cb != null) Engine.Guard(cb);
        }

        /// <summary>Cycle index and time inside the cycle at <paramref name="total"/>; done when past the last cycle.</summary>
        protected static void Split(float total, float cycleDuration, int cycles, out int cycle, out float local, out bool done)
        {
            done = cycles >= 0 && total >= cycleDuration * cycles;
            if (cycleDuration <= 0f) { cycle = Math.Max(0, cycles - 1); local = 0f; done = cycles >= 0; return; }
            if (done) { cycle = cycles - 1; local = cycleDuration; return; }
            cycle = (int)Math.Floor(total / cycleDuration);
            local = total - cycle * cycleDuration;
        }

        internal static bool Destroyed(object target) => target is Object o && Object.IsNull(o);
    }

    internal sealed class TweenCore : Animation
    {
        internal object target;
        internal float duration, startDelay, endDelay;
        internal Ease ease;
        internal int cycles;
        internal CycleMode cycleMode;
        /// <summary>Takes the eased progress (plus the cycle number for Incremental) and sets the value.</summary>
        internal Action<float> apply;
        /// <summary>Reads the start value when the tween starts, for tweens that start from the current value.</summary>
        internal Action begin;
        private bool _started;

        internal TweenCore(object target, in TweenSettings s)
        {
            this.target = target;
            duration = Mathf.Max(0f, s.duration);
            ease = s.ease;
            cycles = s.cycles == 0 ? 1 : s.cycles < 0 ? -1 : s.cycles;
            cycleMode = s.cycleMode;
            startDelay = Mathf.Max(0f, s.startDelay);
            endDelay = Mathf.Max(0f, s.endDelay);
            unscaled = s.useUnscaledTime;
        }

        private float CycleDuration => startDelay + duration + endDelay;
        internal override float TotalDuration => cycles < 0 ? float.PositiveInfinity : CycleDuration * cycles;
        internal override bool TargetDestroyed => Destroyed(target);

        internal override void Evaluate(float total)
        {
            if (!alive) return;
            elapsed = total;
            Split(total, CycleDuration, cycles, out int cycle, out float local, out bool done);
            if (!done && local < startDelay) return;
            if (!_started)
            {
                _started = true;
                begin?.Invoke();
            }
            float raw = duration <= 0f ? 1f : Mathf.Clamp01((local - startDelay) / duration);
            bool back = cycle % 2 == 1;
            float t = cycleMode == CycleMode.Yoyo && back ? 1f - Easing.Evaluate(raw, ease)
                : cycleMode == CycleMode.Rewind && back ? Easing.Evaluate(1f - raw, ease)
                : Easing.Evaluate(raw, ease);
            if (cycleMode == CycleMode.Incremental) t += cycle;
            apply?.Invoke(t);
            if (done) Finish();
        }

        /// <summary>Back to the start, for a sequence that restarts a cycle.</summary>
        internal void Rewind()
        {
            if (_started) apply?.Invoke(cycleMode == CycleMode.Rewind ? Easing.Evaluate(1f, ease) : 0f);
            alive = true;
            elapsed = 0f;
        }
    }

    internal static class TweenManager
    {
        private static readonly List<Animation> Running = new List<Animation>();

#pragma warning disable CA2255 // the engine's parts register their frame hooks when the assembly loads
        [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
        internal static void Register()
        {
            Engine.AddHook(Engine.Phase.AfterUpdate, 10, Update);
            Engine.AddReset(() => Running.Clear());
        }

        internal static void Add(Animation a) => Running.Add(a);
        internal static void Remove(Animation a) => Running.Remove(a);

        /// <summary>Stops the running tweens on <paramref name="onTarget"/>.</summary>
        internal static void StopAll(object onTarget)
        {
            foreach (var a in Running)
                if (a is TweenCore t && t.target == onTarget) a.Stop();
        }

        /// <summary>
        /// Advances every top-level tween and sequence by the frame's scaled or unscaled delta. A new one gets 0 on
        /// its first update, so its start value shows in the frame it was made. A tween whose
        /// UnityEngine.Object target was destroyed stops without its callbacks.
        /// </summary>
        private static void Update()
        {
            foreach (var a in Running.ToArray())
            {
                if (a.alive && a.TargetDestroyed) a.Stop();
                if (!a.alive) { Running.Remove(a); continue; }
                float dt = a.fresh ? 0f : a.unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                a.fresh = false;
                try { a.Evaluate(a.elapsed + dt); }
                catch (Exception e)
                {
                    // As PrimeTween does, an animation whose value callback throws is logged and stopped.
                    Debug.LogException(e);
                    a.Stop();
                }
                if (!a.alive) Running.Remove(a);
            }
        }
    }
}
