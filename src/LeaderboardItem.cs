/*
 * Fills one leaderboard row from a LeaderboardEntryDto. Bind stores the entry, hides the row when
 * the entry is null, and otherwise writes the rank, name and points. It then picks an avatar
 * sprite through AvatarIconLookup and a tier badge and label through TierPresentation, and turns
 * the self highlight on or off. A Button on the same object raises Clicked with this row, so a
 * panel can read Entry from it. Every visibility change goes through SetActiveSafe, which skips
 * null objects and objects already in the wanted state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// One leaderboard row. The texts, images and avatar already exist as children, so Bind only fills them in.
/// </summary>
public class LeaderboardItem : MonoBehaviour
{
    [Header("Columns")]
    [Tooltip("Position on the board. The SERVER states this - never recount it locally.")]
    [SerializeField] private TMP_Text rankText;
    [Tooltip("The 'Runner' column - the player's changeable username.")]
    [SerializeField] private TMP_Text nameText;
    [Tooltip("Season points. Hidden automatically on windows that do not carry points.")]
    [SerializeField] private TMP_Text pointsText;
    [Tooltip("Format applied to the rank, e.g. \"#{0}\" or \"{0}.\".")]
    [SerializeField] private string rankFormat = "{0}";

    [Header("Avatar")]
    [Tooltip("Optional. Filled from avatarIcons using the player's id - see AvatarIconLookup.")]
    [SerializeField] private Image avatarImage;
    [Tooltip("Placeholder avatars. Any number; one is chosen per player and stays stable.")]
    [SerializeField] private List<Sprite> avatarIcons = new List<Sprite>();

    [Header("Tier")]
    [Tooltip("Optional badge image, filled from tierBadges by tier rank.")]
    [SerializeField] private Image tierBadge;
    [Tooltip("Optional text label, e.g. \"Legend\".")]
    [SerializeField] private TMP_Text tierLabel;
    [Tooltip("Badges indexed by tier rank: 0 Noob, 1 Pro, 2 Legend, 3 Titan.")]
    [SerializeField] private List<Sprite> tierBadges = new List<Sprite>();

    [Header("Self")]
    [Tooltip("Optional. Enabled only on the viewer's own row so they can find themselves.")]
    [SerializeField] private GameObject selfHighlight;

    /// <summary>
    /// Null when the row has no Button, in which case Clicked is never raised.
    /// </summary>
    private Button _button;

    /// <summary>The entry currently shown, so a panel can reopen whoever was tapped.</summary>
    public LeaderboardEntryDto Entry { get; private set; }

    public event System.Action<LeaderboardItem> Clicked;

    private void Awake()
    {
        _button = GetComponent<Button>();
        // Added once in Awake; the lambda passes this row, so one handler can serve every row.
        if (_button != null) _button.onClick.AddListener(() => Clicked?.Invoke(this));
    }

    /// <param name="showPointsAndTier">False on windows that carry no points; the points and tier are
    /// then blanked and hidden.</param>
    public void Bind(LeaderboardEntryDto entry, bool isSelf = false, bool showPointsAndTier = true)
    {
        // Set before the null check, so binding null also clears the stored entry.
        Entry = entry;

        if (entry == null)
        {
            SetActiveSafe(gameObject, false);
            return;
        }

        SetActiveSafe(gameObject, true);

        // An empty format falls back to "{0}"; with "#{0}" and a rank of 3 the text is "#3".
        if (rankText != null) rankText.text = string.Format(string.IsNullOrEmpty(rankFormat) ? "{0}" : rankFormat, entry.Rank);
        if (nameText != null) nameText.text = entry.Username ?? string.Empty;

        if (pointsText != null)
        {
            // "N0" adds the current culture's digit grouping with no decimals, so 12345 shows as
            // "12,345" where the grouping mark is a comma.
            pointsText.text = showPointsAndTier ? entry.Points.ToString("N0") : string.Empty;
            SetActiveSafe(pointsText.gameObject, showPointsAndTier);
        }

        BindAvatar(entry.UserId);
        BindTier(entry.Tier, showPointsAndTier);

        // The highlight is written on every Bind, because a reused row must drop a highlight left
        // over from an earlier entry.
        if (selfHighlight != null) selfHighlight.SetActive(isSelf);
    }

    private void BindAvatar(long userId)
    {
        if (avatarImage == null) return;

        // With no sprites there is nothing to pick, so the avatar is hidden rather than left with
        // an earlier sprite.
        if (avatarIcons == null || avatarIcons.Count == 0)
        {
            SetActiveSafe(avatarImage.gameObject, false);
            return;
        }

        // The index comes from AvatarIconLookup using the user id and the list size, so the same
        // player gets the same slot as long as the list is unchanged.
        Sprite icon = avatarIcons[AvatarIconLookup.IndexFor(userId, avatarIcons.Count)];
        avatarImage.sprite = icon;
        // A null sprite in the chosen slot hides the image.
        SetActiveSafe(avatarImage.gameObject, icon != null);
    }

    private void BindTier(string tierKey, bool show)
    {
        // RankOf turns the tier key into the badge index.
        int rank = TierPresentation.RankOf(tierKey);

        if (tierBadge != null)
        {
            // The badge is null when hidden, when the list is missing or when the rank is past its
            // end; with 4 badges, rank 3 picks tierBadges[3] and rank 4 hides the badge.
            Sprite badge = show && tierBadges != null && rank < tierBadges.Count ? tierBadges[rank] : null;
            tierBadge.sprite = badge;
            SetActiveSafe(tierBadge.gameObject, badge != null);
        }

        if (tierLabel != null)
        {
            // The label is blanked and hidden together with the points when showPointsAndTier is
            // false.
            tierLabel.text = show ? TierPresentation.LabelFor(tierKey) : string.Empty;
            SetActiveSafe(tierLabel.gameObject, show);
        }
    }

    private static void SetActiveSafe(GameObject go, bool active)
    {
        if (go == null) return;
        // Comparing activeSelf first skips the SetActive call when the state already matches.
        if (go.activeSelf != active) go.SetActive(active);
    }
}
