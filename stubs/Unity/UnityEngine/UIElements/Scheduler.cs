// Stand-in for UI Toolkit's scheduler (UnityEngine.UIElements): schedule.Execute items, run by the loop while their element is in a panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's TimerState also has deltaTime, the milliseconds from start to now; this stub gives
    /// only start and now.
    /// </summary>
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>
    /// Unity's scheduled item also has element, isActive, ExecuteLater, Until and ForDuration,
    /// which this interface does not have.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public partial class VisualElement : IVisualElementScheduler
    {
        public IVisualElementScheduler schedule => this;

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action<TimerState> timerUpdateEvent) => UIScheduler.Add(this, timerUpdateEvent);
        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action updateEvent) => UIScheduler.Add(this, _ => updateEvent());
    }

    /// <summary>
    /// The scheduled items, run on unscaled (real) time after Update each frame. An item waits while its element
    /// is out of a panel and its clock restarts when the element is attached again. Without Every it runs once.
    /// </summary>
    internal static class UIScheduler
    {
        internal sealed class Item : IVisualElementScheduledItem
        {
            internal Action<TimerState> action;
            internal long startMs, beganMs, delayMs, intervalMs, durationMs;
            internal bool repeat, attached;
            /// <summary>
            /// No member here sets stopCondition or durationMs, because the interface has no Until
            /// or ForDuration. So the stop check and the expiry check in Update never end an item:
            /// it ends only by Pause, or after its one run when Every was not called.
            /// </summary>
            internal Func<bool> stopCondition;

            public VisualElement element { get; internal set; }
            public bool isActive { get; internal set; }

            public void Resume()
            {
                if (isActive) return;
                isActive = true;
                startMs = beganMs = Now;
                attached = element.panel != null;
                Active.Add(this);
            }

            public void Pause()
            {
                if (!isActive) return;
                isActive = false;
                Active.Remove(this);
            }

            public IVisualElementScheduledItem StartingIn(long delay) { delayMs = delay; return this; }
            public IVisualElementScheduledItem Every(long interval) { intervalMs = interval; repeat = true; return this; }
        }

        private static readonly List<Item> Active = new List<Item>();

        private static long Now => (long)(Time.realtimeSinceStartupAsDouble * 1000.0);

        internal static Item Add(VisualElement e, Action<TimerState> action)
        {
            var item = new Item { element = e, action = action };
            item.Resume();
            return item;
        }

        internal static void Update()
        {
            long now = Now;
            foreach (var item in Active.ToArray())
            {
                if (!item.isActive) continue;
                if (item.element.panel == null) { item.attached = false; continue; }
                if (!item.attached) { item.attached = true; item.startMs = item.beganMs = now; }
                if (item.stopCondition != null && item.stopCondition()) { item.Pause(); continue; }
                if (now - item.startMs < item.delayMs) continue;
                var state = new TimerState { start = item.startMs, now = now };
                try { item.action(state); }
                catch (Exception e) { Debug.LogException(e); }
                bool expired = item.durationMs > 0 && now - item.beganMs >= item.durationMs;
                if (!item.repeat || expired) { item.Pause(); continue; }
                item.startMs = now;
                item.delayMs = item.intervalMs;
            }
        }

        internal static void Clear() => Active.Clear();
    }
}
