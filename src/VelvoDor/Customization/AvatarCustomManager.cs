using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Drives the live avatar: a list of catalog slots (hair, shirt, skin, ...) each
    /// pointing at its own SkinnedMeshRenderer in the avatar, each holding its own
    /// mix-and-match variant list.
    ///
    /// Mix-and-match is by design: Shirt A + Pants B + Eyes C is a valid look, and
    /// browsing tracks each slot independently and wraps at both ends.
    ///
    /// UI strings: call <see cref="GetSlotName"/> / <see cref="GetVariantName"/> to read
    /// them onto labels. Variant names aren't unique across slots, hence per index.
    /// </summary>
    [DisallowMultipleComponent]
    public class AvatarCustomManager : MonoBehaviour
    {
        [Header("Slots")]
        [SerializeField] List<AvatarSlot> slots = new List<AvatarSlot>();

        [Header("Skins")]
        [SerializeField] List<string> skinNames = new List<string>();

        [Header("Behaviour")]
        [SerializeField] bool applyOnStart = true;
        [SerializeField] bool persistSelection = true;
        [SerializeField] string saveKeyPrefix = "VelvoDor.Avatar.";

        /// <summary>Raised after a slot swaps. Lets other systems react.</summary>
        public event Action<int> SlotChanged;

        /// <summary>Which skin tone is worn. One for the whole avatar, not per slot.</summary>
        [SerializeField] int skinIndex;

        /// <summary>
        /// Zero when the list is null, so every loop over slots simply runs no times.
        /// </summary>
        public int SlotCount => slots == null ? 0 : slots.Count;

        public AvatarSlot GetSlot(int index)
        {
            // Out-of-range or negative indices return null rather than throwing; every public
            // accessor below relies on this to turn a bad index into an empty result.
            return slots == null || index < 0 || index >= slots.Count ? null : slots[index];
        }

        public string GetSlotName(int index)
        {
            var slot = GetSlot(index);
            return slot == null ? string.Empty : slot.slotName;
        }

        /// <summary>
        /// Takes a slot index, not a variant index: it names whatever variant that slot is wearing
        /// now.
        /// </summary>
        public string GetVariantName(int index)
        {
            var slot = GetSlot(index);
            if (slot == null) return string.Empty;

            var variant = slot.Current;
            // "None" marks a slot that exists but has no current variant, as distinct from the
            // empty string for a missing slot.
            return variant == null ? "None" : variant.displayName;
        }

        /// <summary>Current variant index for a slot (0 if the slot is missing).</summary>
        public int GetVariantIndex(int index)
        {
            var slot = GetSlot(index);
            return slot == null ? 0 : slot.CurrentIndex;
        }

        public int GetVariantCount(int index)
        {
            var slot = GetSlot(index);
            return slot == null ? 0 : slot.VariantCount;
        }

        void Start()
        {
            // Load runs before ApplyAll so the first frame already shows the saved look rather
            // than the serialized default.
            if (persistSelection) Load();
            if (applyOnStart) ApplyAll();
        }

        /// <summary>Push every slot's current variant onto its renderer.</summary>
        public void ApplyAll()
        {
            for (int i = 0; i < SlotCount; i++) Apply(i);
        }

        /// <summary>
        /// Give the renderer the current variant's mesh + current skin, keeping the
        /// renderer's bone references and root bone. A mesh carries bind poses but not
        /// bone references, so those stay with the renderer.
        /// </summary>
        public void Apply(int slotIndex)
        {
            var slot = GetSlot(slotIndex);
            if (slot == null || slot.target == null) return;

            var variant = slot.Current;
            if (variant == null) return;

            var renderer = slot.target;

            // Keep the renderer's bone list across the mesh swap.
            var bones = renderer.bones;
            var rootBone = renderer.rootBone;

            renderer.sharedMesh = variant.mesh;

            var skin = variant.GetSkin(skinIndex);
            // A variant with no material for this skin keeps the renderer's previous material
            // instead of losing it.
            if (skin != null) renderer.sharedMaterial = skin;

            renderer.bones = bones;
            renderer.rootBone = rootBone;
            // A variant with a null mesh hides the renderer, so an empty variant reads as "nothing
            // worn" in that slot.
            renderer.enabled = variant.mesh != null;

            // Raised on every Apply, including each slot during ApplyAll, so listeners may see
            // many events per change.
            SlotChanged?.Invoke(slotIndex);
        }

        // ------------------------------------------------------------------ browsing

        public void Next(int slotIndex) => Step(slotIndex, +1);
        public void Previous(int slotIndex) => Step(slotIndex, -1);

        /// <summary>Advance one slot's variant, wrapping at both ends.</summary>
        public void Step(int slotIndex, int direction)
        {
            var slot = GetSlot(slotIndex);
            if (slot == null) return;

            int count = slot.VariantCount;
            if (count <= 0) return;

            // Example with 3 variants: index 0 stepping -1 gives -1 % 3 = -1, which the next line
            // lifts to 2.
            int next = (slot.CurrentIndex + direction) % count;
            if (next < 0) next += count; // C# % keeps the sign of the left operand

            slot.CurrentIndex = next;
            Apply(slotIndex);
            // Each single step saves at once, so the stored look follows every click.
            if (persistSelection) Save();
        }

        public void SetVariant(int slotIndex, int variantIndex)
        {
            var slot = GetSlot(slotIndex);
            if (slot == null || slot.VariantCount == 0) return;

            // Out-of-range requests land on the nearest end rather than wrapping, unlike Step.
            slot.CurrentIndex = Mathf.Clamp(variantIndex, 0, slot.VariantCount - 1);
            Apply(slotIndex);
            if (persistSelection) Save();
        }

        /// <summary>
        /// Send every slot to the same variant index - the "an outfit is a set" behaviour.
        /// Slots without any variants skip and the rest clamp to their own range, so the
        /// look still changes rather than failing as a whole.
        /// </summary>
        public void SetAllToVariant(int variantIndex)
        {
            for (int i = 0; i < SlotCount; i++)
            {
                var slot = slots[i];
                // Indexes the list directly, so a null entry in slots would throw here even though
                // GetSlot tolerates it.
                if (slot.VariantCount == 0) continue;

                slot.CurrentIndex = Mathf.Clamp(variantIndex, 0, slot.VariantCount - 1);
                Apply(i);
            }
            // One save after the whole loop instead of one per slot.
            if (persistSelection) Save();
        }

        public void Randomize()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                var slot = slots[i];
                if (slot.VariantCount == 0) continue;

                // The upper bound is exclusive for the int overload, so every variant index, and
                // only those, can come up.
                slot.CurrentIndex = UnityEngine.Random.Range(0, slot.VariantCount);
                Apply(i);
            }
            if (persistSelection) Save();
        }

        // ------------------------------------------------------------------ skins

        public int SkinCount => skinNames == null ? 0 : skinNames.Count;
        public int SkinIndex => skinIndex;
        public string CurrentSkinName =>
            skinNames == null || skinNames.Count == 0
                ? string.Empty
                : skinNames[Mathf.Clamp(skinIndex, 0, skinNames.Count - 1)];

        public void NextSkin() => StepSkin(+1);
        public void PreviousSkin() => StepSkin(-1);

        public void StepSkin(int direction)
        {
            int count = SkinCount;
            if (count <= 0) return;

            int next = (skinIndex + direction) % count;
            if (next < 0) next += count;

            skinIndex = next;
            // The skin is one value for the whole avatar, so every slot has to be reapplied.
            ApplyAll();
            if (persistSelection) Save();
        }

        public void SetSkin(int index)
        {
            if (SkinCount <= 0) return;
            skinIndex = Mathf.Clamp(index, 0, SkinCount - 1);
            ApplyAll();
            if (persistSelection) Save();
        }

        // ------------------------------------------------------------------ persistence

        /// <summary>
        /// Save the look as plain variant INDICES, one key per slot name, plus the skin.
        /// </summary>
        public void Save()
        {
            for (int i = 0; i < SlotCount; i++)
                PlayerPrefs.SetInt(saveKeyPrefix + slots[i].slotName, slots[i].CurrentIndex);

            // The skin key sits in the same namespace as slot keys; a slot actually named "__skin"
            // would collide with it.
            PlayerPrefs.SetInt(saveKeyPrefix + "__skin", skinIndex);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Restore a saved look by slot NAME, not by position. A saved index from a run
        /// where a slot had four variants must not land on a slot that only has one, so
        /// it is clamped. A missing save does nothing, so the default look stands.
        /// </summary>
        public void Load()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                var key = saveKeyPrefix + slots[i].slotName;
                if (!PlayerPrefs.HasKey(key)) continue;

                int saved = PlayerPrefs.GetInt(key);
                if (slots[i].VariantCount > 0)
                    slots[i].CurrentIndex = Mathf.Clamp(saved, 0, slots[i].VariantCount - 1);
            }

            if (PlayerPrefs.HasKey(saveKeyPrefix + "__skin") && SkinCount > 0)
                skinIndex = Mathf.Clamp(PlayerPrefs.GetInt(saveKeyPrefix + "__skin"), 0, SkinCount - 1);
        }

        public void ClearSaved()
        {
            // Only slot keys are deleted; the skin key survives, so the next Load still restores
            // the saved skin.
            for (int i = 0; i < SlotCount; i++)
                PlayerPrefs.DeleteKey(saveKeyPrefix + slots[i].slotName);
            PlayerPrefs.Save();
        }
    }
}
