/*
 * Adds a UIButtonSound to every Button, Toggle and Slider under this object that lacks one, so
 * those controls play UI sounds without manual setup. Hook runs in Awake and can be called again
 * after new controls appear. The GetComponent check stops repeat calls from adding a second copy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TELVOVIO.Audio
{
    public class UIAudioAutoHook : MonoBehaviour
    {
        /// <summary>
        /// When false, controls on inactive objects are skipped and stay silent even after they are
        /// activated, unless Hook is called again.
        /// </summary>
        public bool includeInactive = true;

        private void Awake()
        {
            Hook();
        }

        public void Hook()
        {
            Button[] buttons = GetComponentsInChildren<Button>(includeInactive);
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].GetComponent<UIButtonSound>() == null)
                {
                    buttons[i].gameObject.AddComponent<UIButtonSound>();
                }
            }

            Toggle[] toggles = GetComponentsInChildren<Toggle>(includeInactive);
            for (int i = 0; i < toggles.Length; i++)
            {
                if (toggles[i].GetComponent<UIButtonSound>() == null)
                {
                    toggles[i].gameObject.AddComponent<UIButtonSound>();
                }
            }

            Slider[] sliders = GetComponentsInChildren<Slider>(includeInactive);
            for (int i = 0; i < sliders.Length; i++)
            {
                if (sliders[i].GetComponent<UIButtonSound>() == null)
                {
                    sliders[i].gameObject.AddComponent<UIButtonSound>();
                }
            }
        }
    }
}
