// Stand-in for URP's volume framework (UnityEngine.Rendering: Volume, VolumeProfile, VolumeComponent, parameters) and the
// post-processing overrides the game adds (UnityEngine.Rendering.Universal): they keep their values and override states; nothing is post-processed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    [Serializable]
    public abstract class VolumeParameter
    {
        [SerializeField] protected bool m_OverrideState;

        public virtual bool overrideState { get => m_OverrideState; set => m_OverrideState = value; }
    }

    /// <summary>A value and whether the volume overrides it.</summary>
    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        [SerializeField] protected T m_Value;

        protected VolumeParameter(T value, bool overrideState) { m_Value = value; m_OverrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }

        /// <summary>Turns the override on and sets the value.</summary>
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override string ToString() => $"{value} ({overrideState})";
    }

    [Serializable] public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }

    [Serializable]
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    [Serializable]
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    [Serializable]
    public class ClampedIntParameter : IntParameter
    {
        public int min, max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    /// <summary>A set of overrides in a profile; its parameters are its VolumeParameter fields.</summary>
    public class VolumeComponent : ScriptableObject
    {
        internal IReadOnlyList<VolumeParameter> parameters
            => GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
                .Select(f => (VolumeParameter)f.GetValue(this)).Where(p => p != null).ToList();

        internal void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a component of the type (one per type), with every parameter overridden when asked.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.name = type.Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        private bool Has(Type type) => components.Any(c => c != null && c.GetType() == type);
    }

    /// <summary>A volume in the scene: its profile's overrides apply with its weight (nothing is rendered here).</summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        /// <summary>
        /// isGlobal, priority and weight are only stored, since no volume stack exists here,
        /// whereas URP's VolumeManager blends overridden values from all volumes by priority and
        /// weight.
        /// </summary>
        public float priority;
        [Range(0f, 1f)] public float weight = 1f;
        public VolumeProfile sharedProfile;
        [NonSerialized] private VolumeProfile _profile;

        /// <summary>This volume's own profile: a copy of the shared one, made on first access, or what was set.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (_profile != null) return _profile;
                _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                if (sharedProfile != null)
                {
                    _profile.name = sharedProfile.name;
                    foreach (var c in sharedProfile.components)
                        if (c != null) _profile.components.Add(Instantiate(c));
                }
                return _profile;
            }
            set => _profile = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off = 0, Bokeh = 2 }
    public enum FilmGrainLookup { Thin1 = 0, Medium1 = 2 }

    [Serializable] public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode> { public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public sealed class FilmGrainLookupParameter : VolumeParameter<FilmGrainLookup> { public FilmGrainLookupParameter(FilmGrainLookup value, bool overrideState = false) : base(value, overrideState) { } }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);
        public ClampedFloatParameter aperture = new ClampedFloatParameter(5.6f, 1f, 32f);
        public ClampedFloatParameter focalLength = new ClampedFloatParameter(50f, 1f, 300f);
        public ClampedIntParameter bladeCount = new ClampedIntParameter(5, 3, 9);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public FilmGrainLookupParameter type = new FilmGrainLookupParameter(FilmGrainLookup.Thin1);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter response = new ClampedFloatParameter(0.8f, 0f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
}
