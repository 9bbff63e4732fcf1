using System.Collections.Generic;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// The part table the avatar customizer cycles through: per body slot, an
    /// ordered list of mesh variants, and ONE skin list shared by every slot
    /// (skins are colorways of the same family - a material whose color lives in
    /// an atlas that does NOT cover a newly loaded mesh's UVs paints garbage,
    /// which is why mesh variants and skins are independent axes).
    ///
    /// This is the GENERIC target: any project can author its own catalog for
    /// whatever drives avatar choice (tiers, unlocks, events, cosmetics) and
    /// point an AvatarApplier at it. It is rebuilt via Tools > VelvoDor > Rebuild Avatar Catalog.
    /// </summary>
    [CreateAssetMenu(fileName = "AvatarCatalog", menuName = "VelvoDor/Avatar Catalog")]
    public class AvatarCatalog : ScriptableObject
    {
        [System.Serializable]
        public class Slot
        {
            [Tooltip("Must match the renderer's GameObject name on the avatar (mesh_002 etc.).")]
            public string rendererName = "";
            public string slotName = "Slot";
            public List<Variant> variants = new List<Variant>();
        }

        [System.Serializable]
        public class Variant
        {
            public string displayName = "Variant";
            public Mesh mesh;
            /// <summary>Indexed by the shared skin list. Family rule: every variant
            /// of a slot must carry a mesh whose UVs the paired material's atlas
            /// covers.</summary>
            public List<Material> skins = new List<Material>();

            public Material GetSkin(int skinIndex)
            {
                if (skins == null || skins.Count == 0) return null;
                // Clamped, so an out-of-range skin index falls back to the first or last material
                // instead of throwing.
                return skins[Mathf.Clamp(skinIndex, 0, skins.Count - 1)];
            }
        }

        public List<Slot> slots = new List<Slot>();
        public List<string> skinNames = new List<string>();

        /// <summary>
        /// A null list counts as zero slots, so loops bounded by SlotCount just skip.
        /// </summary>
        public int SlotCount => slots == null ? 0 : slots.Count;
        public int SkinCount => skinNames == null ? 0 : skinNames.Count;

        public Slot GetSlot(int i)
        {
            return (slots != null && i >= 0 && i < slots.Count) ? slots[i] : null;
        }

        public Variant GetVariant(int slotIndex, int variantIndex)
        {
            var slot = GetSlot(slotIndex);
            if (slot == null || slot.variants == null || slot.variants.Count == 0) return null;
            // Clamped in the same way as skins: any index gives the first or last variant.
            return slot.variants[Mathf.Clamp(variantIndex, 0, slot.variants.Count - 1)];
        }

        public int VariantCount(int slotIndex)
        {
            var slot = GetSlot(slotIndex);
            return slot == null || slot.variants == null ? 0 : slot.variants.Count;
        }
    }
}
