// Stand-in for Unity's domain reload on entering play mode: the game's static state starts fresh each play session.
// The first Reset records the game's statics before any of its code has run; each later Reset puts them back
// (collections get back their first contents), so one session's singletons, events and flags do not reach the next.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        private static List<(FieldInfo field, object value, List<object> items)> _initialStatics;

        private static void ReloadDomain()
        {
            if (_initialStatics == null)
            {
                Assembly game;
                try { game = Assembly.Load("Game"); } catch (Exception) { return; }
                _initialStatics = new List<(FieldInfo, object, List<object>)>();
                foreach (var type in Types(game).Where(t => !t.ContainsGenericParameters))
                    foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsLiteral) continue;
                        object value;
                        try { value = f.GetValue(null); } catch (Exception) { continue; }
                        _initialStatics.Add((f, value, IsCollection(value) ? ((IEnumerable)value).Cast<object>().ToList() : null));
                    }
                return;
            }
            foreach (var (field, value, items) in _initialStatics)
            {
                if (items != null)
                {
                    var current = field.GetValue(null);
                    if (current != value && !field.IsInitOnly) field.SetValue(null, current = value);
                    if (current == value) Refill(value, items);
                }
                else if (!field.IsInitOnly) field.SetValue(null, value);
            }
        }

        private static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static bool IsCollection(object value)
            => value != null && !(value is Array) && !(value is string) && CollectionInterface(value.GetType()) != null;

        private static Type CollectionInterface(Type t)
            => t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>));

        private static void Refill(object collection, List<object> items)
        {
            var iface = CollectionInterface(collection.GetType());
            iface.GetMethod("Clear").Invoke(collection, null);
            var add = iface.GetMethod("Add");
            foreach (var item in items) add.Invoke(collection, new[] { item });
        }
    }
}
