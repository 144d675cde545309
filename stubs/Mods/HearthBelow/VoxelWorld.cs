// Stand-in for HearthBelow (Azumatt.HearthBelow): its voxel ground below the heightmap. Each
// heightmap has a zone, a grid of density values (solid above zero, air at or below) one cell per
// heightmap unit, whose columns 1 to width + 1 are the heightmap's vertices; layers 0 and 1 are
// bedrock. Carve ops (digs, flattens, raises, smooths) are saved in order in the terrain's ZDO and
// replayed on a zone that has not applied them yet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HearthBelow.VoxelMagic
{
    public enum VoxelOpType { Dig = 1, Flatten = 3, Smooth = 4, Raise = 5 }

    public enum CarveDataState { Empty, Loaded, Corrupt }

    public struct CarveOp
    {
        public int Id;
        public byte Type;
        public byte Shape;
        public Vector3 Point;
        public float Radius;
        public float Depth;
        /// <summary>The bottom of a dig.</summary>
        public float FloorHeight;
        public long Sequence;
    }

    public static class CarveData
    {
        public static readonly int ZdoKey = "HearthBelow_CarveOps".GetStableHashCode();
        private const int Version = 1;

        public static byte[] Serialize(List<CarveOp> ops)
        {
            ZPackage package = new();
            package.Write(Version);
            package.Write(ops.Count);
            foreach (CarveOp op in ops)
            {
                package.Write(op.Id);
                package.Write(op.Type << 8 | op.Shape);
                package.Write(op.Point);
                package.Write(op.Radius);
                package.Write(op.Depth);
                package.Write(op.FloorHeight);
                package.Write(op.Sequence);
            }
            return package.GetArray();
        }

        public static CarveDataState Read(byte[] bytes, out List<CarveOp> ops)
        {
            ops = new List<CarveOp>();
            if (bytes == null || bytes.Length == 0) return CarveDataState.Empty;
            try
            {
                ZPackage package = new(bytes);
                if (package.ReadInt() != Version) return CarveDataState.Corrupt;
                for (int count = package.ReadInt(); count > 0; count--)
                {
                    int id = package.ReadInt(), kind = package.ReadInt();
                    ops.Add(new CarveOp
                    {
                        Id = id, Type = (byte)(kind >> 8), Shape = (byte)kind, Point = package.ReadVector3(), Radius = package.ReadSingle(),
                        Depth = package.ReadSingle(), FloorHeight = package.ReadSingle(), Sequence = package.ReadLong(),
                    });
                }
                return CarveDataState.Loaded;
            }
            catch (EndOfStreamException)
            {
                ops.Clear();
                return CarveDataState.Corrupt;
            }
        }
    }

    public static class VoxelWorld
    {
        private static readonly Dictionary<long, VoxelZone> zones = new();
        private static int lastOpId;
        private static long lastSequence;

        public static long ZoneKey(Vector3 point) => (long)Mathf.FloorToInt(point.x / 64f + 0.5f) << 32 | (uint)Mathf.FloorToInt(point.z / 64f + 0.5f);

        /// <summary>The zone of a heightmap; a heightmap loaded anew gets a fresh zone.</summary>
        public static VoxelZone GetZone(Heightmap heightmap)
        {
            long key = ZoneKey(heightmap.transform.position);
            if (!zones.TryGetValue(key, out VoxelZone zone) || zone.Map != heightmap) zones[key] = zone = new VoxelZone(heightmap, key);
            return zone;
        }

        public static int NewOpId() => ++lastOpId;

        public static byte ShapeOf(bool square) => square ? (byte)1 : (byte)0;

        public static CarveOp NewOp(VoxelOpType type, byte shape, Vector3 point, float radius) =>
            new() { Type = (byte)type, Shape = shape, Point = point, Radius = radius, Sequence = ++lastSequence };

        /// <summary>A raise moves at least a tenth and at most two units per op.</summary>
        public static float ClampRaiseDelta(float delta) => delta < 0f ? Mathf.Clamp(delta, -2f, -0.1f) : Mathf.Clamp(delta, 0.1f, 2f);

        /// <summary>Applies the saved ops this terrain's zone has not applied yet; false when its data can't be read.</summary>
        public static bool TryApplyData(TerrainComp comp, long key)
        {
            ZNetView view = comp.GetComponent<ZNetView>();
            Heightmap map = comp.GetComponent<Heightmap>();
            if (view == null || !view.IsValid() || map == null) return false;
            if (CarveData.Read(view.GetZDO().GetByteArray(CarveData.ZdoKey), out List<CarveOp> ops) == CarveDataState.Corrupt)
            {
                HearthBelowPlugin.Log?.LogWarning($"Carve data of zone {key} can't be read; its voxel ground is left as it is.");
                return false;
            }
            VoxelZone zone = zones.TryGetValue(key, out VoxelZone found) && found.Map == map ? found : GetZone(map);
            foreach (CarveOp op in ops.FindAll(saved => !zone.HasApplied(saved.Id)))
            {
                lastOpId = Math.Max(lastOpId, op.Id);
                zone.EnsureDensity();
                zone.ApplyOp(op);
            }
            zone.Rush();
            return true;
        }

        public static void DirtyNeighborsForOp(Heightmap heightmap, CarveOp op)
        {
            foreach (VoxelZone zone in zones.Values)
                if (zone.Map != heightmap && zone.Map && zone.Map.IsPointInside(op.Point, op.Radius + zone.HorizontalSpacing)) zone.MarkDirty(0, zone.NY - 1);
        }

        public static bool DigAt(Vector3 point, float radius, float depth)
        {
            CarveOp op = NewOp(VoxelOpType.Dig, ShapeOf(false), point, Mathf.Clamp(radius, 0.5f, 6f));
            op.Depth = depth;
            op.FloorHeight = point.y - depth;
            return Commit(op);
        }

        /// <summary>Flattens the voxel ground and levels the heightmaps there to the point's height.</summary>
        public static bool FlattenAt(Vector3 point, float radius, bool square)
        {
            bool done = Commit(NewOp(VoxelOpType.Flatten, ShapeOf(square), point, Mathf.Clamp(radius, 0.5f, 6f)));
            TerrainOp.Settings level = new() { m_level = true, m_levelRadius = radius, m_square = square, m_raise = false, m_smooth = false };
            foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray())
                if (map.IsPointInside(point, radius) && map.GetComponent<TerrainComp>() is { } comp && comp) comp.DoOperation(point, level);
            return done;
        }

        /// <summary>A zero delta flattens instead. The power shapes only the heightmap's raise, which the game makes.</summary>
        public static bool RaiseAt(Vector3 point, float radius, float delta, float power, bool square)
        {
            if (delta == 0f) return FlattenAt(point, radius, square);
            CarveOp op = NewOp(VoxelOpType.Raise, ShapeOf(square), point, Mathf.Clamp(radius, 0.5f, 6f));
            op.Depth = ClampRaiseDelta(delta);
            return Commit(op);
        }

        /// <summary>Moves the voxel ground towards the point's height; the power sets how far, a quarter per unit.</summary>
        public static bool SmoothAt(Vector3 point, float radius, float power)
        {
            CarveOp op = NewOp(VoxelOpType.Smooth, ShapeOf(false), point, Mathf.Clamp(radius, 0.5f, 6f));
            op.Depth = Mathf.Clamp01(power / 4f);
            return Commit(op);
        }

        /// <summary>Saves the op in the data of every owned terrain it touches and applies it to its zone.</summary>
        private static bool Commit(CarveOp op)
        {
            op.Id = NewOpId();
            bool changed = false;
            foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray())
            {
                if (!map.IsPointInside(op.Point, op.Radius) || map.GetComponent<TerrainComp>() is not { } comp || !comp) continue;
                ZNetView view = map.GetComponent<ZNetView>();
                if (view == null || !view.IsOwner() || !TryApplyData(comp, ZoneKey(map.transform.position))) continue;
                CarveData.Read(view.GetZDO().GetByteArray(CarveData.ZdoKey), out List<CarveOp> ops);
                if (ops.Count >= HearthBelowPlugin.MaxOpsPerZone.Value)
                {
                    HearthBelowPlugin.Log?.LogWarning("This zone holds as many carve ops as it may.");
                    continue;
                }
                ops.Add(op);
                view.GetZDO().Set(CarveData.ZdoKey, CarveData.Serialize(ops));
                VoxelZone zone = GetZone(map);
                zone.EnsureDensity();
                changed |= zone.ApplyOp(op);
                DirtyNeighborsForOp(map, op);
                zone.Rush();
            }
            return changed;
        }
    }

    public partial class VoxelZone
    {
        public float[] Density;
        public Vector3 Origin;
        public float HorizontalSpacing;
        public int NX;
        public int NY;
        public int NZ;
        private int _ownedMaximumX;
        private int _ownedMaximumZ;
        public readonly Heightmap Map;
        public readonly long Key;
        /// <summary>How many times the zone's mesh was rebuilt, and the layers the last rebuild covered.</summary>
        public int MeshBuilds;
        public (int Low, int High) LastBuilt;
        private readonly HashSet<int> applied = new();
        private int dirtyLow = int.MaxValue;
        private int dirtyHigh = -1;

        public VoxelZone(Heightmap map, long key)
        {
            Map = map;
            Key = key;
            HorizontalSpacing = map.m_scale;
            NX = NZ = map.m_width + 3;
            _ownedMaximumX = _ownedMaximumZ = map.m_width + 1;
            float low = map.m_heights.Min(), high = map.m_heights.Max();
            float half = (map.m_width / 2 + 1) * map.m_scale;
            Origin = map.transform.position + new Vector3(-half, Mathf.FloorToInt(low) - 16, -half);
            NY = Mathf.CeilToInt(high - low) + 48;
        }

        public bool HasApplied(int id) => applied.Contains(id);
        private int Index(int x, int y, int z) => (y * NZ + z) * NX + x;

        /// <summary>The world height of the heightmap's surface over a column.</summary>
        public float H(int x, int z) =>
            Map.transform.position.y + Map.GetHeight(Mathf.Clamp(x - 1, 0, Map.m_width), Mathf.Clamp(z - 1, 0, Map.m_width));

        private float Solid(int x, int y, int z) => Mathf.Clamp(H(x, z) - (Origin.y + y), -8f, 8f);

        /// <summary>Gives an untouched zone its density array, taken from the heightmap's surface.</summary>
        public void EnsureDensity()
        {
            if (Density != null) return;
            Density = new float[NX * NY * NZ];
            for (int y = 0; y < NY; y++)
                for (int z = 0; z < NZ; z++)
                    for (int x = 0; x < NX; x++) Density[Index(x, y, z)] = Solid(x, y, z);
        }

        public void MarkDirty(int low, int high)
        {
            dirtyLow = Math.Min(dirtyLow, low);
            dirtyHigh = Math.Max(dirtyHigh, high);
        }

        /// <summary>Rebuilds the mesh of the dirty layers now instead of on a later frame.</summary>
        public void Rush()
        {
            if (dirtyHigh < dirtyLow) return;
            MeshBuilds++;
            LastBuilt = (dirtyLow, dirtyHigh);
            dirtyLow = int.MaxValue;
            dirtyHigh = -1;
        }

        public bool ApplyOp(CarveOp operation)
        {
            applied.Add(operation.Id);
            if (!ComputeOpBounds(operation, 0, NX - 1, 0, NZ - 1, true, out int minX, out int minY, out int minZ, out int maxX, out int maxY, out int maxZ)
                || !ApplyOpDensity(operation, minX, maxX, minZ, maxZ, false)) return false;
            MarkDirty(minY, maxY);
            return true;
        }

        /// <summary>The cells an op may change, within the given columns (and the owned ones if asked).</summary>
        public bool ComputeOpBounds(CarveOp operation, int minimumColumnX, int maximumColumnX, int minimumColumnZ, int maximumColumnZ,
            bool ownedOnly, out int minX, out int minY, out int minZ, out int maxX, out int maxY, out int maxZ)
        {
            int x = Mathf.RoundToInt((operation.Point.x - Origin.x) / HorizontalSpacing);
            int z = Mathf.RoundToInt((operation.Point.z - Origin.z) / HorizontalSpacing);
            int reach = Mathf.CeilToInt(operation.Radius / HorizontalSpacing);
            minX = Math.Max(x - reach, ownedOnly ? Math.Max(1, minimumColumnX) : minimumColumnX);
            maxX = Math.Min(x + reach, ownedOnly ? Math.Min(_ownedMaximumX, maximumColumnX) : maximumColumnX);
            minZ = Math.Max(z - reach, ownedOnly ? Math.Max(1, minimumColumnZ) : minimumColumnZ);
            maxZ = Math.Min(z + reach, ownedOnly ? Math.Min(_ownedMaximumZ, maximumColumnZ) : maximumColumnZ);
            minY = operation.Type == (byte)VoxelOpType.Dig ? Math.Max(2, Mathf.FloorToInt(operation.FloorHeight - Origin.y)) : 2;
            maxY = NY - 1;
            return minX <= maxX && minZ <= maxZ && minY <= maxY;
        }

        /// <summary>Writes an op's density into the given columns; a dry run only tells whether it would change any.</summary>
        public bool ApplyOpDensity(CarveOp operation, int minimumColumnX, int maximumColumnX, int minimumColumnZ, int maximumColumnZ, bool dryRun)
        {
            bool changed = false;
            for (int z = minimumColumnZ; z <= maximumColumnZ; z++)
                for (int x = minimumColumnX; x <= maximumColumnX; x++)
                {
                    float dx = Math.Abs(Origin.x + x * HorizontalSpacing - operation.Point.x), dz = Math.Abs(Origin.z + z * HorizontalSpacing - operation.Point.z);
                    float distance = operation.Shape == 1 ? Math.Max(dx, dz) : MathF.Sqrt(dx * dx + dz * dz);
                    if (distance > operation.Radius) continue;
                    for (int y = 2; y < NY; y++)
                    {
                        float height = Origin.y + y;
                        float old = Density != null ? Density[Index(x, y, z)] : Solid(x, y, z);
                        float value = (VoxelOpType)operation.Type switch
                        {
                            VoxelOpType.Dig => Math.Min(old, Math.Max(distance - operation.Radius, operation.FloorHeight - height)),
                            VoxelOpType.Flatten => operation.Point.y - height,
                            VoxelOpType.Raise => Math.Max(old, operation.Point.y + operation.Depth - height),
                            VoxelOpType.Smooth => Mathf.Lerp(old, operation.Point.y - height, operation.Depth),
                            _ => old,
                        };
                        value = Mathf.Clamp(value, -8f, 8f);
                        if (value == old) continue;
                        if (dryRun) return true;
                        EnsureDensity();
                        Density[Index(x, y, z)] = value;
                        changed = true;
                    }
                }
            return changed;
        }
    }
}
