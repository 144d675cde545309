// Stand-in for the game's main assembly: TerrainComp.ApplyToHeightmap, which writes a component's
// edits into its heightmap's heights within the game's height window (8 below to 8 above the base).
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainComp
{
    /// <summary>
    /// Writes this component's edits into the heightmap: a modified vertex takes the base height
    /// plus its level and smooth deltas, held within 8 of the base, and levels and smooth receive
    /// the share of each delta that the window kept.
    /// </summary>
    private void ApplyToHeightmap(Texture2D clearedMask, List<float> heights, float[] levels, float[] smooth, Heightmap hm)
    {
        int num = m_width + 1;
        for (int i = 0; i < num; i++)
            for (int j = 0; j < num; j++)
            {
                int num2 = i * num + j;
                if (!m_modifiedHeight[num2]) continue;
                float num3 = m_levelDelta[num2];
                float num4 = m_smoothDelta[num2];
                float num5 = heights[num2];
                float num6 = num5;
                num6 = num6 + num3 + num4;
                num6 = Mathf.Clamp(num6, num5 - 8f, num5 + 8f);
                heights[num2] = num6;
                float num7 = num6 - num5;
                float num8 = num3 + num4;
                float num9 = num8 != 0f ? num7 / num8 : 0f;
                levels[num2] = num3 * num9;
                smooth[num2] = num4 * num9;
            }
    }
}
