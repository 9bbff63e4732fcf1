using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The markers at the top of the HUD: checkpoint and NPC.
///
/// Each marker fades in while it has a target and fades out when it has none.
///
/// Each one is a world-anchored marker: an icon floating above its target,
/// pinned to the screen edge with an arrow when off screen.
/// </summary>
public class WaypointHUD : MonoBehaviour
{
    [Header("Sprites")]
    [SerializeField] Sprite checkpointSprite;
    [SerializeField] Sprite npcSprite;
    [SerializeField] Sprite arrowSprite;
    [SerializeField] Sprite ringSprite;
    [SerializeField] Sprite discSprite;
    [SerializeField] Material ringMaterial;

    [Header("Style")]
    [SerializeField] Color checkpointColour = new Color(1f, 0.85f, 0.30f);
    [SerializeField] Color npcColour = new Color(0.55f, 0.85f, 1f);
    [SerializeField] float iconSize = 64f;
    [SerializeField] float ringSize = 58f;
    [SerializeField] float arrowSize = 34f;
    [SerializeField] float edgeMargin = 70f;
    [SerializeField] float worldLift = 3.5f;       // raise icon above the prop
    [SerializeField] bool showNpcMarker = true;

    [SerializeField] TMPro.TMP_FontAsset font;

    class Marker
    {
        public RectTransform root;      // pinned to the screen edge
        public RectTransform icon;      // floats over the world target
        public RectTransform arrow;     // edge pointer, hidden when on-screen
        public RectTransform ring;      // pulsing ring around the icon
        public RectTransform disc;      // steady backdrop behind the ring
        public UnityEngine.UI.Image iconImg;
        public UnityEngine.UI.Image arrowImg;
        public TMPro.TMP_Text label;    // distance readout
        public Transform target;        // what it points at
        public CanvasGroup group;       // visibility fade
        public float pulse;             // pulse phase
    }

    Marker _checkpoint, _npc;
    BeaconNavigator _nav;
    List<NpcSpeechBubble> _npcs = new List<NpcSpeechBubble>();
    int _npcIndex;                      // which NPC the marker points at

    Canvas _canvas;
    RectTransform _canvasRect;

    void Awake()
    {
        // Assumes the HUD sits under a Canvas; Awake throws otherwise.
        _canvas = GetComponentInParent<Canvas>();
        _canvasRect = _canvas.GetComponent<RectTransform>();

        // Match the game's UI font. Newly created TextMeshPro objects otherwise
        // fall back to TMP's default font, which looks out of place.
        if (font == null)
        {
            var anyLabel = _canvas.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (anyLabel != null) font = anyLabel.font;
        }

        // Build must run after the font lookup, since each label copies font when created.
        _checkpoint = Build("Waypoint_Checkpoint", checkpointSprite, checkpointColour);
        _npc = Build("Waypoint_NPC", npcSprite, npcColour);
    }

    void Start()
    {
        _nav = Object.FindAnyObjectByType<BeaconNavigator>();

        // Inactive NPCs are skipped and the list is built once, so NPCs activated later are never
        // targeted.
        foreach (var b in Object.FindObjectsByType<NpcSpeechBubble>(FindObjectsInactive.Exclude))
            _npcs.Add(b);
        // Order them by height, lowest first.
        _npcs.Sort((a, b) => a.transform.position.y.CompareTo(b.transform.position.y));
        _npcIndex = 0;
    }

    /// <summary>
    /// Subscribe in OnEnable and unsubscribe in OnDisable so a disabled or destroyed HUD is never
    /// called back through the static event.
    /// </summary>
    void OnEnable()  { NpcSpeechBubble.OnDialogueShown += OnNpcDialogue; }
    void OnDisable() { NpcSpeechBubble.OnDialogueShown -= OnNpcDialogue; }

    // Once the player has spoken to an NPC, point at the next one in order.
    void OnNpcDialogue(NpcSpeechBubble b)
    {
        int idx = _npcs.IndexOf(b);
        // Only move forward: talking again to an NPC already passed must not send the marker back.
        if (idx >= 0 && idx >= _npcIndex)
            _npcIndex = idx + 1;
    }

    void LateUpdate()
    {
        var cam = Camera.main;
        if (cam == null) return;

        // Checkpoint marker tracks the ACTIVE stage inside the chain - the one
        // the player is working toward - not the whole course. For a chain of
        // one that is just that waypoint.
        Transform cpTarget = null;
        if (_nav != null && _nav.chain != null && _nav.chain.Length > 0 && !_nav.Completed)
        {
            // ActiveIndex may be negative or past the end; clamp it so indexing the chain never
            // throws.
            int idx = Mathf.Clamp(_nav.ActiveIndex < 0 ? 0 : _nav.ActiveIndex, 0, _nav.chain.Length - 1);
            if (_nav.chain[idx] != null)
                cpTarget = _nav.chain[idx].transform;
        }

        // Once every NPC has been spoken to, _npcIndex equals the count and the marker fades out.
        Transform npcTarget = showNpcMarker && _npcIndex < _npcs.Count && _npcs[_npcIndex] != null
                            ? _npcs[_npcIndex].transform : null;

        Place(_checkpoint, cpTarget, cam);
        Place(_npc, npcTarget, cam);
    }

    void Place(Marker m, Transform target, Camera cam)
    {
        bool hasTarget = target != null;

        // Fade rather than a hard show/hide.
        m.group.alpha = Mathf.MoveTowards(m.group.alpha, hasTarget ? 1f : 0f, Time.deltaTime * 4f);
        if (!hasTarget) return;

        Vector3 worldPos = target.position + Vector3.up * worldLift;
        Vector3 sp = cam.WorldToScreenPoint(worldPos);

        bool behind = sp.z < 0f;
        // WorldToScreenPoint mirrors a point behind the camera through the screen centre, so flip
        // it back; otherwise the edge arrow would point away from the target.
        if (behind) { sp.x = Screen.width - sp.x; sp.y = Screen.height - sp.y; }

        Rect safe = new Rect(edgeMargin, edgeMargin,
                             Screen.width - edgeMargin * 2f, Screen.height - edgeMargin * 2f);
        // A target behind the camera always counts as off screen, even when its flipped point
        // lands inside the safe rect.
        bool onScreen = !behind && safe.Contains(new Vector2(sp.x, sp.y));

        var screenPos = new Vector2(sp.x, sp.y);
        if (!onScreen)
        {
            var centre = new Vector2(Screen.width, Screen.height) * 0.5f;
            var dir = screenPos - centre;
            // A point at the exact centre has no direction; pointing up avoids normalising a zero
            // vector into NaN.
            if (dir.sqrMagnitude < 1f) dir = Vector2.up;
            dir.Normalize();

            // Scale the direction until it first touches a side of the safe rect: the smaller of
            // the two factors wins. For a 1920x1080 screen with a 70 margin, half extents are 890
            // and 470, so straight right gives 890 and a diagonal is clamped by the top or bottom.
            float kx = dir.x != 0f ? Mathf.Abs((safe.width * 0.5f) / dir.x) : float.MaxValue;
            float ky = dir.y != 0f ? Mathf.Abs((safe.height * 0.5f) / dir.y) : float.MaxValue;
            screenPos = centre + dir * Mathf.Min(kx, ky);

            m.arrow.gameObject.SetActive(true);
            m.arrow.localRotation = Quaternion.Euler(0f, 0f,
                Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            // Sit the arrow just outside the icon, pointing outward.
            m.arrow.anchoredPosition = dir * (Mathf.Max(iconSize, ringSize) * 0.72f);
        }
        else
        {
            m.arrow.gameObject.SetActive(false);
        }

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _canvasRect, screenPos,
            _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : cam,
            out var local);
        m.root.anchoredPosition = local;

        // Distance readout.
        float dist = Vector3.Distance(cam.transform.position, target.position);
        // From 1000 upward show kilometres with one decimal, e.g. 1534 gives "1.5 km"; below that,
        // whole metres, e.g. 12.6 gives "13 m".
        m.label.text = dist >= 1000f ? (dist / 1000f).ToString("0.0") + " km"
                                     : Mathf.RoundToInt(dist) + " m";

        // Pulse.
        m.pulse += Time.deltaTime * 2.4f;
        // Off-screen markers pulse harder, 9% against 4%, to draw the eye to the edge.
        float s = 1f + Mathf.Sin(m.pulse) * (onScreen ? 0.04f : 0.09f);
        m.icon.localScale = Vector3.one * s;
        if (m.ring != null) m.ring.localScale = Vector3.one * s;
        if (m.disc != null) m.disc.localScale = Vector3.one * s;
    }

    // ---- Building ------------------------------------------------------

    Marker Build(string name, Sprite sprite, Color colour)
    {
        var m = new Marker();

        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup));
        go.transform.SetParent(transform, false);
        m.root = go.GetComponent<RectTransform>();
        m.root.anchorMin = m.root.anchorMax = new Vector2(0.5f, 0.5f);
        // Zero size with centred anchors makes anchoredPosition the marker's centre, relative to
        // the canvas centre.
        m.root.sizeDelta = Vector2.zero;

        m.group = go.GetComponent<CanvasGroup>();
        // Start invisible so markers fade in rather than pop when a target first appears.
        m.group.alpha = 0f;
        m.group.blocksRaycasts = false;
        m.group.interactable = false;

        // Arrow.
        var arrowGo = new GameObject("Arrow", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        arrowGo.transform.SetParent(go.transform, false);
        m.arrow = arrowGo.GetComponent<RectTransform>();
        m.arrow.sizeDelta = new Vector2(arrowSize, arrowSize);
        m.arrowImg = arrowGo.GetComponent<UnityEngine.UI.Image>();
        m.arrowImg.sprite = arrowSprite;
        m.arrowImg.color = colour;
        m.arrowImg.raycastTarget = false;

        // Disc: a steady backdrop so the icon reads against a busy background.
        var discGo = new GameObject("Disc", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        discGo.transform.SetParent(go.transform, false);
        m.disc = discGo.GetComponent<RectTransform>();
        m.disc.sizeDelta = new Vector2(ringSize, ringSize);
        var discImg = discGo.GetComponent<UnityEngine.UI.Image>();
        discImg.sprite = discSprite;
        discImg.color = Color.white;
        discImg.raycastTarget = false;

        // Ring (the pulsing part).
        var ringGo = new GameObject("Ring", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        ringGo.transform.SetParent(go.transform, false);
        m.ring = ringGo.GetComponent<RectTransform>();
        m.ring.sizeDelta = new Vector2(ringSize, ringSize);
        var ringImg = ringGo.GetComponent<UnityEngine.UI.Image>();
        ringImg.sprite = ringSprite;
        ringImg.color = Color.white;
        ringImg.raycastTarget = false;
        if (ringMaterial != null) ringImg.material = ringMaterial;

        // Icon.
        var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        iconGo.transform.SetParent(go.transform, false);
        m.icon = iconGo.GetComponent<RectTransform>();
        m.icon.sizeDelta = new Vector2(iconSize, iconSize);
        m.iconImg = iconGo.GetComponent<UnityEngine.UI.Image>();
        m.iconImg.sprite = sprite;
        m.iconImg.color = colour;
        m.iconImg.raycastTarget = false;

        // Distance readout, sitting just under the icon so it reads as a
        // label for that waypoint rather than free-floating text.
        var lblGo = new GameObject("Distance", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
        lblGo.transform.SetParent(go.transform, false);
        var lblRt = lblGo.GetComponent<RectTransform>();
        lblRt.sizeDelta = new Vector2(160f, 30f);
        lblRt.anchoredPosition = new Vector2(0f, -Mathf.Max(iconSize, ringSize) * 0.62f);
        m.label = lblGo.GetComponent<TMPro.TextMeshProUGUI>();
        m.label.font = font;
        m.label.fontSize = 22f;
        m.label.alignment = TMPro.TextAlignmentOptions.Center;
        m.label.color = Color.white;
        m.label.raycastTarget = false;
        m.label.outlineWidth = 0.25f;
        m.label.outlineColor = new Color(0.08f, 0.09f, 0.12f, 1f);

        return m;
    }
}
