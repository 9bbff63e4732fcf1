// Stand-in for UnityEngine.Terrain, TerrainData and TerrainLayer: kept values and splat weights (alphamaps); nothing is drawn.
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

        private float Weight(int z, int x, int layer)
        {
            return layer == 0 ? 1f : 0f;
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int layers = alphamapLayers;
            var result = new float[height, width, layers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < layers; l++)
                    {
                        int zz = Mathf.Clamp(y + j, 0, alphamapHeight - 1), xx = Mathf.Clamp(x + i, 0, alphamapWidth - 1);
                        result[j, i, l] = Weight(zz, xx, l);
                    }
            return result;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData;
    }
}
