// Stands in for the Unity engine: terrain, terrain data and layers (inert holders; the game samples its own heights).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public bool drawInstanced { get; set; }
        public float heightmapPixelError { get; set; } = 5f;
        public float basemapDistance { get; set; } = 1000f;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.TwoSided;
        public bool allowAutoConnect { get; set; }
        public bool drawTreesAndFoliage { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1u;
    }

    public sealed class TerrainData : Object
    {
        float[,] heights = new float[0, 0];
        float[,,] alphamaps = new float[0, 0, 0];

        public int heightmapResolution { get; set; } = 513;
        public int alphamapResolution { get; set; } = 512;
        public int baseMapResolution { get; set; } = 1024;
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];

        /// <summary>
        /// xBase and yBase are ignored, and the whole stored grid is replaced by a copy of the
        /// argument. Unity instead writes the block into the heightmap at that offset. SetAlphamaps
        /// treats x and y the same way.
        /// </summary>
        public void SetHeights(int xBase, int yBase, float[,] heights) => this.heights = (float[,])heights.Clone();
        public void SetAlphamaps(int x, int y, float[,,] map) => alphamaps = (float[,,])map.Clone();
    }

    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Texture2D normalMapTexture { get; set; }
        public Texture2D maskMapTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public Vector2 tileOffset { get; set; }
        public float normalScale { get; set; } = 1f;
        public float metallic { get; set; }
        public float smoothness { get; set; }
        public Vector4 diffuseRemapMin { get; set; }
        public Vector4 diffuseRemapMax { get; set; } = new Vector4(1f, 1f, 1f, 1f);
        public Vector4 maskMapRemapMin { get; set; }
        public Vector4 maskMapRemapMax { get; set; } = new Vector4(1f, 1f, 1f, 1f);
    }
}
