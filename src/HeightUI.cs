using UnityEngine;
using UnityEngine.UI;

public class HeightUI : MonoBehaviour
{
    public Image heightFillBar;

    private void FixedUpdate()
    {
        UpdateHeight();
    }

    private void UpdateHeight()
    {
        // Online, the local player spawns a few frames after the map has loaded; until then there is no height.
        if (GameManager.Instance.MyPlayer == null) return;
        float currentHeight = GameManager.Instance.CurrentHeight;
        float minHeight = GameManager.Instance.minimumHeight;
        float maxHeight = GameManager.Instance.maximumHeight;

        // Fraction of the climb: with minimum 0, maximum 100 and height 25 the bar is 0.25. Equal
        // minimum and maximum divide by zero.
        heightFillBar.fillAmount = (currentHeight - minHeight) / (maxHeight - minHeight);
    }
}
