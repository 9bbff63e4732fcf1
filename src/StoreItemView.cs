using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One cell in a tab's grid: icon, price, and a tap handler.
///
/// Click wiring is deliberately uniform. Every cell gets a button that simply raises
/// <see cref="Clicked"/>, and the parent screen decides what that means. This is what lets
/// an empty "Coming Soon" cell reuse exactly the same Button component as a live item
/// instead of needing a second code path or a disabled-by-default prefab variant.
/// </summary>
[DisallowMultipleComponent]
public class StoreItemView : MonoBehaviour
{
    /// <summary>The entry this cell currently represents, or null for an unfilled slot.</summary>
    public StoreCatalog.Entry Entry { get; private set; }

    [SerializeField] private Image icon;

    [Tooltip("Shown in the price label on an unfilled slot, so an empty slot reads as "
           + "deliberate rather than broken.")]
    [SerializeField] private string comingSoonText = "COMING SOON";

    [Tooltip("Tint applied to a placeholder slot's art so it reads as inactive.")]
    [SerializeField] private Color placeholderTint = new Color(1f, 1f, 1f, 0.45f);

    /// <summary>Price text next to the coin icon, e.g. "75".</summary>
    [SerializeField] private TextMeshProUGUI priceLabel;

    /// <summary>The "coin" child. Hidden on an unfilled slot so only "COMING SOON"
    /// shows there instead of a price next to a coin.</summary>
    [SerializeField] private GameObject coin;

    /// <summary>
    /// Shows how many copies of this item the player already owns, e.g. "x3". Empty
    /// when none are owned.
    /// </summary>
    [SerializeField] private TextMeshProUGUI ownedLabel;

    /// <summary>
    /// Raised with this cell when it is tapped and not a placeholder. The parent screen
    /// listens rather than each cell owning its own purchase logic, which keeps what can
    /// differ per cell (a real itemId, a debug message) and what is shared (checking
    /// funds, spending, refreshing the display) apart.
    /// </summary>
    public event Action<StoreItemView> Clicked;

    [SerializeField] private Button button;

    /// <summary>Color of the icon when the cell isn't a placeholder, captured so switching
    /// back from "coming soon" can restore it rather than leaving that dim tint behind.</summary>
    private Color _originalIconColor;
    private bool _capturedColor;

    private void Awake()
    {
        Resolve();
    }

    // Child transforms are addressed BY NAME rather than by GetChild(index), so the lookup
    // does not depend on where each child sits in the prefab's hierarchy.
    private void Resolve()
    {
        // An icon left unassigned in the inspector falls back to an Image on this same object;
        // with neither, every icon step below is skipped.
        if (icon == null)
        {
            icon = GetComponent<Image>();
        }
        // The colour is captured only once, on the first Resolve that finds an icon, so a later
        // Bind while the cell is tinted cannot record the placeholder tint as the original.
        if (icon != null && !_capturedColor)
        {
            _originalIconColor = icon.color;
            _capturedColor = true;
        }

        if (priceLabel == null)
        {
            Transform text = transform.Find("[Text] Amount");
            if (text != null)
            {
                priceLabel = text.GetComponent<TextMeshProUGUI>();
            }
        }

        if (coin == null)
        {
            Transform coinTransform = transform.Find("coin");
            if (coinTransform != null)
            {
                coin = coinTransform.gameObject;
            }
        }

        if (ownedLabel == null)
        {
            Transform inInventory = transform.Find("[Text] InInventory");
            if (inInventory != null)
            {
                ownedLabel = inInventory.GetComponent<TextMeshProUGUI>();
            }
        }
    }

    /// <summary>
    /// Populates the cell from a catalog entry, or puts it in placeholder state when
    /// <paramref name="entry"/> is null or flagged as a placeholder. Safe to call with the
    /// same entry repeatedly, since it overwrites rather than appends display state.
    /// </summary>
    public void Bind(StoreCatalog.Entry entry)
    {
        Resolve();
        Entry = entry;

        // A null entry and an entry flagged as a placeholder render identically, so a catalog can
        // reserve a slot either way.
        bool placeholder = entry == null || entry.IsPlaceholder;

        if (placeholder)
        {
            if (priceLabel != null)
            {
                priceLabel.text = comingSoonText;
            }
            if (coin != null)
            {
                coin.SetActive(false);
            }
            if (ownedLabel != null)
            {
                ownedLabel.text = string.Empty;
            }
            // The old click listener stays attached on this path, so turning the button off is
            // what stops a placeholder from raising Clicked.
            if (button != null)
            {
                button.interactable = false;
            }
            if (icon != null)
            {
                icon.color = placeholderTint;
            }
            return;
        }

        // Restore the icon's original tint in case it was previously shown as a placeholder.
        if (icon != null)
        {
            icon.color = _originalIconColor;
        }

        if (entry.icon != null && icon != null)
        {
            icon.sprite = entry.icon;
        }
        if (priceLabel != null)
        {
            priceLabel.text = entry.price.ToString();
        }
        if (coin != null)
        {
            coin.SetActive(true);
        }

        RefreshOwned();

        // The button is added only when a live entry binds, so a cell that has only ever shown
        // placeholders may have no Button at all.
        if (button == null)
        {
            button = GetComponent<Button>();
        }
        if (button == null)
        {
            button = gameObject.AddComponent<Button>();
        }

        button.interactable = true;
        // Bind can run many times on the same cell, so old listeners are cleared first; otherwise
        // each Bind would add one more Clicked per tap.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => Clicked?.Invoke(this));
    }

    /// <summary>
    /// Reads the current owned count for this cell's entry from PlayerPrefs, under the
    /// entry's ownedPrefsKey, and shows it, e.g. "x3". Looked up fresh on every call
    /// because the count can change outside this cell.
    /// </summary>
    public void RefreshOwned()
    {
        if (ownedLabel == null)
        {
            return;
        }

        // An entry with no ownedPrefsKey tracks no ownership, so the label stays blank instead of
        // reading a shared empty key.
        if (Entry == null || string.IsNullOrEmpty(Entry.ownedPrefsKey))
        {
            ownedLabel.text = string.Empty;
            return;
        }

        int count = PlayerPrefs.GetInt(Entry.ownedPrefsKey, 0);

        // Flags such as Invisible Cloak are binary, so show OWNED rather than "x1", which
        // would read as though more than one could be bought.
        if (Entry.ownedIsFlag)
        {
            ownedLabel.text = count > 0 ? "OWNED" : string.Empty;
        }
        else
        {
            // A count of 3 shows "x3"; zero or below shows nothing.
            ownedLabel.text = count > 0 ? "x" + count : string.Empty;
        }
    }
}
