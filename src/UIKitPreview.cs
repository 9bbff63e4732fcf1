using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Bracket-key page flipping for the UI Kit preview. Attach to any always-active
/// GameObject in a kit scene. Works for screens and popups alike: screens go through the router
/// so history stays honest. Not part of the kit proper - it's a dev convenience for presenting
/// a kit, not something to ship.
/// </summary>
public class UIKitPreview : MonoBehaviour
{
    [Tooltip("One entry per kit screen or popup under the UIKit canvas, in journey order.")]
    [SerializeField] private GameObject[] screens;
    [SerializeField] private TMP_Text label;
    [SerializeField] private int startIndex;
    [SerializeField] private UIScreenRouter router;
    [SerializeField] private UIPopupRouter popups;

    private int _index = -1;

    public int Count => screens != null ? screens.Length : 0;
    public int Index => _index;

    private void Start()
    {
        // The label is refreshed when the router reports a change, so the busy marker clears once
        // a fade ends.
        if (router != null) router.CurrentChanged += _ => UpdateLabel();
        Show(startIndex);
    }

    /// <summary>Shows entry <paramref name="i"/>, wrapping either way.</summary>
    public void Show(int i)
    {
        if (Count == 0) return;
        // A flip during a fade is ignored and the index is left unchanged.
        if (router != null && router.IsSwitching) return;

        // Double modulo wraps negatives: with Count 5, i = -1 gives ((-1 % 5) + 5) % 5 = 4.
        _index = ((i % Count) + Count) % Count;
        var go = screens[_index];
        // A null entry still moves the index, so the next flip continues past it.
        if (go == null) return;

        if (router == null)
        {
            // No router wired: only the chosen entry is left active.
            for (int n = 0; n < screens.Length; n++)
                if (screens[n] != null) screens[n].SetActive(n == _index);
            UpdateLabel();
            return;
        }

        var popup = go.GetComponent<UIPopup>();
        if (popup != null)
        {
            // A popup opens over whatever screen is current; the screen is not changed.
            if (popups != null) popups.Show(popup, new UIPopupData());
            UpdateLabel();
            return;
        }

        var screen = go.GetComponent<UIScreen>();
        if (screen == null) return;

        if (popups != null) popups.HideCurrent();
        if (router.Current == null) router.ShowImmediate(screen);
        else router.ChangeScreen(screen);

        UpdateLabel();
    }

    public void Next() => Show(_index + 1);
    public void Prev() => Show(_index - 1);

    private void UpdateLabel()
    {
        if (label == null || _index < 0 || _index >= Count) return;
        // Reads "3/64  ScreenName  …" while a fade is in flight.
        string name = screens[_index] != null ? screens[_index].name : "-";
        string busy = router != null && router.IsSwitching ? "  …" : "";
        label.text = $"{_index + 1}/{Count}  {name}{busy}";
    }

    private void Update()
    {
        var kb = Keyboard.current;
        if (kb == null) return;
        if (kb.rightBracketKey.wasPressedThisFrame) Next();
        else if (kb.leftBracketKey.wasPressedThisFrame) Prev();
    }
}
