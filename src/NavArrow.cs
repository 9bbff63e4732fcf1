using UnityEngine;

/// <summary>
/// A navigation chevron (or landing ring) the showcase lays along the route.
/// </summary>
/// <remarks>
/// Arrows carry their own style, so the director is not the only thing that can draw a warning.
/// Drop a Caution or Danger arrow near a hazard yourself and it shows up even if the director's
/// automatic pass misses it. Leave an arrow on <see cref="NavArrow.Style.Normal"/> and the
/// director decides between a direction arrow and a landing ring on its own, from how far the
/// next arrow is and how much height it loses.
/// </remarks>
[ExecuteAlways]
public class NavArrow : MonoBehaviour
{
    public enum Style { Normal, Caution, Danger, Landing }
    public enum Surface { Floor, Wall, Air }

    [Header("Route position")]
    [Tooltip("Chain index of the beacon this arrow leads TO. Matches BeaconNavigator.ActiveIndex. -1 = unassigned.")]
    public int targetBeaconIndex = -1;

    [Tooltip("Position along this leg, lowest first.")]
    public int order;

    [Header("Appearance")]
    [Tooltip("Normal follows the route. Caution forces orange. Danger forces red. Landing forces a ring. " +
             "Leave on Normal and the director works out landing rings and hazards itself.")]
    public Style style = Style.Normal;

    [Tooltip("Floor lies flat, Wall keeps your authored rotation, Air aims freely for gaps.")]
    public Surface surface = Surface.Floor;

    [Tooltip("Arrows sharing a non-zero group are alternative routes through the same leg. Give each route its own number.")]
    public int branchGroup = 0;

    [Tooltip("On the recommended route of a split, tick this on its arrows. It stays bright; the other route dims.")]
    public bool preferredRoute = true;

    [Header("Aim")]
    [Tooltip("Point this arrow at the next arrow in the leg automatically. Turn off to angle it by hand.")]
    public bool autoAim = true;

    [Header("Landing ring")]
    [Tooltip("Metres across when this arrow draws as a landing ring.")]
    public float landingSize = 3.5f;

    [HideInInspector] public NavArrow nextArrow;

    /// <summary>
    /// Both values are 0 when there is no next arrow. DropToNext is positive when the next arrow is
    /// lower.
    /// </summary>
    public float GapToNext => nextArrow == null ? 0f : Vector3.Distance(transform.position, nextArrow.transform.position);
    public float DropToNext => nextArrow == null ? 0f : transform.position.y - nextArrow.transform.position.y;

    private Renderer[] _renderers;
    private Transform _visual;
    private Vector3 _chevronScale;
    private bool _isRing;
    private MaterialPropertyBlock _mpb;

    private static readonly int IdColor = Shader.PropertyToID("_ArrowColor");
    private static readonly int IdAlpha = Shader.PropertyToID("_Alpha");
    private static readonly int IdPhase = Shader.PropertyToID("_PulsePhase");
    private static readonly int IdPulse = Shader.PropertyToID("_Pulse");
    private static readonly int IdPulseSpeed = Shader.PropertyToID("_PulseSpeed");
    private static readonly int IdMode = Shader.PropertyToID("_Mode");

    private void Awake() => Cache();

    // Puts the chevron scale back before the cached state is lost (script reload or disable).
    // The director's next SetVisual call brings the ring back if it is still wanted.
    private void OnDisable()
    {
        if (_visual != null && _isRing) _visual.localScale = _chevronScale;
        _isRing = false;
    }

    private void Cache()
    {
        // Inactive children are included so hidden parts still get styled. The first renderer
        // found is taken as the visual that is scaled between chevron and ring.
        if (_renderers == null || _renderers.Length == 0)
            _renderers = GetComponentsInChildren<Renderer>(true);

        if (_visual == null && _renderers.Length > 0)
        {
            _visual = _renderers[0].transform;
            _chevronScale = _visual.localScale;
        }

        if (_mpb == null) _mpb = new MaterialPropertyBlock();
    }

    /// <summary>Called by the director. The arrow only draws the numbers it is handed.</summary>
    public void SetVisual(Color color, float alpha, float phase, float pulseAmount, float pulseSpeed, bool ring)
    {
        Cache();

        // The scale is swapped only when the mode flips. Otherwise the chevron's authored scale,
        // cached once, would be overwritten each call.
        if (_visual != null && ring != _isRing)
        {
            _isRing = ring;
            // The ring keeps z at 1 and uses landingSize on x and y.
            _visual.localScale = ring ? new Vector3(landingSize, landingSize, 1f) : _chevronScale;
        }

        // Near-zero alpha disables the renderers instead of drawing them invisibly. They turn back
        // on once a later call passes a visible alpha.
        bool draw = alpha > 0.001f;
        foreach (Renderer r in _renderers)
        {
            if (r == null) continue;
            if (r.enabled != draw) r.enabled = draw;
            if (!draw) continue;

            // Reading the existing block first keeps any other properties already set on this
            // renderer.
            r.GetPropertyBlock(_mpb);
            _mpb.SetColor(IdColor, color);
            _mpb.SetFloat(IdAlpha, alpha);
            _mpb.SetFloat(IdPhase, phase);
            _mpb.SetFloat(IdPulse, pulseAmount);
            _mpb.SetFloat(IdPulseSpeed, pulseSpeed);
            _mpb.SetFloat(IdMode, ring ? 1f : 0f);
            r.SetPropertyBlock(_mpb);
        }
    }

    /// <summary>Aim at the next arrow. A Wall arrow keeps its authored rotation.</summary>
    public void AimAtNext()
    {
        if (!autoAim || nextArrow == null || surface == Surface.Wall) return;

        Vector3 to = nextArrow.transform.position - transform.position;
        // Floor arrows drop the height difference so they stay flat even when the next arrow is
        // higher or lower.
        if (surface == Surface.Floor) to.y = 0f;
        // Skip aiming when the two arrows overlap, because LookRotation needs a non-zero
        // direction.
        if (to.sqrMagnitude < 0.0001f) return;

        Vector3 up = surface == Surface.Floor ? Vector3.up : transform.up;
        transform.rotation = Quaternion.LookRotation(to.normalized, up);
    }

    private void OnDrawGizmos()
    {
        // Danger, Caution and Landing take priority. After them, a dimmed colour marks a
        // non-preferred arrow in a branch group.
        Gizmos.color = style == Style.Danger ? Color.red
                     : style == Style.Caution ? new Color(1f, 0.55f, 0.1f)
                     : style == Style.Landing ? new Color(0.4f, 0.8f, 1f)
                     : (branchGroup != 0 && !preferredRoute) ? new Color(0.1f, 0.4f, 0.6f)
                     : new Color(0.2f, 0.9f, 1f);
        Gizmos.DrawWireSphere(transform.position, 0.6f);
        if (nextArrow != null) Gizmos.DrawLine(transform.position, nextArrow.transform.position);
    }
}
