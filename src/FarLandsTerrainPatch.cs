/*
 * Clamps FarLands' decoded terrain height deltas to the bounds that the game's ApplyToHeightmap
 * clamp uses, widened when HeightmapUnlimited is loaded. Prepare resolves and shape-checks the
 * FarLands members and stores them in Group.State. It then registers three patches: an IL rewrite
 * of the terrain decoder that clamps each delta, a transpiler that suffixes the buildings tile
 * store identity, and a postfix that suffixes the world identity. ClampDelta and both identity
 * suffixes take their bounds from the same two getters, read at call time. Verify checks that the
 * game's own clamp still has the expected shape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using UnityEngine;
using EmitOpCodes = System.Reflection.Emit.OpCodes;
using VariableDefinition = Mono.Cecil.Cil.VariableDefinition;

namespace CrossModCompat;

internal static class FarLandsTerrainPatch
{
    internal static readonly PatchGroup<Members> Group = new("Terrain.FarLands");

    /// <summary>
    /// Verify finds this Clamp call inside ApplyToHeightmap, and GameLimitsWindow anchors its
    /// comparison on it.
    /// </summary>
    private static readonly MethodInfo clamp = Guard.Method(typeof(Mathf), "Clamp", typeof(float), typeof(float), typeof(float), typeof(float));
    private static readonly MethodInfo apply = Guard.Method(typeof(TerrainComp), "ApplyToHeightmap", typeof(void), typeof(Texture2D), typeof(List<float>), typeof(float[]), typeof(float[]), typeof(Heightmap));
    /// <summary>
    /// The rewritten IL calls these helpers directly. ReadBounds runs at decoder entry, ClampDelta
    /// at the delta store, and CacheIdentity inside the buildings lambda.
    /// </summary>
    private static readonly MethodInfo readBounds = AccessTools.DeclaredMethod(typeof(FarLandsTerrainPatch), nameof(ReadBounds));
    private static readonly MethodInfo clampDelta = AccessTools.DeclaredMethod(typeof(FarLandsTerrainPatch), nameof(ClampDelta));
    private static readonly MethodInfo cacheIdentity = AccessTools.DeclaredMethod(typeof(FarLandsTerrainPatch), nameof(CacheIdentity));

    /// <summary>
    /// MinGetter and MaxGetter are assigned null when HeightmapUnlimited is absent, and Bound reads
    /// that as a literal 8f in the game's clamp.
    /// </summary>
    internal sealed class Members
    {
        internal required MethodInfo Sum { get; init; }
        internal required MethodInfo OpenBuildings { get; init; }
        internal required Func<float> MinDistance { get; init; }
        internal required Func<float> MaxOffset { get; init; }
        internal required MethodInfo MinGetter { get; init; }
        internal required MethodInfo MaxGetter { get; init; }
        internal required FieldInfo Path { get; init; }
        internal required FieldInfo Identity { get; init; }
        internal required FieldInfo Codec { get; init; }
        internal required FieldInfo Seed { get; init; }
        internal required FieldInfo Uid { get; init; }
    }

    internal static void Prepare(Assembly? farlands, Assembly? unlimited)
    {
        // It returns early when already installed, when FarLands is missing, or on a server.
        if (Group.Installed) return;
        if (Group.Absent(farlands, "FarLands")) return;
        if (Group.OnServer()) return;
        Guard.Build(farlands!, ExpectedBuilds.FarLands);
        Guard.Build(typeof(TerrainComp).Assembly, ExpectedBuilds.ValheimClient);
        MethodInfo? minimum = null;
        MethodInfo? maximum = null;
        // Without HeightmapUnlimited both bounds stay at 8, so ReadBounds yields the window [-8,
        // 8].
        Func<float> minDistance = () => 8f;
        Func<float> maxOffset = () => 8f;
        if (unlimited is not null)
        {
            Guard.Build(unlimited, ExpectedBuilds.HeightmapUnlimited);
            Type mod = Guard.Type(unlimited, "Digitalroot.HeightmapUnlimitedJvL.Main");
            minimum = Guard.Method(mod, "MinAbs", typeof(float));
            maximum = Guard.Method(mod, "Max", typeof(float));
            // Bound as delegates so that ReadBounds and CacheIdentity call the getters on every
            // use rather than keeping one value.
            minDistance = AccessTools.MethodDelegate<Func<float>>(minimum);
            maxOffset = AccessTools.MethodDelegate<Func<float>>(maximum);
        }
        Type zoneEdit = Guard.Type(farlands!, "FarLands.ZoneEdit");
        Type terrainData = Guard.Type(farlands!, "FarLands.TerrainCompData");
        MethodInfo parse = Guard.Method(terrainData, "Parse", zoneEdit, typeof(int), typeof(int), typeof(byte[]));
        MethodInfo delta = Guard.Method(terrainData, "Delta", typeof(float), typeof(float), typeof(float));
        Type identity = Guard.Type(farlands!, "FarLands.WorldIdentity");
        MethodInfo worldIdentity = Guard.Method(identity, "Of", typeof(string), Guard.Type(farlands!, "FarLands.WorldSampler"), typeof(WorldGenerator), typeof(int), typeof(float));
        // This nested type holds the path, identity, seed and uid fields that the lambda
        // <.ctor>b__4 loads before it calls TileStore.Open.
        Type building = Guard.Type(farlands!, "FarLands.FarBuildings+<>c__DisplayClass85_1");
        Type cell = Guard.Type(farlands!, "FarLands.BuildingCell");
        Type codecType = Guard.Type(farlands!, "FarLands.BuildingCodec");
        Type storeType = Guard.Type(farlands!, "FarLands.TileStore`1").MakeGenericType(cell);
        MethodInfo stack = Guard.Method(building, "<.ctor>b__4", storeType);
        FieldInfo path = Guard.Field(building, "path", typeof(string));
        FieldInfo identityField = Guard.Field(building, "identity", typeof(string));
        FieldInfo seed = Guard.Field(building, "seed", typeof(int));
        FieldInfo uid = Guard.Field(building, "uid", typeof(long));
        FieldInfo codec = Guard.Field(codecType, "Instance", codecType);
        // Open is found by name only, so the closed method is checked for being static, returning
        // the store type and taking (string, string, ITileCodec<BuildingCell>, int, long, string),
        // the argument order RewriteBuildings relies on.
        MethodInfo open = AccessTools.DeclaredMethod(Guard.Type(farlands!, "FarLands.TileStore"), "Open", null, null);
        MethodInfo buildings = open.MakeGenericMethod(cell);
        if (!buildings.IsStatic ||
            buildings.ReturnType != storeType ||
            !buildings.GetParameters().Select(p => p.ParameterType).SequenceEqual(
                [typeof(string), typeof(string), Guard.Type(farlands!, "FarLands.ITileCodec`1").MakeGenericType(cell), typeof(int), typeof(long), typeof(string)]))
        {
            throw new MissingMethodException("FarLands.TileStore", "Open");
        }
        // State is stored before the patches are registered because the rewrite callbacks read
        // Group.State.
        Group.State = new Members { Sum = delta, OpenBuildings = buildings, MinDistance = minDistance, MaxOffset = maxOffset, MinGetter = minimum, MaxGetter = maximum, Path = path, Identity = identityField, Codec = codec, Seed = seed, Uid = uid };
        Group.ILManipulator(parse, RewriteParse);
        Group.Transpiler(stack, RewriteBuildings);
        Group.Postfix(worldIdentity, WorldIdentity);
    }

    internal static void Verify()
    {
        Group.Confirm("FarLands distant terrain uses extended height limits.",
            () => { if (!GameLimitsWindow(PatchProcessor.GetCurrentInstructions(apply), Group.State!)) Group.Fail("game limits verification failed"); });
    }

    /// <summary>
    /// Stores ReadBounds' result in a new local at method entry. Just before the delta is stored,
    /// it pushes level, smooth and that local and calls ClampDelta, which takes Delta's result as
    /// its first argument and returns the float that stelem.r4 stores.
    /// </summary>
    private static void RewriteParse(ILContext il, MethodBase original)
    {
        Group.Manipulate(original, il, "FarLands terrain decoder IL changed", context =>
        {
            Members members = Group.State!;
            if (!MatchDecoder(context, members.Sum, out Instruction? store, out VariableDefinition? level, out VariableDefinition? smooth)) return false;
            VariableDefinition bounds = new(context.Import(typeof(ClampBounds)));
            context.Body.Variables.Add(bounds);
            ILCursor cursor = new(context);
            cursor.Goto(0);
            cursor.Emit(OpCodes.Call, context.Import(readBounds));
            cursor.Emit(OpCodes.Stloc, bounds);
            // At this point the stack holds the array, the index and Delta's result. The added
            // values form ClampDelta(result, level, smooth, bounds).
            cursor.Goto(store);
            cursor.Emit(OpCodes.Ldloc, level);
            cursor.Emit(OpCodes.Ldloc, smooth);
            cursor.Emit(OpCodes.Ldloc, bounds);
            cursor.Emit(OpCodes.Call, context.Import(clampDelta));
            return true;
        });
    }

    /// <summary>
    /// Accepts only one layout around the single Delta call: load of a float[] local, an int local,
    /// two distinct float locals, the call, then stelem.r4. On success, store is the stelem.r4, and
    /// level and smooth are the locals passed to Delta.
    /// </summary>
    private static bool MatchDecoder(
        ILContext il,
        MethodInfo sum,
        [NotNullWhen(true)] out Instruction? store,
        [NotNullWhen(true)] out VariableDefinition? level,
        [NotNullWhen(true)] out VariableDefinition? smooth)
    {
        store = null;
        level = null;
        smooth = null;
        var code = il.Instrs;
        if (code.Count < 6) return false;
        var targets = BranchTargets(code);
        // The bounds read is inserted at the first instruction, so a body that branches to it is
        // rejected.
        if (targets.Contains(code[0])) return false;
        int row = UniqueDeltaCall(code, sum);
        // Row 4 or later leaves room for the four loads, and row + 1 must exist to hold the store.
        if (row < 4 || row + 1 >= code.Count) return false;
        var handlers = HandlerBoundaries(il.Body.ExceptionHandlers);
        Instruction call = code[row];
        Instruction ending = code[row + 1];
        // New instructions go between the call and the store, so neither may be a branch target or
        // an exception handler edge, which would skip or split them.
        if (ending.OpCode != OpCodes.Stelem_R4 ||
            targets.Contains(call) ||
            targets.Contains(ending) ||
            handlers.Contains(call) ||
            handlers.Contains(ending) ||
            !LoadsLocal(il, code[row - 4], "System.Single[]", out _) ||
            !LoadsLocal(il, code[row - 3], "System.Int32", out _) ||
            !LoadsLocal(il, code[row - 2], "System.Single", out level) ||
            !LoadsLocal(il, code[row - 1], "System.Single", out smooth) ||
            level.Index == smooth.Index)
        {
            return false;
        }
        store = ending;
        return true;
    }

    /// <summary>
    /// Returns -1 when there is no Delta call or more than one, so an ambiguous body is left
    /// unrewritten.
    /// </summary>
    private static int UniqueDeltaCall(Mono.Collections.Generic.Collection<Instruction> instructions, MethodInfo sum)
    {
        int row = -1;
        for (int i = 0; i < instructions.Count; i++)
        {
            if (!CallsDelta(instructions[i], sum)) continue;
            if (row >= 0) return -1;
            row = i;
        }
        return row;
    }

    /// <summary>
    /// Matches by name, declaring type full name and a (float, float) returning float signature,
    /// since the operand is a Cecil reference and not the reflection MethodInfo.
    /// </summary>
    private static bool CallsDelta(Instruction instruction, MethodInfo sum)
    {
        if (instruction.OpCode != OpCodes.Call ||
            instruction.Operand is not Mono.Cecil.MethodReference method ||
            method.Name != sum.Name ||
            method.DeclaringType?.FullName != sum.DeclaringType?.FullName)
        {
            return false;
        }
        return method.Parameters.Count == 2 &&
            method.Parameters[0].ParameterType.FullName == "System.Single" &&
            method.Parameters[1].ParameterType.FullName == "System.Single" &&
            method.ReturnType.FullName == "System.Single";
    }

    private static HashSet<Instruction> BranchTargets(Mono.Collections.Generic.Collection<Instruction> instructions)
    {
        HashSet<Instruction> targets = new();
        foreach (Instruction instruction in instructions) AddBranchTarget(targets, instruction);
        return targets;
    }

    /// <summary>
    /// Covers a single instruction or label, and the arrays used by switch. Labels without a target
    /// are skipped.
    /// </summary>
    private static void AddBranchTarget(HashSet<Instruction> targets, Instruction instruction)
    {
        if (instruction.Operand is Instruction target) { targets.Add(target); return; }
        if (instruction.Operand is ILLabel label && label.Target is { } labelTarget) { targets.Add(labelTarget); return; }
        if (instruction.Operand is Instruction[] targetArray)
        {
            foreach (Instruction item in targetArray) targets.Add(item);
            return;
        }
        if (instruction.Operand is ILLabel[] labelArray)
        {
            foreach (ILLabel item in labelArray) Add(targets, item.Target);
        }
    }

    /// <summary>
    /// FilterStart is null for non-filter handlers, and Add skips nulls.
    /// </summary>
    private static HashSet<Instruction> HandlerBoundaries(Mono.Collections.Generic.Collection<ExceptionHandler> handlers)
    {
        HashSet<Instruction> boundaries = new();
        foreach (ExceptionHandler handler in handlers)
        {
            Add(boundaries, handler.TryStart);
            Add(boundaries, handler.TryEnd);
            Add(boundaries, handler.HandlerStart);
            Add(boundaries, handler.HandlerEnd);
            Add(boundaries, handler.FilterStart);
        }
        return boundaries;
    }

    private static void Add(HashSet<Instruction> set, Instruction? instruction)
    {
        if (instruction is not null) set.Add(instruction);
    }

    /// <summary>
    /// Fails for anything LocalIndex returns -1 on, such as argument loads or ldloca, and for
    /// locals of any other declared type.
    /// </summary>
    private static bool LoadsLocal(
        ILContext il,
        Instruction instruction,
        string expectedType,
        [NotNullWhen(true)] out VariableDefinition? variable)
    {
        variable = null;
        int index = LocalIndex(instruction);
        var variables = il.Body.Variables;
        if (index < 0 || index >= variables.Count) return false;
        VariableDefinition candidate = variables[index];
        if (candidate.VariableType.FullName != expectedType) return false;
        variable = candidate;
        return true;
    }

    private static int LocalIndex(Instruction instruction)
    {
        if (instruction.OpCode == OpCodes.Ldloc_0) return 0;
        if (instruction.OpCode == OpCodes.Ldloc_1) return 1;
        if (instruction.OpCode == OpCodes.Ldloc_2) return 2;
        if (instruction.OpCode == OpCodes.Ldloc_3) return 3;
        if ((instruction.OpCode == OpCodes.Ldloc_S || instruction.OpCode == OpCodes.Ldloc) && instruction.Operand is VariableDefinition variable)
        {
            return variable.Index;
        }
        return -1;
    }
    /// <summary>
    /// With the group inactive, default has Active false, so ClampDelta passes every delta through.
    /// Otherwise the lower bound is the negated MinDistance.
    /// </summary>
    private static ClampBounds ReadBounds()
    {
        if (!Group.Active(out Members? members)) return default;
        return new ClampBounds(-members.MinDistance(), members.MaxOffset());
    }

    /// <summary>
    /// Replaces Delta's result with level + smooth limited to the bounds. For example, level 5 and
    /// smooth 6 with bounds [-8, 8] give 11, clamped to 8. A NaN or infinite sum keeps the original
    /// value.
    /// </summary>
    private static float ClampDelta(float original, float level, float smooth, ClampBounds bounds)
    {
        if (!bounds.Active) return original;
        float endpoint = level + smooth;
        return float.IsNaN(endpoint) || float.IsInfinity(endpoint)
            ? original
            : Mathf.Clamp(endpoint, bounds.Lower, bounds.Upper);
    }

    /// <summary>
    /// default(ClampBounds) has Active false, which means no clamping; the constructor always sets
    /// Active true.
    /// </summary>
    private readonly struct ClampBounds
    {
        internal readonly bool Active;
        internal readonly float Lower;
        internal readonly float Upper;

        internal ClampBounds(float lower, float upper)
        {
            Active = true;
            Lower = lower;
            Upper = upper;
        }
    }

    /// <summary>
    /// Expects local 7 to be built from locals 4 and 5 and then clamped to [local 6 - min, local 6
    /// + max]. Min and max are loaded by the HeightmapUnlimited getters, or as literal 8f when they
    /// are null. The Clamp call is the thirteenth element of the sequence, hence the start at site
    /// - 12.
    /// </summary>
    private static bool GameLimitsWindow(List<CodeInstruction> code, Members m)
    {
        int site = ILMatch.Site(code, i => code[i].Calls(clamp));
        return ILMatch.Locals(apply, 11, (4, typeof(float)), (5, typeof(float)), (6, typeof(float)), (7, typeof(float)))
            && ILMatch.Sequence(code, site - 12,
                ILMatch.IsLoad(4), ILMatch.Is(EmitOpCodes.Add), ILMatch.IsLoad(5), ILMatch.Is(EmitOpCodes.Add), ILMatch.IsStore(7),
                ILMatch.IsLoad(7), ILMatch.IsLoad(6), Bound(m.MinGetter), ILMatch.Is(EmitOpCodes.Sub), ILMatch.IsLoad(6), Bound(m.MaxGetter), ILMatch.Is(EmitOpCodes.Add),
                ILMatch.Calls(clamp), ILMatch.IsStore(7));
    }

    private static Func<CodeInstruction, bool> Bound(MethodInfo? getter)
    {
        return getter is not null ? ILMatch.Calls(getter) : ILMatch.Float(8f);
    }

    /// <summary>
    /// Expects the twelve-instruction, local-free lambda that passes path, identity, the codec
    /// instance, seed, uid and "buildings" to Open. Inserting the call at index 4, right after
    /// identity is pushed, makes Open receive the suffixed identity.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewriteBuildings(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        return Group.Transpile(__originalMethod, instructions, "decoder or cache identity IL changed", code =>
        {
            Members m = Group.State!;
            int site = ILMatch.Site(code, i => code[i].LoadsField(m.Codec, false));
            if (!ILMatch.Locals(__originalMethod, 0) || code.Count != 12 || site != 4 || !ILMatch.Sequence(code, 0,
                    ILMatch.Is(EmitOpCodes.Ldarg_0), ILMatch.Loads(m.Path), ILMatch.Is(EmitOpCodes.Ldarg_0), ILMatch.Loads(m.Identity),
                    ILMatch.Loads(m.Codec), ILMatch.Is(EmitOpCodes.Ldarg_0), ILMatch.Loads(m.Seed), ILMatch.Is(EmitOpCodes.Ldarg_0), ILMatch.Loads(m.Uid),
                    i => i.Is(EmitOpCodes.Ldstr, "buildings"), ILMatch.Calls(m.OpenBuildings), ILMatch.Is(EmitOpCodes.Ret))) return false;
            code.Insert(site, new CodeInstruction(EmitOpCodes.Call, cacheIdentity));
            return true;
        });
    }

    /// <summary>
    /// With the defaults, an identity X becomes X|dnc-terrain2|-8|8, written in round-trip
    /// invariant format. Different bounds therefore give different identity strings. With the group
    /// inactive the input is returned as is.
    /// </summary>
    private static string CacheIdentity(string original)
    {
        if (!Group.Active(out Members? m)) return original;
        return FormattableString.Invariant($"{original}|dnc-terrain2|{-m.MinDistance():R}|{m.MaxOffset():R}");
    }

    /// <summary>
    /// Gives the world identity returned by WorldIdentity.Of the same suffix.
    /// </summary>
    private static void WorldIdentity(ref string __result) => __result = CacheIdentity(__result);
}
