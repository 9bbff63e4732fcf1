/*
 * Main menu page that shows the player's level, rank and XP progress and starts play. Show
 * repaints from the latest profile pushed by ProfileService while the screen is visible, keeping
 * the last non-null profile between pushes. Play sets the online game mode and routes to the queue
 * screen, solo practice sets solo mode and loads a scene, and the avatar button prefers a routed
 * customizer screen over loading a separate scene.
 */
using UnityEngine;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
public class StartGameScreen : UITKScreen
{
    [Tooltip("Scene a practice run loads. Solo play never touches the matchmaker.")]
    [SerializeField] string soloSceneName = "Map_2";
    [Tooltip("Screen the Avatar row opens: the customizer, over the menu's own stage.")]
    [SerializeField] string customizeScreen = "Customize";
    [Tooltip("Scene holding the avatar customiser, loaded only when the menu has no customizer screen.")]
    [SerializeField] string avatarSceneName = "AvatarCustomization";
    [Tooltip("The mode Play queues for.")]
    [SerializeField] GameMode onlineMode = GameMode.FreeForAll;
    [Tooltip("Screen Play opens. It reads GlobalScript.CurrentGameMode when shown.")]
    [SerializeField] string queueScreen = "Searching";

    Label _level;
    Label _rank;
    Label _nextRank;
    Label _earned;
    Label _toPromote;
    VisualElement _cardXp;
    VisualElement _rankFill;
    UserDto _user;

    protected override void OnBind(VisualElement root)
    {
        _level = root.Q<Label>("Level");
        _rank = root.Q<Label>("Rank");
        _nextRank = root.Q<Label>("NextRank");
        _earned = root.Q<Label>("Earned");
        _toPromote = root.Q<Label>("ToPromote");
        _cardXp = root.Q<VisualElement>("CardXpFill");
        _rankFill = root.Q<VisualElement>("RankFill");

        Button play = root.Q<Button>("Play");
        if (play != null) play.clicked += StartOnlineMatch;
        Button solo = root.Q<Button>("SoloPractice");
        if (solo != null) solo.clicked += StartSoloPractice;
        Button customize = root.Q<Button>("Customize");
        if (customize != null) customize.clicked += OpenCustomizer;
    }

    // Prefer the customizer screen inside the menu; the separate customiser
    // scene is only the fallback.
    void OpenCustomizer()
    {
        // A null Router falls through to the scene load below; if the overlay instance is also
        // missing, nothing happens.
        UITKScreen customizeScreenAsset = Router?.ScreenByName(customizeScreen);
        if (customizeScreenAsset != null)
        {
            Router.ChangeScreen(customizeScreenAsset);
            return;
        }
        LoadingOverlay.Instance?.LoadScene(avatarSceneName, LoadingOverlay.Reason.Avatar);
    }

    public override void OnShown()
    {
        // Show repaints on each profile update while the screen is visible; OnHidden removes this
        // handler.
        ProfileService.Updated += Show;
        // The signed-in profile, when one has been published; null keeps the last cached user.
        Show(ProfileService.Last);
    }

    public override void OnHidden() => ProfileService.Updated -= Show;

    void Show(UserDto user)
    {
        if (user != null) _user = user;

        ProgressionDto progression = _user?.Progression;
        // With no profile yet, the level reads 1.
        int level = progression != null ? progression.Level : 1;

        if (_level != null) _level.text = level.ToString();

        string tier = progression != null && !string.IsNullOrEmpty(progression.Tier)
            ? progression.Tier.ToUpperInvariant()
            : "UNRANKED";
        if (_rank != null) _rank.text = "RANK: " + tier;
        // Shows the next level only for ranked players, for example "- NEXT: LV 8" at level 7.
        if (_nextRank != null)
            _nextRank.text = progression != null && progression.Ranked
                ? $"- NEXT: LV {level + 1}"
                : string.Empty;

        long xp = progression != null ? progression.Xp : 0;
        long? target = progression?.NextLevelXp;

        float progress;
        string promoteText;
        // Four cases: no profile gives an empty bar and no hint, an unranked player gets an empty
        // bar with a prompt, a ranked player with no next target is at the top and gets a full
        // bar, and otherwise the bar is the XP fraction of the target.
        if (progression == null)
        {
            progress = 0f;
            promoteText = string.Empty;
        }
        else if (!progression.Ranked)
        {
            progress = 0f;
            promoteText = "Play a match to rank up";
        }
        else if (target == null)
        {
            progress = 1f;
            promoteText = "Max level";
        }
        else
        {
            // For example, 250 XP toward 1000 gives 0.25 and "+750 to promote", while 1200 toward
            // 1000 clamps to a full bar and shows "+0"; a target of 0 leaves the bar empty.
            progress = target.Value > 0 ? Mathf.Clamp01((float)xp / target.Value) : 0f;
            long left = target.Value - xp;
            promoteText = $"+{(left > 0 ? left : 0):N0} to promote";
        }

        // Both bars share the same fraction.
        SetFill(_cardXp, progress);
        SetFill(_rankFill, progress);

        if (_earned != null)
            _earned.text = progression != null ? $"{xp:N0} XP earned" : "No progress recorded yet";
        if (_toPromote != null) _toPromote.text = promoteText;
    }

    static void SetFill(VisualElement fill, float progress)
    {
        if (fill == null) return;
        // The fraction becomes a width percentage, so 0.25 gives 25%.
        fill.style.width = Length.Percent(progress * 100f);
    }

    void StartOnlineMatch()
    {
        // Repeated taps would stack "Searching" screens and double-queue the
        // player.
        if (Router == null || !Router.CanClick) return;

        UITKScreen queueing = Router.ScreenByName(queueScreen);
        if (queueing == null)
        {
            Debug.LogWarning($"StartGameScreen: no screen called '{queueScreen}', so Play has nowhere to go.", this);
            return;
        }

        // Set before the screen change because the queue screen reads the mode when it is shown.
        GlobalScript.CurrentGameMode = onlineMode;
        Router.ChangeScreen(queueing);
    }

    void StartSoloPractice()
    {
        // Set before the load so the loaded scene sees solo mode.
        GlobalScript.CurrentGameMode = GameMode.Solo;
        // The map picked on the Maps screen, else the practice scene.
        string scene = string.IsNullOrEmpty(GlobalScript.CurrentMapScene) ? soloSceneName : GlobalScript.CurrentMapScene;
        LoadingOverlay.Instance?.LoadScene(scene, LoadingOverlay.Reason.Solo);
    }
}
