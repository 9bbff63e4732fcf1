// Stand-in for UI Toolkit's UQuery (UnityEngine.UIElements): Q and Query by name, class and type over an element and its descendants.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A query over an element and all of its descendants (the physical hierarchy, so a control's own parts are
    /// found too), in document order, the element itself first.
    /// </summary>
    public struct UQueryBuilder<T> : IEnumerable<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly List<Func<VisualElement, bool>> _filters;

        public UQueryBuilder(VisualElement visualElement)
        {
            _root = visualElement;
            _filters = new List<Func<VisualElement, bool>>();
        }

        private UQueryBuilder(VisualElement root, List<Func<VisualElement, bool>> filters) { _root = root; _filters = filters; }

        private UQueryBuilder<T> With(Func<VisualElement, bool> f) => new UQueryBuilder<T>(_root, new List<Func<VisualElement, bool>>(_filters ?? new List<Func<VisualElement, bool>>()) { f });

        /// <summary>
        /// Of Unity's builder filters, only Name and Class are here. Unity's UQueryBuilder also
        /// offers others, such as Where, Children, Descendents, Last and AtIndex.
        /// </summary>
        public UQueryBuilder<T> Name(string id) => id == null ? this : With(e => e.name == id);
        public UQueryBuilder<T> Class(string classname) => classname == null ? this : With(e => e.ClassListContains(classname));

        private List<T> Run()
        {
            var all = new List<VisualElement>();
            if (_root != null) VisualElement.Collect(_root, all);
            var result = new List<T>();
            foreach (var e in all)
            {
                if (!(e is T t)) continue;
                bool ok = true;
                if (_filters != null)
                    foreach (var f in _filters)
                        if (!f(e)) { ok = false; break; }
                if (ok) result.Add(t);
            }
            return result;
        }

        public T First() { var l = Run(); return l.Count > 0 ? l[0] : null; }
        public List<T> ToList() => Run();
        public void ForEach(Action<T> funcCall) { foreach (var e in Run()) funcCall(e); }

        public List<T2> ForEach<T2>(Func<T, T2> funcCall)
        {
            var r = new List<T2>();
            foreach (var e in Run()) r.Add(funcCall(e));
            return r;
        }

        public IEnumerator<T> GetEnumerator() => Run().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => e.Query<T>(name, className).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => e.Query<VisualElement>(name, className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
            => e.Query<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            return new UQueryBuilder<T>(e).Name(name).Class(className);
        }
    }
}
