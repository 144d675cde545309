// Stand-in for RuneMagic (hyleanlegend.RuneMagic): the foundation rune, which levels the terrain
// around it to its own height, and the terrain holder that keeps, per terrain, the heights without
// their level deltas together with the terrain's own level-delta and modified-vertex arrays.
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod
{
    public class TerrainHolder
    {
        public Dictionary<TerrainComp, float[]> heightsWithTerrainMods = new();
        public Dictionary<TerrainComp, float[]> levelDeltas = new();
        public Dictionary<TerrainComp, bool[]> modifiedHeights = new();

        public void Hold(TerrainComp comp)
        {
            if (levelDeltas.ContainsKey(comp)) return;
            float[] heights = comp.GetComponent<Heightmap>().m_heights;
            float[] bases = new float[heights.Length];
            for (int i = 0; i < bases.Length; i++) bases[i] = heights[i] - comp.m_levelDelta[i];
            heightsWithTerrainMods[comp] = bases;
            levelDeltas[comp] = comp.m_levelDelta;
            modifiedHeights[comp] = comp.m_modifiedHeight;
        }
    }
}

namespace ValheimMod.Monobehaviours
{
    public class FoundationRune : MonoBehaviour
    {
        public TerrainHolder terrainHolder = new();
        public float radius = 2f;

        /// <summary>Levels the vertices within the rune's radius to its height, fading over the outermost unit; true when any changed.</summary>
        public bool adjustTerrain(TerrainComp comp)
        {
            terrainHolder.Hold(comp);
            Heightmap map = comp.GetComponent<Heightmap>();
            Vector3 local = transform.position - map.transform.position;
            float scale = map.m_scale;
            int row = map.m_width + 1;
            int cx = Mathf.RoundToInt(local.x / scale) + map.m_width / 2;
            int cz = Mathf.RoundToInt(local.z / scale) + map.m_width / 2;
            int reach = Mathf.CeilToInt(radius / scale);
            bool changed = false;
            float[] bases = terrainHolder.heightsWithTerrainMods[comp];
            for (int z = cz - reach; z <= cz + reach; z++)
                for (int x = cx - reach; x <= cx + reach; x++)
                {
                    float distance = Mathf.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz)) * scale;
                    if (x < 0 || z < 0 || x >= row || z >= row || distance > radius) continue;
                    int index = z * row + x;
                    float weight = Mathf.Clamp01(radius - distance + 0.5f);
                    float old = terrainHolder.levelDeltas[comp][index];
                    float delta = (local.y - bases[index]) * weight;
                    terrainHolder.levelDeltas[comp][index] = delta;
                    terrainHolder.modifiedHeights[comp][index] = true;
                    map.SetHeight(x, z, bases[index] + delta);
                    changed |= delta != old;
                }
            return changed;
        }
    }
}
