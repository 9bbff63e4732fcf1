using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Resolves a raycast hit to a <see cref="SurfaceType"/>.
    /// Order: explicit <see cref="SurfaceTag"/> → registered zone → physics
    /// material name → terrain dominant layer → renderer material / texture /
    /// shader name → collider object name.
    ///
    /// Set <see cref="ZoneOverride"/> to consult a custom zone/player-position
    /// registry first.
    /// </summary>
    public static class SurfaceResolver
    {
        /// <summary>Optional pre-check: return a zone surface for a point, or
        /// <see cref="SurfaceType.Default"/> to fall through.</summary>
        public static System.Func<Vector3, SurfaceType> ZoneOverride;

        public static SurfaceType Resolve(RaycastHit hit)
        {
            // A missed raycast has no collider; treat it as no surface.
            if (hit.collider == null) return SurfaceType.Default;

            // 1) explicit tag (most reliable, art-controlled)
            var tag = hit.collider.GetComponentInParent<SurfaceTag>();
            // Searched up the hierarchy, so one tag on a parent covers all child colliders.
            if (tag != null) return tag.surface;

            // 2) registered zone
            if (ZoneOverride != null)
            {
                var zone = ZoneOverride(hit.point);
                // Default is the signal to fall through to the next check.
                if (zone != SurfaceType.Default) return zone;
            }

            // 3) collider→material (works for non-terrain meshes)
            var mat = hit.collider.sharedMaterial;
            if (mat != null)
            {
                var s = FromName(mat.name);
                if (s != SurfaceType.Default) return s;
            }

            // 4) terrain → dominant terrain-layer texture name
            var terrain = hit.collider.GetComponent<Terrain>();
            if (terrain != null)
            {
                var layer = DominantTerrainLayer(terrain, hit.point);
                if (layer != null)
                {
                    var s = FromName(layer.name);
                    if (s != SurfaceType.Default) return s;
                }
                // Terrain always returns here, so the renderer and name checks below never run for
                // terrain hits.
                return SurfaceType.Grass; // unnamed world terrain reads as grass/dirt
            }

            // 5) renderer → shared material → texture → shader.
            var ren = hit.collider.GetComponent<Renderer>()
                   ?? hit.collider.GetComponentInChildren<Renderer>();
            if (ren != null && ren.sharedMaterial != null)
            {
                // Each name is tried in turn, and the first non-Default match wins.
                var s = FromName(ren.sharedMaterial.name);
                if (s != SurfaceType.Default) return s;

                if (ren.sharedMaterial.mainTexture != null)
                {
                    s = FromName(ren.sharedMaterial.mainTexture.name);
                    if (s != SurfaceType.Default) return s;
                }

                if (ren.sharedMaterial.shader != null)
                {
                    s = FromName(ren.sharedMaterial.shader.name);
                    if (s != SurfaceType.Default) return s;
                }
            }

            // 6) final fallback: collider object name
            return FromName(hit.collider.name);
        }

        /// <summary>Keyword → surface, applied to any source name.</summary>
        public static SurfaceType FromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return SurfaceType.Default;
            // Lowercased so the all-lowercase keywords below match any casing; common words
            // that merely contain a keyword ("environment", "street") are shortened first.
            var n = name.ToLowerInvariant().Replace("environment", "env").Replace("street", "st");

            // ORDER MATTERS. "leaf" must beat every metal/car/steel token, and
            // wood tokens are checked before candy and sand.
            if (Has(n, "grass", "leaf", "foliage", "moss", "bush", "plant"))
                return SurfaceType.Grass;
            if (Has(n, "mud", "swamp")) return SurfaceType.Mud;
            if (Has(n, "asphalt", "highway", "tarmac")) return SurfaceType.Asphalt;
            if (Has(n, "metal", "steel", "iron", "beam", "pipe", "crane",
                       "container", "car", "vehicle", "slide", "escalator", "lift"))
                return SurfaceType.Metal;                   // after leaf!
            if (Has(n, "wood", "bridge", "plank", "crate", "log", "bark", "tree"))
                return SurfaceType.Wood;
            if (Has(n, "candy", "gummy", "jelly", "mushroom", "shroom", "marble", "lego", "plastic"))
                return SurfaceType.Candy;
            if (Has(n, "water", "puddle")) return SurfaceType.Water;
            if (Has(n, "sand", "beach", "dirt", "soil", "gravel")) return SurfaceType.Sand;
            if (Has(n, "stone", "rock", "concrete", "brick", "asphalt", "road", "roof",
                       "floor", "wall", "tile"))
                return SurfaceType.Stone;

            // No keyword found; callers treat this as "keep looking" or the final answer.
            return SurfaceType.Default;
        }

        private static bool Has(string s, params string[] keys)
        {
            // Substring match, so "oak_log_01" matches "log" anywhere in the name.
            foreach (var k in keys) if (s.Contains(k)) return true;
            return false;
        }

        /// <summary>Picks the terrain-layer whose splat weight is highest at the
        /// world position.</summary>
        private static TerrainLayer DominantTerrainLayer(Terrain terrain, Vector3 worldPos)
        {
            var data = terrain.terrainData;
            // Null means no layers to pick from, and Resolve then reads the terrain as grass.
            if (data == null || data.terrainLayers == null || data.terrainLayers.Length == 0) return null;

            // world → local terrain UV, then sample the alphamaps at that point
            var local = worldPos - terrain.transform.position;
            // E.g. local.x 50 on a 100 m terrain with a 513-wide alphamap gives round(0.5 * 512) =
            // 256; the clamp keeps edge and outside hits in range.
            int mapX = Mathf.Clamp(Mathf.RoundToInt((local.x / data.size.x) * (data.alphamapWidth - 1)), 0, data.alphamapWidth - 1);
            int mapZ = Mathf.Clamp(Mathf.RoundToInt((local.z / data.size.z) * (data.alphamapHeight - 1)), 0, data.alphamapHeight - 1);

            var map = data.GetAlphamaps(mapX, mapZ, 1, 1);
            int strongest = 0;
            // Starting at zero means a point with all-zero weights reports layer 0.
            float best = 0f;
            for (int i = 0; i < data.alphamapLayers; i++)
            {
                float w = map[0, 0, i];
                if (w > best) { best = w; strongest = i; }
            }
            // Guards against the alphamap having more channels than assigned terrain layers.
            return strongest < data.terrainLayers.Length ? data.terrainLayers[strongest] : null;
        }
    }
}
