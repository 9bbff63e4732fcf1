// Stand-in for UnityEngine.Terrain, TerrainData and TerrainLayer: kept values; the splat map (alphamaps) is all first layer; nothing is drawn.
using System;

namespace UnityEngine
{
    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture;
    }

    public sealed class TerrainData : Object
    {
        private int _alphamapResolution = 16;

        public Vector3 size = new Vector3(1000f, 600f, 1000f);
        public TerrainLayer[] terrainLayers = Array.Empty<TerrainLayer>();

        public int alphamapWidth => _alphamapResolution;
        public int alphamapHeight => _alphamapResolution;
        public int alphamapLayers => terrainLayers?.Length ?? 0;

        /// <summary>
        /// The x and y arguments are ignored: every cell gets weight 1 on the first layer, unlike
        /// Unity, which returns the stored splat weights.
        /// </summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int layers = alphamapLayers;
            var result = new float[height, width, layers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    if (layers > 0) result[j, i, 0] = 1f;
            return result;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData;
    }
}
