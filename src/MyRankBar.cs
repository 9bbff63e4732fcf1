using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The leaderboard's own-rank strip: where the LOCAL player sits in whichever window is showing.
///
/// Owns no fetching, only presentation: it is bound with a /leaderboards/me response.
///
/// Shows rank, name, points and tier badge. "No rank" is an ordinary answer, not an error: the
/// strip stays visible and the rank column shows the unranked label.
/// </summary>
public class MyRankBar : MonoBehaviour
{
    [Header("Root")]
    [Tooltip("Shown/hidden as a whole. Leave empty to use this GameObject.")]
    [SerializeField] private GameObject root;

    [Header("Columns")]
    [SerializeField] private TMP_Text rankText;
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text pointsText;

    [Header("Tier")]
    [SerializeField] private Image tierBadge;
    [SerializeField] private TMP_Text tierLabel;

    [Tooltip("Format applied to the rank, e.g. \"#{0}\".")]
    [SerializeField] private string rankFormat = "{0}";

    [Tooltip("Shown instead of a number when the player has not played this season.")]
    [SerializeField] private string unrankedLabel = "Unranked";

    [Tooltip("Badges indexed by tier rank: 0 Noob, 1 Pro, 2 Legend, 3 Titan.")]
    [SerializeField] private List<Sprite> tierBadges = new List<Sprite>();

    private void Reset()
    {
        root = gameObject;
    }

    /// <summary>Populate from one /leaderboards/me response. Hidden for friends (no own standing).</summary>
    public void Bind(MyRankDto me, string scope, string displayName = null)
    {
        if (me == null || scope == "friends")
        {
            SetVisible(false);
            return;
        }

        SetVisible(true);

        // The rank is shown only when the player is ranked and has a rank value; anything else
        // shows the unranked label. An empty format falls back to the bare number, e.g. rank 42
        // shows "42".
        if (rankText != null)
            rankText.text = me.Ranked && me.Rank.HasValue
                ? string.Format(string.IsNullOrEmpty(rankFormat) ? "{0}" : rankFormat, me.Rank.Value)
                : unrankedLabel;

        // Only overwrite the name when one is given — a Bind without it keeps whatever the panel
        // already displayed rather than blanking it.
        if (nameText != null && displayName != null)
            nameText.text = displayName;

        if (pointsText != null)
            pointsText.text = me.Points.ToString("N0");

        // The tier rank indexes tierBadges; an index past the list hides the badge instead of
        // throwing.
        int index = TierPresentation.RankOf(me.Tier);
        if (tierBadge != null)
        {
            Sprite sprite = tierBadges != null && index < tierBadges.Count ? tierBadges[index] : null;
            tierBadge.sprite = sprite;
            // SetActive is called only on change, to avoid redundant activation calls on repeated
            // binds.
            if (tierBadge.gameObject.activeSelf != (sprite != null))
                tierBadge.gameObject.SetActive(sprite != null);
        }

        if (tierLabel != null)
            tierLabel.text = TierPresentation.LabelFor(me.Tier);
    }

    /// <summary>Hide the strip — e.g. on a request failure, where "no data" and "no rank" must not look alike.</summary>
    public void Hide()
    {
        SetVisible(false);
    }

    private void SetVisible(bool visible)
    {
        // An unassigned root falls back to this GameObject, so hiding still works when Reset never
        // ran.
        var target = root != null ? root : gameObject;
        if (target.activeSelf != visible)
            target.SetActive(visible);
    }
}
