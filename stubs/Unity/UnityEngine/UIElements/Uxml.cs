// Stand-in for UI Toolkit's UXML (UnityEngine.UIElements): [UxmlElement]/[UxmlAttribute], and VisualTreeAsset, which reads Assets/UI/<name>.uxml and builds its elements by tag.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>Marks an element class that UXML can create, by its class name (or <see cref="name"/>).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class UxmlElementAttribute : Attribute
    {
        public readonly string name;
        /// <summary>
        /// Only this parameterless constructor exists here, so name is never assigned and stays
        /// null; Unity also has a constructor that takes the element's UXML name.
        /// </summary>
        public UxmlElementAttribute() { }
    }

    /// <summary>Marks a property or field that UXML sets, by its kebab-case name (or <see cref="name"/>).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class UxmlAttributeAttribute : Attribute
    {
        public string name { get; set; }
        public string[] obsoleteNames { get; set; }
        /// <summary>
        /// Unlike Unity, this stub has no constructor that takes the attribute name or the obsolete
        /// names, so they can only be given as named arguments.
        /// </summary>
        public UxmlAttributeAttribute() { }
    }

    /// <summary>
    /// A UXML document. <see cref="Load"/> (a stand-in name, for the host) reads <c>Assets/UI/&lt;name&gt;.uxml</c>;
    /// each clone builds fresh elements: <c>ui:*</c> tags are this namespace's controls, other tags the game's
    /// element classes by (full) class name; attributes set the element's properties by their kebab-case names
    /// (name, class, text, value, low-value, picking-mode, the [UxmlAttribute] properties ...); Template/Instance
    /// and Style are followed; a <c>style</c> attribute sets the inline sizes, offsets, paddings, opacity, display
    /// and visibility.
    /// </summary>
    public partial class VisualTreeAsset : ScriptableObject
    {
        private static readonly Dictionary<string, VisualTreeAsset> Cache = new Dictionary<string, VisualTreeAsset>(StringComparer.Ordinal);
        private static readonly Dictionary<string, StyleSheet> Sheets = new Dictionary<string, StyleSheet>(StringComparer.Ordinal);

        [NonSerialized] internal string path;
        [NonSerialized] private XElement _document;

        /// <summary>The UXML file <c>Application.dataPath/UI/&lt;name&gt;.uxml</c>, or null (with a warning) when there is none.</summary>
        public static VisualTreeAsset Load(string name)
        {
            var file = FileFor(name);
            if (File.Exists(file)) return LoadPath(file);
            Debug.LogWarning($"VisualTreeAsset: no UXML file at {file}.");
            return null;
        }

        internal static string FileFor(string name) => Path.GetFullPath(Path.Combine(Application.dataPath ?? ".", "UI", name + ".uxml"));

        internal static VisualTreeAsset LoadPath(string file)
        {
            file = Path.GetFullPath(file);
            if (Cache.TryGetValue(file, out var cached) && cached) return cached;
            if (!File.Exists(file)) return null;
            var asset = (VisualTreeAsset)CreateLoaded(typeof(VisualTreeAsset), so =>
            {
                so.name = Path.GetFileNameWithoutExtension(file);
                ((VisualTreeAsset)so).path = file;
            });
            Cache[file] = asset;
            return asset;
        }

        internal static void ClearCache() { Cache.Clear(); Sheets.Clear(); }

        public TemplateContainer CloneTree()
        {
            var container = new TemplateContainer(name) { templateSource = this };
            CloneTree(container);
            return container;
        }

        /// <summary>Builds the document's elements as children of <paramref name="target"/>.</summary>
        public void CloneTree(VisualElement target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            var doc = Document();
            if (doc == null) return;
            var templates = new Dictionary<string, string>();
            foreach (var t in doc.Elements().Where(x => x.Name.LocalName == "Template"))
            {
                var n = (string)t.Attribute("name");
                var src = (string)t.Attribute("src") ?? (string)t.Attribute("path");
                if (n != null && src != null) templates[n] = ResolveSrc(src);
            }
            foreach (var x in doc.Elements())
                if (x.Name.LocalName != "Template") Build(x, target, templates);
        }

        private XElement Document()
        {
            if (_document != null) return _document;
            if (path == null || !File.Exists(path)) return null;
            try { _document = XDocument.Load(path).Root; }
            catch (Exception e) { Debug.LogError($"VisualTreeAsset: {path} is not valid UXML ({e.Message})."); }
            return _document;
        }

        private string ResolveSrc(string src)
        {
            int cut = src.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) src = src.Substring(0, cut);
            const string scheme = "project://database/";
            if (src.StartsWith(scheme, StringComparison.Ordinal)) src = src.Substring(scheme.Length);
            src = Uri.UnescapeDataString(src).TrimStart('/');
            if (src.StartsWith("Assets/", StringComparison.Ordinal)) return Path.GetFullPath(Path.Combine(Application.dataPath ?? ".", src.Substring("Assets/".Length)));
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? ".", src));
        }

        private void Build(XElement x, VisualElement parent, Dictionary<string, string> templates)
        {
            string tag = x.Name.LocalName;
            if (tag == "Style")
            {
                var src = (string)x.Attribute("src") ?? (string)x.Attribute("path");
                if (src != null) parent.styleSheets.Add(Sheet(ResolveSrc(src)));
                return;
            }
            VisualElement e;
            if (tag == "Instance")
            {
                var id = (string)x.Attribute("template");
                var asset = id != null && templates.TryGetValue(id, out var file) ? LoadPath(file) : null;
                if (asset == null)
                {
                    Debug.LogWarning($"VisualTreeAsset {name}: no template called '{id}'.");
                    return;
                }
                e = asset.CloneTree();
            }
            else
            {
                var type = UxmlTypes.Find(x.Name.NamespaceName, tag);
                if (type == null)
                {
                    Debug.LogWarning($"VisualTreeAsset {name}: element <{tag}> is not a known VisualElement type.");
                    type = typeof(VisualElement);
                }
                try { e = (VisualElement)Activator.CreateInstance(type); }
                catch (Exception ex)
                {
                    Debug.LogException((ex as TargetInvocationException)?.InnerException ?? ex);
                    e = new VisualElement();
                }
            }
            UxmlTypes.ApplyAttributes(e, x, name);
            parent.Add(e);
            foreach (var child in x.Elements()) Build(child, e, templates);
        }

        private static StyleSheet Sheet(string file)
        {
            if (Sheets.TryGetValue(file, out var s) && s) return s;
            // The sheet made here is empty and only named after the file, and its USS is never
            // read, so a Style tag styles nothing; in Unity the sheet holds the imported USS rules
            // and they apply to the subtree.
            s = CreateInstance<StyleSheet>();
            s.name = Path.GetFileNameWithoutExtension(file);
            Sheets[file] = s;
            return s;
        }

#pragma warning disable CA2255 // the engine's parts register their frame hooks when the assembly loads
        [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
        internal static void RegisterLoader()
        {
            Resources.Loaders.Add((p, type) => type == typeof(VisualTreeAsset) && File.Exists(FileFor(p)) ? LoadPath(FileFor(p)) : null);
            Engine.AddReset(ClearCache);
        }
    }

    /// <summary>UXML tags to element types, and attributes to their properties.</summary>
    internal static class UxmlTypes
    {
        private static Dictionary<string, Type> _types;
        private static int _assemblyCount;
        private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> Members = new Dictionary<Type, Dictionary<string, MemberInfo>>();

        internal static Type Find(string ns, string tag)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                var map = TypeMap(pass == 1);
                if (!string.IsNullOrEmpty(ns) && map.TryGetValue(ns + "." + tag, out var t)) return t;
                if (map.TryGetValue(tag, out t)) return t;
            }
            return null;
        }

        private static Dictionary<string, Type> TypeMap(bool refresh)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (_types != null && (!refresh || assemblies.Length == _assemblyCount)) return _types;
            _assemblyCount = assemblies.Length;
            _types = new Dictionary<string, Type>(StringComparer.Ordinal);
            var byName = new Dictionary<string, List<Type>>();
            foreach (var a in assemblies)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (!typeof(VisualElement).IsAssignableFrom(t) || t.IsAbstract || t.IsGenericTypeDefinition || t.GetConstructor(Type.EmptyTypes) == null) continue;
                    _types[t.FullName.Replace('+', '.')] = t;
                    var custom = t.GetCustomAttribute<UxmlElementAttribute>()?.name;
                    if (!string.IsNullOrEmpty(custom)) _types[custom] = t;
                    if (!byName.TryGetValue(t.Name, out var l)) byName[t.Name] = l = new List<Type>();
                    l.Add(t);
                }
            }
            // A bare class name finds a type outside any namespace, or the only type of that name.
            foreach (var kv in byName)
                if (!_types.ContainsKey(kv.Key) && kv.Value.Count == 1) _types[kv.Key] = kv.Value[0];
            return _types;
        }

        internal static void ApplyAttributes(VisualElement e, XElement x, string documentName)
        {
            string value = null;
            foreach (var a in x.Attributes())
            {
                if (a.IsNamespaceDeclaration) continue;
                string n = a.Name.LocalName, v = a.Value;
                switch (n)
                {
                    case "name": e.name = v; break;
                    case "class":
                        foreach (var c in v.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                        break;
                    case "style": ApplyInlineStyle(e, v); break;
                    case "enabled": e.SetEnabled(!string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)); break;
                    case "value": value = v; break;
                    case "template": case "content-container": case "binding-path": case "editor-extension-mode": break;
                    case "password": if (e is TextField pf) pf.isPasswordField = ParseBool(v); break;
                    case "placeholder-text": if (e is TextField tf) tf.textEdition.placeholder = v; break;
                    default: Set(e, n, v, documentName); break;
                }
            }
            if (value != null) Set(e, "value", value, documentName);
        }

        private static void Set(VisualElement e, string attribute, string text, string documentName)
        {
            if (!MembersOf(e.GetType()).TryGetValue(attribute, out var m)) return;
            var type = m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType;
            object v;
            try { v = Convert(text, type); }
            catch (Exception)
            {
                Debug.LogWarning($"VisualTreeAsset {documentName}: '{text}' is not a valid {type.Name} for attribute '{attribute}' of {e.GetType().Name}.");
                return;
            }
            try
            {
                if (m is PropertyInfo pi) pi.SetValue(e, v); else ((FieldInfo)m).SetValue(e, v);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        private static Dictionary<string, MemberInfo> MembersOf(Type type)
        {
            if (Members.TryGetValue(type, out var map)) return map;
            map = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // [UxmlAttribute] members first (by their given or kebab-case names), then public settable properties.
            foreach (var m in type.GetMembers(all).Where(m => m is PropertyInfo || m is FieldInfo))
            {
                var ua = m.GetCustomAttribute<UxmlAttributeAttribute>();
                if (ua == null || (m is PropertyInfo pp && pp.SetMethod == null)) continue;
                map.TryAdd(string.IsNullOrEmpty(ua.name) ? Kebab(m.Name) : ua.name, m);
                foreach (var old in ua.obsoleteNames ?? Array.Empty<string>()) map.TryAdd(old, m);
            }
            foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                if (p.SetMethod != null && p.SetMethod.IsPublic && p.GetIndexParameters().Length == 0) map.TryAdd(Kebab(p.Name), p);
            Members[type] = map;
            return map;
        }

        internal static string Kebab(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsUpper(c))
                {
                    if (i > 0 && (char.IsLower(s[i - 1]) || char.IsDigit(s[i - 1]) || (char.IsUpper(s[i - 1]) && i + 1 < s.Length && char.IsLower(s[i + 1]))))
                        sb.Append('-');
                    sb.Append(char.ToLowerInvariant(c));
                }
                else sb.Append(c == '_' ? '-' : c);
            }
            return sb.ToString();
        }

        private static bool ParseBool(string v) => bool.Parse(v.Trim());
        private static float ParseFloat(string v) => float.Parse(v.Trim().TrimEnd('f', 'F'), NumberStyles.Float, CultureInfo.InvariantCulture);

        private static object Convert(string v, Type t)
        {
            if (t == typeof(string)) return v;
            if (t == typeof(bool)) return ParseBool(v);
            if (t == typeof(int)) return int.Parse(v.Trim(), CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(v.Trim(), CultureInfo.InvariantCulture);
            if (t == typeof(float)) return ParseFloat(v);
            if (t == typeof(double)) return double.Parse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(char)) return v.Length > 0 ? v[0] : '\0';
            if (t.IsEnum) return Enum.Parse(t, v.Replace("-", string.Empty).Trim(), true);
            if (t == typeof(Color)) return ParseColor(v);
            if (t == typeof(Length)) return ParseLength(v);
            if (t == typeof(Vector2) || t == typeof(Vector3))
            {
                var parts = v.Trim('(', ')', ' ').Split(',').Select(ParseFloat).ToArray();
                var vec = new Vector3(parts.ElementAtOrDefault(0), parts.ElementAtOrDefault(1), parts.ElementAtOrDefault(2));
                return t == typeof(Vector2) ? (object)(Vector2)vec : vec;
            }
            throw new FormatException();
        }

        /// <summary>#RGB, #RGBA, #RRGGBB, #RRGGBBAA, rgb()/rgba() with 0-255 channels, or Unity's RGBA(r, g, b, a) with 0-1 channels.</summary>
        internal static Color ParseColor(string v)
        {
            v = v.Trim();
            if (v.StartsWith("#"))
            {
                var h = v.Substring(1);
                if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(c => new string(c, 2)));
                if (h.Length == 6) h += "FF";
                if (h.Length != 8) throw new FormatException();
                byte B(int i) => byte.Parse(h.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return new Color32(B(0), B(2), B(4), B(6));
            }
            int open = v.IndexOf('(');
            if (open < 0 || !v.EndsWith(")")) throw new FormatException();
            var fn = v.Substring(0, open).Trim();
            var n = v.Substring(open + 1, v.Length - open - 2).Split(',').Select(ParseFloat).ToArray();
            if (fn == "RGBA" || fn == "RGB") return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f);
            if (fn == "rgba" || fn == "rgb") return new Color(n[0] / 255f, n[1] / 255f, n[2] / 255f, n.Length > 3 ? n[3] : 1f);
            throw new FormatException();
        }

        internal static Length ParseLength(string v)
        {
            v = v.Trim();
            if (v == "auto") return Length.Auto();
            if (v == "none") return Length.None();
            if (v.EndsWith("%")) return Length.Percent(ParseFloat(v.Substring(0, v.Length - 1)));
            if (v.EndsWith("px")) v = v.Substring(0, v.Length - 2);
            return new Length(ParseFloat(v));
        }

        private static void ApplyInlineStyle(VisualElement e, string css)
        {
            var s = e.style;
            foreach (var decl in css.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon < 0) continue;
                string prop = decl.Substring(0, colon).Trim(), v = decl.Substring(colon + 1).Trim();
                try
                {
                    // Only the properties listed below are read, and any other declaration in a
                    // style attribute is silently ignored; Unity applies every USS property
                    // written inline.
                    switch (prop)
                    {
                        case "width": s.width = ParseLength(v); break;
                        case "height": s.height = ParseLength(v); break;
                        case "left": s.left = ParseLength(v); break;
                        case "top": s.top = ParseLength(v); break;
                        case "right": s.right = ParseLength(v); break;
                        case "bottom": s.bottom = ParseLength(v); break;
                        case "padding-left": s.paddingLeft = ParseLength(v); break;
                        case "padding-right": s.paddingRight = ParseLength(v); break;
                        case "padding-top": s.paddingTop = ParseLength(v); break;
                        case "padding-bottom": s.paddingBottom = ParseLength(v); break;
                        case "padding":
                            var p = v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseLength).ToArray();
                            s.paddingTop = p[0];
                            s.paddingRight = p.Length > 1 ? p[1] : p[0];
                            s.paddingBottom = p.Length > 2 ? p[2] : p[0];
                            s.paddingLeft = p.Length > 3 ? p[3] : p.Length > 1 ? p[1] : p[0];
                            break;
                        case "opacity": s.opacity = ParseFloat(v); break;
                        case "display": s.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                        case "visibility": s.visibility = v == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                    }
                }
                catch (Exception) { Debug.LogWarning($"UXML style: '{prop}: {v}' could not be read."); }
            }
        }
    }
}
