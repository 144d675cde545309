/*
 * Links the TerrainTools precision raise and smooth operations to the HearthBelow voxel terrain by
 * Harmony-patching both mods. PrepareHearth resolves the foreign types and members by reflection,
 * stores them as the group's Members state, and then installs IL rewrites that read that state. In
 * the TerrainTools methods, the per-vertex Mathf.Clamp call is redirected to Raised or Smoothed.
 * These keep the clamp and also pass the resulting world height to HearthTerrainPatch, inside its
 * Begin and End calls. On the HearthBelow side, PreparePlacement tags precision placements with a
 * negative-infinity radius, and the rewritten RaiseAt and SmoothAt read that tag to pick a square
 * footprint, a radius of 1, no flatten and a small unclamped depth.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
#pragma warning disable CS0612, CS0618

namespace CrossModCompat;

internal static class PrecisionTerrainPatch
{
    /// <summary>
    /// Reflected HearthBelow and TerrainTools members that PrepareHearth resolves once and the
    /// transpilers and injected helpers read back through Hearth.State.
    /// </summary>
    internal sealed class Members
    {
        internal required MethodInfo FootprintOf { get; init; }
        internal required MethodInfo NewOp { get; init; }
        internal required MethodInfo VoxelOperations { get; init; }
        internal required MethodInfo FlattenAt { get; init; }
        internal required MethodInfo ClampRaise { get; init; }
        internal required FieldInfo Index { get; init; }
        internal required FieldInfo OpDepth { get; init; }
        internal required Type IndexType { get; init; }
        internal required Type IndexEnumerator { get; init; }
        internal required Type OverlayType { get; init; }
        internal required Type DigProfile { get; init; }
        internal required Type VoxelOperationType { get; init; }
        internal required Func<float> Spinner { get; init; }
        internal required Func<float, float> ClampDelta { get; init; }
        internal required Func<Vector3, float, bool, bool> Flatten { get; init; }
    }

    /// <summary>
    /// Patch group that depends on HearthTerrainPatch.Group; its Enabled flag, read through Ready,
    /// gates every injected helper.
    /// </summary>
    internal static readonly PatchGroup<Members> Hearth =
        new("Terrain.HearthBelow.Precision", requires: HearthTerrainPatch.Group);

    /// <summary>
    /// The four-float Mathf.Clamp overload; each IL rewrite finds its target site by a call to
    /// exactly this method.
    /// </summary>
    private static readonly MethodInfo clamp = Guard.Method(typeof(Mathf), nameof(Mathf.Clamp),
        typeof(float), typeof(float), typeof(float), typeof(float));

    private static readonly FieldInfo levelDelta =
        Guard.Field(typeof(TerrainComp), "m_levelDelta", typeof(float[]));

    private static readonly FieldInfo smoothDelta =
        Guard.Field(typeof(TerrainComp), "m_smoothDelta", typeof(float[]));

    private static readonly FieldInfo modifiedHeight =
        Guard.Field(typeof(TerrainComp), "m_modifiedHeight", typeof(bool[]));

    private static readonly FieldInfo levelSetting =
        Guard.Field(typeof(TerrainOp.Settings), "m_level", typeof(bool));

    /// <summary>
    /// Handles to the static helpers below that rewritten IL calls, looked up by name in this
    /// class.
    /// </summary>
    private static readonly MethodInfo raised =
        Injected(nameof(Raised));

    private static readonly MethodInfo skipped =
        Injected(nameof(Skipped));

    private static readonly MethodInfo smoothed =
        Injected(nameof(Smoothed));

    private static readonly MethodInfo squareFootprint =
        Injected(nameof(SquareFootprint));

    private static readonly MethodInfo precisionRadius =
        Injected(nameof(PrecisionRadius));

    private static readonly MethodInfo precisionFlatten =
        Injected(nameof(PrecisionFlatten));

    private static readonly MethodInfo precisionDelta =
        Injected(nameof(PrecisionDelta));

    private static readonly MethodInfo preparePlacement =
        Injected(nameof(PreparePlacement));

    /// <summary>
    /// Resolves every foreign member before anything is patched, so a missing member stops the
    /// setup before any IL is rewritten.
    /// </summary>
    internal static void PrepareHearth(Assembly terrain, Assembly hearth)
    {
        // Repeated calls are no-ops once the group is installed, and setup stops early when
        // Hearth.Absent reports either assembly.
        if (Hearth.Installed)
            return;
        if (Hearth.Absent(terrain, "TerrainTools") ||
            Hearth.Absent(hearth, "HearthBelow"))
            return;
        Guard.Build(hearth, ExpectedBuilds.HearthBelow);

        var members = PrecisionLimitsPatch.Terrain(terrain);
        var operations = members.Operations;
        var index = Guard.Type(terrain, "TerrainTools.Core.TerrainOperations+HeightIndex");
        // The enumerator type is only used by PrecisionLocals to check the type of local slot 5 in
        // the TerrainTools methods.
        var indexEnumerator = typeof(IEnumerator<>).MakeGenericType(index);
        var indexField = Guard.Field(index, "Index", typeof(int));
        var preciseSmooth = Guard.Method(operations, "PreciseSmoothTerrain",
            typeof(void), typeof(TerrainComp), typeof(Vector3));

        var world = Guard.Type(hearth, "HearthBelow.VoxelMagic.VoxelWorld");
        var carve = Guard.Type(hearth, "HearthBelow.VoxelMagic.CarveOp");
        var voxelType = Guard.Type(hearth, "HearthBelow.VoxelMagic.VoxelOpType");
        var depth = Guard.Field(carve, "Depth", typeof(float));
        var placement = Guard.Type(hearth, "HearthBelow.Patches.TerrainComp_InternalDoOperation_Patch");
        var announce = Guard.Type(hearth, "HearthBelow.Patches.TerrainOp_Awake_Patch");
        var spinner = Guard.Type(terrain, "TerrainTools.Core.GroundLevelSpinner");
        var overlay = Guard.Type(terrain, "TerrainTools.Visualization.OverlayVisualizer");
        var profile = Guard.Type(hearth, "HearthBelow.Digging.DigProfile");
        var spinnerValue = AccessTools.MethodDelegate<Func<float>>(
            Guard.Getter(spinner, "Value", typeof(float)));

        var shapeOf = Guard.Method(world, "ShapeOf", typeof(byte), typeof(bool));
        var newOp = Guard.Method(world, "NewOp", carve, voxelType, typeof(byte), typeof(Vector3), typeof(float));
        var voxelOps = Guard.Method(placement, "ApplyAsVoxelOps", typeof(void), typeof(Vector3), typeof(TerrainOp.Settings));
        var placed = Guard.Method(announce, "Prefix", typeof(void), typeof(TerrainOp));
        var raise = Guard.Method(world, "RaiseAt", typeof(bool), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(bool));
        var smooth = Guard.Method(world, "SmoothAt", typeof(bool), typeof(Vector3), typeof(float), typeof(float));
        var flatten = Guard.Method(world, "FlattenAt", typeof(bool), typeof(Vector3), typeof(float), typeof(bool));
        // Delegates to the original FlattenAt and ClampRaiseDelta, so PrecisionFlatten and
        // PrecisionDelta can fall back to them after those call sites are redirected.
        var flattenPatch = AccessTools.MethodDelegate<Func<Vector3, float, bool, bool>>(flatten);
        var vertical = Guard.Method(world, "ClampRaiseDelta", typeof(float), typeof(float));
        var verticalPatch = AccessTools.MethodDelegate<Func<float, float>>(vertical);

        // The rewrite callbacks read Hearth.State, so it must be assigned before any patch below
        // is registered.
        Hearth.State = new Members
        {
            FootprintOf = shapeOf,
            NewOp = newOp,
            VoxelOperations = voxelOps,
            FlattenAt = flatten,
            ClampRaise = vertical,
            Index = indexField,
            OpDepth = depth,
            IndexType = index,
            IndexEnumerator = indexEnumerator,
            OverlayType = overlay,
            DigProfile = profile,
            VoxelOperationType = carve,
            Spinner = spinnerValue,
            ClampDelta = verticalPatch,
            Flatten = flattenPatch
        };

        Rewrite(members.Raise, RewriteRaise);
        Rewrite(preciseSmooth, RewriteSmooth);
        Hearth.Transpiler(raise, RewriteVoxelRaise);
        Hearth.Transpiler(smooth, RewriteVoxelSmooth);
        Hearth.Transpiler(placed, RewritePlacement);
    }

    /// <summary>
    /// Pairs the transpiler with a prefix and a finalizer, so HearthTerrainPatch.Begin and End
    /// bracket every run of the rewritten TerrainTools method.
    /// </summary>
    private static void Rewrite(MethodInfo target, Delegate rewrite)
    {
        Hearth.Prefix(target, Begin);
        Hearth.Transpiler(target, rewrite);
        Hearth.Finalizer(target, End);
    }

    internal static void Verify() => Hearth.Confirm(
        "precision tools also fill pickaxe cuts.");

    private static IEnumerable<CodeInstruction> RewriteRaise(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
        Transpile(instructions, __originalMethod, code =>
        {
            var members = Hearth.State;
            var site = ILMatch.Site(code, i => code[i].Calls(clamp));
            // Finds the instruction that reloads argument 2 right after local 3 is set to local 1
            // plus argument 2; Skipped is inserted before it.
            var flatten = ILMatch.Site(code, i =>
                ILMatch.Sequence(code, i - 4,
                    ILMatch.IsLoad(1), ILMatch.Is(OpCodes.Ldarg_2),
                    ILMatch.Is(OpCodes.Add), ILMatch.IsStore(3),
                    ILMatch.Is(OpCodes.Ldarg_2)));

            // The exact load–clamp–store shape around the clamp, the flatten site lying before the
            // clamp, and the local types must all match, or the edit is refused.
            if (!ILMatch.Sequence(code, site - 11,
                    ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(levelDelta),
                    ILMatch.IsLoad(6), ILMatch.Loads(members.Index),
                    ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(levelDelta),
                    ILMatch.IsLoad(6), ILMatch.Loads(members.Index),
                    ILMatch.Is(OpCodes.Ldelem_R4), ILMatch.Limit, ILMatch.Limit,
                    ILMatch.Calls(clamp), ILMatch.Is(OpCodes.Stelem_R4),
                    ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(modifiedHeight),
                    ILMatch.IsLoad(6), ILMatch.Loads(members.Index),
                    ILMatch.Is(OpCodes.Ldc_I4_1), ILMatch.Is(OpCodes.Stelem_I1)) ||
                flatten < 0 || flatten >= site || !PrecisionLocals(__originalMethod, members))
                return false;

            // The clamp is edited first, then the flatten site. Because flatten comes earlier in
            // the list, inserting at site does not shift its index.
            code[site].operand = raised;
            // These pushes come after the clamp's value, minimum and maximum, so they fill
            // Raised's remaining parameters: comp, target, step, the vertex index and local 3 as
            // height.
            code.InsertRange(site, [
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_2), Load(6),
                new CodeInstruction(OpCodes.Ldfld, members.Index), Load(3)
            ]);
            // Passes local 2 as the height and local 3 as the requested level to Skipped, which
            // leaves the stack as it found it.
            code.InsertRange(flatten, [
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_2), Load(6),
                new CodeInstruction(OpCodes.Ldfld, members.Index),
                Load(2), Load(3), new CodeInstruction(OpCodes.Call, skipped)
            ]);
            return true;
        });

    private static IEnumerable<CodeInstruction> RewriteSmooth(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
        Transpile(instructions, __originalMethod, code =>
        {
            var members = Hearth.State;
            var site = ILMatch.Site(code, i => code[i].Calls(clamp));
            // Expects smoothDelta[index] = Clamp(local 4 + local 3, -1, 1) followed by setting
            // modifiedHeight[index] to true.
            if (!ILMatch.Sequence(code, site - 9,
                    ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(smoothDelta),
                    ILMatch.IsLoad(6), ILMatch.Loads(members.Index),
                    ILMatch.IsLoad(4), ILMatch.IsLoad(3), ILMatch.Is(OpCodes.Add),
                    ILMatch.Float(-1f), ILMatch.Float(1f), ILMatch.Calls(clamp),
                    ILMatch.Is(OpCodes.Stelem_R4), ILMatch.Is(OpCodes.Ldarg_0),
                    ILMatch.Loads(modifiedHeight), ILMatch.IsLoad(6),
                    ILMatch.Loads(members.Index), ILMatch.Is(OpCodes.Ldc_I4_1),
                    ILMatch.Is(OpCodes.Stelem_I1)) ||
                !PrecisionLocals(__originalMethod, members))
                return false;

            code[site].operand = smoothed;
            // Adds comp, target, vertex index, local 2 as height and local 4 as the previous delta
            // after the clamp's arguments, matching Smoothed's signature.
            code.InsertRange(site, [
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1),
                Load(6), new CodeInstruction(OpCodes.Ldfld, members.Index),
                Load(2), Load(4)
            ]);
            return true;
        });

    private static IEnumerable<CodeInstruction> RewriteVoxelRaise(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
        Transpile(instructions, __originalMethod, code =>
        {
            var members = Hearth.State;
            // The flatten call is matched by Unique and must be a tail return of FlattenAt(point,
            // radius, argument 4).
            var flatten = ILMatch.Unique(code, i => code[i].Calls(members.FlattenAt));
            var vertical = ILMatch.Site(code, i => code[i].Calls(members.ClampRaise));
            // The depth assignment must be ClampRaiseDelta(argument 2) stored into CarveOp.Depth,
            // and the method must have exactly one local of the CarveOp type.
            if (!ILMatch.Sequence(code, flatten - 3,
                    ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Is(OpCodes.Ldarg_1), Arg4,
                    ILMatch.Calls(members.FlattenAt), ILMatch.Is(OpCodes.Ret)) ||
                !ILMatch.Sequence(code, vertical - 1,
                    ILMatch.Is(OpCodes.Ldarg_2), ILMatch.Calls(members.ClampRaise),
                    code => code.StoresField(members.OpDepth)) ||
                !ILMatch.Locals(__originalMethod, 1, (0, members.VoxelOperationType)))
                return false;

            code[flatten].operand = precisionFlatten;
            code[vertical].operand = precisionDelta;
            // Pushes the radius (argument 1) after the delta, so PrecisionDelta receives (delta,
            // radius).
            code.Insert(vertical, new CodeInstruction(OpCodes.Ldarg_1));
            return RewriteVoxelFootprint(code, ILMatch.Is(OpCodes.Ldc_I4_5), Arg4);
        });

    private static IEnumerable<CodeInstruction> RewriteVoxelSmooth(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
        Transpile(instructions, __originalMethod, code =>
            RewriteVoxelFootprint(code, ILMatch.Is(OpCodes.Ldc_I4_4),
                ILMatch.Is(OpCodes.Ldc_I4_0)));

    /// <summary>
    /// Used for both voxel methods: kind is the voxel-type constant and square the instruction that
    /// loads the square flag, 4 and a false constant for smooth, 5 and argument 4 for raise.
    /// </summary>
    private static bool RewriteVoxelFootprint(List<CodeInstruction> code,
        Func<CodeInstruction, bool> kind, Func<CodeInstruction, bool> square)
    {
        var members = Hearth.State;
        var foot = ILMatch.Site(code, i => code[i].Calls(members.FootprintOf));
        // Expects NewOp(kind, ShapeOf(square), argument 0, Clamp(argument 1, 0.5, 6)).
        if (!ILMatch.Sequence(code, foot - 2, kind, square,
                ILMatch.Calls(members.FootprintOf), ILMatch.Is(OpCodes.Ldarg_0),
                ILMatch.Is(OpCodes.Ldarg_1), ILMatch.Plain(ILMatch.Float(0.5f)),
                ILMatch.Float(6f), ILMatch.Calls(clamp),
                ILMatch.Calls(members.NewOp)))
            return false;
        // Inserted after the radius load and before the 0.5 constant, so a tagged radius becomes 1
        // before the 0.5 to 6 clamp. It goes in first because the insert at foot that follows
        // shifts every later index by two.
        code.Insert(foot + 3, new CodeInstruction(OpCodes.Call, precisionRadius));
        // Adds the radius to the square flag and rewrites it through SquareFootprint before
        // ShapeOf reads it.
        code.InsertRange(foot, [
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Call, squareFootprint)
        ]);
        return true;
    }

    private static IEnumerable<CodeInstruction> RewritePlacement(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
        Transpile(instructions, __originalMethod, code =>
        {
            var members = Hearth.State;
            var apply = ILMatch.Site(code, i => code[i].Calls(members.VoxelOperations));
            // Matches ApplyAsVoxelOps(local 0, local 1) followed by setting local 1's m_level to
            // false, in a method with exactly three locals of the listed types.
            if (!ILMatch.Sequence(code, apply - 2, ILMatch.IsLoad(0), ILMatch.IsLoad(1),
                    ILMatch.Calls(members.VoxelOperations), ILMatch.IsLoad(1),
                    ILMatch.Is(OpCodes.Ldc_I4_0), code => code.StoresField(levelSetting)) ||
                !ILMatch.Locals(__originalMethod, 3,
                    (0, typeof(Vector3)), (1, typeof(TerrainOp.Settings)), (2, members.DigProfile)))
                return false;
            // Dup copies the Settings value already on the stack, so PreparePlacement consumes one
            // copy together with the TerrainOp argument and ApplyAsVoxelOps still gets its own.
            code.InsertRange(apply, [
                new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, preparePlacement)
            ]);
            return true;
        });

    /// <summary>
    /// Both TerrainTools methods must declare exactly these seven locals, since the inserted loads
    /// assume slots 2, 3, 4 and 6 hold these types.
    /// </summary>
    private static bool PrecisionLocals(MethodBase method, Members members) =>
        ILMatch.Locals(method, 7, (0, typeof(int)), (1, typeof(float)),
            (2, typeof(float)), (3, typeof(float)), (4, typeof(float)),
            (5, members.IndexEnumerator), (6, members.IndexType));

    /// <summary>
    /// Accepts argument 4 whether the ldarg.s operand is a ParameterInfo or the raw byte index.
    /// </summary>
    private static bool Arg4(CodeInstruction instruction) =>
        instruction.opcode == OpCodes.Ldarg_S && (instruction.operand is ParameterInfo parameter ?
            parameter.Position == 4 :
            Equals(instruction.operand, (byte)4));

    private static CodeInstruction Load(int slot) =>
        new(OpCodes.Ldloc_S, (byte)slot);

    private static MethodInfo Injected(string name) =>
        AccessTools.DeclaredMethod(typeof(PrecisionTerrainPatch), name)!;

    /// <summary>
    /// Each edit returns false when the IL shape does not match; the message names the method whose
    /// IL changed.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction>
        instructions, MethodBase method, Func<List<CodeInstruction>, bool> edit) =>
        Hearth.Transpile(method, instructions,
            "precision tool IL changed on " + method.Name, edit);

    /// <summary>
    /// Adds the amount the clamp removed (clamped - value) to the world height. Example: y 30,
    /// height 2.5, value 9 clamped to 8 gives 30 + 2.5 - 1 = 31.5.
    /// </summary>
    private static float Raised(float value, float minimum, float maximum,
        TerrainComp comp, Vector3 target, float step, int vertex, float height)
    {
        var clamped = Mathf.Clamp(value, minimum, maximum);
        if (Ready)
            HearthTerrainPatch.PrecisionRaise(comp, target, step, vertex,
                comp.transform.position.y + height + clamped - value);
        return clamped;
    }

    /// <summary>
    /// Fires only when the requested level is below the current height, and then reports the
    /// unchanged height in world space.
    /// </summary>
    private static void Skipped(TerrainComp comp, Vector3 target, float step,
        int vertex, float height, float requested)
    {
        if (Ready && requested < height)
            HearthTerrainPatch.PrecisionRaise(comp, target, step, vertex,
                comp.transform.position.y + height);
    }

    /// <summary>
    /// Reports the height shifted by the change from the previous delta. Example: y 10, height 1.2,
    /// previous 0.3, clamped 0.5 gives 10 + 1.2 + 0.2 = 11.4.
    /// </summary>
    private static float Smoothed(float value, float minimum, float maximum,
        TerrainComp comp, Vector3 target, int vertex, float height, float previous)
    {
        var clamped = Mathf.Clamp(value, minimum, maximum);
        if (Ready)
            HearthTerrainPatch.PrecisionSmooth(comp, target, vertex,
                comp.transform.position.y + height + clamped - previous);
        return clamped;
    }

    private static bool Ready => Hearth.Enabled;

    /// <summary>
    /// Forces a square shape for tagged radii, so smoothing, whose square flag is a constant false,
    /// also gets a square footprint.
    /// </summary>
    private static bool SquareFootprint(bool square, float radius) =>
        square || (Ready && float.IsNegativeInfinity(radius));

    private static float PrecisionRadius(float radius) =>
        Ready && float.IsNegativeInfinity(radius) ? 1f : radius;

    /// <summary>
    /// Tagged placements skip flattening and return false; all others run the original FlattenAt
    /// through the stored delegate.
    /// </summary>
    private static bool PrecisionFlatten(Vector3 point, float radius, bool square)
    {
        var members = Hearth.State;
        return Ready && float.IsNegativeInfinity(radius) ? false : members.Flatten(point, radius, square);
    }

    /// <summary>
    /// For a tagged radius, a depth strictly between 0 and 0.1 is kept as is, for example 0.05.
    /// Otherwise the delta, such as 0.5, goes through the original ClampRaiseDelta.
    /// </summary>
    private static float PrecisionDelta(float delta, float radius)
    {
        var members = Hearth.State;
        return Ready && float.IsNegativeInfinity(radius) && delta > 0f && delta < 0.1f ?
            delta : members.ClampDelta(delta);
    }

    /// <summary>
    /// Only placements whose TerrainOp has an overlay visualizer child are tagged; negative
    /// infinity serves as the marker the voxel helpers above test for.
    /// </summary>
    private static void PreparePlacement(TerrainOp.Settings settings, TerrainOp operation)
    {
        var members = Hearth.State;
        if (!Ready || operation.GetComponentInChildren(members.OverlayType) == null)
            return;
        if (settings.m_smooth)
            settings.m_smoothRadius = float.NegativeInfinity;
        // Lowering raises, with a negative delta, are left alone; other raises take their depth
        // from the ground-level spinner.
        if (settings.m_raise && settings.m_raiseDelta >= 0f)
        {
            settings.m_raiseRadius = float.NegativeInfinity;
            settings.m_raiseDelta = members.Spinner();
        }
    }

    /// <summary>
    /// Records whether Begin ran, so End runs only in that case even if the enabled flag changes
    /// during the call.
    /// </summary>
    private static void Begin(out bool __state)
    {
        __state = Ready;
        if (__state)
            HearthTerrainPatch.Begin();
    }

    /// <summary>
    /// When Begin ran, the finalizer returns what HearthTerrainPatch.End gives for the exception;
    /// otherwise it returns the exception unchanged.
    /// </summary>
    private static Exception? End(Exception? __exception, bool __state) =>
        __state ? HearthTerrainPatch.End(__exception) : __exception;
}
