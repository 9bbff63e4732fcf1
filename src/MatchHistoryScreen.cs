using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Your matches, newest first, under the account's win, loss and streak totals. The
/// list is fetched again each time the screen opens, and further pages are asked for
/// as the list is scrolled near its bottom.
/// </summary>
public class MatchHistoryScreen : UITKScreen
{
    [SerializeField] VisualTreeAsset rowTemplate;

    VisualElement _rows;
    ScrollView _scroll;
    Label _wins;
    Label _losses;
    Label _streak;
    Label _note;
    UserDto _user;

    // Null until the first page of the current visit has come back, which is how spotting a
    // scroll near the bottom knows there is still a next page to ask for.
    RecentMatchesResponse _lastPage;
    bool _loading;

    // Bumped each time a visit restarts the list, so a page that comes back from an
    // earlier visit finds its token stale and stops instead of writing into this one.
    int _loadToken;

    protected override void OnBind(VisualElement root)
    {
        _rows = root.Q("Rows");
        _scroll = root.Q<ScrollView>("List");
        _wins = root.Q<Label>("Wins");
        _losses = root.Q<Label>("Losses");
        _streak = root.Q<Label>("Streak");
        _note = root.Q<Label>("Note");

        if (_scroll != null)
            _scroll.verticalScroller.valueChanged += HandleScrolled;
    }

    public override void OnShown()
    {
        ProfileService.Updated += Show;
        Show(ProfileService.Last);

        _ = LoadAsync(page: 1);
    }

    public override void OnHidden()
    {
        ProfileService.Updated -= Show;
    }

    void Show(UserDto user)
    {
        // A null update keeps the last known user rather than blanking the totals.
        if (user != null)
            _user = user;

        StatsDto stats = _user?.Stats;
        if (_wins != null) _wins.text = stats != null ? stats.Wins.ToString("N0") : "-";
        if (_losses != null) _losses.text = stats != null ? stats.Losses.ToString("N0") : "-";
        if (_streak != null) _streak.text = stats != null ? stats.CurrentStreak.ToString() : "-";
    }

    void HandleScrolled(float value)
    {
        // A page already loading, no first page yet, or a last page with no more after it all mean
        // there is nothing to fetch.
        if (_loading || _lastPage == null || !_lastPage.HasMore || _scroll == null)
            return;

        // Fetches the next page once the scroll is within 200 px of the bottom.
        if (value >= _scroll.verticalScroller.highValue - 200f)
            _ = LoadAsync(_lastPage.Page + 1);
    }

    async Task LoadAsync(int page)
    {
        // Only page 1 starts a new visit. Later pages reuse the visit's token, so they still count
        // for it.
        int token = page == 1 ? ++_loadToken : _loadToken;

        _loading = true;

        if (page == 1)
        {
            _lastPage = null;
            // Page 1 clears the list and scrolls it to the top, so the reloaded list starts fresh
            // on each visit.
            _rows?.Clear();

            if (_scroll != null)
                _scroll.scrollOffset = Vector2.zero;

            SetNote("Loading your matches...");

            if (!LaravelApi.IsConfigured)
                AuthFlow.ConfigureApi();
        }

        ApiResult<RecentMatchesResponse> result = await RecentMatchesService.FetchAsync(page, RecentMatchesService.HistoryPageSize);

        // The screen can close while this waits, and the next visit has reset the list
        // by then, so writing into it would put this visit's rows on top of theirs.
        if (this == null || !IsShown || token != _loadToken)
            return;

        // The flag is lowered only for the current visit. A stale return leaves it to the visit
        // that set it again.
        _loading = false;

        if (!result.Ok)
        {
            // Only a failed first page shows its message. A failed later page leaves the rows as
            // they are, and scrolling can try it again.
            if (page == 1)
                SetNote(result.Message);

            return;
        }

        _lastPage = result.Data;

        foreach (RecentMatchDto match in result.Data.Matches)
            AddRow(match);

        if (page == 1)
            SetNote(result.Data.Matches.Count == 0
                ? "No matches yet. Play one and it lands here."
                : string.Empty);
    }

    void AddRow(RecentMatchDto match)
    {
        if (_rows == null || rowTemplate == null)
            return;

        var instance = rowTemplate.CloneTree();
        VisualElement row = instance.Q("Row");
        if (row == null)
            return;

        row.EnableInClassList("history--won", match.Won);

        Set(row, "Mode", match.Mode);
        Set(row, "Result", match.Won ? "VICTORY" : "DEFEAT");
        Set(row, "Xp", match.XpDelta > 0 ? $"+{match.XpDelta} XP" : string.Empty);
        // Zero shows as "+0". A negative delta already carries its own minus sign.
        Set(row, "Points", (match.PointsDelta >= 0 ? "+" : "") + match.PointsDelta + " RP");
        Set(row, "When", When(match.FinishedAt));

        _rows.Add(row);
    }

    static void Set(VisualElement row, string elementName, string text)
    {
        Label label = row.Q<Label>(elementName);
        if (label != null)
            label.text = text ?? string.Empty;
    }

    static string When(DateTime? finishedAt)
    {
        if (finishedAt == null)
            return string.Empty;

        DateTime local = finishedAt.Value.ToLocalTime();
        // Both sides are local time. An ago of 90 minutes shows "1H AGO", and 30 hours shows
        // "YESTERDAY".
        TimeSpan ago = DateTime.Now - local;

        if (ago.TotalMinutes < 1) return "JUST NOW";
        if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes}M AGO";
        if (ago.TotalDays < 1) return $"{(int)ago.TotalHours}H AGO";
        if (ago.TotalDays < 2) return "YESTERDAY";
        if (ago.TotalDays < 7) return $"{(int)ago.TotalDays}D AGO";

        return local.ToString("d MMM yyyy").ToUpperInvariant();
    }

    void SetNote(string message)
    {
        if (_note == null)
            return;

        _note.text = message ?? string.Empty;
        // An empty or null message hides the note entirely.
        _note.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
