using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cascades every <see cref="UITweenBase"/> DESCENDANT by adding a growing delay before
/// each child's own tween plays - the picker cards dropping in one after another.
///
/// <para>
/// Drives the children directly instead of disabling/re-enabling them: a disable would
/// restore mid-stagger and the cascade would read as flicker, and `playOnEnable` would fire
/// the tween a second time.
/// </para>
/// </summary>
public class UITweenStagger : MonoBehaviour
{
    [Tooltip("Delay before the first child moves.")]
    [SerializeField]
    private float initialDelay;

    [Tooltip("Seconds added per child. Around 0.04-0.08 reads as a cascade; much more and the last row feels late.")]
    [SerializeField]
    private float perChildDelay = 0.05f;

    [Header("Children")]
    [Tooltip("Include children that are currently inactive. Off by default - an inactive row would still consume a slot in the cascade and leave a gap.")]
    [SerializeField]
    private bool includeInactive;

    [Header("Playback")]
    [Tooltip("Cascade automatically when this object is enabled.")]
    [SerializeField]
    private bool playOnEnable = true;

    private readonly List<UITweenBase> _children = new();

    private void OnEnable()
    {
        if (playOnEnable) Play();
    }

    private void OnDisable() => Stop();

    /// <summary>Plays every descendant tween, each delayed by its position in the cascade.</summary>
    public void Play()
    {
        Collect();
        // Example: initialDelay 0.1 and perChildDelay 0.05 start the third child at 0.2 seconds,
        // on top of its own startDelay.
        for (var i = 0; i < _children.Count; i++)
            _children[i].Play(initialDelay + i * perChildDelay);
    }

    /// <summary>Stops the cascade. Children restore to their baselines via their own Stop.</summary>
    public void Stop()
    {
        // Collected again, so children added or removed since the last Play are stopped too.
        Collect();
        for (var i = 0; i < _children.Count; i++) _children[i].Stop();
    }

    private void Collect()
    {
        _children.Clear();
        // Order follows the hierarchy, so sibling order sets the cascade order.
        GetComponentsInChildren(includeInactive, _children);
        // GetComponentsInChildren includes this object's own tweens - those are not staggered here.
        for (var i = _children.Count - 1; i >= 0; i--)
            if (_children[i] != null && _children[i].gameObject == gameObject)
                _children.RemoveAt(i);
    }
}
