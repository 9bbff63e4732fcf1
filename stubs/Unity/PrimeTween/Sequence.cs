// Stand-in for PrimeTween's Sequence: tweens and callbacks on one timeline (Group runs with the previous one, Chain after everything so far).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrimeTween
{
    internal sealed class SequenceCore : Animation
    {
        internal readonly List<(TweenCore tween, float at)> children = new List<(TweenCore, float)>();
        internal float duration;
        internal float lastStart;
        internal int cycles;
        internal Sequence.SequenceCycleMode cycleMode;
        internal Ease ease;
        private int _cycle;

        internal override float TotalDuration => cycles < 0 ? float.PositiveInfinity : duration * cycles;

        internal override bool TargetDestroyed
        {
            get
            {
                foreach (var c in children)
                    if (c.tween.alive && c.tween.TargetDestroyed) return true;
                return false;
            }
        }

        internal override void Stop()
        {
            base.Stop();
            foreach (var c in children) c.tween.Stop();
        }

        internal void Insert(float at, TweenCore t)
        {
            TweenManager.Remove(t);
            t.parent = this;
            children.Add((t, at));
            lastStart = at;
            duration = Mathf.Max(duration, at + t.TotalDuration);
        }

        /// <summary>
        /// Evaluates every child at the sequence's time, in the order they were added, so a tween ending at a
        /// callback's time completes before the callback runs. A new cycle rewinds the children (last first).
        /// </summary>
        internal override void Evaluate(float total)
        {
            if (!alive) return;
            elapsed = total;
            Split(total, duration, cycles, out int cycle, out float local, out bool done);
            if (cycle != _cycle)
            {
                _cycle = cycle;
                for (int i = children.Count - 1; i >= 0; i--) children[i].tween.Rewind();
            }
            float time = duration > 0f ? Easing.Evaluate(local / duration, ease == Ease.Default ? Ease.Linear : ease) * duration : 0f;
            if (cycleMode != Sequence.SequenceCycleMode.Restart && cycle % 2 == 1) time = duration - time;
            bool forward = cycleMode == Sequence.SequenceCycleMode.Restart || cycle % 2 == 0;
            foreach (var (tween, at) in children.ToArray())
            {
                if (!alive) return;
                if (!tween.alive) continue;
                if (done && forward) tween.Complete();
                else if (time >= at) tween.Evaluate(time - at);
            }
            if (done && alive) Finish();
        }
    }

    /// <summary>A handle on a sequence. The default value is not alive; Stop on it does nothing.</summary>
    public partial struct Sequence : IEquatable<Sequence>
    {
        public enum SequenceCycleMode : byte { Restart = 0, Yoyo = 1, Rewind = 3 }

        internal readonly SequenceCore core;
        private readonly long _id;

        private Sequence(SequenceCore core) { this.core = core; _id = core.id; }

        public bool isAlive => core != null && core.id == _id && core.alive;

        public static Sequence Create(int cycles = 1, SequenceCycleMode cycleMode = SequenceCycleMode.Restart, Ease sequenceEase = Ease.Linear, bool useUnscaledTime = false)
        {
            var core = new SequenceCore { cycles = cycles == 0 ? 1 : cycles < 0 ? -1 : cycles, cycleMode = cycleMode, ease = sequenceEase, unscaled = useUnscaledTime };
            TweenManager.Add(core);
            return new Sequence(core);
        }

        private bool CanAdd(Tween tween)
        {
            if (!isAlive) return false;
            if (core.elapsed > 0f) { Debug.LogError("PrimeTween: animations can't be added to a Sequence that has already started."); return false; }
            if (!tween.isAlive) { Debug.LogError("PrimeTween: a dead tween can't be added to a Sequence."); return false; }
            if (tween.core.parent != null) { Debug.LogError("PrimeTween: the tween is already in a Sequence."); return false; }
            return true;
        }

        /// <summary>Starts <paramref name="tween"/> with the animation added before it.</summary>
        public Sequence Group(Tween tween)
        {
            if (CanAdd(tween)) core.Insert(core.lastStart, tween.core);
            return this;
        }

        /// <summary>Starts <paramref name="tween"/> after everything added so far.</summary>
        public Sequence Chain(Tween tween)
        {
            if (CanAdd(tween)) core.Insert(core.duration, tween.core);
            return this;
        }

        public Sequence Insert(float atTime, Tween tween)
        {
            if (CanAdd(tween)) core.Insert(Mathf.Max(0f, atTime), tween.core);
            return this;
        }

        public Sequence ChainDelay(float duration) => Chain(Tween.Delay(duration));

        public Sequence ChainCallback<T>(T target, Action<T> callback, bool warnIfTargetDestroyed = true) where T : class
            => InsertCallback(isAlive ? core.duration : 0f, target, callback, warnIfTargetDestroyed);

        public Sequence InsertCallback<T>(float atTime, T target, Action<T> callback, bool warnIfTargetDestroyed = true) where T : class
        {
            if (!isAlive || callback == null) return this;
            var delay = Tween.Delay(0f);
            delay.core.target = target;
            delay.OnComplete(target, callback, warnIfTargetDestroyed);
            return Insert(atTime, delay);
        }

        /// <summary>Stops the sequence and everything in it, without callbacks.</summary>
        public void Stop()
        {
            if (isAlive) core.Stop();
        }

        public bool Equals(Sequence other) => core == other.core && _id == other._id;
        public override bool Equals(object obj) => obj is Sequence s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(core, _id);
    }
}
