/*
 * Each frame the HUD reads match, player, objective and voice state, turns each reading into a
 * small integer and compares it with the integer last drawn, so UI Toolkit elements are only
 * written when that integer moves. OnBind queries the named elements once, builds the objective
 * rows and wires the buttons, then calls Forget so the next Render repaints everything. OnShown
 * subscribes to charge and power-up events, fills the bag counts, resets the cache and starts the
 * arrival animation. OnHidden undoes the subscriptions. Update runs any pending arrival step,
 * switches controls off when the match ends and then renders, while LateUpdate ticks the waypoint
 * markers.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The playing HUD: match clock, altitude, lives, falls, level, wallet, collected coins,
/// checkpoints, risk, height, stamina, objectives and the power-up strip.
/// HUD values are diffed in Update, so labels and classes only change when their value does.
/// Play controls — sprint, bag, pause, voice, text chat and the power-up pills — live in this
/// screen's own UXML. The on-screen controls under this object bind in OnBind, are switched on
/// while the screen is shown and the match is running, and unbind on destroy. Every press goes
/// to the same PlayerController entry points.
/// </summary>
public class HudScreen : UITKScreen
{
    /// <summary>
    /// Elements carrying this class keep pointer picking in OnBind, just like buttons; every other
    /// element is set to ignore the pointer.
    /// </summary>
    private const string TouchClass = "hud-touch";
    private const string HiddenClass = "is-hidden";
    private const string EmptyClass = "hud-gear--empty";
    private const string BagOpenClass = "hud-bag-tray--open";
    private const string GoneClass = "hud-square--gone";
    private const string DangerClass = "hud--danger";
    private const string ChatOpenClass = "hud--chat-open";
    private const string HeightOpenClass = "hud-height--open";
    private const string LostHeartClass = "hud-heart--lost";
    private const string DoneClass = "hud-objective--done";
    private const string FailedClass = "hud-objective--failed";
    private const string FlashClass = "hud-objective--flash";
    private const string TiredClass = "is-tired";
    private const string SprintOnClass = "is-on";
    private const string BeforeArrivalClass = "hud--before-arrival";
    private const string ArrivingClass = "hud--arriving";
    /// <summary>
    /// How long, in milliseconds, Celebrate leaves the flash class on an objective row.
    /// </summary>
    private const int FlashMilliseconds = 450;
    /// <summary>
    /// Delay in milliseconds between Arrive adding the arriving class and its scheduled removal.
    /// </summary>
    private const int ArrivalMilliseconds = 800;
    /// <summary>
    /// Stamina below this value marks the sprint button tired and switches the ring to TiredColor.
    /// </summary>
    private const float SprintMinimumStamina = 10f;
    /// <summary>
    /// The index into this array also indexes _bagItems and _bagCounts. Each pill is looked up as
    /// "Bag" plus the enum name, for example "BagDash".
    /// </summary>
    private static readonly PowerUp[] BagOrder =
    {
        PowerUp.Dash, PowerUp.DoubleJump, PowerUp.Sticky, PowerUp.Cloak, PowerUp.Juice
    };
    private static readonly Color StaminaColor = new(0.35f, 0.78f, 0.93f);
    private static readonly Color TiredColor = new(0.89f, 0.29f, 0.29f);

    /// <summary>
    /// Lets Update call SetControls(false) only once, on the first frame after the match ends.
    /// </summary>
    private bool _controlsOn;
    private UITKOnScreenControl[] _controls = Array.Empty<UITKOnScreenControl>();
    private HudWaypoints _waypoints;
    private MatchChatUI _chat;
    private VisualElement _hud;
    private Label _timer;
    private Label _altitude;
    private Label _lives;
    private Label _falls;
    private Label _level;
    private Label _wallet;
    private Label _collected;
    private Label _checkpoints;
    private Label _risk;
    private Label _powerUpName;
    private VisualElement _checkpointFill;
    private VisualElement _riskFill;
    private VisualElement _heightMeter;
    private VisualElement _heightFill;
    private VisualElement _powerUp;
    private VisualElement _powerUpFill;
    private VisualElement _dash;
    private VisualElement _bagTray;
    /// <summary>
    /// Holds exactly three hearts. With more than three lives all hearts stay filled and only the
    /// lives label shows the true count.
    /// </summary>
    private readonly VisualElement[] _hearts = new VisualElement[3];
    private readonly List<ObjectiveRow> _objectiveRows = new();
    private RadialFill _stamina;
    private VoiceIcon _voiceIcon;
    private Button _sprint;
    private Button _voice;
    private Button _chatButton;
    private readonly Button[] _bagItems = new Button[BagOrder.Length];
    private readonly Label[] _bagCounts = new Label[BagOrder.Length];
    /// <summary>
    /// Time.time at which the running power-up ends. Until the first activation it is zero, so the
    /// strip stays hidden.
    /// </summary>
    private float _powerUpEndsAt;
    /// <summary>
    /// Divisor for the strip fraction. HandlePowerUpActivated keeps it at 0.01 or more.
    /// </summary>
    private float _powerUpDuration = 1f;
    private bool _bagOpen;
    /// <summary>
    /// Handle to the scheduled removal of the arriving class. It is paused when an arrival restarts
    /// or ends, so an old timer cannot strip a newer arrival's class.
    /// </summary>
    private IVisualElementScheduledItem _arrivalDone;
    /// <summary>
    /// Every _shown field holds the last integer drawn. Forget sets them to -1 so that the next
    /// Render repaints any value that isn't -1.
    /// </summary>
    private int _shownSeconds;
    private int _shownFeet;
    private int _shownLives;
    private int _shownFalls;
    private int _shownLevel;
    private int _shownWallet;
    private int _shownCollected;
    private int _shownCheckpoints;
    private int _shownDanger;
    private int _shownRisk;
    private int _shownHeight;
    private int _shownStamina;
    private int _shownTired;
    private int _shownSprint;
    private int _shownDash;
    private int _shownPowerUp;
    private int _shownChat;
    private int _shownVoice;
    /// <summary>
    /// Frame on which Update should call Arrive. -1 means no arrival is pending.
    /// </summary>
    private int _arriveOnFrame = -1;

    /// <summary>
    /// Per-row cache of what was last drawn. A null ShownState or ShownProgress means the row has
    /// not been painted, so the first comparison always differs.
    /// </summary>
    private class ObjectiveRow
    {
        public VisualElement Root;
        public Label Value;
        public MatchObjectiveState? ShownState;
        public int? ShownProgress;
    }

    /// <summary>
    /// The true argument also reaches controls on inactive children, so none of them react before
    /// SetControls turns them on.
    /// </summary>
    private void Awake()
    {
        // The on-screen controls stay off until the screen is shown.
        foreach (var c in GetComponentsInChildren<UITKOnScreenControl>(true))
        {
            c.enabled = false;
        }
    }

    protected override void OnBind(VisualElement root)
    {
        // Only buttons and touch areas take pointer input; everything else lets it through.
        root.Query().ForEach(el =>
        {
            // Buttons and touch areas keep their picking. Everything else ignores the pointer, so
            // presses fall through panels and labels.
            if (el is Button || el.ClassListContains(TouchClass))
            {
                return;
            }
            el.pickingMode = PickingMode.Ignore;
        });
        _hud = root.Q<VisualElement>("HudRoot");
        _timer = root.Q<Label>("Timer");
        _altitude = root.Q<Label>("Altitude");
        _lives = root.Q<Label>("Lives");
        _falls = root.Q<Label>("Falls");
        _level = root.Q<Label>("Level");
        _wallet = root.Q<Label>("Wallet");
        _collected = root.Q<Label>("Collected");
        _checkpoints = root.Q<Label>("Checkpoints");
        _risk = root.Q<Label>("Risk");
        _powerUpName = root.Q<Label>("PowerUpName");
        _checkpointFill = root.Q<VisualElement>("CheckpointFill");
        _riskFill = root.Q<VisualElement>("RiskFill");
        _heightMeter = root.Q<VisualElement>("HeightMeter");
        _heightFill = root.Q<VisualElement>("HeightFill");
        _powerUp = root.Q<VisualElement>("PowerUp");
        _powerUpFill = root.Q<VisualElement>("PowerUpFill");
        _dash = root.Q<VisualElement>("Dash");
        _bagTray = root.Q<VisualElement>("BagTray");
        _stamina = root.Q<RadialFill>("StaminaRing");
        _voiceIcon = root.Q<VoiceIcon>("VoiceIcon");
        // Hearts are looked up as Heart0, Heart1 and Heart2. Any that are missing stay null and
        // are skipped in Render.
        for (var i = 0; i < _hearts.Length; i++)
        {
            _hearts[i] = root.Q<VisualElement>("Heart" + i);
        }
        BuildObjectiveRows(root.Q<VisualElement>("ObjectivesPanel"),
            root.Q<VisualElement>("ObjectiveRows"));

        // The play controls: sprint toggles through the player's sprint request; the voice pill
        // toggles mute; the text-chat button toggles the chat panel; and the bag's five pills
        // each activate their power-up on the player.
        _sprint = root.Q<Button>("Sprint");
        if (_sprint != null)
        {
            _sprint.clicked += ToggleSprint;
        }
        var bag = root.Q<Button>("Bag");
        if (bag != null)
        {
            // The lambda flips the current _bagOpen flag, so each press alternates between open
            // and shut.
            bag.clicked += () => SetBagOpen(!_bagOpen);
        }
        var pause = root.Q<Button>("Pause");
        if (pause != null)
        {
            // If no MatchUI instance exists, the press does nothing.
            pause.clicked += () => MatchUI.Instance?.ShowPause();
        }
        var heightTab = root.Q<Button>("HeightTab");
        if (heightTab != null)
        {
            // Tapping the tab toggles the height meter open.
            heightTab.clicked += () => _heightMeter?.ToggleInClassList(HeightOpenClass);
        }
        _voice = root.Q<Button>("Voice");
        if (_voice != null)
        {
            _voice.clicked += ToggleVoice;
        }
        _chatButton = root.Q<Button>("Chat");
        if (_chatButton != null)
        {
            // _chat is checked when clicked, not when wired, because it is only looked up further
            // down in this method.
            _chatButton.clicked += () =>
            {
                if (_chat != null)
                {
                    _chat.TogglePanel();
                }
            };
        }
        // powerUp is a fresh local on each pass, so each pill's lambda activates its own power-up
        // and not the last one in the loop.
        for (var i = 0; i < BagOrder.Length; i++)
        {
            var powerUp = BagOrder[i];
            _bagItems[i] = root.Q<Button>("Bag" + powerUp);
            // The count label is found by class inside the pill. A missing pill leaves its count
            // null as well.
            _bagCounts[i] = _bagItems[i]?.Q<Label>(className: "hud-gear__count");
            if (_bagItems[i] != null)
            {
                _bagItems[i].clicked += () => Activate(powerUp);
            }
        }
        // Starts the bag shut, which sets every pill to ignore the pointer even though the blanket
        // rule above kept buttons pickable.
        SetBagOpen(false);
        // Includes inactive objects, so a chat UI that is currently disabled is still found.
        _chat = FindAnyObjectByType<MatchChatUI>(FindObjectsInactive.Include);
        // Disposes any waypoints from an earlier bind before they are replaced or cleared.
        _waypoints?.Dispose();
        var waypoints = root.Q<VisualElement>("Waypoints");
        _waypoints = waypoints != null ? new HudWaypoints(waypoints) : null;
        // Re-queried on each bind so OnDestroy and SetControls act on the controls bound to this
        // root.
        _controls = GetComponentsInChildren<UITKOnScreenControl>(true);
        foreach (var c in _controls)
        {
            c.Bind(root);
        }
        // Clears the cached values so Render writes into the newly bound elements on the next
        // frame.
        Forget();
    }

    /// <summary>
    /// Rebuilds one row per objective and puts a rule before every row except the first. Three
    /// objectives give three rows and two rules. The list is cleared first, so a missing panel or
    /// container leaves no rows tracked.
    /// </summary>
    private void BuildObjectiveRows(VisualElement panel, VisualElement container)
    {
        _objectiveRows.Clear();
        if (panel == null || container == null)
        {
            return;
        }
        container.Clear();
        // Without objectives the whole panel hides.
        panel.EnableInClassList(HiddenClass, MatchObjectives.Count == 0);
        for (var i = 0; i < MatchObjectives.Count; i++)
        {
            if (i > 0)
            {
                container.Add(Part("hud-objective__rule"));
            }
            var row = Part("hud-objective");
            var box = Part("hud-objective__box");
            box.Add(Part("hud-objective__check"));
            box.Add(Part("hud-objective__cross", "hud-objective__cross--a"));
            box.Add(Part("hud-objective__cross", "hud-objective__cross--b"));
            row.Add(box);
            // The objective text is fixed when the row is built; only the value label changes
            // later.
            var text = new Label(MatchObjectives.Get(i).Label) { pickingMode = PickingMode.Ignore };
            text.AddToClassList("hud-objective__text");
            row.Add(text);
            var value = new Label { pickingMode = PickingMode.Ignore };
            value.AddToClassList("hud-objective__value");
            row.Add(value);
            container.Add(row);
            // Only the root and value label are kept. The null cache fields make the first
            // RenderObjectives paint the row.
            _objectiveRows.Add(new ObjectiveRow { Root = row, Value = value });
        }
    }

    /// <summary>
    /// Builds a non-picking element with the given classes, used for the decorative pieces of
    /// objective rows.
    /// </summary>
    private static VisualElement Part(params string[] classes)
    {
        var el = new VisualElement { pickingMode = PickingMode.Ignore };
        foreach (var c in classes)
        {
            el.AddToClassList(c);
        }
        return el;
    }

    /// <summary>
    /// The charges are rendered at once because the Changed event only reports later changes.
    /// Controls come on only if the match is still running.
    /// </summary>
    public override void OnShown()
    {
        GearCharges.Changed += HandleChargesChanged;
        PlayerController.OnPowerUpActivated += HandlePowerUpActivated;
        RenderCharges();
        Forget();
        SetControls(!MatchSession.IsOver);
        BeginArrival();
    }

    /// <summary>
    /// Turning controls off and ending the arrival leaves no animation class or live control behind
    /// while hidden.
    /// </summary>
    public override void OnHidden()
    {
        GearCharges.Changed -= HandleChargesChanged;
        PlayerController.OnPowerUpActivated -= HandlePowerUpActivated;
        SetControls(false);
        EndArrival();
    }

    /// <summary>
    /// Unsubscribing again covers destruction while shown. Removing a handler that isn't attached
    /// does nothing in C#.
    /// </summary>
    private void OnDestroy()
    {
        GearCharges.Changed -= HandleChargesChanged;
        PlayerController.OnPowerUpActivated -= HandlePowerUpActivated;
        foreach (var c in _controls)
        {
            if (c != null)
            {
                c.Unbind();
            }
        }
        _waypoints?.Dispose();
    }

    private void Update()
    {
        // Nothing renders while hidden or before OnBind has supplied a root.
        if (!IsShown || Root == null)
        {
            return;
        }
        // Because BeginArrival sets this one frame ahead, the before-arrival styling is in place
        // for a frame before the arriving class replaces it.
        if (_arriveOnFrame >= 0 && Time.frameCount >= _arriveOnFrame)
        {
            Arrive();
        }
        // Controls switch off once the match is over.
        if (_controlsOn && MatchSession.IsOver)
        {
            // Once switched off here, controls come back on only through OnShown.
            SetControls(false);
        }
        Render();
    }

    /// <summary>Starts the arrival animation: the before-arrival class is applied now and swapped
    /// for the arriving class on the next frame, which is removed again once the arrival has
    /// run.</summary>
    private void BeginArrival()
    {
        // With no HudRoot there is nothing to animate and no arrival frame is scheduled.
        if (_hud == null)
        {
            return;
        }
        // Stops a removal left over from an earlier arrival so it cannot cut this one short.
        _arrivalDone?.Pause();
        _hud.RemoveFromClassList(ArrivingClass);
        _hud.AddToClassList(BeforeArrivalClass);
        // If shown on frame 500, Arrive runs in the first Update where frameCount is 501 or more.
        _arriveOnFrame = Time.frameCount + 1;
    }

    private void Arrive()
    {
        // Cleared first so Update does not call Arrive again on later frames.
        _arriveOnFrame = -1;
        if (_hud == null)
        {
            return;
        }
        // The lambda captures this local, so it removes the class from the element that received
        // it.
        var hud = _hud;
        hud.RemoveFromClassList(BeforeArrivalClass);
        hud.AddToClassList(ArrivingClass);
        _arrivalDone = hud.schedule.Execute(() => hud.RemoveFromClassList(ArrivingClass))
            .StartingIn(ArrivalMilliseconds);
    }

    /// <summary>Cancels any arrival in progress and clears its classes.</summary>
    private void EndArrival()
    {
        // Clearing the pending frame stops Update from starting an arrival after the screen has
        // hidden.
        _arriveOnFrame = -1;
        _arrivalDone?.Pause();
        _arrivalDone = null;
        _hud?.RemoveFromClassList(BeforeArrivalClass);
        _hud?.RemoveFromClassList(ArrivingClass);
    }

    /// <summary>
    /// Waypoints tick after all Update calls of the frame, and only while shown and bound.
    /// </summary>
    private void LateUpdate()
    {
        if (IsShown && Root != null)
        {
            _waypoints?.Tick();
        }
    }

    /// <summary>
    /// Destroyed controls are skipped; the flag is stored even when there are none.
    /// </summary>
    private void SetControls(bool on)
    {
        _controlsOn = on;
        foreach (var c in _controls)
        {
            if (c != null)
            {
                c.enabled = on;
            }
        }
    }

    /// <summary>
    /// Objective caches are set to null rather than -1 because their fields are nullable.
    /// </summary>
    private void Forget()
    {
        _shownSeconds = _shownFeet = _shownLives = _shownFalls = _shownLevel = _shownWallet = -1;
        _shownCollected = _shownCheckpoints = _shownDanger = _shownRisk = -1;
        _shownHeight = _shownStamina = _shownTired = _shownSprint = _shownDash = -1;
        _shownPowerUp = _shownChat = _shownVoice = -1;
        foreach (var row in _objectiveRows)
        {
            row.ShownState = null;
            row.ShownProgress = null;
        }
    }

    private void Render()
    {
        // Flooring means the clock changes once per whole second.
        var seconds = Mathf.FloorToInt(MatchSession.Elapsed);
        if (Changed(ref _shownSeconds, seconds))
        {
            Write(_timer, Clock(seconds));
        }
        // Rounded to whole feet and clamped at zero, so negative altitudes show 0FT.
        var feet = Mathf.Max(0, Mathf.RoundToInt(MatchSession.AltitudeFeet));
        if (Changed(ref _shownFeet, feet))
        {
            Write(_altitude, feet + "FT");
        }
        var lives = Mathf.Max(0, MatchSession.Lives);
        if (Changed(ref _shownLives, lives))
        {
            // Only a count of one is singular, so zero reads "0 LIVES".
            Write(_lives, lives == 1 ? "1 LIFE" : lives + " LIVES");
            for (var i = 0; i < _hearts.Length; i++)
            {
                // Heart i is lost when i is at least the life count. With one life, hearts 1 and 2
                // are marked lost.
                _hearts[i]?.EnableInClassList(LostHeartClass, i >= lives);
            }
        }
        if (Changed(ref _shownFalls, MatchSession.Falls))
        {
            Write(_falls, MatchSession.Falls.ToString());
        }
        // The level comes from the last loaded profile, 1 when none is known.
        var level = ProfileService.Last?.Progression != null
            ? ProfileService.Last.Progression.Level : 1;
        // The level shows 1 when no profile or progression is loaded.
        if (Changed(ref _shownLevel, level))
        {
            Write(_level, level.ToString());
        }
        var wallet = MatchSession.CoinsBalance;
        if (Changed(ref _shownWallet, wallet))
        {
            // "N0" adds group separators for the current culture and shows no decimals.
            Write(_wallet, wallet.ToString("N0"));
        }
        var collected = MatchSession.CoinsCollected;
        if (Changed(ref _shownCollected, collected))
        {
            // Repaints only when the collected count changes. A change in CoinsOnRoute alone waits
            // for the next collected change.
            Write(_collected, $"{collected}/{MatchSession.CoinsOnRoute}");
        }
        RenderObjectives();
        var reached = MatchSession.CheckpointsReached;
        var total = MatchSession.CheckpointCount;
        // Packs both counts into one key: three reached of ten gives 3010, so a change in either
        // count repaints.
        if (Changed(ref _shownCheckpoints, reached * 1000 + total))
        {
            Write(_checkpoints, $"{reached}/{total}");
            if (_checkpointFill != null)
            {
                // A total of zero draws an empty bar instead of dividing by zero.
                _checkpointFill.style.width = Length.Percent(
                    total > 0 ? 100f * reached / total : 0f);
            }
        }
        var danger = MatchSession.Danger ? 1 : 0;
        if (Changed(ref _shownDanger, danger))
        {
            _hud?.EnableInClassList(DangerClass, danger == 1);
        }
        var risk = MatchSession.RiskPercent;
        if (Changed(ref _shownRisk, risk))
        {
            // The risk value is used directly as the bar's width percentage.
            Write(_risk, risk + "%");
            if (_riskFill != null)
            {
                _riskFill.style.width = Length.Percent(risk);
            }
            // Warning state above 50%, high-risk state above 75%.
            _hud?.EnableInClassList("hud--risk-warn", risk > 50 && risk <= 75);
            // The two risk classes never overlap. At 60 only the warn class is on, and at 80 only
            // the high class.
            _hud?.EnableInClassList("hud--risk-high", risk > 75);
        }
        // Height is kept in thousandths of the full climb, so a change of 0.1% repaints. A
        // fraction of 0.4567 gives 457 and a fill of 45.7%.
        var tenths = Mathf.RoundToInt(MatchSession.HeightFraction * 1000f);
        if (Changed(ref _shownHeight, tenths) && _heightFill != null)
        {
            _heightFill.style.height = Length.Percent(tenths / 10f);
        }
        var player = MatchSession.Player;
        // With no player the ring shows full, since 100 maps to a Value of 1.
        var stamina = player != null ? Mathf.RoundToInt(player.CurrentStamina) : 100;
        if (Changed(ref _shownStamina, stamina) && _stamina != null)
        {
            _stamina.Value = stamina / 100f;
        }
        // With no player, tired is 0 and the ring keeps StaminaColor.
        var tired = player != null && player.CurrentStamina < SprintMinimumStamina ? 1 : 0;
        if (Changed(ref _shownTired, tired))
        {
            _sprint?.EnableInClassList(TiredClass, tired == 1);
            if (_stamina != null)
            {
                _stamina.FillColor = tired == 1 ? TiredColor : StaminaColor;
            }
        }
        var sprinting = player != null && player.IsSprinting ? 1 : 0;
        if (Changed(ref _shownSprint, sprinting))
        {
            _sprint?.EnableInClassList(SprintOnClass, sprinting == 1);
        }
        // The dash marker is hidden while the player does not hold Dash.
        var hasDash = player != null && player.HasPowerUp(PowerUp.Dash) ? 1 : 0;
        if (Changed(ref _shownDash, hasDash))
        {
            _dash?.EnableInClassList(HiddenClass, hasDash == 0);
        }
        // The strip counts in half-percent steps, rounded up. With a 5 s duration and 2.3 s left
        // that gives 92, a 46% width. Rounding up keeps the strip visible until the time has run
        // out.
        var left = _powerUpEndsAt - Time.time;
        var strip = left > 0
            ? Mathf.CeilToInt(left / _powerUpDuration * 200f)
            : 0; // the strip in half-percent steps
        if (Changed(ref _shownPowerUp, strip))
        {
            _powerUp?.EnableInClassList(HiddenClass, strip == 0);
            if (_powerUpFill != null)
            {
                _powerUpFill.style.width = Length.Percent(Mathf.Min(100f, strip / 2f));
            }
        }
        // The text-chat button shows only while connected with text chat and chat from strangers
        // switched on; the HUD marks when the chat panel is open.
        var chat = _chat != null && NetworkClient.active && MatchChatUI.TextChatEnabled
            && GameSettings.ChatFromStrangers ? _chat.IsOpen ? 2 : 1 : 0;
        // Chat has three states: 0 hides the button, 1 shows it, and 2 also marks the HUD as
        // chat-open.
        if (Changed(ref _shownChat, chat))
        {
            _chatButton?.EnableInClassList(GoneClass, chat == 0);
            _hud?.EnableInClassList(ChatOpenClass, chat == 2);
        }
        var voice = VoiceChatService.Instance;
        // Voice has three states: 0 hides the pill, 1 means muted and 2 means live. The icon shows
        // muted unless the state is 2.
        var shownVoice = voice != null && voice.IsAvailable && voice.IsConnected
            ? voice.IsMuted ? 1 : 2 : 0;
        if (Changed(ref _shownVoice, shownVoice))
        {
            _voice?.EnableInClassList(GoneClass, shownVoice == 0);
            if (_voiceIcon != null)
            {
                _voiceIcon.Muted = shownVoice != 2;
            }
        }
    }

    /// <summary>Updates each objective row's done and failed classes and its value text; a row
    /// that goes from open to done celebrates.</summary>
    private void RenderObjectives()
    {
        // Bounded by both counts, so rows and objectives that differ in number cannot index past
        // either list.
        for (var i = 0; i < _objectiveRows.Count && i < MatchObjectives.Count; i++)
        {
            var row = _objectiveRows[i];
            var state = MatchObjectives.StateOf(i);
            if (row.ShownState != state)
            {
                // Only a change from Open to Done celebrates. A first paint from null never does,
                // so objectives already done when the screen is shown don't flash.
                var settled = row.ShownState == MatchObjectiveState.Open
                              && state == MatchObjectiveState.Done;
                row.ShownState = state;
                row.Root.EnableInClassList(DoneClass, state == MatchObjectiveState.Done);
                row.Root.EnableInClassList(FailedClass, state == MatchObjectiveState.Failed);
                if (settled)
                {
                    Celebrate(row.Root);
                }
            }
            // Progress only decides when to repaint; the text shown comes from ValueOf.
            var progress = MatchObjectives.ProgressOf(i);
            if (row.ShownProgress != progress)
            {
                row.ShownProgress = progress;
                row.Value.text = MatchObjectives.ValueOf(i);
            }
        }
    }

    /// <summary>Flashes the row briefly and plays a haptic pulse.</summary>
    private static void Celebrate(VisualElement row)
    {
        // The class is removed after FlashMilliseconds by the row's own scheduler.
        row.AddToClassList(FlashClass);
        row.schedule.Execute(() => row.RemoveFromClassList(FlashClass))
            .StartingIn(FlashMilliseconds);
        Haptics.Play(HapticImpact.Medium);
    }

    /// <summary>
    /// Stores the new value as it reports the change, so each caller writes its element once per
    /// change.
    /// </summary>
    private static bool Changed(ref int shown, int value)
    {
        if (shown == value)
        {
            return false;
        }
        shown = value;
        return true;
    }

    /// <summary>
    /// Missing labels are skipped, so an element absent from the UXML never throws.
    /// </summary>
    private static void Write(Label label, string text)
    {
        if (label != null)
        {
            label.text = text;
        }
    }

    /// <summary>
    /// 125 seconds shows as "02:05". Minutes are not wrapped, so 6000 seconds shows as "100:00".
    /// </summary>
    private static string Clock(int seconds) =>
        $"{seconds / 60:00}:{seconds % 60:00}";

    private void ToggleSprint()
    {
        var player = MatchSession.Player;
        if (player != null)
        {
            // Asks for the opposite of the player's current sprint state; the sprint button's
            // class follows in Render.
            player.RequestSprint(!player.IsSprinting);
        }
    }

    private void ToggleVoice()
    {
        var voice = VoiceChatService.Instance;
        if (voice != null)
        {
            voice.ToggleMute();
        }
    }

    /// <summary>
    /// The bag closes even when there is no player to activate on.
    /// </summary>
    private void Activate(PowerUp powerUp)
    {
        var player = MatchSession.Player;
        if (player != null)
        {
            player.ActivatePowerUp(powerUp);
        }
        SetBagOpen(false);
    }

    /// <summary>Opens or closes the gear bag. While it's shut its pills don't take clicks, so
    /// hidden pills can't fire a power-up the player never tapped.</summary>
    private void SetBagOpen(bool open)
    {
        // The flag is stored before the class and picking change, so the Bag button's next toggle
        // reads this state.
        _bagOpen = open;
        _bagTray?.EnableInClassList(BagOpenClass, open);
        foreach (var item in _bagItems)
        {
            if (item != null)
            {
                // Position restores normal hit-testing on open pills.
                item.pickingMode = open ? PickingMode.Position : PickingMode.Ignore;
            }
        }
    }

    /// <summary>Starts the power-up strip's countdown.</summary>
    private void HandlePowerUpActivated(PowerUp powerUp, float duration)
    {
        // The divisor is clamped, but the end time uses the raw duration, so a zero or negative
        // duration ends at once.
        _powerUpDuration = Mathf.Max(0.01f, duration);
        _powerUpEndsAt = Time.time + duration;
        Write(_powerUpName, PowerUpName(powerUp));
        // Forces a repaint even if the new strip value equals the one last drawn.
        _shownPowerUp = -1; // repaint the strip on the next Render
    }

    /// <summary>The power-up's display name.</summary>
    private static string PowerUpName(PowerUp powerUp)
    {
        switch (powerUp)
        {
            case PowerUp.Dash: return "DASH";
            case PowerUp.Sticky: return "STICKY GLOVES";
            case PowerUp.Cloak: return "INVISIBILITY CLOAK";
            case PowerUp.Juice: return "STAMINA JUICE";
            case PowerUp.DoubleJump: return "DOUBLE JUMP";
            // Power-ups without a fixed name show their enum name in upper case.
            default: return powerUp.ToString().ToUpperInvariant();
        }
    }

    /// <summary>
    /// Both arguments are ignored; all five pills are redrawn from GearCharges.
    /// </summary>
    private void HandleChargesChanged(PowerUp powerUp, int left) => RenderCharges();

    private void RenderCharges()
    {
        for (var i = 0; i < BagOrder.Length; i++)
        {
            // Each count reads as "x" plus the charges left, and a pill with zero or fewer is
            // marked empty.
            var left = GearCharges.Get(BagOrder[i]);
            if (_bagCounts[i] != null)
            {
                _bagCounts[i].text = "x" + left;
            }
            _bagItems[i]?.EnableInClassList(EmptyClass, left <= 0);
        }
    }
}
