using System.Collections;
using System.Collections.Generic;
using VelvoDor.Customization;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The in-match chat panel: a message list, quick chats, a send box, a Team or
/// Global scope toggle, a voice mic toggle and an online count.
///
/// <para>
/// Each message gets one of two row prefabs: one for the player's own messages,
/// the other for everyone else's. The choice is made by comparing the sender's id
/// to the local player's, so a row never has to be told "this one is mine".
/// </para>
///
/// <para>
/// The panel's top button toggles <see cref="panel"/>, and the unread badge
/// counts what arrived while it was shut, so a missed message is not silent.
/// </para>
/// </summary>
public class MatchChatUI : MonoBehaviour
{
    [Header("Message list")]
    [Tooltip("Transform rows are parented to - popUp > Scroll View > Viewport > Content.")]
    [SerializeField]
    private RectTransform content;

    [Tooltip("Optional: scrolled to the bottom whenever a message arrives.")]
    [SerializeField]
    private ScrollRect scrollRect;

    [Tooltip("Row prefab for messages from OTHER players - has a player name.")]
    [SerializeField]
    private ChatMessageItemView theirMessagePrefab;

    [Tooltip("Row prefab for messages from THIS device - has no player name.")]
    [SerializeField]
    private ChatMessageItemView myMessagePrefab;

    [Tooltip("Rows kept before the oldest is destroyed.")]
    [SerializeField]
    private int maxMessages = 60;

    [Tooltip("Destroy whatever is already under Content the FIRST time this opens. "
        + "The two example rows placed there for layout are not real messages.")]
    [SerializeField]
    private bool clearExampleRows = true;

    [Tooltip("Containers whose child Buttons are quick chats. Each button sends the text of "
        + "its own child label, so adding a button needs no rewiring.")]
    [SerializeField]
    private List<Transform> quickChatContainers = new List<Transform>();

    [Header("Input")]
    [Tooltip("Optional. Without one this panel is receive-only.")]
    [SerializeField]
    private TMP_InputField input;

    [SerializeField]
    private Button sendButton;

    [Header("Scope")]
    [Tooltip("Sends to the sender's team only. Hidden entirely in a team-less mode.")]
    [SerializeField]
    private Toggle teamToggle;

    [Tooltip("Sends to everyone in the match.")]
    [SerializeField]
    private Toggle globalToggle;

    [Tooltip("The row holding both scope toggles - hidden in a team-less mode.")]
    [SerializeField]
    private GameObject scopeToggleRoot;

    [Tooltip("Optional: relabelled as the scope changes.")]
    [SerializeField]
    private TMP_Text scopeTitle;

    [SerializeField]
    private string teamScopeTitle = "Team Chat";

    [SerializeField]
    private string globalScopeTitle = "Global Chat";

    [Tooltip("Title used when the mode has no teams, so 'Global' has nothing to contrast with.")]
    [SerializeField]
    private string noTeamScopeTitle = "Match Chat";

    [Header("Voice")]
    [Tooltip("Optional. ON means the mic is live; it starts off, and reflects the service "
        + "rather than assuming a toggle click succeeded.")]
    [SerializeField]
    private Toggle voiceToggle;

    [Header("Status")]
    [Tooltip("Optional: shows how many players are in the match, eg '4 ONLINE'.")]
    [SerializeField]
    private TMP_Text onlineStatus;

    [SerializeField]
    private string onlineFormat = "{0} ONLINE";

    [Header("Panel")]
    [Tooltip("Optional: the collapsible chat body. Leave empty for an always-visible log.")]
    [SerializeField]
    private GameObject panel;

    [SerializeField]
    private Button toggleButton;

    [Tooltip("Optional: shown with the unread count while the panel is closed.")]
    [SerializeField]
    private GameObject unreadBadge;

    [SerializeField]
    private TMP_Text unreadText;

    [Header("Avatars")]
    [Tooltip("Baked outfit icons in variant order (set_0, set_1, set_2...). Chosen by the "
        + "sender's own loadout, which MatchChat stamps into every message.")]
    [SerializeField]
    private List<Sprite> avatarIcons = new List<Sprite>();

    private readonly List<ChatMessageItemView> _rows = new List<ChatMessageItemView>();
    private readonly List<Button> _quickChatButtons = new List<Button>();
    /// <summary>
    /// Messages that arrived while the panel was closed; reset to zero only when TogglePanel opens
    /// it.
    /// </summary>
    private int _unread;
    /// <summary>
    /// Example rows are cleared on the first enable only, so real messages survive a disable and
    /// re-enable.
    /// </summary>
    private bool _examplesCleared;
    /// <summary>
    /// Cached by ApplyModeAffordances; TeamOnly and the scope title read it, so it must be set
    /// before either is used.
    /// </summary>
    private bool _hasTeammates;

    private void Awake()
    {
        if (input != null)
        {
            // MatchChat trims to this limit, so the box should stop at it too.
            input.characterLimit = MatchChat.MaxLength;
        }
    }

    private void OnEnable()
    {
        // Every subscription here has a matching removal in OnDisable, so a disabled panel neither
        // builds rows nor double-handles a message after re-enabling.
        MatchChat.OnMessage += HandleMessage;
        MatchChat.OnOnlineCountChanged += HandleOnlineCount;
        VoiceChatService.StateChanged += RenderVoice;

        if (sendButton != null)
        {
            sendButton.onClick.AddListener(SubmitFromInput);
        }

        if (toggleButton != null)
        {
            toggleButton.onClick.AddListener(TogglePanel);
        }

        if (input != null)
        {
            // This lambda cannot be removed by reference, which is why OnDisable clears every
            // onSubmit listener instead.
            input.onSubmit.AddListener(_ => SubmitFromInput());
        }

        if (voiceToggle != null)
        {
            voiceToggle.onValueChanged.AddListener(HandleVoiceToggled);
        }

        // Quick chats are rewired on every enable; OnDisable removes their listeners, so each
        // button sends once per click.
        WireQuickChats();
        WireScopeToggles();

        // Clearing happens before any message can arrive in this enable, so only the layout rows
        // are destroyed.
        if (clearExampleRows && !_examplesCleared)
        {
            ClearRows();
            _examplesCleared = true;
        }

        // The whole feature is gated by MatchmakingConfig.enableTextChat and the
        // player's ChatFromStrangers setting. When either is off, the panel and its
        // toggle button are hidden here rather than left as controls that visibly do
        // nothing - the hosting GameObject can stay active, since this script is what
        // decides what it shows.
        bool visible = NetworkClient.active && TextChatEnabled && GameSettings.ChatFromStrangers;
        // A hidden panel is only closed here, never opened, so a visible chat keeps whatever open
        // state the player left it in.
        if (!visible && panel != null)
        {
            panel.SetActive(false);
        }

        // Skipped when the button sits on this same object, since deactivating it would disable
        // this script too.
        if (toggleButton != null && toggleButton.gameObject != gameObject)
        {
            toggleButton.gameObject.SetActive(visible);
        }

        // Runs after wiring so the scope toggles and title match the mode before the first send.
        ApplyModeAffordances();
        // Reads the current count directly, because a change event may have fired while this was
        // disabled.
        HandleOnlineCount(MatchChat.OnlineCount);
        RenderVoice();

        RefreshUnread();
    }

    private void OnDisable()
    {
        MatchChat.OnMessage -= HandleMessage;
        MatchChat.OnOnlineCountChanged -= HandleOnlineCount;
        VoiceChatService.StateChanged -= RenderVoice;

        if (sendButton != null)
        {
            sendButton.onClick.RemoveListener(SubmitFromInput);
        }

        if (toggleButton != null)
        {
            toggleButton.onClick.RemoveListener(TogglePanel);
        }

        if (input != null)
        {
            // Removes every submit listener, including any added outside this script.
            input.onSubmit.RemoveAllListeners();
        }

        if (voiceToggle != null)
        {
            voiceToggle.onValueChanged.RemoveListener(HandleVoiceToggled);
        }

        foreach (Button quickChat in _quickChatButtons)
        {
            if (quickChat != null)
            {
                // Every listener goes, not just the one added in WireQuickChats, because the
                // lambda holds no reference to remove.
                quickChat.onClick.RemoveAllListeners();
            }
        }
        _quickChatButtons.Clear();

        if (teamToggle != null)
        {
            teamToggle.onValueChanged.RemoveListener(HandleScopeChanged);
        }

        if (globalToggle != null)
        {
            globalToggle.onValueChanged.RemoveListener(HandleScopeChanged);
        }
    }

    /// <summary>Send what is in the input box, then clear it.</summary>
    public void SubmitFromInput()
    {
        if (input == null)
        {
            return;
        }

        string draft = input.text;
        if (string.IsNullOrWhiteSpace(draft))
        {
            return;
        }

        // The box is cleared only when Send accepts the text, so a refused message stays for
        // another try.
        if (MatchChat.Send(draft, TeamOnly))
        {
            input.text = string.Empty;
            input.ActivateInputField();
        }
    }

    /// <summary>
    /// Send a pre-written line, straight off a Button's OnClick.
    /// </summary>
    public void SendQuickChat(string message)
    {
        MatchChat.Send(message, TeamOnly);
    }

    private void WireQuickChats()
    {
        _quickChatButtons.Clear();
        foreach (Transform container in quickChatContainers)
        {
            if (container == null)
            {
                continue;
            }

            // Includes inactive buttons, so a quick chat hidden at enable time still works once
            // shown.
            foreach (Button button in container.GetComponentsInChildren<Button>(true))
            {
                // Each button sends its own label's text, read at wire time.
                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label == null)
                {
                    continue;
                }

                // Copied into a local so each closure keeps its own label text; a later label edit
                // does not change what the button sends.
                string line = label.text;
                button.onClick.AddListener(() => SendQuickChat(line));
                _quickChatButtons.Add(button);
            }
        }
    }

    private void WireScopeToggles()
    {
        if (teamToggle != null)
        {
            teamToggle.onValueChanged.AddListener(HandleScopeChanged);
        }

        if (globalToggle != null)
        {
            globalToggle.onValueChanged.AddListener(HandleScopeChanged);
        }
    }

    /// <summary>
    /// Team or Global, which is also a per-mode decision: <c>supportsTeams</c> is
    /// data, so a mode with no teams gets no toggle rather than two nearly
    /// identical ones.
    /// </summary>
    private void ApplyModeAffordances()
    {
        // Recomputed on each enable, because the mode can change between matches while this object
        // persists.
        _hasTeammates = CurrentMode().HasTeammates();

        if (scopeToggleRoot != null)
        {
            scopeToggleRoot.SetActive(_hasTeammates);
        }

        // Without teams the scope is forced to Global silently, so HandleScopeChanged does not
        // fire mid-setup.
        if (!_hasTeammates && globalToggle != null)
        {
            // Nothing to narrow to.
            globalToggle.SetIsOnWithoutNotify(true);
            if (teamToggle != null)
            {
                teamToggle.SetIsOnWithoutNotify(false);
            }
        }

        RefreshScopeTitle();
        ApplyVoiceScope();
    }

    private void HandleScopeChanged(bool isOn)
    {
        RefreshScopeTitle();
        ApplyVoiceScope();
    }

    private void RefreshScopeTitle()
    {
        if (scopeTitle == null)
        {
            return;
        }

        scopeTitle.text = !_hasTeammates
            ? noTeamScopeTitle
            : TeamOnly ? teamScopeTitle : globalScopeTitle;
    }

    /// <summary>
    /// Repoint voice at the narrowest channel the toggle allows.
    ///
    /// A no-op off a match rather than an error, so the panel is safe to open on the
    /// home screen where there is nothing to talk in yet.
    /// </summary>
    private void ApplyVoiceScope()
    {
        VoiceChatService voice = VoiceChatService.Instance;
        if (voice == null)
        {
            return;
        }

        // Fire and forget: the task is discarded, so a failed scope change surfaces only through
        // VoiceChatService state.
        _ = voice.SetScopeAsync(TeamOnly);
    }

    /// <summary>
    /// The mode the buttons below were built for.
    ///
    /// Assignment first, falling back to <c>GlobalScript.CurrentGameMode</c>, which only
    /// changes when a playlist is chosen and so is whatever the player queued last.
    /// </summary>
    private static GameMode CurrentMode()
    {
        NetworkManager manager = NetworkManager.singleton;
        MatchAssignment assignment = manager != null
            ? manager.GetComponent<MatchmakingService>()?.Assignment
            : null;

        // An empty mode key falls through to the last queued game mode instead of being parsed.
        if (assignment != null && !string.IsNullOrEmpty(assignment.mode))
        {
            return assignment.mode.FromModeKey();
        }

        return GlobalScript.CurrentGameMode;
    }

    /// <summary>
    /// False whenever the mode has no teammates, even if the team toggle was left on.
    /// </summary>
    private bool TeamOnly => _hasTeammates
        && teamToggle != null
        && teamToggle.isOn;

    private void HandleVoiceToggled(bool micOn)
    {
        // Only requests the change; RenderVoice sets the toggle once the service reports back.
        VoiceChatService.Instance?.SetMuted(!micOn);
    }

    /// <summary>
    /// Reflect the service rather than the click, since joining or leaving the
    /// channel takes a moment and a refused one should not leave the toggle lying.
    /// </summary>
    private void RenderVoice()
    {
        if (voiceToggle == null)
        {
            return;
        }

        VoiceChatService voice = VoiceChatService.Instance;
        // With no service, or one not available and connected, the toggle shows off and cannot be
        // clicked.
        bool usable = voice != null && voice.IsAvailable && voice.IsConnected;

        voiceToggle.interactable = usable;
        voiceToggle.SetIsOnWithoutNotify(usable && !voice.IsMuted);
    }

    private void HandleMessage(string senderUserId, string senderName, int team, int packedAvatar,
        string message, bool teamOnly)
    {
        // Mine or theirs is the id comparison, not a flag on the message - see the
        // class summary.
        ChatMessageItemView prefab = IsLocalPlayer(senderUserId) && myMessagePrefab != null
            ? myMessagePrefab
            : theirMessagePrefab;

        if (prefab == null || content == null)
        {
            return;
        }

        ChatMessageItemView row = Instantiate(prefab, content);
        row.transform.SetAsLastSibling();
        // Timestamped with local receive time, not the send time.
        row.Bind(senderName, message, System.DateTime.Now.ToString("HH:mm"),
            AvatarFor(packedAvatar));

        _rows.Add(row);
        // Trimmed before the unread check, so the row limit holds while the panel is closed too.
        TrimRows();

        // A closed panel still gets the message; it just counts toward the badge
        // rather than forcing itself open.
        if (panel != null && panel.activeSelf == false)
        {
            _unread++;
            RefreshUnread();
            return;
        }

        ScrollToBottom();
    }

    /// <summary>
    /// Whether <paramref name="senderUserId"/> is the local player's own account.
    /// </summary>
    private static bool IsLocalPlayer(string senderUserId)
    {
        if (string.IsNullOrEmpty(senderUserId)) 
            return false;

        string localUserId = NakamaConnection.Instance != null
            ? NakamaConnection.Instance.UserId
            : null;

        // Both ids must be non-empty, so two missing ids never count as a match.
        return !string.IsNullOrEmpty(localUserId) && localUserId == senderUserId;
    }

    /// <summary>
    /// Pick the baked variant's icon for an outfit code.
    ///
    /// -1 falls back to the first icon; out-of-range variants are clamped.
    /// </summary>
    private Sprite AvatarFor(int packedAvatar)
    {
        if (avatarIcons == null || avatarIcons.Count == 0)
        {
            return null;
        }

        int variant = 0;
        if (packedAvatar != MatchChat.UnknownAvatar)
        {
            AvatarLoadout loadout = AvatarLoadout.Unpack(packedAvatar);
            if (loadout.variants != null && loadout.variants.Length > 0)
            {
                // Only the first variant picks the icon; for example variant 5 with three icons
                // shows index 2.
                variant = loadout.variants[0];
            }
        }

        return avatarIcons[Mathf.Clamp(variant, 0, avatarIcons.Count - 1)];
    }

    private void HandleOnlineCount(int count)
    {
        if (onlineStatus != null)
        {
            onlineStatus.text = string.Format(onlineFormat, count);
        }
    }

    private void TrimRows()
    {
        // Zero or a negative limit turns trimming off and keeps every row.
        while (maxMessages > 0 && _rows.Count > maxMessages)
        {
            ChatMessageItemView oldest = _rows[0];
            _rows.RemoveAt(0);

            if (oldest != null)
            {
                Destroy(oldest.gameObject);
            }
        }
    }

    /// <summary>Destroy everything under Content.</summary>
    private void ClearRows()
    {
        // The list is cleared even with no Content, so it never holds rows from a stale parent.
        _rows.Clear();
        if (content == null)
        {
            return;
        }

        // Walks backwards so the child indices still to be read stay valid while each child is
        // queued for destruction.
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            Destroy(content.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Whether the panel is currently open.
    /// </summary>
    public bool IsOpen => panel != null && panel.activeSelf;

    /// <summary>
    /// Show or hide the panel, and clear the unread count once it is open.
    ///
    /// <para>
    /// A no-op with no panel assigned, so it is safe to call rather than checking first.
    /// </para>
    /// </summary>
    public void TogglePanel()
    {
        if (panel == null)
        {
            return;
        }

        bool open = !panel.activeSelf;
        panel.SetActive(open);

        if (open)
        {
            _unread = 0;
            RefreshUnread();
            ScrollToBottom();
        }
    }

    /// <summary>
    /// The data kill switch, read from the scene's <see cref="MatchmakingService"/>, so
    /// turning text chat off in MatchmakingConfig needs no per-scene wiring.
    /// </summary>
    internal static bool TextChatEnabled
    {
        get
        {
            NetworkManager manager = NetworkManager.singleton;
            if (manager == null)
            {
                // Defaults to enabled when there is no manager, service or config, so only an
                // explicit false turns chat off.
                return true;
            }

            MatchmakingService matchmaking = manager.GetComponent<MatchmakingService>();
            return matchmaking == null
                || matchmaking.Config == null
                || matchmaking.Config.enableTextChat;
        }
    }

    private void RefreshUnread()
    {
        if (unreadBadge != null)
        {
            unreadBadge.SetActive(_unread > 0);
        }

        if (unreadText != null)
        {
            // Capped in the text only; the count itself keeps going up past 99.
            unreadText.text = _unread > 99 ? "99+" : _unread.ToString();
        }
    }

    /// <summary>
    /// Scroll to the newest message on the NEXT frame.
    ///
    /// A layout rebuild has to happen before the content's height is real, or this
    /// scrolls to the bottom of the OLD height and leaves the new message just out
    /// of view - which looks exactly like the feature being broken.
    /// </summary>
    private void ScrollToBottom()
    {
        // StartCoroutine cannot run on an inactive object, so a disabled panel skips the scroll.
        if (scrollRect == null || isActiveAndEnabled == false)
        {
            return;
        }

        StartCoroutine(ScrollNextFrame());
    }

    private IEnumerator ScrollNextFrame()
    {
        yield return null;
        Canvas.ForceUpdateCanvases();
        // Zero is the bottom of a vertical ScrollRect.
        scrollRect.verticalNormalizedPosition = 0f;
    }
}
