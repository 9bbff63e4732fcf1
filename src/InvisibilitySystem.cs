using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Timed player invisibility.
///
/// While active, the renderers under the mesh root are hidden; when the timer
/// runs out, exactly the renderers that were hidden are shown again.
///
/// Attach this to the PLAYER root.
/// </summary>
public class InvisibilitySystem : MonoBehaviour
{
    public static InvisibilitySystem Instance;

    [Tooltip("Root whose renderers get hidden. Leave empty to use this object (the whole player).")]
    public Transform meshRoot;

    // Seconds left on the invisibility timer. 0 or less = visible.
    float _remaining;

    // The renderers we actually toggled, so we restore exactly what we changed
    // instead of guessing by tag.
    readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
    bool _hidden;

    public bool IsActive { get { return _remaining > 0f; } }
    public float Remaining { get { return Mathf.Max(0f, _remaining); } }

    void Awake()
    {
        // Awake always takes Instance; OnEnable only fills it when empty, so re-enabling an older
        // player doesn't steal it.
        Instance = this;
        if (meshRoot == null) meshRoot = transform;
    }

    void OnEnable()
    {
        if (Instance == null) Instance = this;
    }

    // Local player may spawn after scene load; keep Instance on the last bound player.
    public void BindLocalInstance()
    {
        Instance = this;
    }

    /// <summary>
    /// Grant invisibility for <paramref name="duration"/> seconds.
    /// Called by the invisibility pickup; safe to call repeatedly to extend the timer.
    /// </summary>
    public void Activate(float duration)
    {
        // Takes the larger value rather than adding: picking up 10 s with 4 s left gives 10 s, not
        // 14 s.
        _remaining = Mathf.Max(_remaining, duration);
        // Skipping Hide while hidden keeps the original list of toggled renderers intact.
        if (!_hidden) Hide();
    }

    void Update()
    {
        if (_remaining <= 0f) return;

        _remaining -= Time.deltaTime;
        if (_remaining <= 0f) Reveal();
    }

    void Hide()
    {
        _hiddenRenderers.Clear();
        Transform root = meshRoot != null ? meshRoot : transform;
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers already disabled are left out so Reveal never turns on something that was
            // hidden for another reason.
            if (r == null || !r.enabled) continue;
            r.enabled = false;
            _hiddenRenderers.Add(r);
        }
        _hidden = true;
    }

    void Reveal()
    {
        for (int i = 0; i < _hiddenRenderers.Count; i++)
            if (_hiddenRenderers[i] != null) _hiddenRenderers[i].enabled = true;
        _hiddenRenderers.Clear();
        _hidden = false;
    }

    // Restore visibility if the player is torn down mid-invisibility (e.g. scene change).
    void OnDisable()
    {
        if (_hidden) Reveal();
        // Clearing the timer keeps Update from revealing a second time after the object comes
        // back.
        _remaining = 0f;
    }
}
