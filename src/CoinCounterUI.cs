/*
 * Shows the CoinTracker count as text and gives a scale punch on each change: enabling renders the
 * current count without a punch, each Changed event re-renders and restarts the punch, and Update
 * eases the target back to normal size.
 */
using UnityEngine;
using TMPro;

public class CoinCounterUI : MonoBehaviour
{
    [SerializeField] private TMP_Text countText;

    [SerializeField] private RectTransform punchTarget;
    [SerializeField] private float punchScale = 1.25f;
    [SerializeField] private float punchTime = 0.18f;

    private float _punchT = 1f;

    private void OnEnable()
    {
        CoinTracker.Changed += OnChanged;
        Render(CoinTracker.Count);
        _punchT = 1f;
    }

    private void OnDisable()
    {
        CoinTracker.Changed -= OnChanged;
    }

    private void OnChanged(int count)
    {
        Render(count);
        _punchT = 0f;
    }

    private void Render(int count)
    {
        if (countText != null) countText.text = count.ToString();
    }

    private void Update()
    {
        if (punchTarget == null || _punchT >= 1f) return;

        // Unscaled time keeps the punch playing while the game is paused; with punchTime 0.18 and
        // a 0.09 s frame, _punchT becomes 0.5 and the scale is 1.125.
        _punchT = Mathf.Min(1f, _punchT + Time.unscaledDeltaTime / punchTime);
        float s = Mathf.Lerp(punchScale, 1f, Mathf.SmoothStep(0f, 1f, _punchT));
        punchTarget.localScale = Vector3.one * s;
    }
}
