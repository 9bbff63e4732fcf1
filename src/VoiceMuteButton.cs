#nullable enable
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Mic-toggle control for the in-game voice-chat channel. Tap it to mute/unmute your microphone.
///
/// The mute state lives on <see cref="VoiceChatService"/>, so this button can be dropped anywhere
/// on a canvas. It shows only while voice chat is available AND connected.
///
/// Wire: <see cref="root"/> (hidden while voice is unavailable), <see cref="button"/> (the tap
/// target), <see cref="icon"/> (swapped between <see cref="mutedSprite"/> and
/// <see cref="unmutedSprite"/>) and/or <see cref="label"/> (text fallback). A disconnected
/// component is a safe no-op.
/// </summary>
public class VoiceMuteButton : MonoBehaviour
{
    /// <summary>
    /// Optional; when unset or left as this object, only the button's object is hidden instead,
    /// unless the button is on this object too, which then stays shown.
    /// </summary>
    [Tooltip("Optional: hidden while voice is unavailable. Defaults to this object.")]
    [SerializeField] private GameObject root = null!;
    [SerializeField] private Button button = null!;

    [Tooltip("Optional: swapped between the muted and unmuted sprites.")]
    [SerializeField] private Image icon = null!;
    [SerializeField] private Sprite mutedSprite = null!;
    [SerializeField] private Sprite unmutedSprite = null!;

    [Tooltip("Optional: simple text fallback when there are no sprites.")]
    [SerializeField] private TMPro.TMP_Text label = null!;
    [SerializeField] private string mutedLabel = "Mic off";
    [SerializeField] private string unmutedLabel = "Mic on";

    private void Reset()
    {
        root = gameObject;
    }

    private void OnEnable()
    {
        VoiceChatService.StateChanged += Render;
        if (button != null)
        {
            button.onClick.AddListener(Toggle);
        }

        // Render at once so the button matches any state that changed while it was disabled.
        Render();
    }

    private void OnDisable()
    {
        // The event is static, so unsubscribing here stops calls into a disabled or destroyed
        // button.
        VoiceChatService.StateChanged -= Render;
        if (button != null)
        {
            button.onClick.RemoveListener(Toggle);
        }
    }

    /// <summary>Button OnClick target — flips the voice-chat mute.</summary>
    public void Toggle()
    {
        if (VoiceChatService.Instance == null)
        {
            return;
        }

        VoiceChatService.Instance.ToggleMute();
    }

    private void Render()
    {
        var voice = VoiceChatService.Instance;
        bool show = voice != null && voice.IsAvailable && voice.IsConnected;

        var host = root != null ? root : gameObject;
        // Deactivating this component's own object would fire OnDisable and drop the StateChanged
        // subscription, so it could never reappear. In that case only the button's object is
        // hidden, and nothing when the button is on this object too.
        if (host != gameObject)
        {
            host.SetActive(show);
        }
        else if (button != null && button.gameObject != gameObject)
        {
            button.gameObject.SetActive(show);
        }

        if (!show)
        {
            return;
        }

        // Non-null here, because show is false whenever voice is null.
        bool muted = voice!.IsMuted;

        if (icon != null)
        {
            var sprite = muted ? mutedSprite : unmutedSprite;
            // A missing sprite leaves the current one in place rather than blanking the icon.
            if (sprite != null)
            {
                icon.sprite = sprite;
            }
        }

        if (label != null)
        {
            label.text = muted ? mutedLabel : unmutedLabel;
        }
    }
}
