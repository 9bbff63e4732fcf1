using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// HUD-style speech balloon that hovers above an NPC's head and only opens
/// when the player walks close - the NPC is the dialogue trigger, no prompt.
/// Open = quick fade-in while the panel grows slightly to full size; close =
/// quick shrink-and-fade. Billboards to the camera; an optional ring sprite
/// with its own material sits over the panel. While open the balloon floats
/// gently up and down by idleFloat.
/// </summary>
public class NpcSpeechBubble : MonoBehaviour
{
    [Header("What they say")]
    [Tooltip("The balloon text. Keep it short and punchy - 1-2 lines reads best.")]
    [TextArea(2, 4)]
    public string message = "You can do it!";

    [Header("Look")]
    [Tooltip("Panel background sprite.")]
    public Sprite bubbleSprite;
    [Tooltip("Thin ring sprite for the animated gradient outline.")]
    public Sprite outlineSprite;
    [Tooltip("Material with the rotating-gradient ring shader.")]
    public Material outlineMaterial;
    [Tooltip("TMP font for the balloon text. Leave empty for the project default.")]
    public TMP_FontAsset font;
    public Color bubbleColor = Color.white;
    public Color textColor = Color.white;

    [Header("Trigger")]
    [Tooltip("Balloon opens when the player is closer than this (meters).")]
    public float showDistance = 8f;
    [Tooltip("Balloon closes when the player is farther than this. Slightly larger than Show Distance so it doesn't flicker at the boundary.")]
    public float hideDistance = 10f;
    public string playerTag = "Player";

    [Tooltip("Extra height above the NPC's head, in meters.")]
    public float headClearance = 0.55f;
    [Tooltip("Balloon width in meters.")]
    public float bubbleWidth = 2.6f;
    [Tooltip("Panel open time in seconds (snappy HUD style).")]
    public float popDuration = 0.14f;
    [Tooltip("Idle float amplitude in meters. Small = techy stillness, larger = cartoon bob.")]
    public float idleFloat = 0.015f;

    Transform _player;
    Transform _bubble;
    TextMeshProUGUI _label;
    CanvasGroup _group;
    float _shownT;
    bool _wantShown;

    /// <summary>Raised when the balloon opens.</summary>
    public static Action<NpcSpeechBubble> OnDialogueShown;
    float _topY;

    void Awake()
    {
        // Compute the true head top by scanning ALL descendant renderers.
        float top = transform.position.y + 2f;
        Renderer[] rends = GetComponentsInChildren<Renderer>();

        for (int i = 0; i < rends.Length; i++)
        {
            // Bounds are world space, so this uses the pose at Awake; later animation is not
            // followed.
            top = Mathf.Max(top, rends[i].bounds.max.y);
        }

        _topY = (top - transform.position.y) + headClearance;

        BuildBubble();
        // Scale zero hides the bubble until LateUpdate, which overwrites the scale every frame
        // after the player is found.
        _bubble.localScale = Vector3.zero; // closed until the player is close
    }

    void BuildBubble()
    {
        // One root Canvas (world space) placed above the NPC. Pivot at the
        // bubble center so billboarding rotates in place.
        GameObject canvasGo = new GameObject(
            "SpeechBubble",
            typeof(RectTransform),
            typeof(Canvas));

        canvasGo.transform.SetParent(transform, false);

        Canvas canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;

        RectTransform rect = canvasGo.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(650f, 300f); // fixed sprite art size
        // Turns the fixed 650-unit canvas width into metres, e.g. 2.6 / 650 = 0.004 per unit.
        float scale = bubbleWidth / 650f;
        rect.localScale = new Vector3(scale, scale, scale);
        // Raises the canvas by half its height so its bottom edge, not its centre, sits at _topY.
        rect.localPosition = new Vector3(0f, _topY + (300f * scale * 0.5f), 0f);

        // Background image (the panel sprite). Stretch to canvas bounds.
        GameObject bgGo = new GameObject("BG", typeof(RectTransform), typeof(Image));
        bgGo.transform.SetParent(canvasGo.transform, false);

        RectTransform bgRect = bgGo.GetComponent<RectTransform>();
        bgRect.anchorMin = Vector2.zero;
        bgRect.anchorMax = Vector2.one;
        bgRect.offsetMin = Vector2.zero;
        bgRect.offsetMax = Vector2.zero;

        Image bg = bgGo.GetComponent<Image>();
        bg.sprite = bubbleSprite;
        bg.type = Image.Type.Simple;
        bg.color = bubbleColor;

        // Animated gradient outline: a ring sprite stretched over the panel,
        // with the gradient coming from its material.
        if (outlineSprite != null)
        {
            GameObject outlineGo = new GameObject("Ring", typeof(RectTransform), typeof(Image));
            outlineGo.transform.SetParent(canvasGo.transform, false);

            RectTransform outRect = outlineGo.GetComponent<RectTransform>();
            outRect.anchorMin = Vector2.zero;
            outRect.anchorMax = Vector2.one;
            outRect.offsetMin = Vector2.zero;
            outRect.offsetMax = Vector2.zero;

            Image outImg = outlineGo.GetComponent<Image>();
            outImg.sprite = outlineSprite;
            outImg.type = Image.Type.Simple;
            if (outlineMaterial != null)
            {
                outImg.material = outlineMaterial;
            }

            // The ring is drawn after BG, so it renders on top; it ignores raycasts so it never
            // blocks clicks.
            outImg.raycastTarget = false;
        }

        // Text, anchored inside the panel with padding.
        GameObject textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(canvasGo.transform, false);

        RectTransform textRect = textGo.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(48f, 40f);
        textRect.offsetMax = new Vector2(-48f, -40f);

        _label = textGo.AddComponent<TextMeshProUGUI>();
        _label.text = message;
        _label.color = textColor;
        if (font != null) _label.font = font;
        _label.fontStyle = FontStyles.Normal;
        _label.alignment = TextAlignmentOptions.Center;
        _label.enableAutoSizing = true;
        // Auto-sizing shrinks long messages down to 44 and no further; text that still does not
        // fit overflows.
        _label.fontSizeMin = 44f;
        _label.fontSizeMax = 92f;

        _group = canvasGo.AddComponent<CanvasGroup>();
        _group.alpha = 0f;
        _bubble = canvasGo.transform;
    }

    void LateUpdate()
    {
        if (_player == null)
        {
            // The tag lookup repeats every frame until a player exists, and again if the player is
            // destroyed.
            GameObject p = GameObject.FindGameObjectWithTag(playerTag);

            if (p != null)
            {
                _player = p.transform;
            }
            else
            {
                return;
            }
        }

        float d = Vector3.Distance(_player.position, transform.position);

        // Trigger radius relative to THIS NPC's own position - no prompt.
        if (!_wantShown && d < showDistance)
        {
            _wantShown = true;
            _label.text = message; // set ONCE at show, never per frame
            // Fired once per open, not each frame the player stays in range.
            OnDialogueShown?.Invoke(this);
        }
        else if (_wantShown && d > hideDistance)
        {
            _wantShown = false;
        }

        float target = _wantShown ? 1f : 0f;
        // A full open or close takes popDuration; the 0.01 floor avoids dividing by zero.
        _shownT = Mathf.MoveTowards(_shownT, target, Time.deltaTime / Mathf.Max(0.01f, popDuration));

        // Panel reveal: fade in while growing from 94% to full size. Close
        // is a quick shrink-and-fade (ease-in) so it exits fast.
        float t = _shownT;
        float fade = 1f - Mathf.Pow(1f - t, 3f); // ease-out cubic

        if (!_wantShown)
        {
            // Switching curves at the moment of close makes alpha jump down, e.g. from 1 to t*t
            // with t still at 1 gives no jump, but a half-open bubble drops from 0.875 to 0.25.
            fade = t * t; // ease-in on close: accelerates so the exit is snappy
        }

        if (_group != null) _group.alpha = fade;

        float scale = bubbleWidth / 650f; // base scale from the sprite art size
        // Fully closed, the bubble is 94% size but alpha 0, so it is invisible rather than scaled
        // away.
        _bubble.localScale = new Vector3(scale, scale, scale) * Mathf.Lerp(0.94f, 1f, fade);

        // While visible: subtle float above the head and face the camera.
        if (_shownT > 0.001f)
        {
            float floatOffset = Mathf.Sin(Time.time * 0.8f) * idleFloat;
            Vector3 lp = _bubble.localPosition;
            // The float is rebuilt from the base height each frame, so it never accumulates drift.
            lp.y = _topY + (300f * scale * 0.5f) + floatOffset;
            _bubble.localPosition = lp;

            // Billboard: face the camera only while visible (small CPU
            // cost only when open).
            Camera cam = Camera.main;

            if (cam != null)
            {
                // Forward points away from the camera so the world-space
                // canvas is read from the front.
                _bubble.rotation = Quaternion.LookRotation(
                    _bubble.position - cam.transform.position);
            }
        }
    }
}
