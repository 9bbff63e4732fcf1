using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Authoritative footstep material. Put on any collider whose material the
    /// surface classifier should use — most importantly the terrain Blobert runs
    /// on, which terrain-layer-named textures (Terrain/grass_1…) get wrong.
    ///
    /// Quick setup: add this to your Main Terrain GameObject and set the dropdown.
    /// The surface resolver checks this tag before any name-based guess.
    /// </summary>
    public class SurfaceTag : MonoBehaviour
    {
        /// <summary>
        /// The resolver returns this value as is, even Default, with no further name-based
        /// guessing.
        /// </summary>
        public SurfaceType surface = SurfaceType.Default;
    }
}
