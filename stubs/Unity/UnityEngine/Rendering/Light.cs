// Stand-in for UnityEngine.Light: keeps what is set on it; nothing is lit.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    /// <summary>
    /// Unity's LightShadows also has Hard = 1, which this stub lacks.
    /// </summary>
    public enum LightShadows { None = 0, Soft = 2 }

    public sealed partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public float innerSpotAngle = 21.80208f;
        public LightShadows shadows = LightShadows.None;
        public float shadowStrength = 1f;
        public int cullingMask = -1;
    }
}
