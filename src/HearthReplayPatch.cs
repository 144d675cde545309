/*
 * Teaches another mod's voxel terrain code a repair operation that refills one column up to a
 * target height, by rewriting two of its zone methods with Harmony transpilers. Prepare resolves
 * that mod's types, methods and fields by reflection and packs them into a Members record stored
 * in Group.State. Only after that does it register the transpilers, because the injected IL reads
 * that state. A repair is an ordinary carve record with Type 200 whose Sequence carries a tag in
 * its high 32 bits and a float height offset in its low 32 bits. Decode turns such a record into a
 * Fill span, which RepairBounds and RepairDensity use, and ApplyOwn replays records with a static
 * flag set so Decode takes the height from the record's point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;
namespace CrossModCompat;

internal static class HearthReplayPatch
{
  /// <summary>
  /// Type byte that marks a repair record; both injected type checks compare the record's Type
  /// field with this value.
  /// </summary>
  private const byte RepairType = 200;
  /// <summary>
  /// Required high half of a repair record's Sequence; a type-200 record with any other high half
  /// makes both RepairBounds and RepairDensity return false.
  /// </summary>
  private const long RepairTag = 0x444E4301L;

  /// <summary>
  /// Delegates and field accessors bound in Prepare; their object parameters are zone instances or
  /// boxed carve records of the other mod.
  /// </summary>
  internal sealed class Members
  {
    internal required Func<Heightmap, object> GetZone { get; init; }
    internal required Func<TerrainComp, long, bool> Sync { get; init; }
    internal required Func<Vector3, long> ZoneKey { get; init; }
    internal required Func<int> NewId { get; init; }
    internal required Action<object> EnsureDensity { get; init; }
    internal required Action<object> Rush { get; init; }
    internal required ReadCall Read { get; init; }
    internal required Func<object, byte[]> Serialize { get; init; }
    /// <summary>
    /// Builds a boxed carve record from point, floor height and sequence through the IL emitted in
    /// Prepare.
    /// </summary>
    internal required Func<Vector3, float, long, object> Encode { get; init; }
    internal required Func<object, Vector3> PointOf { get; init; }
    internal required Action<object, int> SetId { get; init; }
    internal required Func<object, object, bool> ApplyOp { get; init; }
    internal required Action<Heightmap, object> DirtyNeighbors { get; init; }
    internal required FieldRef<object, float[]> Density { get; init; }
    internal required FieldRef<object, Vector3> Origin { get; init; }
    internal required FieldRef<object, float> Spacing { get; init; }
    internal required FieldRef<object, int> Nx { get; init; }
    internal required FieldRef<object, int> Ny { get; init; }
    internal required FieldRef<object, int> Nz { get; init; }
    internal required FieldRef<object, int> OwnedX { get; init; }
    internal required FieldRef<object, int> OwnedZ { get; init; }
    internal required Func<object, int, int, float> HeightAt { get; init; }
    /// <summary>
    /// These stay FieldInfo rather than accessors because the transpilers emit ldfld instructions
    /// on them.
    /// </summary>
    internal required FieldInfo OpSequence { get; init; }
    internal required FieldInfo OpType { get; init; }
    internal required FieldInfo OpPoint { get; init; }
    internal required FieldInfo FloorHeight { get; init; }
    internal required FieldRef<ConfigEntry<int>> Cap { get; init; }
    internal required int DataKey { get; init; }
  }


  /// <summary>
  /// Copies a zone's grid geometry once at construction; only Density reads the live array each
  /// time.
  /// </summary>
  internal readonly struct VoxelGrid
  {
    private readonly Members m;
    internal readonly object Zone;
    internal readonly Vector3 Origin;
    internal readonly float Spacing;
    internal readonly int NX;
    internal readonly int NY;
    internal readonly int NZ;
    internal readonly int OwnedX;
    internal readonly int OwnedZ;

    internal VoxelGrid(Members m, object zone)
    {
      Zone = zone;
      Origin = m.Origin(zone);
      Spacing = m.Spacing(zone);
      NX = m.Nx(zone);
      NY = m.Ny(zone);
      NZ = m.Nz(zone);
      OwnedX = m.OwnedX(zone);
      OwnedZ = m.OwnedZ(zone);
      this.m = m;
    }

    /// <summary>
    /// May be null while the zone has no density array; RepairDensity then samples from the surface
    /// height instead.
    /// </summary>
    internal float[] Density => m.Density(Zone);
    internal float[] Materialize()
    {
      m.EnsureDensity(Zone);
      return m.Density(Zone);
    }
    /// <summary>
    /// x varies fastest, then z, then y; with NX = NZ = 34, (1, 2, 3) maps to (2*34+3)*34+1 = 2415.
    /// </summary>
    internal int Index(int x, int y, int z) => (y * NZ + z) * NX + x;
    /// <summary>
    /// Owned columns run from 1 to OwnedX and from 1 to OwnedZ inclusive, so column 0 is never
    /// owned.
    /// </summary>
    internal bool Owns(int x, int z) => x >= 1 && x <= OwnedX && z >= 1 && z <= OwnedZ;
    internal float Surface(int x, int z) => m.HeightAt(Zone, x, z);
    /// <summary>
    /// Picks the nearest column; with Origin.x 10, Spacing 2 and point.x 15.2 the ratio 2.6 rounds
    /// to 3. The result can fall outside the grid, which Decode checks.
    /// </summary>
    internal void Column(Vector3 point, out int x, out int z)
    {
      x = Mathf.RoundToInt((point.x - Origin.x) / Spacing);
      z = Mathf.RoundToInt((point.z - Origin.z) / Spacing);
    }
  }

  /// <summary>
  /// Inclusive vertical index span First..Last that a repair writes in one column, with Target the
  /// world height where the refilled surface should sit.
  /// </summary>
  private struct Fill
  {
    internal int X;
    internal int Z;
    internal int First;
    internal int Last;
    internal float Target;
  }

  internal static readonly PatchGroup<Members> Group = new("Terrain.HearthBelow.Replay", "saved terrain repairs replay as the original pickaxe cuts");
  /// <summary>
  /// Set only inside ApplyOwn; Decode reads it to choose between the record's stored height and a
  /// height recomputed from the current surface.
  /// </summary>
  private static bool applying;

  internal delegate int ReadCall(byte[] bytes, out IList ops);

  internal static void Prepare(Assembly hearth)
  {
    if (Group.Installed) return;
    if (Group.Absent(hearth, "HearthBelow")) return;
    Guard.Build(hearth, ExpectedBuilds.HearthBelow);
    Guard.Build(typeof(TerrainComp).Assembly, ExpectedBuilds.ValheimAllRoles);
    Type world = Guard.Type(hearth, "HearthBelow.VoxelMagic.VoxelWorld");
    Type zone = Guard.Type(hearth, "HearthBelow.VoxelMagic.VoxelZone");
    Type op = Guard.Type(hearth, "HearthBelow.VoxelMagic.CarveOp");
    Type data = Guard.Type(hearth, "HearthBelow.VoxelMagic.CarveData");
    Type plugin = Guard.Type(hearth, "HearthBelow.HearthBelowPlugin");
    Type opList = typeof(List<>).MakeGenericType(op);
    // The emitted encoder, the injected ldarga/ldfld reads and the boxed getter and setter all
    // treat the record as a struct, so a reference-type record stops setup here.
    if (!op.IsValueType) throw new NotSupportedException("HearthBelow CarveOp is no longer a value type.");

    Func<Heightmap, object> getZone = ModAccess.Call<Func<Heightmap, object>>(
        Guard.Method(world, "GetZone", zone, [typeof(Heightmap)]));
    Func<TerrainComp, long, bool> sync = ModAccess.Call<Func<TerrainComp, long, bool>>(
        Guard.Method(world, "TryApplyData", typeof(bool), [typeof(TerrainComp), typeof(long)]));
    Func<Vector3, long> zoneKey = ModAccess.Call<Func<Vector3, long>>(
        Guard.Method(world, "ZoneKey", typeof(long), [typeof(Vector3)]));
    Func<int> newId = ModAccess.Call<Func<int>>(Guard.Method(world, "NewOpId", typeof(int)));
    MethodInfo dirtyNeighbors = Guard.Method(world, "DirtyNeighborsForOp", typeof(void), [typeof(Heightmap), op]);
    Type refInt = typeof(int).MakeByRefType();
    MethodInfo bounds = Guard.Method(zone, "ComputeOpBounds", typeof(bool),
        [op, typeof(int), typeof(int), typeof(int), typeof(int), typeof(bool), refInt, refInt, refInt, refInt, refInt, refInt]);
    MethodInfo density = Guard.Method(zone, "ApplyOpDensity", typeof(bool),
        [op, typeof(int), typeof(int), typeof(int), typeof(int), typeof(bool)]);
    Action<object> ensureDensity = ModAccess.Call<Action<object>>(Guard.Method(zone, "EnsureDensity", typeof(void)));
    Func<object, int, int, float> heightAt = ModAccess.Call<Func<object, int, int, float>>(
        Guard.Method(zone, "H", typeof(float), [typeof(int), typeof(int)]));
    MethodInfo applyOp = Guard.Method(zone, "ApplyOp", typeof(bool), [op]);
    Action<object> rush = ModAccess.Call<Action<object>>(Guard.Method(zone, "Rush", typeof(void)));
    ReadCall read = ModAccess.Call<ReadCall>(Guard.Method(data, "Read", Guard.Type(hearth, "HearthBelow.VoxelMagic.CarveDataState"),
        [typeof(byte[]), opList.MakeByRefType()]));
    Func<object, byte[]> serialize = ModAccess.Call<Func<object, byte[]>>(
        Guard.Method(data, "Serialize", typeof(byte[]), [opList]));
    // Invoke reads the static key once, so later changes to that field are not seen.
    int dataKey = StaticFieldRefAccess<int>(Guard.Field(data, "ZdoKey", typeof(int))).Invoke();
    FieldRef<ConfigEntry<int>> cap = StaticFieldRefAccess<ConfigEntry<int>>(Guard.Field(plugin, "MaxOpsPerZone", typeof(ConfigEntry<int>)));
    FieldRef<object, float[]> densityRef = Ref<float[]>(zone, "Density");
    FieldRef<object, Vector3> originRef = Ref<Vector3>(zone, "Origin");
    FieldRef<object, int> nx = Ref<int>(zone, "NX");
    FieldRef<object, int> ny = Ref<int>(zone, "NY");
    FieldRef<object, int> nz = Ref<int>(zone, "NZ");
    FieldRef<object, float> spacing = Ref<float>(zone, "HorizontalSpacing");
    FieldRef<object, int> ownedX = Ref<int>(zone, "_ownedMaximumX");
    FieldRef<object, int> ownedZ = Ref<int>(zone, "_ownedMaximumZ");
    FieldInfo opIdField = Guard.Field(op, "Id", typeof(int));
    FieldInfo opRadius = Guard.Field(op, "Radius", typeof(float));
    FieldInfo opSequence = Guard.Field(op, "Sequence", typeof(long));
    FieldInfo opType = Guard.Field(op, "Type", typeof(byte));
    FieldInfo opPoint = Guard.Field(op, "Point", typeof(Vector3));
    FieldInfo floorHeight = Guard.Field(op, "FloorHeight", typeof(float));
    // Emits (Vector3 point, float floor, long sequence) to boxed record: it zero-initializes a
    // local record, stores Type 200, the point, a 0.5 radius, the floor height and the sequence,
    // then boxes it. Id keeps its default until SetId writes it.
    Func<Vector3, float, long, object> encode = ModAccess.Emit<Func<Vector3, float, long, object>>("CMC_HearthEncode", il =>
    {
      LocalBuilder record = il.DeclareLocal(op);
      il.Emit(OpCodes.Ldloca_S, record);
      il.Emit(OpCodes.Initobj, op);
      // Each write loads the local's address, pushes one value, then stores it into the field.
      void write(FieldInfo field, Action value)
      {
        il.Emit(OpCodes.Ldloca_S, record);
        value();
        il.Emit(OpCodes.Stfld, field);
      }
      write(opType, () => il.Emit(OpCodes.Ldc_I4, (int)RepairType));
      write(opPoint, () => il.Emit(OpCodes.Ldarg_0));
      write(opRadius, () => il.Emit(OpCodes.Ldc_R4, 0.5f));
      write(floorHeight, () => il.Emit(OpCodes.Ldarg_1));
      write(opSequence, () => il.Emit(OpCodes.Ldarg_2));
      il.Emit(OpCodes.Ldloc, record);
      il.Emit(OpCodes.Box, op);
      il.Emit(OpCodes.Ret);
    });
    Func<object, object, bool> apply = ModAccess.Call<Func<object, object, bool>>(applyOp);
    Action<Heightmap, object> dirty = ModAccess.Call<Action<Heightmap, object>>(dirtyNeighbors);
    // The state is assigned before the transpilers are registered because the rewrites read
    // Group.State while they run.
    Group.State = new Members
    {
      GetZone = getZone, Sync = sync, ZoneKey = zoneKey, NewId = newId, EnsureDensity = ensureDensity,
      HeightAt = heightAt, Rush = rush, Read = read, Serialize = serialize, Cap = cap, DataKey = dataKey,
      Density = densityRef, Origin = originRef, Nx = nx, Ny = ny, Nz = nz, Spacing = spacing, OwnedX = ownedX, OwnedZ = ownedZ,
      OpSequence = opSequence, OpType = opType, OpPoint = opPoint, FloorHeight = floorHeight, Encode = encode,
      PointOf = ModAccess.BoxedGetter<Vector3>(opPoint),
      SetId = ModAccess.BoxedSetter<int>(opIdField),
      ApplyOp = apply, DirtyNeighbors = dirty,
    };
    Group.Transpiler(bounds, RewriteBounds);
    Group.Transpiler(density, RewriteDensity);
  }

  internal static FieldRef<object, T> Ref<T>(Type type, string name) => FieldRefAccess<object, T>(Guard.Field(type, name, typeof(T)));
  internal static void Verify() => Group.Confirm("saved terrain repairs fill their pickaxe cuts.");

  /// <summary>
  /// The original bounds code runs to completion, and then, for repair records only, the Y bounds
  /// are replaced. Every ret becomes a branch to a shared tail with the bool result still on the
  /// stack. The tail returns that result unless the record type is 200. For a repair it pops the
  /// result and returns RepairBounds(this, sequence, point, floor, *minX, *maxX, *minZ, *maxZ, ref
  /// minY, ref maxY).
  /// </summary>
  private static IEnumerable<CodeInstruction> RewriteBounds(IEnumerable<CodeInstruction> instructions,
      MethodBase __originalMethod, ILGenerator generator) => Transpile(instructions, __originalMethod, code =>
  {
    Members m = Group.State;
    // A ret inside a protected region cannot be turned into a plain br, so any exception block, a
    // missing ret or different parameter names leave the method unpatched.
    if (!Parameters(__originalMethod, "operation", "minimumColumnX", "maximumColumnX", "minimumColumnZ",
        "maximumColumnZ", "ownedOnly", "minX", "minY", "minZ", "maxX", "maxY", "maxZ")
        || !code.Exists(i => i.opcode == OpCodes.Ret) || code.Exists(i => i.blocks.Count > 0)) return false;
    Label normal = generator.DefineLabel();
    Label repaired = generator.DefineLabel();
    foreach (CodeInstruction exit in code.Where(i => i.opcode == OpCodes.Ret)) { exit.opcode = OpCodes.Br; exit.operand = normal; }
    List<CodeInstruction> branch = IsRepair(m, OpCodes.Beq, repaired);
    branch[0].labels.Add(normal);
    code.AddRange(branch);
    code.Add(new CodeInstruction(OpCodes.Ret));
    code.Add(new CodeInstruction(OpCodes.Pop) { labels = { repaired } });
    code.AddRange(RepairRecord(m));
    // Argument 0 is the instance, so 7, 10, 9 and 12 are the by-ref minX, maxX, minZ and maxZ;
    // ldind.i4 passes their current values in RepairBounds' order.
    foreach (int index in new[] { 7, 10, 9, 12 })
      code.AddRange([Argument(index), new CodeInstruction(OpCodes.Ldind_I4)]);
    // Arguments 8 and 11 are minY and maxY, passed by reference so RepairBounds can overwrite
    // them.
    code.AddRange([Argument(8), Argument(11), new CodeInstruction(OpCodes.Call, repairBounds), new CodeInstruction(OpCodes.Ret)]);
    return true;
  });

  /// <summary>
  /// Puts a prologue before the original body. A non-repair record branches to the original first
  /// instruction. A repair record calls RepairDensity with the instance, the record's sequence,
  /// point and floor, and arguments 2 to 6 (the four column limits and dryRun), then returns its
  /// result, so the original density code never runs for it.
  /// </summary>
  private static IEnumerable<CodeInstruction> RewriteDensity(IEnumerable<CodeInstruction> instructions,
      MethodBase __originalMethod, ILGenerator generator) => Transpile(instructions, __originalMethod, code =>
  {
    Members m = Group.State;
    if (code.Count == 0 || !Parameters(__originalMethod, "operation", "minimumColumnX", "maximumColumnX",
        "minimumColumnZ", "maximumColumnZ", "dryRun")) return false;
    Label normal = generator.DefineLabel();
    code[0].labels.Add(normal);
    code.InsertRange(0, IsRepair(m, OpCodes.Bne_Un, normal).Concat(RepairRecord(m))
        .Concat(Enumerable.Range(2, 5).Select(Argument)).Append(new(OpCodes.Call, repairDensity)).Append(new(OpCodes.Ret)));
    return true;
  });

  private static bool Parameters(MethodBase method, params string[] names) =>
    method.GetParameters().Select(p => p.Name).SequenceEqual(names);
  /// <summary>
  /// Loads argument 1 (the record) by address, reads its Type and compares it with 200; beq jumps
  /// on a repair and bne.un jumps on anything else.
  /// </summary>
  private static List<CodeInstruction> IsRepair(Members m, OpCode branch, Label target) =>
    new(4) { new(OpCodes.Ldarga_S, (byte)1), new(OpCodes.Ldfld, m.OpType), new(OpCodes.Ldc_I4, (int)RepairType), new(branch, target) };
  /// <summary>
  /// Pushes the instance, then the sequence, point and floor read from the record argument,
  /// matching the first four parameters of RepairBounds and RepairDensity.
  /// </summary>
  private static IEnumerable<CodeInstruction> RepairRecord(Members m) =>
    new CodeInstruction[] { new(OpCodes.Ldarg_0) }.Concat(
      new[] { m.OpSequence, m.OpPoint, m.FloorHeight }.SelectMany(field =>
        new[] { new CodeInstruction(OpCodes.Ldarga_S, (byte)1), new CodeInstruction(OpCodes.Ldfld, field) }));

  private static CodeInstruction Argument(int index) => new(OpCodes.Ldarg_S, (byte)index);

  private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions,
      MethodBase method, Func<List<CodeInstruction>, bool> edit) => Group.Transpile(
      method, instructions, "terrain IL changed on " + method.Name, edit);

  /// <summary>
  /// Applies each record and dirties its neighbors with the applying flag set, so repair records
  /// refill to their stored point height; the finally block clears the flag even if a call throws.
  /// </summary>
  internal static void ApplyOwn(Members m, VoxelGrid grid, Heightmap map, List<object> ops)
  {
    applying = true;
    try
    {
      foreach (object record in ops) { m.ApplyOp(grid.Zone, record); m.DirtyNeighbors(map, record); }
    }
    finally { applying = false; }
  }

  /// <summary>
  /// The low half is the float's raw bits. Any offset below zero has its sign bit set, so the uint
  /// cast keeps the negative int from sign-extending over the tag.
  /// </summary>
  internal static long Tagged(float offset) => RepairTag << 32 | (uint)new Bits { Value = offset }.Raw;

  private static bool Decode(VoxelGrid grid, long sequence, Vector3 point, float floor, out Fill fill)
  {
    fill = default;
    // The shift keeps the high half; the (int) cast below keeps the low half.
    if (sequence >> 32 != RepairTag) return false;
    float offset = new Bits { Raw = (int)sequence }.Value;
    // The offset must be finite and at most zero, so a recomputed target never rises above the
    // current surface.
    if (float.IsNaN(offset) || float.IsInfinity(offset) || offset > 0f || float.IsNaN(floor) || float.IsInfinity(floor)) return false;
    grid.Column(point, out int x, out int z);
    if (x < 0 || x >= grid.NX || z < 0 || z >= grid.NZ) return false;
    // Outside ApplyOwn, a surface of 12.0 with offset -0.5 gives a target of 11.5.
    float target = applying ? point.y : grid.Surface(x, z) + offset;
    // Written as a negated comparison so that a NaN target is rejected too.
    if (!(target > floor)) return false;
    float bottom = grid.Origin.y;
    // Y indices count world units above Origin.y. With bottom 0, floor 3.2, target 7.6 and NY 32:
    // First = max(2, 4) = 4 and Last = min(31, 7+1) = 8, one index above the target's cell.
    fill = new Fill
    {
      X = x,
      Z = z,
      Target = target,
      First = Math.Max(2, Mathf.CeilToInt(floor - bottom)),
      Last = Math.Min(grid.NY - 1, Mathf.FloorToInt(target - bottom) + 1),
    };
    return true;
  }

  /// <summary>
  /// The injected call instructions target these two methods.
  /// </summary>
  private static readonly MethodInfo repairBounds = AccessTools.DeclaredMethod(typeof(HearthReplayPatch), nameof(RepairBounds));
  private static readonly MethodInfo repairDensity = AccessTools.DeclaredMethod(typeof(HearthReplayPatch), nameof(RepairDensity));
  private static bool RepairBounds(object zone, long sequence, Vector3 point, float floor,
      int minX, int maxX, int minZ, int maxZ, ref int minY, ref int maxY)
  {
    // X and Z bounds come from the original code and only the Y range is replaced. A failed decode
    // returns false without touching minY or maxY.
    var grid = new VoxelGrid(Group.State, zone);
    if (!Decode(grid, sequence, point, floor, out Fill fill)) return false;
    minY = fill.First;
    maxY = fill.Last;
    return minX <= maxX && minZ <= maxZ && minY <= maxY;
  }

  // Write values that already contain the surrounding terrain: the repair contributes no density
  // of its own, so its distance to any later cut is the ordinary distance to that cut.
  private static bool RepairDensity(object zone, long sequence, Vector3 point, float floor,
      int minimumColumnX, int maximumColumnX, int minimumColumnZ, int maximumColumnZ, bool dryRun)
  {
    // Raises density in one column so that the surface reaches the target. Samples that are
    // already higher are left alone.
    Members m = Group.State;
    var grid = new VoxelGrid(m, zone);
    if (!Decode(grid, sequence, point, floor, out Fill fill)) return false;
    int x = fill.X, z = fill.Z;
    // The column must lie inside both the owned range and the requested column limits, and the
    // span must not be empty.
    if (x < Math.Max(1, minimumColumnX) || x > Math.Min(grid.OwnedX, maximumColumnX)
        || z < Math.Max(1, minimumColumnZ) || z > Math.Min(grid.OwnedZ, maximumColumnZ)
        || fill.First > fill.Last) return false;
    float[] values = grid.Density;
    float bottom = grid.Origin.y;
    float target = fill.Target;
    float surface = grid.Surface(x, z);
    // Without an array, each sample is synthesized from the surface height: positive below the
    // surface, clamped to ±8 like the written values.
    float Sample(int y) => values != null ? values[grid.Index(x, y, z)] : Mathf.Clamp(surface - (bottom + y), -8f, 8f);
    // Index of the cell that contains the target height.
    int mine = Mathf.FloorToInt(target - bottom);
    bool changed = false;
    for (int y = fill.First; y <= fill.Last; y++)
    {
      // Signed distance below the target, clamped to ±8.
      float value = Mathf.Clamp(target - bottom - y, -8f, 8f);
      // When the target lies in the cell just below First, that cell's sample is solid and is not
      // written. The first written value is then chosen so that linear interpolation between the
      // two crosses zero at the target: Sample 0.5 and fraction 0.25 give -1.5, which crosses zero
      // at 0.5/(0.5+1.5) = 0.25.
      if (y == fill.First && mine == fill.First - 1 && Sample(mine) > 0f)
      {
        float fraction = target - bottom - mine;
        value = Sample(mine) * (fraction - 1f) / fraction;
      }
      if (value <= Sample(y)) continue; // keep what earlier surviving cuts carved
      changed = true;
      // A dry run reports the first value that would rise, without writing anything.
      if (dryRun) return true;
      // The zone's density array is allocated only once a value actually has to be written.
      values ??= grid.Materialize();
      values[grid.Index(x, y, z)] = value;
    }
    return changed;
  }

  /// <summary>
  /// Overlays a float and an int at the same offset to read and write the raw float bits without
  /// numeric conversion.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  private struct Bits { [FieldOffset(0)] public float Value; [FieldOffset(0)] public int Raw; }
}
