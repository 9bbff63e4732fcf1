using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The result panel's requeue, exit and share buttons, wired to the same exits the pause menu uses.
/// </summary>
public class MatchEndButtons
{
    public void Bind(VisualElement root)
    {
        Button requeue = root.Q<Button>("Requeue");
        if (requeue != null) requeue.clicked += MatchExit.Requeue;

        Button lobby = root.Q<Button>("Lobby");
        if (lobby != null) lobby.clicked += () => MatchExit.Leave();

        // The Share button copies the match result text to the clipboard.
        Button share = root.Q<Button>("Share");
        if (share != null) share.clicked += Share;

        _returnLine = root.Q<Label>("ReturnLine");
    }

    /// <summary>
    /// Negative infinity means no copy confirmation is showing.
    /// </summary>
    private float _copiedUntil = float.NegativeInfinity;

    public void Tick()
    {
        if (_returnLine == null) return;

        // For 2.5 unscaled seconds after a copy, the confirmation replaces the return clock, and
        // pausing does not stall it.
        if (Time.unscaledTime < _copiedUntil)
        {
            _returnLine.RemoveFromClassList(HiddenClass);
            _returnLine.text = "Result copied to the clipboard";
            return;
        }

        // A negative time means no return is counting down, so the line is hidden.
        MatchUI ui = MatchUI.Instance;
        float seconds = ui != null ? ui.ReturnSecondsLeft : -1f;
        _returnLine.EnableInClassList(HiddenClass, seconds < 0f);
        if (seconds < 0f) return;

        // Rounded up so the clock reads 0:01 until it runs out. 135.2 s shows as 2:16.
        int left = Mathf.CeilToInt(seconds);
        _returnLine.text = "Return in <color=" + ReturnTimeColour + ">" + (left / 60) + ":" + (left % 60).ToString("00") + "</color>";
    }

    private void Share()
    {
        GUIUtility.systemCopyBuffer = MatchResult.ShareText;
        _copiedUntil = Time.unscaledTime + CopiedSeconds;
        // Refreshed at once so the confirmation appears without waiting for the next Tick.
        Tick();
    }

    private const float CopiedSeconds = 2.5f;

    // The colour of the return clock.
    private const string ReturnTimeColour = "#F5983A";
    private const string HiddenClass = "is-hidden";

    // The win panel's one-line "Return in 2:15".
    private Label _returnLine;
}
