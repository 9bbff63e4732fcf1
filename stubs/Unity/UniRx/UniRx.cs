// Stand-in for the parts of UniRx the game calls: Unit, Subscribe, AddTo, Observable.Timer on the main-thread schedulers (run by the loop), Button.OnClickAsObservable and the pointer-click trigger.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using UniRx.Triggers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UniRx
{
    [Serializable]
    public readonly struct Unit : IEquatable<Unit>
    {
        public static Unit Default => default;
        public bool Equals(Unit other) => true;
        public override bool Equals(object obj) => obj is Unit;
        public override int GetHashCode() => 0;
        public override string ToString() => "()";
    }

    public interface IScheduler
    {
        IDisposable Schedule(TimeSpan dueTime, Action action);
    }

    public static class Scheduler
    {
        /// <summary>Runs on the loop after the due time has passed in unscaled time, so it keeps going while timeScale is 0.</summary>
        public static IScheduler MainThreadIgnoreTimeScale { get; } = new LoopScheduler(true);

        private sealed class LoopScheduler : IScheduler
        {
            private readonly bool _unscaled;
            public LoopScheduler(bool unscaled) { _unscaled = unscaled; }
            public IDisposable Schedule(TimeSpan dueTime, Action action) => LoopTimers.Add(dueTime, _unscaled, action);
        }
    }

    /// <summary>
    /// The main-thread schedulers' pending work, checked after Update each frame (as UniRx's dispatcher coroutines are): an
    /// item runs from the frame after it was scheduled, once its due time has elapsed on its clock.
    /// </summary>
    internal static class LoopTimers
    {
        private sealed class Item
        {
            public float start, due;
            public int frame;
            public bool unscaled, cancelled;
            public Action action;
        }

        private static readonly List<Item> Items = new List<Item>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            Engine.AddHook(Engine.Phase.AfterUpdate, 0, Run);
            Engine.AddReset(() => Items.Clear());
        }

        private static float Now(bool unscaled) => unscaled ? Time.unscaledTime : Time.time;

        internal static IDisposable Add(TimeSpan dueTime, bool unscaled, Action action)
        {
            var item = new Item
            {
                start = Now(unscaled), due = (float)Math.Max(0, dueTime.TotalSeconds),
                frame = Time.frameCount, unscaled = unscaled, action = action,
            };
            Items.Add(item);
            return new ActionDisposable(() => { item.cancelled = true; Items.Remove(item); });
        }

        private static void Run()
        {
            foreach (var item in Items.ToArray())
            {
                if (item.cancelled || Time.frameCount <= item.frame || Now(item.unscaled) - item.start < item.due) continue;
                Items.Remove(item);
                Engine.Guard(item.action);
            }
        }
    }

    public static class Observable
    {
        /// <summary>Emits 0 once after <paramref name="dueTime"/>, then completes; disposing the subscription first cancels it.</summary>
        public static IObservable<long> Timer(TimeSpan dueTime, IScheduler scheduler) =>
            new AnonymousObservable<long>(observer => scheduler.Schedule(dueTime, () =>
            {
                observer.OnNext(0L);
                observer.OnCompleted();
            }));
    }

    public static class ObservableExtensions
    {
        /// <summary>Subscribes <paramref name="onNext"/>; an error the source sends is thrown, as UniRx does.</summary>
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) =>
            source.Subscribe(new ActionObserver<T>(onNext, e => ExceptionDispatchInfo.Capture(e).Throw(), () => { }));
    }

    public static class DisposableExtensions
    {
        /// <summary>Disposes <paramref name="disposable"/> when the component's GameObject is destroyed (at once if it already is).</summary>
        public static T AddTo<T>(this T disposable, Component gameObjectComponent) where T : IDisposable
        {
            if (gameObjectComponent == null) { disposable.Dispose(); return disposable; }
            return AddTo(disposable, gameObjectComponent.gameObject);
        }

        public static T AddTo<T>(this T disposable, GameObject gameObject) where T : IDisposable
        {
            if (gameObject == null) { disposable.Dispose(); return disposable; }
            var trigger = gameObject.GetComponent<ObservableDestroyTrigger>();
            if (trigger == null) trigger = gameObject.AddComponent<ObservableDestroyTrigger>();
            trigger.AddDisposableOnDestroy(disposable);
            return disposable;
        }
    }

    public static class UnityUIComponentExtensions
    {
        /// <summary>Emits on every onClick of the button; disposing removes the listener.</summary>
        public static IObservable<Unit> OnClickAsObservable(this Button button) =>
            new AnonymousObservable<Unit>(observer =>
            {
                UnityAction handler = () => observer.OnNext(Unit.Default);
                button.onClick.AddListener(handler);
                return new ActionDisposable(() => button.onClick.RemoveListener(handler));
            });
    }

    internal sealed class AnonymousObservable<T> : IObservable<T>
    {
        private readonly Func<IObserver<T>, IDisposable> _subscribe;
        public AnonymousObservable(Func<IObserver<T>, IDisposable> subscribe) { _subscribe = subscribe; }
        public IDisposable Subscribe(IObserver<T> observer) => _subscribe(observer) ?? new ActionDisposable(null);
    }

    internal sealed class ActionObserver<T> : IObserver<T>
    {
        private readonly Action<T> _onNext;
        private readonly Action<Exception> _onError;
        private readonly Action _onCompleted;
        public ActionObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted) { _onNext = onNext; _onError = onError; _onCompleted = onCompleted; }
        public void OnNext(T value) => _onNext(value);
        public void OnError(Exception error) => _onError(error);
        public void OnCompleted() => _onCompleted();
    }

    internal sealed class ActionDisposable : IDisposable
    {
        private Action _dispose;
        public ActionDisposable(Action dispose) { _dispose = dispose; }
        public void Dispose()
        {
            var d = _dispose;
            _dispose = null;
            d?.Invoke();
        }
    }

    /// <summary>The observers of one event source: each OnNext reaches those subscribed at that moment.</summary>
    internal sealed class Subject<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();

        public void OnNext(T value) { foreach (var o in _observers.ToArray()) o.OnNext(value); }
        public void OnCompleted() { foreach (var o in _observers.ToArray()) o.OnCompleted(); _observers.Clear(); }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            _observers.Add(observer);
            return new ActionDisposable(() => _observers.Remove(observer));
        }
    }
}

namespace UniRx.Triggers
{
    /// <summary>Disposes what was added to it when its GameObject is destroyed, whether or not the object was ever active.</summary>
    [DisallowMultipleComponent]
    public class ObservableDestroyTrigger : MonoBehaviour
    {
        [NonSerialized] private List<IDisposable> _disposables = new List<IDisposable>();
        [NonSerialized] private bool _done;

        public void AddDisposableOnDestroy(IDisposable disposable)
        {
            if (_done) { disposable.Dispose(); return; }
            _disposables.Add(disposable);
        }

        internal override void OnEngineDestroy()
        {
            base.OnEngineDestroy();
            if (_done) return;
            _done = true;
            var list = _disposables.ToArray();
            _disposables.Clear();
            foreach (var d in list) Engine.Guard(d.Dispose);
        }
    }

    /// <summary>Receives the pointer clicks the EventSystem sends to its GameObject and passes them to its subscribers.</summary>
    [DisallowMultipleComponent]
    public class ObservablePointerClickTrigger : MonoBehaviour, IPointerClickHandler
    {
        [NonSerialized] private Subject<PointerEventData> _onPointerClick;

        void IPointerClickHandler.OnPointerClick(PointerEventData eventData) => _onPointerClick?.OnNext(eventData);

        public IObservable<PointerEventData> OnPointerClickAsObservable() => _onPointerClick ??= new Subject<PointerEventData>();

        private void OnDestroy() => _onPointerClick?.OnCompleted();
    }

    public static class ObservableTriggerExtensions
    {
        public static IObservable<PointerEventData> OnPointerClickAsObservable(this UIBehaviour component)
        {
            var trigger = component.GetComponent<ObservablePointerClickTrigger>();
            if (trigger == null) trigger = component.gameObject.AddComponent<ObservablePointerClickTrigger>();
            return trigger.OnPointerClickAsObservable();
        }
    }
}
