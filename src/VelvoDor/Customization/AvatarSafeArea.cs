/*
 * Keeps a UI rect fitted to the device safe area. It converts Screen.safeArea from pixels to
 * normalized anchors and zeroes the offsets. Awake applies once. Update re-applies only when the
 * safe area, orientation or resolution differs from what the last Apply recorded.
 */
using UnityEngine;

namespace VelvoDor.Customization
{
    // fits this rect inside the device safe area and re-applies whenever the safe area, orientation or resolution changes
    [RequireComponent(typeof(RectTransform))]
    public class AvatarSafeArea : MonoBehaviour
    {
        private RectTransform rect;
        private Rect lastSafeArea;
        private ScreenOrientation lastOrientation;
        private Vector2Int lastResolution;

        private void Awake()
        {
            rect = GetComponent<RectTransform>();
            Apply();
        }

        private void Update()
        {
            if (Screen.safeArea != lastSafeArea
                || Screen.orientation != lastOrientation
                || Screen.width != lastResolution.x
                || Screen.height != lastResolution.y)
            {
                Apply();
            }
        }

        public void Apply()
        {
            if (rect == null)
            {
                // Covers a call that arrives before Awake has cached the rect.
                rect = GetComponent<RectTransform>();
            }

            Rect safeArea = Screen.safeArea;
            // Cached before the zero-size check so Update doesn't retry every frame while the
            // screen reports no size.
            lastSafeArea = safeArea;
            lastOrientation = Screen.orientation;
            lastResolution = new Vector2Int(Screen.width, Screen.height);
            if (Screen.width <= 0 || Screen.height <= 0)
            {
                return;
            }

            Vector2 anchorMin = safeArea.position;
            Vector2 anchorMax = safeArea.position + safeArea.size;
            // Dividing by screen size turns pixels into 0..1 anchors. On 1080x2400 with a safe
            // area starting at y 80 and 2250 tall, the anchors run from y 0.0333 to 0.9708.
            anchorMin.x /= Screen.width;
            anchorMin.y /= Screen.height;
            anchorMax.x /= Screen.width;
            anchorMax.y /= Screen.height;

            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            // Zero offsets put the rect's edges exactly on the anchors, so it fills the safe area.
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
