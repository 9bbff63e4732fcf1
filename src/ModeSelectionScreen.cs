using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Which game mode to queue for. The player queues by mode, not by side.
/// </summary>
public class ModeSelectionScreen : UITKScreen
{
    [Tooltip("Screen shown once a mode is chosen. Falls back to the coming-soon screen while the searching screen does not exist yet.")]
    [SerializeField] private string queueScreen    = "Searching";
    [SerializeField] private string fallbackScreen = "ComingSoon";

    protected override void OnBind(VisualElement root)
    {
        Wire(root, "OneVsOne",   GameMode.OneVsOne);
        Wire(root, "TwoVsTwo",   GameMode.TwoVsTwo);
        Wire(root, "FiveVsFive", GameMode.FiveVsFive);
    }

    private void Wire(VisualElement root, string elementName, GameMode mode)
    {
        Button button = root.Q<Button>(elementName);
        if (button == null) return;
        button.clicked += () => Choose(mode);
    }

    private void Choose(GameMode mode)
    {
        // CanClick is false while a switch is under way, so a double tap does not queue twice.
        if (Router == null || !Router.CanClick) return;

        // Set before moving on, so the next screen reads the chosen mode.
        GlobalScript.CurrentGameMode = mode;

        // An empty result from the queue screen lookup falls back to fallbackScreen. Only when
        // both are missing is the choice logged and dropped.
        UITKScreen next = Router.ScreenByName(queueScreen) ?? Router.ScreenByName(fallbackScreen);
        if (next == null)
        {
            Debug.LogWarning($"ModeSelectionScreen: no screen called '{queueScreen}', so {mode.DisplayName()} has nowhere to go.", this);
            return;
        }

        // Push, so Back walks here again.
        Router.ChangeScreen(next, true);
    }
}
