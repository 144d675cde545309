// Stand-in for the game's main assembly: the terrain edits a placed TerrainOp makes. Each edit
// works on the vertices of one TerrainComp's heightmap around a world point: leveling sets a
// vertex's level delta so it reaches the point's height, raising lifts vertices towards the point's
// height plus a step (lowering for a negative step), smoothing moves them towards the mean height
// around the point. Level deltas stay within 8 of the base and smooth deltas within 1; the
// heightmap's heights follow each change at once.
using System;
using System.Linq;
using UnityEngine;

public partial class TerrainComp
{
    /// <summary>Levels, raises and smooths around a point as the op's settings ask.</summary>
    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (modifier.m_level) LevelTerrain(pos, modifier.m_levelRadius, modifier.m_square);
        if (modifier.m_raise) RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square, modifier.m_raisePower);
        if (modifier.m_smooth) SmoothTerrain(pos, modifier.m_smoothRadius, modifier.m_square, modifier.m_smoothPower);
    }

    private void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        Vector3 local = worldPos - transform.position;
        float scale = m_hmap.m_scale;
        int row = m_width + 1;
        int cx = Mathf.RoundToInt(local.x / scale) + m_width / 2;
        int cz = Mathf.RoundToInt(local.z / scale) + m_width / 2;
        int reach = Mathf.CeilToInt(radius / scale);
        int edited = 0;
        for (int z = cz - reach; z <= cz + reach; z++)
            for (int x = cx - reach; x <= cx + reach; x++)
            {
                float distance = MathF.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz)) * scale;
                if (x < 0 || z < 0 || x >= row || z >= row || !square && distance > radius) continue;
                float height = m_hmap.GetHeight(x, z) - m_levelDelta[z * row + x];
                int vertex = z * row + x;
                m_levelDelta[vertex] = local.y - height;
                m_levelDelta[vertex] = Mathf.Clamp(m_levelDelta[vertex], -8f, 8f);
                m_modifiedHeight[vertex] = true;
                m_hmap.SetHeight(x, z, height + m_levelDelta[vertex]);
                edited++;
            }
        if (edited > 0) m_hmap.m_collisionDirty = true;
    }

    private void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        float scale = m_hmap.m_scale;
        int row = m_width + 1;
        Vector3 local = worldPos - transform.position;
        int cx = Mathf.RoundToInt(local.x / scale) + m_width / 2;
        int cz = Mathf.RoundToInt(local.z / scale) + m_width / 2;
        int reach = Mathf.CeilToInt(radius / scale);
        int edited = 0;
        for (int z = cz - reach; z <= cz + reach; z++)
            for (int x = cx - reach; x <= cx + reach; x++)
            {
                float distance = MathF.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz)) * scale;
                if (x < 0 || z < 0 || x >= row || z >= row || !square && distance > radius) continue;
                float height = m_hmap.GetHeight(x, z);
                float step = square ? delta : delta * MathF.Pow(1f - Mathf.Clamp01(distance / radius), power);
                float raised = local.y + step;
                if (delta >= 0f ? raised <= height : raised >= height) continue;
                int vertex = z * row + x;
                float before = m_levelDelta[vertex];
                m_levelDelta[vertex] += raised - height;
                m_levelDelta[vertex] = Mathf.Clamp(m_levelDelta[vertex], -8f, 8f);
                m_modifiedHeight[vertex] = true;
                float after = height + m_levelDelta[vertex] - before;
                m_hmap.SetHeight(x, z, after);
                if (after != height) edited++;
            }
        if (edited > 0) m_hmap.m_collisionDirty = true;
    }

    private void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        int cx = Mathf.RoundToInt((worldPos.x - transform.position.x) / m_hmap.m_scale) + m_width / 2;
        int cz = Mathf.RoundToInt((worldPos.z - transform.position.z) / m_hmap.m_scale) + m_width / 2;
        float target = MeanHeight(cx, cz, Mathf.CeilToInt(radius / m_hmap.m_scale));
        float scale = m_hmap.m_scale;
        int row = m_width + 1;
        int reach = Mathf.CeilToInt(radius / scale);
        int edited = 0;
        for (int z = cz - reach; z <= cz + reach; z++)
            for (int x = cx - reach; x <= cx + reach; x++)
            {
                float distance = MathF.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz)) * scale;
                if (x < 0 || z < 0 || x >= row || z >= row || !square && distance > radius) continue;
                int vertex = z * row + x;
                float height = m_hmap.GetHeight(x, z);
                float blend = Mathf.Clamp01((square ? 1f : 1f - distance / radius) * power);
                float before = m_smoothDelta[vertex];
                float change = Mathf.Lerp(height, target, blend) - height;
                m_smoothDelta[vertex] = Mathf.Clamp(before + change, -1f, 1f);
                m_modifiedHeight[vertex] = true;
                m_hmap.SetHeight(x, z, height + m_smoothDelta[vertex] - before);
                edited++;
            }
        if (edited > 0) m_hmap.m_collisionDirty = true;
    }

    /// <summary>The mean height of the vertices within reach of a vertex.</summary>
    private float MeanHeight(int cx, int cz, int reach)
    {
        float sum = 0f;
        int count = 0;
        for (int z = Math.Max(0, cz - reach); z <= Math.Min(m_width, cz + reach); z++)
            for (int x = Math.Max(0, cx - reach); x <= Math.Min(m_width, cx + reach); x++, count++)
                sum += m_hmap.GetHeight(x, z);
        return count > 0 ? sum / count : 0f;
    }
}

public partial class TerrainOp
{
    /// <summary>A placed op edits the terrain of every heightmap it lies on.</summary>
    private void Awake()
    {
        foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray())
            if (map.GetComponent<TerrainComp>() is { } comp && comp && map.IsPointInside(transform.position))
                comp.DoOperation(transform.position, m_settings);
    }
}
