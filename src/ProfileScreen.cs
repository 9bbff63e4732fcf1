using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Where the player's own account is put on show - identity, earned rank, badges,
/// level, stats and the last few matches. Fed by ProfileService, whose updates this
/// screen listens to while shown.
/// </summary>
public class ProfileScreen : UITKScreen
{
    private Label _name, _level;
    private VisualElement _tierBadge;
    private Label _tierLabel;
    private Label _matchCount, _wins, _winRate;
    private Label _altitude, _falls, _mvp;           // "-": no such stat in this stack
    private VisualElement _recent;		// the last three matches
    private Label _recentNote;										// "is-hidden" while matches show

    [SerializeField] private VisualTreeAsset matchCardTemplate;

    private UserDto _user;
    /// <summary>
    /// Each load increments this; a result whose token no longer matches is stale and is discarded.
    /// </summary>
    private int _loadToken;					// latest token for the recent fetch

    /// <summary>Best win streak that earns the Streak Flame badge.</summary>
    private const int StreakFlameBestStreak = 3;

    /// <summary>Coins held that earn the Coin Master badge.</summary>
    private const int CoinMasterCoins = 10_000;

    // The part of the name after its last underscore is drawn in Orange; Green and Red
    // mark wins and losses.
    private const string Orange = "#F6A652";
    private const string Green  = "#5BE08A";
    private const string Red    = "#F0514C";

    protected override void OnBind(VisualElement root)
    {
        _name       = root.Q<Label>("Username");
        _level      = root.Q<Label>("Level");
        _tierBadge  = root.Q<VisualElement>("TierBadge");
        _tierLabel  = root.Q<Label>("TierLabel");

        _matchCount = root.Q<Label>("MatchCount");
        _wins       = root.Q<Label>("Wins");
        _winRate    = root.Q<Label>("WinRate");
        _altitude   = root.Q<Label>("BestAltitude");
        _falls      = root.Q<Label>("TotalFalls");
        _mvp        = root.Q<Label>("MvpAwards");

        _badgeFirstAscent = root.Q<VisualElement>("BadgeFirstAscent");
        _badgeStreakFlame = root.Q<VisualElement>("BadgeStreakFlame");
        _badgeCoinMaster  = root.Q<VisualElement>("BadgeCoinMaster");
        _badgeTeamPlayer  = root.Q<VisualElement>("BadgeTeamPlayer");
        _recent     = root.Q<VisualElement>("RecentList");
        _recentNote = root.Q<Label>("RecentNote");
    }

    public override void OnShown()
    {
        // ProfileService.Last is shown immediately so the screen is not blank while the refresh
        // runs.
        ProfileService.Updated += Show;
        WalletService.Refreshed += ShowBadges;
        Show(ProfileService.Last);
        // Started without await; staleness is handled inside through the token.
        LoadAsync();
    }

    public override void OnHidden()
    {
        ProfileService.Updated -= Show;
        WalletService.Refreshed -= ShowBadges;
    }

    /// <summary>
    /// One refresh for this screen: the profile and the recent matches. If the player
    /// leaves, or a newer request starts, before this lands, the result is dropped.
    /// </summary>
    private async Task LoadAsync()
    {
        // The token is taken first, so any earlier load still in flight sees itself as stale.
        int token = ++_loadToken;
        if (!LaravelApi.IsConfigured) AuthFlow.ConfigureApi();
        SetRecentNote("Loading your matches...");

        // Both in flight before either is awaited.
        Task<ApiResult<RecentMatchesResponse>> matches =
            RecentMatchesService.FetchAsync(1, RecentMatchesService.ProfileCount);

        await ProfileService.RefreshAsync();
        // Checked after each await, because the screen may have been hidden or reloaded while
        // waiting.
        if (!Current(token)) return;

        ApiResult <RecentMatchesResponse> recent = await matches;
        if (!Current(token)) return;

        ShowMatches(recent);
    }

    /// <summary>
    /// Has the player left, or did a newer load start? Either way this result is someone
    /// else's screen to draw.
    /// </summary>
    private bool Current(int token)
    {
        // this != null catches a destroyed Unity object after an await.
        return this != null && IsShown && token == _loadToken;
    }

    /// <summary>
    /// Null = keep what is on screen.
    /// </summary>
    private void Show(UserDto user)
    {
        if (user != null) _user = user;
        // Without a profile, the session username is used, and "RUNNER" if that is empty too.
        string username = _user != null ? _user.Username : LaravelSession.Username;
        if (_name != null) _name.text = Styled(string.IsNullOrEmpty(username) ? "RUNNER" : username.ToUpperInvariant());

        ProgressionDto level = _user?.Progression;
        if (_level != null) _level.text = level != null ? level.Level.ToString() : "-";

        // Unranked players pass a null tier, and the label reads UNRANKED.
        string tier = level != null && level.Ranked ? level.Tier : null;
        int rung = TierPresentation.RankOf(tier);

        if (_tierBadge != null)
            for (int i = 0; i < TierPresentation.Count; i++)		// filters the badge to the earned rank
                _tierBadge.EnableInClassList("pf-tier--" + i, i == rung);

        if (_tierLabel != null) _tierLabel.text = tier != null
            ? $"{TierPresentation.LabelFor(tier).ToUpperInvariant()} · {level.Points:N0} RP"
            : "UNRANKED";

        StatsDto stats = _user?.Stats;
        int matches = stats != null ? stats.Wins + stats.Losses : 0;

        if (_matchCount != null) _matchCount.text = stats != null ? matches.ToString("N0") : "-";
        if (_wins       != null) _wins.text       = stats != null ? stats.Wins.ToString("N0") : "-";
        // Guarded by matches > 0, so no division by zero. 7 wins from 9 rounds to 78%.
        if (_winRate    != null) _winRate.text    = matches > 0 ? $"{Mathf.RoundToInt(100f * stats.Wins / matches)}%" : "-";

        if (_altitude != null) _altitude.text = "-";
        if (_falls    != null) _falls.text    = "-";
        if (_mvp      != null) _mvp.text      = "-";

        ShowBadges();
    }

    private void ShowBadges()
    {
        StatsDto stats = _user?.Stats;

        Earn(_badgeFirstAscent, stats != null && stats.Wins > 0);
        Earn(_badgeStreakFlame, stats != null && stats.BestStreak >= StreakFlameBestStreak);
        // Rechecked on WalletService.Refreshed as well, since coins change without a profile
        // update.
        Earn(_badgeCoinMaster,  Wallet.Coins >= CoinMasterCoins);
        Earn(_badgeTeamPlayer,  false);		// no MVP awards in this stack
    }

    private static void Earn(VisualElement badge, bool earned)
    {
        badge?.EnableInClassList("pf-badge--earned", earned);
    }

    /// <summary>
    /// The part of the name after its last underscore in <see cref="Orange"/>.
    /// </summary>
    private static string Styled(string name)
    {
        int cut = name.LastIndexOf('_');
        // No styling when the underscore is first, last or absent: "_A" and "A_" stay plain,
        // "RUN_NER" colours "NER".
        if (cut <= 0 || cut == name.Length - 1) return name;

        return name.Substring(0, cut + 1)
            + "<color=" + Orange + ">" + name.Substring(cut + 1) + "</color>";
    }

    // --- Recent matches: the last 3 completed, newest first -----
    private VisualElement _badgeFirstAscent, _badgeStreakFlame, _badgeCoinMaster, _badgeTeamPlayer;

    private void ShowMatches(ApiResult<RecentMatchesResponse> result)
    {
        if (_recent == null) return;
        _recent.Clear();

        if (!result.Ok)
        {
            // The request failed: say why rather than showing an empty list.
            SetRecentNote(result.Message);
            return;
        }
        // Only reached after Ok, so Data is read only on a successful result.
        if (result.Data.Matches.Count == 0)
        {
            SetRecentNote("No matches yet. Play one and it lands here.");
            return;
        }

        SetRecentNote(string.Empty);		// The note only ever says why a place is empty.
        if (matchCardTemplate == null) return;

        int win = 0;
        foreach (RecentMatchDto match in result.Data.Matches)
        {
            VisualElement row = matchCardTemplate.CloneTree().Q<VisualElement>("Card");
            if (row == null) continue;

            if (match.Won)
            {
                // Wins cycle through three variant classes in order, so the first, fourth and
                // seventh win share win-0.
                row.AddToClassList("pf-match--win-" + (win++ % 3));
            }
            else
            {
                row.AddToClassList("pf-match--loss");
            }

            string tone = match.Won ? Green : Red;
            // Negative values already carry their minus; only zero and above get a "+".
            string delta = match.PointsDelta >= 0 ? "+" : string.Empty;

            Label outcome = row.Q<Label>("Result");
            if (outcome != null)
                outcome.text = $"<color={tone}>{(match.Won ? "VICTORY" : "DEFEAT")}</color> · {match.Mode} · "
                    + $"<color={tone}>{delta}{match.PointsDelta} RP</color>";

            // XP is shown only when the match came with a gain.
            string detail =
                match.XpDelta > 0
                    ? $"{Ago(match.FinishedAt)} · +{match.XpDelta} XP"
                    : Ago(match.FinishedAt);
            Label note = row.Q<Label>("Detail");
            if (note != null) note.text = detail;

            _recent.Add(row);
        }
    }

    private static string Ago(DateTime? finishedAt)
    {
        if (finishedAt == null) return string.Empty;

        // Compare in UTC.
        TimeSpan age = DateTime.UtcNow - ((DateTime)finishedAt).ToUniversalTime();

        if (age.TotalMinutes < 1) return "JUST NOW";
        if (age.TotalHours   < 1) return $"{(int)age.TotalMinutes}M AGO";
        if (age.TotalDays    < 1) return $"{(int)age.TotalHours}H AGO";
        // Anything from 24 to under 48 hours reads YESTERDAY; 50 hours shows "2D AGO".
        if (age.TotalDays    < 2) return "YESTERDAY";
        return $"{(int)age.TotalDays}D AGO";
    }

    private void SetRecentNote(string message)
    {
        if (_recentNote == null) return;
        _recentNote.text = message ?? string.Empty;
        // A null or empty message hides the note entirely.
        _recentNote.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
