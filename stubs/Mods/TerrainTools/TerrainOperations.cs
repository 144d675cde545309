// Stand-in for TerrainTools (Searica.Valheim.TerrainTools): its precision tools. A precise op works
// on the 3 by 3 vertices nearest its point: the raise lifts them to the point's height plus a step
// (a negative step lowers them), within the height-change limits; the smooth moves them towards
// their mean height, within 1 of their smoothing. The spinner holds the step the player has set;
// the overlay marks a precise op's placement ghost.
using System.Collections.Generic;
using AdvancedHeightMap.API;
using UnityEngine;

namespace TerrainTools.Core
{
    public static class TerrainOperations
    {
        public class HeightIndex
        {
            public int Index;
        }

        public static void PreciseRaiseTerrain(TerrainComp comp, Vector3 pos, float step)
        {
            int row = comp.GetComponent<Heightmap>().m_width + 1;
            float level = pos.y - comp.transform.position.y;
            float height, requested, before;
            foreach (HeightIndex h in HeightIndices(comp, pos))
            {
                height = comp.GetComponent<Heightmap>().GetHeight(h.Index % row, h.Index / row);
                requested = level + step;
                if (step >= 0f ? requested < height : requested > height) continue;
                before = comp.m_levelDelta[h.Index];
                comp.m_levelDelta[h.Index] += requested - height;
                comp.m_levelDelta[h.Index] = Mathf.Clamp(comp.m_levelDelta[h.Index], AdvancedHeightMapAPI.GetMinHeightChange(), AdvancedHeightMapAPI.GetMaxHeightChange());
                comp.m_modifiedHeight[h.Index] = true;
                comp.GetComponent<Heightmap>().SetHeight(h.Index % row, h.Index / row, height + comp.m_levelDelta[h.Index] - before);
            }
        }

        public static void PreciseSmoothTerrain(TerrainComp comp, Vector3 pos)
        {
            int row = comp.GetComponent<Heightmap>().m_width + 1;
            float target = MeanHeight(comp, pos);
            float height, change, previous;
            foreach (HeightIndex h in HeightIndices(comp, pos))
            {
                height = comp.GetComponent<Heightmap>().GetHeight(h.Index % row, h.Index / row);
                change = target - height;
                previous = comp.m_smoothDelta[h.Index];
                comp.m_smoothDelta[h.Index] = Mathf.Clamp(previous + change, -1f, 1f);
                comp.m_modifiedHeight[h.Index] = true;
                comp.GetComponent<Heightmap>().SetHeight(h.Index % row, h.Index / row, height + comp.m_smoothDelta[h.Index] - previous);
            }
        }

        private static float MeanHeight(TerrainComp comp, Vector3 pos)
        {
            Heightmap map = comp.GetComponent<Heightmap>();
            float sum = 0f;
            int count = 0;
            foreach (HeightIndex h in HeightIndices(comp, pos))
            {
                sum += map.m_heights[h.Index];
                count++;
            }
            return count > 0 ? sum / count : 0f;
        }

        /// <summary>The vertices of a precise op: the 3 by 3 nearest its point, inside the heightmap.</summary>
        private static IEnumerable<HeightIndex> HeightIndices(TerrainComp comp, Vector3 pos)
        {
            Heightmap map = comp.GetComponent<Heightmap>();
            int cx = Mathf.RoundToInt((pos.x - comp.transform.position.x) / map.m_scale) + map.m_width / 2;
            int cz = Mathf.RoundToInt((pos.z - comp.transform.position.z) / map.m_scale) + map.m_width / 2;
            for (int z = cz - 1; z <= cz + 1; z++)
                for (int x = cx - 1; x <= cx + 1; x++)
                    if (x >= 0 && z >= 0 && x <= map.m_width && z <= map.m_width) yield return new HeightIndex { Index = z * (map.m_width + 1) + x };
        }
    }

    /// <summary>The precise step, set by the player's scrolling.</summary>
    public static class GroundLevelSpinner
    {
        public static float Value { get; set; } = 0.1f;
    }
}

namespace TerrainTools.Visualization
{
    /// <summary>Draws the vertices a precise op will change; sits on the op's placement ghost.</summary>
    public class OverlayVisualizer : MonoBehaviour { }
}
