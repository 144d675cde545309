// Stand-in for TerrainTools (Searica.Valheim.TerrainTools): the height-change limits it reads
// through the AdvancedHeightMap API; the game's own limit of 8 either way until AdvancedHeightMap
// sets others.
namespace AdvancedHeightMap.API
{
    public static partial class AdvancedHeightMapAPI
    {
        public static float MinHeightChange = -8f;
        public static float MaxHeightChange = 8f;
        public static float GetMinHeightChange() => MinHeightChange;
        public static float GetMaxHeightChange() => MaxHeightChange;
    }
}
