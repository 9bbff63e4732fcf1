/*
 * Shows a paged, season-scoped leaderboard in a UI Toolkit ListView, with scope tabs, a pinned row
 * for the signed-in player and a level label in the header. OnBind finds the named elements, hooks
 * row creation and binding, and hooks the vertical scroller, the scope buttons and the pinned row.
 * OnShown subscribes to profile updates and loads page 1. LoadAsync tags each fetch with a counter
 * so that only the newest reply is applied. A first page clears the list, and later pages append
 * to it. Fill and SetVariant paint both list rows and the pinned row, so recycled rows never keep
 * classes from an earlier binding.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The public leaderboard, bound to a <c>ListView</c>.
///
/// The list mints one row template per realised slot and recycles it.
/// Pagination is driven by the vertical scroller rather than a visible
/// "load more" button: once the scroller comes within one item height of the
/// bottom, the next page is requested.
///
/// Tier, badge and avatar treatment only toggle modifier classes on the row.
/// </summary>
public class LeaderboardScreen : UITKScreen
{
    /// <summary>
    /// The list and the pinned row both need this template; when it is unassigned, neither is set
    /// up.
    /// </summary>
    [SerializeField] private VisualTreeAsset rowTemplate;

    // Number of avatar modifier classes.
    private const int AvatarVariants = 3;

    /// <summary>
    /// This list is the ListView itemsSource, so it is mutated in place and followed by
    /// RefreshItems.
    /// </summary>
    private readonly List<LeaderboardEntryDto> _entries = new();

    private ListView _list;
    private Label _status;
    private Label _season;
    private Label _level;
    private VisualElement _tabs;
    private VisualElement _meHost;
    private VisualElement _meRow;

    private string _scope = "global";
    private LeaderboardResponse _board;
    /// <summary>
    /// Blocks scroll-triggered loads while a fetch is in flight, so crossing the threshold
    /// repeatedly requests one page, not several.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Each LoadAsync call increments this counter and keeps its own copy; a reply whose copy no
    /// longer matches is dropped.
    /// </summary>
    private int _request;
    private UserDto _user;

    protected override void OnBind(VisualElement root)
    {
        _status = root.Q<Label>("Status");
        _season = root.Q<Label>("Season");
        _level = root.Q<Label>("Level");
        _tabs = root.Q<VisualElement>("Scopes");
        _meHost = root.Q<VisualElement>("Me");
        _list = root.Q<ListView>("Rows");

        // Without the template, makeItem would have nothing to clone, so the list stays
        // unconfigured.
        if (_list != null && rowTemplate != null)
        {
            _list.makeItem = MakeRow;
            _list.bindItem = BindRow;
            _list.selectionType = SelectionType.None;
            _list.itemsSource = _entries;

            var scroll = _list.Q<ScrollView>();
            if (scroll != null) scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;

            var vertical = scroll?.verticalScroller;
            if (vertical != null) vertical.valueChanged += HandleScrolled;
        }

        if (_meHost != null && rowTemplate != null)
        {
            // Clearing first means a repeated bind replaces the pinned row instead of adding a
            // second one.
            _meHost.Clear();
            _meRow = MakeRow();
            _meRow.AddToClassList("lb-row--me");
            _meHost.Add(_meRow);
        }

        WireScope(root, "ScopeGlobal", "global");
        WireScope(root, "ScopeRegion", "region");
        WireScope(root, "ScopeFriends", "friends");
    }

    public override void OnShown()
    {
        // Subscribing on show and unsubscribing on hide keeps updates off a hidden screen; the
        // direct call paints the current level immediately.
        ProfileService.Updated += ShowLevel;
        ShowLevel(ProfileService.Last);

        // Not awaited: each show reloads page 1 of whatever scope was last selected.
        LoadAsync(1);
    }

    public override void OnHidden()
    {
        ProfileService.Updated -= ShowLevel;
    }

    // ------------------------------------------------------------------ list

    private VisualElement MakeRow()
    {
        return rowTemplate.CloneTree().Q<VisualElement>("Row");
    }

    private void WireScope(VisualElement root, string elementName, string scope)
    {
        var button = root.Q<Button>(elementName);
        if (button == null) return;

        button.clicked += () =>
        {
            // Clicking the already-active tab does nothing, and LoadAsync then redraws the tab
            // highlight.
            if (_scope == scope) return;
            _scope = scope;
            LoadAsync(1);
        };
    }

    /// <summary>
    /// Trips the next page once the scroller reaches a fixed item height worth of
    /// travel from the bottom.
    /// </summary>
    private void HandleScrolled(float value)
    {
        if (_loading || _board == null || !_board.HasMore) return;

        var scroller = _list?.Q<ScrollView>()?.verticalScroller;
        if (scroller == null) return;

        // For example, with highValue 2000 and fixedItemHeight 60, the next page is requested once
        // value reaches 1940.
        if (value >= scroller.highValue - _list.fixedItemHeight)
        {
            LoadAsync(_board.Page + 1);
        }
    }

    private async System.Threading.Tasks.Task LoadAsync(int page)
    {
        var request = ++_request;
        _loading = true;
        HighlightScope();

        // Any page number of 1 or less resets the list rather than appending.
        bool firstPage = page <= 1;
        if (firstPage)
        {
            _entries.Clear();
            _list?.RefreshItems();
            SetStatus("Loading the board...");
            ShowMe(null);
        }

        await ProgressionConfig.EnsureLoadedAsync();

        var result = await LeaderboardService.FetchAsync(_scope, "season", page);
        // Drops the reply if the screen object was destroyed, the screen was hidden, or a newer
        // request (a tab switch, say) has started.
        if (this == null || !IsShown || request != _request) return;

        _loading = false;

        if (!result.Ok)
        {
            // A failure on a later page is silent; _board stays unchanged, so scrolling near the
            // bottom again retries the same page.
            if (firstPage) SetStatus(result.Message);
            return;
        }

        // The newest page replaces _board, and its Page and HasMore drive the next scroll request.
        _board = result.Data;
        if (_board?.Entries != null) _entries.AddRange(_board.Entries);

        if (_season != null) _season.text = string.IsNullOrEmpty(_board?.Season) ? "SEASON" : $"SEASON {_board.Season.ToUpperInvariant()}";

        // The empty message appears only when every loaded page put together holds no entries.
        SetStatus(_entries.Count == 0 ? EmptyMessage() : string.Empty);
        _list?.RefreshItems();
        ShowMe(_board?.Me);
    }

    private string EmptyMessage()
    {
        switch (_scope)
        {
            case "friends": return "Add some friends to see how you compare.";
            case "region": return "Nobody in your region has posted a score yet.";
            default: return "Nobody has posted a score yet.";
        }
    }

    private void BindRow(VisualElement element, int index)
    {
        // Guards against a bind arriving for an index beyond the current entries while the list is
        // being cleared or refilled.
        if (index < 0 || index >= _entries.Count) return;

        var entry = _entries[index];
        Fill(element, entry.Rank.ToString(), entry.Username, entry.Tier, entry.Points, entry.UserId);

        element.EnableInClassList("lb-row--first", entry.Rank == 1);
        element.EnableInClassList("lb-row--second", entry.Rank == 2);
        element.EnableInClassList("lb-row--third", entry.Rank == 3);
        element.EnableInClassList("lb-row--me", entry.UserId == LaravelSession.UserId);
    }

    private void ShowMe(MyRankDto me)
    {
        if (_meHost == null || _meRow == null) return;

        // The pinned row is hidden for the friends scope and while a first page loads, since
        // ShowMe(null) is called then.
        bool show = me != null && _scope != "friends";
        _meHost.EnableInClassList("lb-me--hidden", !show);
        if (!show) return;

        // A ranked player with rank 12 shows "#12"; an unranked player, or one with no rank value,
        // shows "-".
        string rank = me.Ranked && me.Rank.HasValue ? $"#{me.Rank.Value}" : "-";
        string name = string.IsNullOrEmpty(LaravelSession.Username) ? "You" : $"{LaravelSession.Username} (YOU)";

        // An unranked player gets a null tier, so Fill hides the badge; the tier text is then
        // overwritten below.
        Fill(_meRow, rank, name, me.Ranked ? me.Tier : null, me.Points, LaravelSession.UserId);

        // An unranked player shows UNRANKED in place of a tier.
        if (!me.Ranked)
        {
            var tier = _meRow.Q<Label>("Tier");
            if (tier != null) tier.text = "UNRANKED";
        }
    }

    private static void Fill(VisualElement row, string rank, string name, string tierKey, long points, long userId)
    {
        var rankLabel = row.Q<Label>("Rank");
        if (rankLabel != null) rankLabel.text = rank;

        var nameLabel = row.Q<Label>("Name");
        if (nameLabel != null) nameLabel.text = name ?? string.Empty;

        var pointsLabel = row.Q<Label>("Points");
        // "N0" adds group separators in the current culture and no decimals, e.g. 12345 becomes
        // "12,345" in English cultures.
        if (pointsLabel != null) pointsLabel.text = points.ToString("N0");

        // The same index picks both the tier label and badge variants; an index outside 0..Count-1
        // leaves every variant class off.
        int index = TierPresentation.RankOf(tierKey);

        var tierLabel = row.Q<Label>("Tier");
        if (tierLabel != null)
        {
            tierLabel.text = TierPresentation.LabelFor(tierKey).ToUpperInvariant();
            SetVariant(tierLabel, "lb-row__tier--", index, TierPresentation.Count);
        }

        var badge = row.Q<VisualElement>("Badge");
        if (badge != null)
        {
            SetVariant(badge, "lb-row__badge--", index, TierPresentation.Count);
            badge.EnableInClassList("is-hidden", string.IsNullOrEmpty(tierKey));
        }

        var avatar = row.Q<VisualElement>("Avatar");
        if (avatar != null)
        {
            SetVariant(avatar, "lb-row__avatar--", AvatarIconLookup.IndexFor(userId, AvatarVariants), AvatarVariants);
        }
    }

    /// <summary>Enables exactly one <c>prefix-N</c> modifier and clears the rest.</summary>
    private static void SetVariant(VisualElement element, string prefix, int index, int count)
    {
        // With count 3 and index 1, prefix0 and prefix2 are removed and prefix1 is added, clearing
        // whatever a recycled row carried.
        for (int i = 0; i < count; i++)
        {
            element.EnableInClassList($"{prefix}{i}", i == index);
        }
    }

    // ------------------------------------------------------------------ header

    private void ShowLevel(UserDto user)
    {
        // A null argument (nothing published yet) keeps the last known user; the level falls back
        // to 1 when nothing is known.
        if (user != null) _user = user;
        if (_level != null) _level.text = (_user?.Progression?.Level ?? 1).ToString();
    }

    private void HighlightScope()
    {
        if (_tabs == null) return;

        // Buttons whose names ScopeOf does not recognise map to "global", so they are highlighted
        // along with the global tab.
        _tabs.Query<Button>().ForEach(b => b.EnableInClassList("is-selected", ScopeOf(b.name) == _scope));
    }

    private static string ScopeOf(string elementName)
    {
        switch (elementName)
        {
            case "ScopeRegion": return "region";
            case "ScopeFriends": return "friends";
            default: return "global";
        }
    }

    private void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        // An empty or null message hides the status label instead of showing blank text.
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
