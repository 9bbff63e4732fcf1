// Stand-in for UnityEngine.InputSystem.EnhancedTouch (EnhancedTouchSupport, Touch, Finger): the fingers the host puts down, seen frame by frame in Touch.activeTouches.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        private static int _enableCount;

        public static bool enabled => _enableCount > 0;

        /// <summary>Counted: each Enable needs its Disable.</summary>
        public static void Enable() => _enableCount++;

        public static void Disable()
        {
            if (_enableCount > 0) _enableCount--;
        }

        internal static void Reset() => _enableCount = 0;
    }

    /// <summary>A finger slot of a touchscreen (index 0 is the first finger).</summary>
    public class Finger
    {
        internal Finger(Touchscreen screen, int index) { this.screen = screen; this.index = index; }

        /// <summary>
        /// Unity's Finger also offers currentTouch, lastTouch, touchHistory and screenPosition;
        /// this stub's Finger has only screen, index and isActive.
        /// </summary>
        public Touchscreen screen { get; }
        public int index { get; }
        public bool isActive { get; internal set; }
    }

    /// <summary>One touch as seen in one frame: Began on its first frame, Moved or Stationary after, Ended on the frame after it lifts.</summary>
    public struct Touch
    {
        private sealed class Record
        {
            public Finger finger;
            public int touchId;
            public Vector2 position, lastFramePosition;
            public bool beganReported, ended;
        }

        private static readonly List<Record> Records = new List<Record>();
        private static readonly Dictionary<(Touchscreen, int), Finger> Fingers = new Dictionary<(Touchscreen, int), Finger>();
        private static Touch[] _active = Array.Empty<Touch>();
        private static int _nextTouchId;

        private Finger _finger;
        private TouchPhase _phase;
        private Vector2 _position, _delta;
        private int _touchId;

        /// <summary>The touches of the current frame; enhanced touch support must be enabled.</summary>
        public static ReadOnlyArray<Touch> activeTouches
        {
            get
            {
                if (!EnhancedTouchSupport.enabled) throw new InvalidOperationException("EnhancedTouch API is not enabled; call EnhancedTouchSupport.Enable()");
                return _active;
            }
        }

        /// <summary>
        /// Unity's Touch also exposes touchId, startScreenPosition, time, tapCount, isTap and
        /// isInProgress, and the struct has static fingers and activeFingers lists. This stub gives
        /// only valid, finger, phase, screenPosition and delta, and its touch id shows only in
        /// ToString.
        /// </summary>
        public bool valid => _finger != null;
        public Finger finger => _finger;
        public TouchPhase phase => _phase;
        public Vector2 screenPosition => _position;
        /// <summary>How far the finger moved since the previous frame.</summary>
        public Vector2 delta => _delta;

        public override string ToString() => valid ? $"{{id={_touchId} finger={_finger.index} phase={_phase} position={_position} delta={_delta}}}" : "<None>";

        // ── Fed by InputHost ──

        internal static int Begin(Touchscreen screen, int fingerIndex, Vector2 position)
        {
            End(screen, fingerIndex);
            if (!Fingers.TryGetValue((screen, fingerIndex), out var finger)) Fingers[(screen, fingerIndex)] = finger = new Finger(screen, fingerIndex);
            var r = new Record { finger = finger, touchId = ++_nextTouchId, position = position, lastFramePosition = position };
            Records.Add(r);
            return r.touchId;
        }

        internal static void Move(Touchscreen screen, int fingerIndex, Vector2 position)
        {
            var r = Records.Find(x => x.finger.screen == screen && x.finger.index == fingerIndex && !x.ended);
            if (r != null) r.position = position;
        }

        internal static void End(Touchscreen screen, int fingerIndex)
        {
            var r = Records.Find(x => x.finger.screen == screen && x.finger.index == fingerIndex && !x.ended);
            if (r != null) r.ended = true;
        }

        /// <summary>At each input update: the touches of the frame starting now.</summary>
        internal static void BuildFrame()
        {
            var list = new List<Touch>();
            foreach (var r in Records.ToArray())
            {
                if (!r.finger.screen.added) { Records.Remove(r); r.finger.isActive = false; continue; }
                TouchPhase phase;
                var delta = r.position - r.lastFramePosition;
                if (!r.beganReported) { phase = TouchPhase.Began; delta = Vector2.zero; r.beganReported = true; }
                else if (r.ended) { phase = TouchPhase.Ended; Records.Remove(r); }
                else phase = delta != Vector2.zero ? TouchPhase.Moved : TouchPhase.Stationary;
                r.lastFramePosition = r.position;
                var t = new Touch
                {
                    _finger = r.finger, _phase = phase, _position = r.position, _delta = delta, _touchId = r.touchId,
                };
                r.finger.isActive = phase != TouchPhase.Ended;
                list.Add(t);
            }
            _active = list.ToArray();
        }

        internal static void ResetAll()
        {
            Records.Clear();
            Fingers.Clear();
            _active = Array.Empty<Touch>();
            _nextTouchId = 0;
            EnhancedTouchSupport.Reset();
        }
    }
}
