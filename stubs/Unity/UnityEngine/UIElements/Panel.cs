// Stand-in for UI Toolkit's panels and document components (UnityEngine.UIElements): IPanel, PanelRenderer, UIDocument, and the per-frame panel update (scheduled items, geometry changes, repaint).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum ContextType { Player = 0, Editor = 1 }

    public interface IPanel
    {
    }

    /// <summary>A panel: the root a document component's tree hangs from, its focus and its pointer captures.</summary>
    internal sealed class RuntimePanel : IPanel
    {
        /// <summary>The panels of the enabled document components, in the order they came up.</summary>
        internal static readonly List<RuntimePanel> Live = new List<RuntimePanel>();

        private readonly Dictionary<int, VisualElement> _captures = new Dictionary<int, VisualElement>();

        internal RuntimePanel(Component owner, Func<float> sortingOrder)
        {
            this.owner = owner;
            this.sortingOrder = sortingOrder;
            visualTree = new VisualElement { name = owner.name + "-panel" };
            visualTree.pickingMode = PickingMode.Ignore;
        }

        internal readonly Component owner;
        internal readonly Func<float> sortingOrder;
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        internal void Open()
        {
            if (!Live.Contains(this)) Live.Add(this);
            visualTree.SetPanel(this);
        }

        internal void Close()
        {
            Live.Remove(this);
            visualTree.SetPanel(null);
        }

        internal VisualElement GetCapture(int pointerId) => _captures.TryGetValue(pointerId, out var e) ? e : null;

        /// <summary>Gives the pointer to <paramref name="element"/> (null releases it); the element losing it gets a PointerCaptureOutEvent.</summary>
        internal void Capture(VisualElement element, int pointerId)
        {
            var old = GetCapture(pointerId);
            if (old == element) return;
            if (element == null) _captures.Remove(pointerId); else _captures[pointerId] = element;
            if (old != null) EventDispatch.Dispatch(new PointerCaptureOutEvent { pointerId = pointerId, relatedTarget = element }, old);
            if (element != null) EventDispatch.Dispatch(new PointerCaptureEvent { pointerId = pointerId, relatedTarget = old }, element);
        }

        internal void ElementDetached(VisualElement e)
        {
            focusController.Forget(e);
            foreach (var id in _captures.Where(kv => kv.Value == e).Select(kv => kv.Key).ToArray()) Capture(null, id);
        }

        internal IEnumerable<VisualElement> Elements()
        {
            var all = new List<VisualElement>();
            VisualElement.Collect(visualTree, all);
            return all;
        }
    }

    /// <summary>
    /// What a document component does: clones its VisualTreeAsset into a root when enabled (again when the asset
    /// changes, which bumps the version), attaches that root to its own panel while enabled, and calls the
    /// reload callbacks with (component, root, version).
    /// </summary>
    internal sealed class DocumentHost
    {
        private readonly Component _owner;
        private readonly Func<float> _sorting;
        private RuntimePanel _panel;
        private VisualTreeAsset _built;
        private bool _enabled;

        internal DocumentHost(Component owner, Func<float> sorting) { _owner = owner; _sorting = sorting; }

        internal TemplateContainer root { get; private set; }
        internal int version { get; private set; }
        internal Action<VisualElement, int> reloaded;
        internal bool ready => _enabled && root != null;

        internal void Enable(VisualTreeAsset asset)
        {
            _enabled = true;
            Refresh(asset);
        }

        internal void Disable()
        {
            _enabled = false;
            _panel?.Close();
        }

        /// <summary>Clones the asset if it is not the one built yet, and brings the panel up.</summary>
        internal void Refresh(VisualTreeAsset asset)
        {
            if (!_enabled) return;
            if (asset == null)
            {
                _panel?.Close();
                root?.RemoveFromHierarchy();
                root = null;
                _built = null;
                return;
            }
            _panel ??= new RuntimePanel(_owner, _sorting);
            if (root == null || !ReferenceEquals(_built, asset))
            {
                root?.RemoveFromHierarchy();
                root = asset.CloneTree();
                root.name = _owner.name + "-container";
                // The document fills its panel.
                root.style.width = Length.Percent(100f);
                root.style.height = Length.Percent(100f);
                _built = asset;
                version++;
                _panel.visualTree.Add(root);
            }
            _panel.Open();
            reloaded?.Invoke(root, version);
        }
    }

    /// <summary>Unity 6's UI Toolkit component: renders a VisualTreeAsset on a panel and reports each reload to its callbacks.</summary>
    public sealed class PanelRenderer : MonoBehaviour
    {
        public delegate void VersionedUIReloadCallback(PanelRenderer panelRenderer, VisualElement rootElement, int version);

        [SerializeField] private VisualTreeAsset m_VisualTreeAsset;
        [SerializeField] private float m_SortingOrder;
        [NonSerialized] private DocumentHost _host;
        [NonSerialized] private List<VersionedUIReloadCallback> _callbacks;

        private DocumentHost Host
        {
            get
            {
                if (_host != null) return _host;
                _host = new DocumentHost(this, () => m_SortingOrder);
                _host.reloaded = (root, version) =>
                {
                    foreach (var cb in (_callbacks ?? new List<VersionedUIReloadCallback>()).ToArray())
                        if (_callbacks.Contains(cb)) Engine.Guard(() => cb(this, root, version));
                };
                return _host;
            }
        }

        /// <summary>Setting another asset while enabled rebuilds the tree.</summary>
        public VisualTreeAsset visualTreeAsset
        {
            get => m_VisualTreeAsset;
            set { m_VisualTreeAsset = value; Host.Refresh(value); }
        }

        /// <summary>Registers a callback; it is called at once when the tree is already up, then after every reload.</summary>
        public void RegisterUIReloadCallback(VersionedUIReloadCallback callback)
        {
            if (callback == null) return;
            _callbacks ??= new List<VersionedUIReloadCallback>();
            if (_callbacks.Contains(callback)) return;
            _callbacks.Add(callback);
            if (Host.ready) Engine.Guard(() => callback(this, Host.root, Host.version));
        }

        public void UnregisterUIReloadCallback(VersionedUIReloadCallback callback) => _callbacks?.Remove(callback);

        private void OnEnable() => Host.Enable(m_VisualTreeAsset);
        private void OnDisable() => Host.Disable();
        private void OnDestroy() => Host.Disable();
    }

    /// <summary>UI Toolkit's document component: renders a VisualTreeAsset on a panel.</summary>
    public sealed class UIDocument : MonoBehaviour
    {
        [SerializeField] private VisualTreeAsset m_VisualTreeAsset;
        [SerializeField] private float m_SortingOrder;
        [NonSerialized] private DocumentHost _host;

        private DocumentHost Host => _host ??= new DocumentHost(this, () => m_SortingOrder);

        private void OnEnable() => Host.Enable(m_VisualTreeAsset);
        private void OnDisable() => Host.Disable();
        private void OnDestroy() => Host.Disable();
    }

    /// <summary>
    /// The panels' part of the frame: scheduled items after Update; after LateUpdate, a GeometryChangedEvent for
    /// every element whose layout changed (and once after it is attached), then generateVisualContent for the
    /// displayed elements marked for repaint.
    /// </summary>
    internal static class PanelUpdate
    {
#pragma warning disable CA2255 // the engine's parts register their frame hooks when the assembly loads
        [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
        internal static void Register()
        {
            Engine.AddHook(Engine.Phase.AfterUpdate, 0, UIScheduler.Update);
            Engine.AddHook(Engine.Phase.AfterLateUpdate, 0, Update);
            Engine.AddReset(() =>
            {
                RuntimePanel.Live.Clear();
                UIScheduler.Clear();
            });
        }

        internal static void Update()
        {
            foreach (var panel in RuntimePanel.Live.ToArray())
            {
                foreach (var e in panel.Elements())
                {
                    if (e.panel != panel) continue;
                    var now = e.layout;
                    if (e.geometryReported && Same(now, e.reportedLayout)) continue;
                    var old = e.geometryReported ? e.reportedLayout : Rect.zero;
                    e.geometryReported = true;
                    e.reportedLayout = now;
                    e.repaintDirty = true;
                    EventDispatch.Dispatch(new GeometryChangedEvent { oldRect = old, newRect = now }, e);
                }
                Repaint(panel.visualTree, panel);
            }
        }

        private static bool Same(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;

        private static void Repaint(VisualElement e, RuntimePanel panel)
        {
            if (e.panel != panel || e.resolvedStyle.display == DisplayStyle.None) return;
            if (e.repaintDirty)
            {
                e.repaintDirty = false;
                var draw = e.generateVisualContent;
                if (draw != null) Engine.Guard(() => draw(new MeshGenerationContext(e)));
            }
            foreach (var c in e.hierarchy.Children()) Repaint(c, panel);
        }
    }
}
