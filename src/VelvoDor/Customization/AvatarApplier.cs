using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Swaps an avatar's body meshes and skins by writing into the EXISTING skinned
    /// renderers, never by re-instantiating the fragmented Blender rig. This is
    /// the whole point of the Split On Loose scheme: the character prefab (and any
    /// Animator / network components on it) stays untouched, and equipping a new
    /// part is a single sharedMesh + sharedMaterial assignment.
    ///
    /// A bare sharedMesh swap is only seamless because the slot renderers share
    /// one hierarchy, bone for bone. Mixing parts exported from different rigs
    /// would shatter the character - the catalog is for one core geometry family
    /// at a time.
    /// </summary>
    [DisallowMultipleComponent]
    public class AvatarApplier : MonoBehaviour
    {
        [Tooltip("Part table asset. Rebuild it from the customizer with " +
                 "Tools > VelvoDor > Rebuild Avatar Catalog.")]
        [SerializeField] AvatarCatalog catalog;

        [Tooltip("One renderer per catalog slot, in catalog order (Head, Torso, Arms, " +
                 "Legs, Bandages, Shoes). Auto-resolved by renderer name when left empty.")]
        [SerializeField] SkinnedMeshRenderer[] slotRenderers;

        public AvatarCatalog Catalog => catalog;

        public AvatarLoadout Current { get; private set; }

        void Awake()
        {
            // Renderers must be resolved before the bounds guard runs, since it goes over
            // slotRenderers.
            ResolveRenderers();
            // sharedMesh assignment resets each renderer's bounds to the OLD mesh's
            // bounds, and Blender merge-backs routinely ship 1x1x1 placeholder bounds
            // - a skinned mesh posed outside those bounds is CULLED and simply stops
            // drawing once the camera turns away. These calls must land BEFORE
            // Start(): PlayerAvatarSync applies prefs there and syncs SyncVar-carried
            // loadouts on the first state pass.
            foreach (var r in slotRenderers)
                if (r != null)
                    ApplySafeBounds(r);
        }

        /// <summary>
        /// Static so the SAME guard can cover renderers whose mesh is swapped
        /// from OUTSIDE this component. Extents cover a ~2 m avatar at up to
        /// ~2.9x scale in any pose; updateWhenOffscreen stays off so the guard
        /// keeps off the skinning cost path.
        /// </summary>
        static readonly Bounds SafeBounds =
            new Bounds(Vector3.zero, new Vector3(3.6f, 3.6f, 3.6f));

        public static void ApplySafeBounds(SkinnedMeshRenderer r)
        {
            if (r == null) return;
            // A fixed 3.6 m cube centered on the renderer's origin: 1.8 m on each side.
            r.localBounds = SafeBounds;
            r.updateWhenOffscreen = false;
        }

        void Start()
        {
            if (applyPrefsOnStart) ApplyFromPrefs();
        }

        /// <summary>
        /// Keeps an authored renderer array when it is complete for the catalog;
        /// otherwise looks each slot's renderer up by name among the children.
        /// </summary>
        void ResolveRenderers()
        {
            if (catalog == null) return;

            // An authored array is kept only when it has one renderer for each slot and none is
            // missing; otherwise it is rebuilt completely.
            if (slotRenderers != null && slotRenderers.Length == catalog.SlotCount)
            {
                bool complete = true;
                for (int i = 0; i < slotRenderers.Length; i++)
                {
                    if (slotRenderers[i] == null)
                    {
                        complete = false;
                        break;
                    }
                }
                if (complete) return;
            }

            var candidates = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            slotRenderers = new SkinnedMeshRenderer[catalog.SlotCount];

            for (int s = 0; s < catalog.SlotCount; s++)
            {
                string wanted = catalog.GetSlot(s).rendererName;
                // The first child whose name matches is used, so duplicate names resolve in
                // hierarchy order.
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (candidates[i] != null && candidates[i].name == wanted)
                    {
                        slotRenderers[s] = candidates[i];
                        break;
                    }
                }

                if (slotRenderers[s] == null)
                    Debug.LogWarning($"AvatarApplier on {name}: no renderer named '{wanted}' " +
                                     $"for slot '{catalog.GetSlot(s).slotName}'.");
            }
        }

        [Tooltip("Apply whatever the customizer saved to PlayerPrefs as soon as this " +
                 "avatar starts. Turn OFF on the networked prefab - PlayerAvatarSync " +
                 "drives it there so remote copies are not overwritten by this machine's prefs.")]
        [SerializeField] bool applyPrefsOnStart = true;
        public void ApplyFromPrefs()
        {
            // The prefs key prefix must match the one the customizer saves with, or only the
            // loadout defaults load.
            Apply(AvatarLoadout.FromPrefs(catalog, "VelvoDor.Avatar."));
        }

        public void Apply(int packed)
        {
            Apply(AvatarLoadout.Unpack(packed));
        }

        public void Apply(AvatarLoadout loadout)
        {
            if (catalog == null || slotRenderers == null) return;
            // Current is stored before any renderer is changed, so it keeps the loadout even where
            // a slot had nothing to apply.
            Current = loadout;

            for (int s = 0; s < slotRenderers.Length && s < catalog.SlotCount; s++)
            {
                var r = slotRenderers[s];
                if (r == null) continue;

                // A missing or too short variants array falls back to variant 0; GetVariant clamps
                // indexes that are out of range.
                int vi = loadout.variants != null && s < loadout.variants.Length
                    ? loadout.variants[s] : 0;
                var variant = catalog.GetVariant(s, vi);
                if (variant == null) continue;

                if (variant.mesh != null)
                {
                    r.sharedMesh = variant.mesh;
                    // sharedMesh just replaced bounds with the NEW mesh's authored
                    // box - garbage on shipped Blender merge-backs (see SafeBounds).
                    ApplySafeBounds(r);
                }

                var mat = variant.GetSkin(loadout.skin);
                // A variant with no skins keeps the material the renderer already has.
                if (mat != null) r.sharedMaterial = mat;

                // A null mesh with enabled=false is the "Remove" option for body
                // parts (shoes-barefoot, chest-bare); everything else is enabled.
                r.enabled = variant.mesh != null;
            }
        }
    }
}
