// Stand-in for TerrainTools (Searica.Valheim.TerrainTools): the precision raise, which holds a
// vertex's level delta within the height limits of the AdvancedHeightMap API that TerrainTools
// carries (the game's window of 8 below to 8 above unless AdvancedHeightMap changes it).
using AdvancedHeightMap.API;
using HarmonyLib;
using UnityEngine;

namespace AdvancedHeightMap.API
{
    public static class AdvancedHeightMapAPI
    {
        private static readonly float lowest = -8f;
        private static readonly float highest = 8f;

        public static float GetMinHeightChange() => lowest;
        public static float GetMaxHeightChange() => highest;
    }
}

namespace TerrainTools.Core
{
    public static partial class TerrainOperations
    {
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> raiseMap = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> raiseLevels = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> raiseModified = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");

        /// <summary>Raises the vertex nearest the point by delta, its level delta held within the API's limits.</summary>
        public static void PreciseRaiseTerrain(TerrainComp compiler, Vector3 point, float delta)
        {
            Heightmap map = raiseMap(compiler);
            Vector3 local = point - map.transform.position;
            int x = Mathf.RoundToInt(local.x / map.m_scale + map.m_width * 0.5f);
            int y = Mathf.RoundToInt(local.z / map.m_scale + map.m_width * 0.5f);
            if (x < 0 || y < 0 || x > map.m_width || y > map.m_width) return;
            int index = y * (map.m_width + 1) + x;
            float[] levels = raiseLevels(compiler);
            levels[index] = Mathf.Clamp(levels[index] + delta, AdvancedHeightMapAPI.GetMinHeightChange(), AdvancedHeightMapAPI.GetMaxHeightChange());
            raiseModified(compiler)[index] = true;
        }
    }
}
