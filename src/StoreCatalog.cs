/*
 * A ScriptableObject that lists what one store tab sells. The entries are read in order against
 * the tab's cells, and each entry gives an item id, a coin price, an icon, and how ownership is
 * counted or flagged, or marks a coming item that can't be bought.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The items one store tab sells, in cell order.</summary>
[CreateAssetMenu(menuName = "Store/Catalog", fileName = "StoreCatalog")]
public class StoreCatalog : ScriptableObject
{
    [Serializable]
    public class Entry
    {
        [Tooltip("Store item id; StoreScreen maps it to the PowerUp it grants.")]
        public string itemId;
        [Tooltip("Price in coins.")]
        public int price;
        public Sprite icon;
        [Tooltip("PlayerPrefs key holding how many the player owns; empty tracks no ownership.")]
        public string ownedPrefsKey;
        [Tooltip("Owned once rather than counted, shown as OWNED.")]
        public bool ownedIsFlag;
        [Tooltip("Reserves the cell for a coming item; it cannot be bought.")]
        public bool IsPlaceholder;
    }

    /// <summary>
    /// Starts as an empty list, so a new asset never has null entries.
    /// </summary>
    public List<Entry> entries = new List<Entry>();
}
