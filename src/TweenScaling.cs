/*
 * Scales this transform uniformly between minScale and maxScale. Each tween starts from its fixed
 * start value, not the current scale.
 */
using PrimeTween;
using UnityEngine;

public class TweenScaling : MonoBehaviour
{
    [SerializeField] private float minScale;
    [SerializeField] private float maxScale = 1f;
    [SerializeField] private float duration = 0.3f;
    [SerializeField] private Ease easeUp = Ease.OutBack;
    [SerializeField] private Ease easeDown = Ease.InBack;

    /// <summary>
    /// When set, every activation replays ScaleUp from minScale (zero by default), giving a pop-in
    /// each time.
    /// </summary>
    [SerializeField] private bool scaleUpOnEnable;
    
    private void OnEnable()
    {
        if(scaleUpOnEnable)
            ScaleUp();
    }

    public void ScaleUp()
    {
        Tween.Scale(transform, minScale, maxScale, duration, easeUp);
    }

    public void ScaleDown()
    {
        Tween.Scale(transform, maxScale, minScale, duration, easeDown);
    }
}
