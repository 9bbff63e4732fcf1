using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A mushroom the player can stand on and hop from in assisted traversal. PlayerController finds
/// it from the ground collider (GetComponentInParent) and picks hop targets from <see cref="All"/>.
/// </summary>
public class MushroomPad : MonoBehaviour
{
    /// <summary>Every enabled pad in the scene.</summary>
    public static readonly List<MushroomPad> All = new List<MushroomPad>();

    /// <summary>The world-space top centre of the pad's colliders, where a hop lands.</summary>
    public Vector3 Center
    {
        get
        {
            var colliders = GetComponentsInChildren<Collider>();
            if (colliders.Length == 0) return transform.position;
            var bounds = colliders[0].bounds;
            foreach (var c in colliders) bounds.Encapsulate(c.bounds);
            return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        }
    }

    // The Contains check keeps a re-enabled pad from being listed twice.
    void OnEnable() { if (!All.Contains(this)) All.Add(this); }
    void OnDisable() { All.Remove(this); }
}
