/*
 * Lists the player's friends, the requests waiting for them and search results, each list rebuilt
 * from a FriendService answer. OnBind looks up the named elements and wires the Find button, the
 * Enter keys in the search field and Refresh, while OnShown starts a load. Every async step checks
 * after its await that the screen still exists and is shown before touching the UI. All three
 * lists build their rows from one template; the ADD and ACCEPT buttons send a request and, on
 * success, reload both lists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The friends screen: the player's friends, the requests waiting for an answer, and a search by
/// name or account code from which a request can be sent.
/// </summary>
public class FriendsScreen : UITKScreen
{
    /// <summary>
    /// One class serves the status label, the requests block's parent and row buttons, hiding each
    /// by toggling it on.
    /// </summary>
    const string HiddenClass = "is-hidden";

    [SerializeField] VisualTreeAsset rowTemplate;

    VisualElement _friends, _requests, _results;

    TextField _search;

    Label _status;

    protected override void OnBind(VisualElement root)
    {
        _friends  = root.Q<VisualElement>("FriendList");
        _requests = root.Q<VisualElement>("Requests");
        _results  = root.Q<VisualElement>("Results");
        _search   = root.Q<TextField>("Search");
        _status   = root.Q<Label>("Status");

        var find = root.Q<Button>("Find");
        if (find != null) find.clicked += () => { _ = SearchAsync(); };

        _search?.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) _ = SearchAsync();
        });

        var refresh = root.Q<Button>("Refresh");
        if (refresh != null) refresh.clicked += () => { _ = LoadAsync(); };
    }

    public override void OnShown()
    {
        _ = LoadAsync();
    }

    async Task LoadAsync()
    {
        SetStatus("Loading your friends...");

        var friends = await FriendService.ListAsync();
        // Unity's overloaded equality makes this true once the component is destroyed; together
        // with IsShown it drops an answer that arrives after the screen was left.
        if (this == null || !IsShown) return;
        if (!friends.Ok) { SetStatus(friends.Message); return; }
        // Friends are filled before requests are fetched, so if the requests call fails the
        // friends list stays filled and the status shows the error.
        FillFriends(friends.Data?.Friends);

        var requests = await FriendService.RequestsAsync();
        if (this == null || !IsShown) return;
        if (!requests.Ok) { SetStatus(requests.Message); return; }
        FillRequests(requests.Data?.Incoming);

        // An empty message also hides the status label, through SetStatus.
        SetStatus(string.Empty);
    }

    async Task SearchAsync()
    {
        // Trimmed, so " bob " searches for "bob" and a query of only spaces is refused below.
        string query = _search != null ? _search.value?.Trim() : null;
        if (string.IsNullOrWhiteSpace(query))
        {
            SetStatus("Type a name or an account code.");
            return;
        }

        SetStatus("Searching...");

        var result = await FriendService.SearchAsync(query);
        if (this == null || !IsShown) return;
        if (!result.Ok) { SetStatus(result.Message); return; }

        List<FriendCardDto> found = result.Data?.Results;
        FillResults(found);
        // A null list and an empty one both give the same message, and FillResults has already
        // cleared the old results.
        SetStatus(found == null || found.Count == 0 ? "Nobody by that name." : string.Empty);
    }

    void FillFriends(List<FriendCardDto> friends)
    {
        if (_friends == null) return;
        _friends.Clear();

        if (friends == null || friends.Count == 0)
        {
            _friends.Add(Empty("No friends yet. Search for someone above."));
            return;
        }

        // A null label and action leave the row's button hidden, so friend rows have no action.
        foreach (var friend in friends) _friends.Add(Row(friend, null, null));
    }

    // The requests block hides itself, heading and all, when nobody is waiting.
    void FillRequests(List<FriendRequestDto> incoming)
    {
        if (_requests == null) return;
        _requests.Clear();

        bool any = incoming != null && incoming.Count > 0;
        // The class goes on the parent, so the heading beside the list hides with it; with zero
        // requests the parent gets is-hidden, and one request removes it.
        _requests.parent?.EnableInClassList(HiddenClass, !any);
        if (!any) return;

        foreach (var request in incoming)
            _requests.Add(Row(request.User, "ACCEPT", () => { _ = AcceptAsync(request.Id); }));
    }

    void FillResults(List<FriendCardDto> results)
    {
        if (_results == null) return;
        _results.Clear();
        if (results == null) return;

        foreach (var person in results)
            _results.Add(Row(person, "ADD", () => { _ = AddAsync(person); }));
    }

    VisualElement Row(FriendCardDto person, string actionLabel, Action action)
    {
        // Without a template the row is a bare element with no children, so the lookups below find
        // nothing and the row shows no text.
        var row = rowTemplate != null ? rowTemplate.CloneTree().Q<VisualElement>("Row") : new VisualElement();

        var name = row.Q<Label>("Name");
        if (name != null) name.text = person != null ? person.Username : null;

        var detail = row.Q<Label>("Detail");
        if (detail != null)
        {
            var parts = new List<string>();
            // A code "AB12" and tier "gold" give "AB12   GOLD"; a missing part is skipped rather
            // than leaving a gap.
            if (!string.IsNullOrEmpty(person != null ? person.AccountCode : null)) parts.Add(person.AccountCode);
            if (!string.IsNullOrEmpty(person != null ? person.Tier : null)) parts.Add(person.Tier.ToUpperInvariant());
            detail.text = string.Join("   ", parts);
        }

        var button = row.Q<Button>("Action");
        if (button != null)
        {
            button.EnableInClassList(HiddenClass, string.IsNullOrEmpty(actionLabel));
            button.text = actionLabel ?? string.Empty;
            // Each fill clones new rows, so a button gets its handler only once.
            if (action != null) button.clicked += action;
        }

        return row;
    }

    static VisualElement Empty(string message)
    {
        var label = new Label(message);
        label.AddToClassList("friends__empty");
        return label;
    }

    // An account code is the exact key; without one the request goes by name.
    async Task AddAsync(FriendCardDto person)
    {
        SetStatus("Asking " + person.Username + "...");

        // Exactly one of code and name is passed, and the other is null.
        var result = string.IsNullOrEmpty(person.AccountCode)
            ? await FriendService.AddAsync(null, person.Username)
            : await FriendService.AddAsync(person.AccountCode, null);
        if (this == null || !IsShown) return;
        if (!result.Ok) { SetStatus(result.Message); return; }

        // Reloading refreshes both lists, so an accepted request leaves the requests block and the
        // new friend appears. The answer is shown after it, since the reload clears the status.
        await LoadAsync();
        SetStatus(result.Data?.Status == "accepted"
            ? person.Username + " is now a friend."
            : "Request sent to " + person.Username + ".");
    }

    async Task AcceptAsync(long friendshipId)
    {
        SetStatus("Accepting...");

        var result = await FriendService.AcceptAsync(friendshipId);
        if (this == null || !IsShown) return;
        if (!result.Ok) { SetStatus(result.Message); return; }

        await LoadAsync();
    }

    void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        // A null or empty message hides the label as well as blanking it.
        _status.EnableInClassList(HiddenClass, string.IsNullOrEmpty(message));
    }
}
