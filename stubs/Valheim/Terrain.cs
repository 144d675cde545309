// Stand-in for the game's main assembly: terrain. A heightmap is a grid of (width + 1)^2 vertex
// heights; a TerrainComp keeps the player's edits to one heightmap (level and smooth deltas and
// which vertices were modified) and applies them to it; TerrainOp carries an edit's settings.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new();
    public int m_width = 32;
    public float m_scale = 1f;
    public float[] m_heights;
    public bool m_collisionDirty;

    private void Awake()
    {
        s_heightmaps.Add(this);
        m_heights = new float[(m_width + 1) * (m_width + 1)];
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];
    public void SetHeight(int x, int y, float h) => m_heights[y * (m_width + 1) + x] = h;

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }

    /// <summary>
    /// In this stub a rebuild only clears m_collisionDirty and builds no collider.
    /// ClutterSystem.IsHeightmapReady reads that flag, so one call here is enough for the map to
    /// count as ready.
    /// </summary>
    public void RebuildCollisionMesh() => m_collisionDirty = false;
}

public partial class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;
    private ZNetView m_nview;
    private int m_width;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;
    public bool[] m_modifiedHeight;

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_nview = GetComponent<ZNetView>();
        m_width = m_hmap != null ? m_hmap.m_width : 32;
        int count = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedHeight = new bool[count];
    }

    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
}

public partial class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new();

    [Serializable]
    public partial class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
    }
}

public partial class TerrainModifier : MonoBehaviour
{
    public bool m_useTerrainCompiler;
    public bool m_playerModifiction;
    public bool m_level;
    public bool m_smooth;
}

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_distance = 40f;
    /// <summary>True once every heightmap within grass distance of the camera has its collision mesh.</summary>
    public bool IsHeightmapReady()
    {
        foreach (Heightmap map in Heightmap.GetAllHeightmaps())
            if (map.m_collisionDirty && map.IsPointInside(GameCamera.m_position, m_distance)) return false;
        return true;
    }
}

public static class GameCamera
{
    public static Vector3 m_position;
    public static bool m_freeFly;
    public static bool InFreeFly() => m_freeFly;
}
