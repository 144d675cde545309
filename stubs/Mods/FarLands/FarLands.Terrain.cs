// Stand-in for FarLands (ru.ivest.farlands): its distant terrain and caches. TerrainCompData decodes
// a zone's saved terrain edits into the height change of each vertex; TileStore opens a tile cache
// kept under a folder and keyed to an identity; WorldIdentity names the world a cache belongs to;
// GpuGrass (its shared GPU grass code) decides whether grass ground comes from another mod's build.
// FarBuildings, whose cache is opened by a compiler-made closure, is in FarLands.Buildings.il.
using System;
using System.IO;
using UnityEngine;

namespace FarLands
{
    public sealed class ZoneEdit
    {
        public ZoneEdit(int x, int y, float[] heights)
        {
            X = x;
            Y = y;
            Heights = heights;
        }

        public int X { get; }
        public int Y { get; }
        public float[] Heights { get; }
    }

    public static class TerrainCompData
    {
        /// <summary>Decodes a vertex count, then a level and a smooth delta (floats) per vertex.</summary>
        public static ZoneEdit Parse(int x, int y, byte[] data)
        {
            int count = BitConverter.ToInt32(data, 0);
            float[] heights = new float[count];
            int offset = 4;
            for (int i = 0; i < count; i++)
            {
                float level = BitConverter.ToSingle(data, offset);
                float smooth = BitConverter.ToSingle(data, offset + 4);
                offset += 8;
                heights[i] = Delta(level, smooth);
            }
            return new ZoneEdit(x, y, heights);
        }

        /// <summary>A vertex's height change: its level delta plus its smooth delta.</summary>
        public static float Delta(float level, float smooth) => level + smooth;
    }

    public sealed class BuildingCell
    {
        public int Pieces;
    }

    public interface ITileCodec<T>
    {
        byte[] Encode(T tile);
    }

    public sealed class BuildingCodec : ITileCodec<BuildingCell>
    {
        public static readonly BuildingCodec Instance = new();

        public byte[] Encode(BuildingCell tile) => BitConverter.GetBytes(tile.Pieces);
    }

    public sealed class TileStore<T>
    {
        internal TileStore(string folder, string identity, ITileCodec<T> codec)
        {
            Folder = folder;
            Identity = identity;
            Codec = codec;
        }

        public string Folder { get; }
        public string Identity { get; }
        public ITileCodec<T> Codec { get; }
    }

    public static class TileStore
    {
        /// <summary>Opens the named cache of one world (seed and uid) under path, keyed to identity.</summary>
        public static TileStore<T> Open<T>(string path, string identity, ITileCodec<T> codec, int seed, long uid, string name) =>
            new(Path.Combine(path, $"{seed}_{uid}", name), identity, codec);
    }

    public sealed class WorldSampler
    {
        public float Spacing = 64f;
    }

    public static class WorldIdentity
    {
        /// <summary>Names a world by its seed, the sampler's spacing and the far range.</summary>
        public static string Of(WorldSampler sampler, WorldGenerator generator, int seed, float range) =>
            FormattableString.Invariant($"{seed}|{sampler.Spacing:R}|{range:R}");
    }
}

namespace ValheimMods.Shared
{
    public static class GpuGrass
    {
        /// <summary>
        /// True when no game heightmap lies within grass distance of the camera: the ground there is
        /// another mod's build, so grass is placed on its colliders.
        /// </summary>
        public static bool ForeignBuild(ClutterSystem clutter)
        {
            foreach (Heightmap map in Heightmap.GetAllHeightmaps())
                if (map.IsPointInside(GameCamera.m_position, clutter.m_distance)) return false;
            return true;
        }
    }
}
