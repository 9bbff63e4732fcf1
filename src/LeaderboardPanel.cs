/*
 * Shows a paged leaderboard for the selected scope. Tab toggles and OnEnable set the scope and
 * call RefreshAsync, which resets to page 1 and replaces the rows. The Load more button calls
 * LoadMoreAsync, which moves to the next page and appends its rows. Every fetch goes through
 * FetchAsync, which turns exceptions into a status message. Each request takes a new id, and only
 * the response matching the latest id is rendered. Render then spawns the rows, binds the rank bar
 * and sets the empty state and the Load more button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// The leaderboard screen: a Global / Region / Friends tab bar over a ranked
/// list, plus the player's own rank bar and a Load more button.
///
/// Requests go through LeaderboardService only.
/// </summary>
public class LeaderboardPanel : MonoBehaviour
{
    // Order is the contract: 0 Global, 1 Region, 2 Friends.
    [Header("Scope toggles")]
    [Tooltip("Order is the contract: 0 Global, 1 Region, 2 Friends. Any may be left empty.")]
    [SerializeField] private Toggle[] scopeToggles = new Toggle[3];

    [Header("Window")]
    [Tooltip("season | today | week | month | all. Only 'season' carries points and " +
             "tiers. Exposed as a field so a future window selector needs no code " +
             "change; the Friends board always serves season regardless of this.")]
    [SerializeField] private string window = "season";

    [Header("Rows")]
    [Tooltip("Prefab with a LeaderboardItem on it. One is spawned per entry.")]
    [SerializeField] private LeaderboardItem rowPrefab;
    [Tooltip("Parent for spawned rows - normally the ScrollRect's Content.")]
    [SerializeField] private RectTransform content;
    [Tooltip("Optional. Scrolled back to the top after a scope change.")]
    [SerializeField] private ScrollRect scrollRect;

    [Header("Optional UI")]
    [Tooltip("Bound from the response's 'me'. Hides itself on Friends - see MyRankBar.")]
    [SerializeField] private MyRankBar myRankBar;
    [Tooltip("Shows why a board is empty, or the error when a fetch failed.")]
    [SerializeField] private TMP_Text statusText;
    [Tooltip("Shown while a request is in flight.")]
    [SerializeField] private GameObject loadingIndicator;
    [Tooltip("Shown when the board came back with no entries and no error.")]
    [SerializeField] private GameObject emptyState;
    [Tooltip("Appends the next page. Hidden when the server says there is no more.")]
    [SerializeField] private Button loadMoreButton;

    /// <summary>
    /// Holds every row spawned since the last Clear, across all appended pages, so Clear can
    /// destroy them and the empty check counts every row on screen.
    /// </summary>
    private readonly List<LeaderboardItem> _rows = new List<LeaderboardItem>();
    private static readonly string[] Scopes = { "global", "region", "friends" };

    private string _scope = "global";
    /// <summary>
    /// One-based page number. For example, after two Load more presses it is 3, and if that fetch
    /// fails it drops back to 2.
    /// </summary>
    private int _page = 1;
    private bool _busy;
    /// <summary>
    /// Each fetch that gets past the busy check takes the next id. A response is used only if its
    /// id is still the latest.
    /// </summary>
    private int _requestId;

    public string Scope => _scope;

    private void Awake()
    {
        // The loop is bounded by both lengths, so any toggles past the third are ignored.
        for (var index = 0; index < scopeToggles.Length && index < Scopes.Length; index++)
        {
            if (scopeToggles[index] == null) continue;
            // Copying the index matters because a for-loop variable is shared across iterations,
            // so without the copy every lambda would see the final index.
            var capture = index;
            // Switching a toggle off does nothing, so only the tab being selected triggers a
            // refresh.
            scopeToggles[index].onValueChanged.AddListener(on => { if (on) SetScope(capture); });
        }

        if (loadMoreButton != null)
            loadMoreButton.onClick.AddListener(() => { LoadMoreAsync(); });
    }

    private void OnEnable()
    {
        // The first toggle that is on sets the scope. If none is on, _scope keeps its previous
        // value, which starts as "global".
        for (var index = 0; index < scopeToggles.Length && index < Scopes.Length; index++)
        {
            if (scopeToggles[index] != null && scopeToggles[index].isOn)
            {
                _scope = Scopes[index];
                break;
            }
        }

        // This is not awaited, so the config load runs alongside the first refresh.
        ProgressionConfig.EnsureLoadedAsync();
        RefreshAsync();
    }

    /// <summary>Switches the displayed board - wired to the tab toggles' order.</summary>
    public void SetScope(int index)
    {
        // An out-of-range index is ignored and causes no refresh.
        if (index < 0 || index >= Scopes.Length) return;
        _scope = Scopes[index];
        RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        _page = 1;
        await FetchAsync(append: false);
    }

    private async Task LoadMoreAsync()
    {
        _page++;
        await FetchAsync(append: true);
    }

    private async Task FetchAsync(bool append)
    {
        try
        {
            await FetchInternalAsync(append);
        }
        catch (Exception ex)
        {
            // Keeps a failure from stranding the spinner on screen.
            _busy = false;
            Debug.LogException(ex, this);
            if (statusText != null) statusText.text = "Couldn't load the leaderboard.";
            SetActiveSafe(loadingIndicator, false);
        }
    }

    private async Task FetchInternalAsync(bool append)
    {
        // A Load more while a request is in flight is dropped; a refresh supersedes the in-flight
        // request, whose result is then discarded.
        if (_busy && append) return;
        _busy = true;
        var requestId = ++_requestId;

        SetActiveSafe(loadingIndicator, true);
        SetActiveSafe(emptyState, false);
        if (statusText != null) statusText.text = string.Empty;
        if (loadMoreButton != null) SetActiveSafe(loadMoreButton.gameObject, false);

        var result = await LeaderboardService.FetchAsync(_scope, window, _page);

        // A superseded response returns here without clearing _busy, because the newer request
        // owns it. For example, a Global fetch takes id 4, then a Friends tap takes id 5, so when
        // the id 4 response arrives it is discarded.
        if (requestId != _requestId) return;
        _busy = false;
        // Unity's overloaded equality makes this check catch a destroyed component. _busy is
        // already cleared, so the next enable can fetch again.
        if (this == null || !isActiveAndEnabled) return;

        SetActiveSafe(loadingIndicator, false);

        if (!result.Ok)
        {
            // A failed refresh removes the old board so stale rows don't sit under the error. A
            // failed append keeps the pages already shown.
            if (!append) Clear();
            if (myRankBar != null) myRankBar.Hide();
            if (statusText != null)
                statusText.text = result.Message ?? "Couldn't load the leaderboard.";
            // Drop straight back to the last page that rendered.
            if (append) _page--;
            return;
        }

        Render(result.Data, append);
    }

    private void Render(LeaderboardResponse data, bool append)
    {
        if (!append) Clear();

        // When data is null, a null window is passed on.
        var windowHasPoints = LeaderboardService.WindowHasPoints(data?.Window);
        var myUserId = LaravelSession.UserId;

        if (rowPrefab == null || content == null)
            Debug.LogWarning(
                "LeaderboardPanel: rowPrefab or content is not assigned, so no rows can be spawned.",
                this);

        if (data?.Entries != null && rowPrefab != null && content != null)
        {
            foreach (var entry in data.Entries)
            {
                if (entry == null) continue;

                var item = Instantiate(rowPrefab, content);
                item.gameObject.SetActive(true);
                // A zero user id never marks any row as the player's own, even a row whose UserId
                // is also 0.
                item.Bind(entry, myUserId != 0 && entry.UserId == myUserId, windowHasPoints);
                _rows.Add(item);
            }
        }

        if (myRankBar != null)
            myRankBar.Bind(data?.Me, data?.Scope ?? _scope, LaravelSession.Username);

        // This counts rows from earlier pages too, so an empty appended page doesn't show the
        // empty state.
        var empty = _rows.Count == 0;
        SetActiveSafe(emptyState, empty);
        // The status was blanked when the fetch started, so this fills it only when nothing else
        // was written since.
        if (empty && statusText != null && string.IsNullOrEmpty(statusText.text))
            statusText.text = EmptyMessageFor(data?.Scope ?? _scope);

        if (loadMoreButton != null)
            SetActiveSafe(loadMoreButton.gameObject, data != null && data.HasMore);

        // This runs only when the rows were replaced. StartCoroutine needs an active, enabled
        // object, hence the check.
        if (!append && scrollRect != null && isActiveAndEnabled)
            StartCoroutine(ScrollToTop());
    }

    private static string EmptyMessageFor(string scope)
    {
        // These compare against the lowercase strings in Scopes. Any other value gets the global
        // message.
        if (scope == "friends") return "None of your friends have played this season yet.";
        if (scope == "region") return "Nobody in your region has played this season yet.";
        return "Nobody has played this season yet.";
    }

    private void Clear()
    {
        foreach (var row in _rows)
        {
            // Unity's null check skips rows that were already destroyed elsewhere.
            if (row != null) Destroy(row.gameObject);
        }
        _rows.Clear();
    }

    private IEnumerator ScrollToTop()
    {
        // One frame so the content size has settled before the snap.
        yield return null;
        // The layout is rebuilt before the position is set, and 1 is the top of a vertical
        // ScrollRect.
        Canvas.ForceUpdateCanvases();
        if (scrollRect != null) scrollRect.verticalNormalizedPosition = 1f;
    }

    private static void SetActiveSafe(GameObject go, bool active)
    {
        if (go == null) return;
        // SetActive is skipped when the object is already in the requested state.
        if (go.activeSelf != active) go.SetActive(active);
    }
}
