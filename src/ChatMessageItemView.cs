using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Wires one scroll-view item prefab to this repo's chat data.
///
/// Children are located by name rather than by index, so prefabs with a
/// different child order bind the same way.
///
/// Bind() overwrites every field rather than setting conditionally, so a
/// recycled element never keeps the previous occupant's values.
/// </summary>
public class ChatMessageItemView : MonoBehaviour
{
    private const string AvatarChild = "avatar";
    private const string MessageChild = "[Text] Message";
    private const string TimeStampChild = "[Text] Time Stamp";
    private const string NameChild = "[Text] Player Name";

    [Tooltip("Portrait image. Auto-bound from the child named 'avatar'.")]
    [SerializeField] private Image avatar;

    [Tooltip("The message body. Auto-bound from the child named '[Text] Message'.")]
    [SerializeField] private TMP_Text messageText;

    [Tooltip("Send time, eg 14:30. Auto-bound from the child named '[Text] Time Stamp'.")]
    [SerializeField] private TMP_Text timeStampText;

    [Tooltip("Sender's name. Only present on the 'other player' prefab - the 'mine' prefab has no name row, and that is not a wiring mistake.")]
    [SerializeField] private TMP_Text nameText;

    /// <summary>
    /// senderName is optional: pass null (or empty) on the 'mine' prefab variant, which has no name text.
    /// </summary>
    public void Bind(string senderName, string message, string timeStamp, Sprite avatarSprite)
    {
        // noparse makes TextMeshPro show tags typed by players literally, so "<b>" appears as
        // text.
        if (messageText != null)
            messageText.text = "<noparse>" + message + "</noparse>";

        if (timeStampText != null)
            timeStampText.text = timeStamp;

        // A null senderName concatenates as empty, leaving a blank name.
        if (nameText != null)
            nameText.text = "<noparse>" + senderName + "</noparse>";

        if (avatar != null)
        {
            avatar.sprite = avatarSprite;
            // An Image with no sprite still draws its color as a solid box, so it is disabled
            // instead.
            avatar.enabled = avatarSprite != null;
        }
    }

    // Auto-bind on add and validate in the editor, not on Play.
    private void Reset()
    {
        AutoBind();
    }

    private void OnValidate()
    {
        if (Application.isPlaying)
            return;

        AutoBind();
    }

    private void AutoBind()
    {
        // Only empty fields are filled, so references assigned by hand in the inspector are kept.
        if (avatar == null) avatar = FindChild<Image>(AvatarChild);
        if (messageText == null) messageText = FindChild<TMP_Text>(MessageChild);
        if (timeStampText == null) timeStampText = FindChild<TMP_Text>(TimeStampChild);
        if (nameText == null) nameText = FindChild<TMP_Text>(NameChild);
    }

    private T FindChild<T>(string childName) where T : Component
    {
        // Includes inactive children and this object itself; the first object with the exact name
        // wins.
        foreach (T candidate in GetComponentsInChildren<T>(true))
        {
            if (candidate.gameObject.name == childName)
                return candidate;
        }

        return null;
    }
}
