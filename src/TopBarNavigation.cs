using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives the top-bar screen switcher (Stats / Profile / Store / Social).
///
/// Separate from <see cref="StoreScreen"/> on purpose: each tab here shows a whole screen
/// GameObject by activating it, rather than fading a CanvasGroup panel.
/// </summary>
public class TopBarNavigation : MonoBehaviour
{
    /// <summary>
    /// Serializable so the four tabs can be authored as one array in the inspector rather
    /// than as four parallel arrays that can silently fall out of step with one another.
    /// </summary>
    [Serializable]
    public class Tab
    {
        public Toggle toggle;

        [Tooltip("Screen to show. Leave empty to fall back to the shared placeholder panel.")]
        public GameObject screen;

        public string label = "Tab";
    }

    [SerializeField] private Tab[] tabs;

    [Tooltip("Shown for any tab with no screen of its own.")]
    [SerializeField] private GameObject placeholderScreen;

    [Tooltip("Tab selected on start.")]
    [SerializeField] private int defaultTab;

    /// <summary>
    /// Index of the visible tab, or -1 before any tab has been selected. Not persisted.
    /// </summary>
    public int ActiveTab { get; private set;} = -1;

    private void Awake()
    {
        if (tabs == null)
        {
            return;
        }

        for (int i = 0; i < tabs.Length; i++)
        {
            // Tabs without a toggle can still be shown, but only through Select.
            if (tabs[i] == null || tabs[i].toggle == null)
            {
                continue;
            }

            int index = i;
            tabs[i].toggle.onValueChanged.AddListener((bool on) =>
            {
                if (on)
                {
                    Select(index);
                }
            });
        }
    }

    /// <summary>
    /// Selects <see cref="defaultTab"/>, so the main screen can open on a known tab.
    /// </summary>
    public void SelectDefault()
    {
        Select(defaultTab);
    }

    /// <summary>
    /// Shows exactly one tab's screen, hides every other, and keeps the matching toggle
    /// visually on. The tab is the unit here rather than the toggle, so one entry point can
    /// serve both toggle clicks (via <see cref="Awake"/>) and programmatic switches
    /// (via <see cref="SelectDefault"/>) without two code paths drifting apart.
    /// </summary>
    public void Select(int index)
    {
        if (tabs == null || index < 0 || index >= tabs.Length)
        {
            return;
        }

        ActiveTab = index;

        // Everything is hidden first, then the chosen tab is shown. This way a screen or
        // placeholder shared by two tabs still ends up active.
        for (int i = 0; i < tabs.Length; i++)
        {
            if (tabs[i] != null && tabs[i].screen != null)
            {
                tabs[i].screen.SetActive(false);
            }
        }

        if (placeholderScreen != null)
        {
            placeholderScreen.SetActive(false);
        }

        for (int i = 0; i < tabs.Length; i++)
        {
            Tab tab = tabs[i];
            if (tab == null || i != index)
            {
                continue;
            }

            // A tab with no screen shows the shared placeholder, which was hidden just above.
            GameObject target = tab.screen != null ? tab.screen : placeholderScreen;

            if (target != null)
            {
                target.SetActive(true);
            }

            if (tab.toggle != null && !tab.toggle.isOn)
            {
                // Never calls back into onValueChanged, so flipping the visual highlight
                // here can't re-enter Select() and cause an infinite loop.
                tab.toggle.SetIsOnWithoutNotify(true);
            }
        }

    }
}
