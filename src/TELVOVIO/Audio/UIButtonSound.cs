/*
 * Plays UI sounds through AudioManager for a Button, Toggle or Slider on the same GameObject, and
 * optionally plays a hover sound. Awake subscribes once per control type present. Toggles always
 * play UiSound.Toggle and sliders UiSound.Slider, so clickSound only affects buttons.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TELVOVIO.Audio
{
    public class UIButtonSound : MonoBehaviour, IPointerEnterHandler
    {
        public UiSound clickSound;
        public UiSound hoverSound = UiSound.Hover;
        public bool playHover;

        private void Awake()
        {
            Button button = GetComponent<Button>();
            if (button != null)
            {
                button.onClick.AddListener(() => AudioManager.Instance.PlayUi(clickSound));
            }

            Toggle toggle = GetComponent<Toggle>();
            if (toggle != null)
            {
                toggle.onValueChanged.AddListener(_ => AudioManager.Instance.PlayUi(UiSound.Toggle));
            }

            Slider slider = GetComponent<Slider>();
            if (slider != null)
            {
                // last lives in the closure between calls. A sound plays only when the value has
                // moved more than 0.05 from the last value that made a sound. For example, from
                // 0.50 a drag to 0.54 is silent but 0.56 plays. Starting at -1 makes the first
                // change on a 0..1 slider audible.
                float last = -1f;
                slider.onValueChanged.AddListener(v =>
                {
                    if (Mathf.Abs(v - last) > 0.05f)
                    {
                        last = v;
                        AudioManager.Instance.PlayUi(UiSound.Slider);
                    }
                });
            }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            // Hover is opt-in per control; pointer enter does nothing when playHover is false.
            if (playHover)
            {
                AudioManager.Instance.PlayUi(hoverSound);
            }
        }
    }
}
