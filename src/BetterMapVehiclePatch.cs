/*
 * Makes BetterMap redraw the map when a tracked vehicle's pin moves or its heading changes.
 * Transpilers on VehicleTracker.Reconcile and UpdatePositions replace each store to PinData.m_pos
 * and to Tracked.Heading with a call to Position or Heading. Those helpers do the same store and
 * then redraw only if the value changed. Before rewriting, each method's stores are counted: it
 * must have exactly one position write, plus two heading writes in Reconcile or one in
 * UpdatePositions. Any other count returns a message instead of a rewrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CrossModCompat;

internal static class BetterMapVehiclePatch
{
    internal sealed class Members
    {
        internal required AccessTools.FieldRef<object, float> Heading { get; init; }
        internal required FieldInfo HeadingField { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new("Map.VehicleUpdates");
    /// <summary>
    /// Compared by operand against every stfld, so a store to m_pos on any PinData in the method
    /// counts.
    /// </summary>
    private static readonly FieldInfo position = Guard.Field(typeof(Minimap.PinData), "m_pos", typeof(UnityEngine.Vector3), false);
    private static readonly MethodInfo positionHook = AccessTools.DeclaredMethod(typeof(BetterMapVehiclePatch), nameof(Position));
    private static readonly MethodInfo headingHook = AccessTools.DeclaredMethod(typeof(BetterMapVehiclePatch), nameof(Heading));

    internal static void Prepare(Assembly assembly)
    {
        if (Group.Installed)
        {
            return;
        }
        BetterMapAccess? api = BetterMapAccess.Prepare(assembly, Group, true);
        if (api is null)
        {
            return;
        }
        FieldInfo headingField = Guard.Field(api.Type("Vehicles.VehicleTracker+Tracked"), "Heading", typeof(float),
            false);
        Group.State = new Members
        {
            Heading = AccessTools.FieldRefAccess<object, float>(headingField),
            HeadingField = headingField
        };
        Group.Transpiler(api.Method("Vehicles.VehicleTracker", "Reconcile", typeof(void)),
            RedrawReconcile);
        Group.Transpiler(api.Method("Vehicles.VehicleTracker", "UpdatePositions", typeof(void)),
            RedrawPositions);
    }

    internal static void Verify()
    {
        Group.Confirm("redrawing BetterMap when vehicles move or turn.");
    }

    private static IEnumerable<CodeInstruction> RedrawReconcile(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        return RedrawChanges(instructions, original, 2);
    }

    private static IEnumerable<CodeInstruction> RedrawPositions(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        return RedrawChanges(instructions, original, 1);
    }

    private static IEnumerable<CodeInstruction> RedrawChanges(IEnumerable<CodeInstruction> instructions, MethodBase original, int headingWrites)
    {
        return Group.Transpile(original, instructions, code => Rewrite(code, original, headingWrites));
    }

    private static string? Rewrite(List<CodeInstruction> code, MethodBase original, int headingWrites)
    {
        Members m = Group.State!;
        // Both stores are counted before anything is changed, so a mismatch leaves the method body
        // untouched.
        int positions = code.Count(static i => i.opcode == OpCodes.Stfld && Equals(i.operand, position));
        int headings = code.Count(i => i.opcode == OpCodes.Stfld && Equals(i.operand, m.HeadingField));
        if (positions != 1 || headings != headingWrites)
        {
            return $"VehicleTracker.{original.Name} writes {positions} positions and {headings} headings";
        }
        for (int index = 0; index < code.Count; index++)
        {
            code[index] = Rewrite(code[index], m);
        }
        return null;
    }

    /// <summary>
    /// stfld pops the object and then the value; a static call taking (object, value) consumes the
    /// same stack, so swapping the opcode and operand is enough.
    /// </summary>
    private static CodeInstruction Rewrite(CodeInstruction i, Members m)
    {
        if (i.opcode != OpCodes.Stfld)
        {
            return i;
        }
        if (Equals(i.operand, position))
        {
            // The copy keeps labels and exception blocks, so jumps to this store still work.
            return new CodeInstruction(i) { opcode = OpCodes.Call, operand = positionHook };
        }
        if (Equals(i.operand, m.HeadingField))
        {
            return new CodeInstruction(i) { opcode = OpCodes.Call, operand = headingHook };
        }
        return i;
    }

    private static void Position(Minimap.PinData pin, UnityEngine.Vector3 value)
    {
        // Unity's Vector3 inequality is approximate, so a move smaller than about 1e-5 counts as
        // unchanged and does not redraw.
        bool changed = pin.m_pos != value;
        pin.m_pos = value;
        // The store happens even when the group is disabled; only the redraw depends on Enabled.
        if (Group.Enabled && changed && Minimap.instance != null)
        {
            BetterMapAccess.Redraw(Minimap.instance);
        }
    }

    private static void Heading(object tracked, float value)
    {
        // Writing through the ref updates the tracked object's field directly.
        ref float field = ref Group.State!.Heading(tracked);
        // Exact float comparison: writing 90 over 90 causes no redraw, while 90 over 90.001 does.
        bool changed = field != value;
        field = value;
        if (Group.Enabled && changed && Minimap.instance != null)
        {
            BetterMapAccess.Redraw(Minimap.instance);
        }
    }
}
