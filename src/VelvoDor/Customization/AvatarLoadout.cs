/*
 * Holds one avatar's choices, a variant index per slot plus a skin index, and converts them to and
 * from a single int for network use. It can also build the choices from PlayerPrefs. Pack and
 * Unpack share the bit layout, so changing Slots, Bits or the skin shift in one means changing the
 * other.
 */
using UnityEngine;

namespace VelvoDor.Customization
{
    // packs the whole customizer choice into one int for the network: 4 bits per slot (0..15).
    // 6 slots -> bits 0..23, skin index -> bits 24..27.
    public struct AvatarLoadout
    {
        public const int Slots = 6;
        public const int Bits = 4;
        /// <summary>
        /// 15, the largest value a 4-bit field holds.
        /// </summary>
        public const int Max = (1 << Bits) - 1;

        public int[] variants;            // selection index per slot
        public int skin;

        public static AvatarLoadout Default()
        {
            return new AvatarLoadout { variants = new int[Slots], skin = 0 };
        }

        public int Pack()
        {
            int packed = 0;
            for (int i = 0; i < Slots; i++)
            {
                // A null or short array packs as 0 for missing slots. Values are clamped to 0..15,
                // so a selection of 20 is sent as 15 instead of spilling into the next slot's
                // bits.
                int sel = variants != null && i < variants.Length ? Mathf.Clamp(variants[i], 0, Max) : 0;
                packed |= sel << (i * Bits);
            }
            // For example, variants {1,2,0,0,0,0} with skin 3 pack to 1 | 2<<4 | 3<<24 =
            // 0x3000021.
            packed |= Mathf.Clamp(skin, 0, Max) << 24;
            return packed;
        }

        public static AvatarLoadout Unpack(int packed)
        {
            AvatarLoadout l = Default();
            for (int i = 0; i < Slots; i++)
            {
                // Masking with Max drops the bits of the neighbouring slots.
                l.variants[i] = (packed >> (i * Bits)) & Max;
            }
            l.skin = (packed >> 24) & Max;
            return l;
        }

        // reads the saved selection of each slot and the skin from PlayerPrefs
        public static AvatarLoadout FromPrefs(AvatarCatalog catalog, string prefix = "VelvoDor.Avatar.")
        {
            AvatarLoadout l = Default();
            if (catalog == null)
            {
                return l;
            }

            // Slots past the catalog's count, slots with no saved key and slots with no variants
            // all stay 0. Saved values are clamped to the catalog's current variant range.
            for (int i = 0; i < Slots && i < catalog.SlotCount; i++)
            {
                string key = prefix + catalog.GetSlot(i).slotName;
                if (!PlayerPrefs.HasKey(key))
                {
                    continue;
                }

                int count = catalog.VariantCount(i);
                if (count > 0)
                {
                    l.variants[i] = Mathf.Clamp(PlayerPrefs.GetInt(key), 0, count - 1);
                }
            }

            string skinKey = prefix + "__skin";
            if (PlayerPrefs.HasKey(skinKey))
            {
                // Mathf.Max keeps the upper bound at 0 for a catalog with no skins; Pack still
                // caps the skin at 15.
                l.skin = Mathf.Clamp(PlayerPrefs.GetInt(skinKey), 0, Mathf.Max(0, catalog.SkinCount - 1));
            }

            return l;
        }
    }
}
