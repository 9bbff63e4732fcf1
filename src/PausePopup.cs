using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The pause dialog. It shows live run stats and has buttons to resume, open
/// settings or leave the match.
/// </summary>
public class PausePopup : UITKPopup
{
    /// <summary>Four refreshes a second.</summary>
    private const int RefreshMilliseconds = 250;

    /// <summary>
    /// Any label missing from the layout stays null, and Render skips it.
    /// </summary>
    private Label _altitude;
    private Label _time;
    private Label _coins;
    private Label _falls;
    private IVisualElementScheduledItem _refresh;

    protected override void OnBind(VisualElement root)
    {
        _altitude = root.Q<Label>("Altitude");
        _time     = root.Q<Label>("Time");
        _coins    = root.Q<Label>("Coins");
        _falls    = root.Q<Label>("Falls");

        var resume = root.Q<Button>("Resume");
        if (resume != null) resume.clicked += () => Router?.HideCurrent();

        var quit = root.Q<Button>("Quit");
        if (quit != null) quit.clicked += () => MatchUI.Instance?.ConfirmLeave(fromPause: true);

        // The match's own Setting screen, not the menu's. Back from settings
        // restores pause in MatchUI.HandleScreenChanged.
        var settings = root.Q<Button>("Settings");
        if (settings != null) settings.clicked += () => MatchUI.Instance?.ShowSettings();

        // Created paused, so it only runs while the dialog is showing.
        _refresh = root.schedule.Execute(Render).Every(RefreshMilliseconds);
        _refresh.Pause();
    }

    public override void OnShow(UITKPopupData data)
    {
        // Drawn once straight away, so the first frame does not show stale text before the first
        // tick.
        Render();
        _refresh?.Resume();
    }

    public override void OnHidden() => _refresh?.Pause();

    private void Render()
    {
        // Negative altitudes show as 0; {0:N0} adds group separators, as in 12,345 ft.
        int altitude = Mathf.Max(0, Mathf.RoundToInt(MatchSession.AltitudeFeet));
        if (_altitude != null) _altitude.text = string.Format("{0:N0} ft", altitude);

        int seconds = Mathf.FloorToInt(MatchSession.Elapsed);
        // Minutes are not capped: 3725 seconds shows as 62:05.
        if (_time != null) _time.text = string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60);

        if (_coins != null) _coins.text = $"{MatchSession.CoinsCollected}/{MatchSession.CoinsOnRoute}";
        if (_falls != null) _falls.text = MatchSession.Falls.ToString();
    }
}
