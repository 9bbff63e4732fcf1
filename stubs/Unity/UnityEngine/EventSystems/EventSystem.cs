// Stand-in for UnityEngine.EventSystems: UIBehaviour, EventSystem (current, RaycastAll), pointer event data, raycast results and the handler interfaces.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    /// <summary>The base of every uGUI component: the Unity messages as protected virtual methods that subclasses override.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        /// <summary>The camera of the pressed object's canvas: none for the overlay canvases the host clicks.</summary>
        public Camera pressEventCamera { get; set; }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
        public bool eligibleForClick { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public int depth;
        public int sortingOrder;
    }

    /// <summary>What finds the UI objects under a screen point for the EventSystem (GraphicRaycaster is the one uGUI uses).</summary>
    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> Active = new List<BaseRaycaster>();

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        protected override void OnEnable() { base.OnEnable(); if (!Active.Contains(this)) Active.Add(this); }
        protected override void OnDisable() { Active.Remove(this); base.OnDisable(); }
        protected override void OnDestroy() { Active.Remove(this); base.OnDestroy(); }
    }

    /// <summary>
    /// Stand-in for the EventSystem: the enabled ones form a list whose first is <see cref="current"/>; RaycastAll asks every
    /// enabled raycaster (GraphicRaycaster on a canvas) for the graphics under the pointer, topmost first.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            Engine.AddReset(() => { Systems.Clear(); BaseRaycaster.Active.Clear(); });
        }

        public static EventSystem current => Systems.Count > 0 ? Systems[0] : null;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!Systems.Contains(this)) Systems.Add(this);
        }

        protected override void OnDisable()
        {
            Systems.Remove(this);
            base.OnDisable();
        }

        protected override void OnDestroy()
        {
            Systems.Remove(this);
            base.OnDestroy();
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.Active.ToArray())
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            var sorted = raycastResults.OrderByDescending(h => h.sortingOrder).ThenByDescending(h => h.depth).ToList();
            raycastResults.Clear();
            raycastResults.AddRange(sorted);
        }
    }
}
