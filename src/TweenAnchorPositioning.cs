/*
 * Slides this RectTransform's anchored position between two fixed points: PositionIn goes from
 * minPos to maxPos with easeIn, and PositionOut runs the reverse with easeOut, over the same
 * duration.
 */
using PrimeTween;
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public class TweenAnchorPositioning : MonoBehaviour
{

    [SerializeField] private Vector3 maxPos;
    [SerializeField] private Vector3 minPos;

    [SerializeField] private float duration = 0.3f;
    [SerializeField] private Ease easeIn = Ease.OutBack;
    [SerializeField] private Ease easeOut = Ease.InBack;

    [SerializeField] private RectTransform rectTransform;

    /// <summary>
    /// Runs when the component is added or reset in the editor; RequireComponent ensures a
    /// RectTransform exists to assign.
    /// </summary>
    void Reset()
    {
        rectTransform = GetComponent<RectTransform>();        
    }

    public void PositionIn()
    {
        Tween.UIAnchoredPosition(rectTransform, minPos, maxPos, duration, easeIn);
    }

    public void PositionOut()
    {
        Tween.UIAnchoredPosition(rectTransform, maxPos, minPos, duration, easeOut);
    }
}
