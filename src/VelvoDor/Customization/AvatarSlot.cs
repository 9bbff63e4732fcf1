using System.Collections.Generic;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// One body part and its cycle of variants (meshes). The target renderer
    /// starts with whatever the avatar ships; "None" is simply variant 0 when
    /// the first entry has no mesh.
    /// </summary>
    [System.Serializable]
    public class AvatarSlot
    {
        public SkinnedMeshRenderer target;

        public string slotName = "Slot";

        public List<AvatarVariant> variants = new List<AvatarVariant>();

        [SerializeField] int currentIndex;

        /// <summary>
        /// The setter takes any value; Current returns null when it is out of range.
        /// </summary>
        public int CurrentIndex
        {
            get { return currentIndex; }
            set { currentIndex = value; }
        }

        public int VariantCount => variants == null ? 0 : variants.Count;

        /// <summary>
        /// Returns null for an index out of range instead of throwing.
        /// </summary>
        public AvatarVariant Current =>
            (variants == null || currentIndex < 0 || currentIndex >= variants.Count)
                ? null : variants[currentIndex];
    }

    /// <summary>
    /// One mesh choice for a body slot. Skins (materials / color palettes) are CATALOG-WIDE
    /// now, not per-variant - a mesh's native material often points at an atlas that doesn't
    /// cover its UVs. Variants keep OPTIONAL per-slot overrides as an escape hatch for a
    /// future mesh whose material really is a different family.
    /// </summary>
    [System.Serializable]
    public class AvatarVariant
    {
        public string displayName = "Variant";
        public Mesh mesh;

        /// <summary>Optional per-slot skin palette override. Empty (the normal case) uses the
        /// player's catalog-wide SelectedSkin; when set, indexes into THESE materials instead.</summary>
        public List<Material> skins = new List<Material>();

        public Material GetSkin(int skinIndex)
        {
            if (skins == null || skins.Count == 0) return null;
            // Clamped like the catalog's skins, so a skin index beyond the override list uses its
            // last material.
            return skins[Mathf.Clamp(skinIndex, 0, skins.Count - 1)];
        }
    }
}
