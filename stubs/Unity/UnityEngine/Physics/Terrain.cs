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
        /// <summary>Splat weights [z, x, layer]; null until set, meaning the first layer everywhere.</summary>
        private float[,,] _alphamaps;

        public Vector3 size = new Vector3(1000f, 600f, 1000f);
        public TerrainLayer[] terrainLayers = Array.Empty<TerrainLayer>();

        public int alphamapResolution
        {
            get => _alphamapResolution;
            set { _alphamapResolution = Mathf.Max(1, value); _alphamaps = null; }
        }

        public int alphamapWidth => _alphamapResolution;
        public int alphamapHeight => _alphamapResolution;
        public int alphamapLayers => terrainLayers?.Length ?? 0;

        private float Weight(int z, int x, int layer)
        {
            if (_alphamaps != null && layer < _alphamaps.GetLength(2)) return _alphamaps[z, x, layer];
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

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int layers = Mathf.Max(alphamapLayers, map.GetLength(2));
            if (_alphamaps == null || _alphamaps.GetLength(2) < layers)
            {
                var fresh = new float[alphamapHeight, alphamapWidth, layers];
                for (int z = 0; z < alphamapHeight; z++)
                    for (int xx = 0; xx < alphamapWidth; xx++)
                        for (int l = 0; l < layers; l++) fresh[z, xx, l] = Weight(z, xx, l);
                _alphamaps = fresh;
            }
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int l = 0; l < map.GetLength(2); l++)
                        if (y + j < alphamapHeight && x + i < alphamapWidth) _alphamaps[y + j, x + i, l] = map[j, i, l];
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData;
    }
}
