using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A place on the route the player could walk INTO. Arrows within this
/// hazard's radius ask it for a warning stage, picked by how close the
/// PLAYER is:
///
///   stage 0 - not dangerous, or the player is farther than appearDistance
///   stage 1 - the player is within appearDistance (red appears, faint)
///   stage 2 - the player is within pulseDistance (red pulses slow)
///   stage 3 - the player is within urgentDistance (red pulses urgent)
///
/// Permanent hazards set alwaysDangerous. Timed hazards leave it off and set
/// IsDangerous from script.
/// </summary>
public class NavHazard : MonoBehaviour
{
    /// <summary>
    /// Shared by every hazard in the scene; only enabled hazards are listed.
    /// </summary>
    public static readonly List<NavHazard> All = new List<NavHazard>();

    [Tooltip("Permanent hazards stay live. Timed hazards leave this off and set IsDangerous from script.")]
    public bool alwaysDangerous;
    [Tooltip("Arrows within this many metres of this object are affected.")]
    public float radius = 8f;

    [Header("Staging by player distance")]
    [Tooltip("Red first appears when the player is this close.")]
    public float appearDistance = 30f;
    [Tooltip("Red starts pulsing when the player is this close.")]
    public float pulseDistance = 15f;
    [Tooltip("Red pulses fast when the player is this close.")]
    public float urgentDistance = 8f;

    bool _live;

    /// <summary>
    /// Setting false does not turn off a hazard with alwaysDangerous; the getter ORs both.
    /// </summary>
    public bool IsDangerous
    {
        get { return alwaysDangerous || _live; }
        set { _live = value; }
    }

    /// <summary>
    /// The Contains check keeps a re-enabled hazard from being listed twice.
    /// </summary>
    void OnEnable() { if (!All.Contains(this)) All.Add(this); }
    void OnDisable() { All.Remove(this); }

    // The squared test keeps the per-arrow query free of square roots.
    public bool Covers(Vector3 point)
    {
        return (transform.position - point).sqrMagnitude <= radius * radius;
    }

    /// <summary>Staging level this hazard demands at the player's range.</summary>
    public int StageFor(Vector3 playerPos)
    {
        if (!IsDangerous) return 0;
        // The stage uses distance from the hazard's own position, not from the arrow.
        float d = Vector3.Distance(transform.position, playerPos);
        // The checks assume appearDistance > pulseDistance > urgentDistance; with other orders
        // some stages can never be returned.
        if (d > appearDistance) return 0;
        if (d > pulseDistance) return 1; // appears, faint
        if (d > urgentDistance) return 2; // pulses slow
        return 3; // pulses urgent
    }

    /// <summary>Highest stage any hazard covering this arrow demands (0-3).</summary>
    public static int StageAt(Vector3 arrowPos, Vector3 playerPos)
    {
        int worst = 0;

        for (int i = 0; i < All.Count; i++)
        {
            NavHazard h = All[i];

            // A destroyed hazard compares equal to null through Unity's overload, so it is skipped
            // until OnDisable removes it.
            if (h == null)
            {
                continue;
            }

            if (!h.Covers(arrowPos))
            {
                continue;
            }

            // Returns 0 when no hazard covers the arrow or none is dangerous.
            int s = h.StageFor(playerPos);

            if (s > worst)
            {
                worst = s;
            }
        }

        return worst;
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.2f, 0.2f, 0.5f);
        Gizmos.DrawWireSphere(transform.position, radius);
    }
}
