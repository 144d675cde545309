/*
 * Replaces the two limit getters called by a precise terrain-raise method with the Min and Max
 * getters from a second assembly, using a Harmony transpiler. Prepare checks the assemblies'
 * builds, resolves methods by name and signature, stores them in Group.State and registers
 * RewriteLimits on the raise method. If the optional height-map assembly is passed, the group is
 * marked inactive and nothing is patched. RewriteLimits reads Group.State, so Prepare must set it
 * first, and Verify confirms the group afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

internal static class PrecisionLimitsPatch
{
    /// <summary>
    /// State on this group holds the Members built in Prepare and is read back inside
    /// RewriteLimits.
    /// </summary>
    internal static readonly PatchGroup<Members> Group = new("Terrain.PrecisionLimits");
    private static void CheckGame() => Guard.Build(typeof(TerrainComp).Assembly, ExpectedBuilds.ValheimAllRoles);

    /// <summary>
    /// Checks both the terrain assembly's and the game's builds before any reflection lookup. It
    /// returns the limit getters and the raise method, which takes a TerrainComp, Vector3 and
    /// float.
    /// </summary>
    internal static CoreMembers Terrain(Assembly assembly)
    {
        Guard.Build(assembly, ExpectedBuilds.TerrainTools);
        CheckGame();
        var operations = Guard.Type(assembly, "TerrainTools.Core.TerrainOperations");
        var map = Guard.Type(assembly, "AdvancedHeightMap.API.AdvancedHeightMapAPI");
        var min = Guard.Method(map, "GetMinHeightChange", typeof(float));
        var max = Guard.Method(map, "GetMaxHeightChange", typeof(float));
        var raise = Guard.Method(operations, "PreciseRaiseTerrain", typeof(void), typeof(TerrainComp), typeof(Vector3), typeof(float));
        return new() { Operations = operations, Min = min, Max = max, Raise = raise };
    }

    internal sealed class CoreMembers
    {
        internal required Type Operations { get; init; }
        internal required MethodInfo Min { get; init; }
        internal required MethodInfo Max { get; init; }
        internal required MethodInfo Raise { get; init; }
    }

    internal static void Prepare(Assembly terrain, Assembly unlimited, Assembly? advancedHeightMap)
    {
        // A second call returns here, so the transpiler is not registered twice.
        if (Group.Installed) return;
        if (Group.Absent(terrain, "TerrainTools") || Group.Absent(unlimited, "HeightmapUnlimited")) return;
        if (advancedHeightMap != null)
        {
            Group.Inactive("AdvancedHeightMap sets the limits");
            return;
        }
        var core = Terrain(terrain);
        Guard.Build(unlimited, ExpectedBuilds.HeightmapUnlimited);
        var main = Guard.Type(unlimited, "Digitalroot.HeightmapUnlimitedJvL.Main");
        // Set before Transpiler is called, because RewriteLimits reads these members.
        Group.State = new()
        {
            Min = core.Min,
            Max = core.Max,
            UnlimitedMin = Guard.Method(main, "Min", typeof(float)),
            UnlimitedMax = Guard.Method(main, "Max", typeof(float)),
        };
        Group.Transpiler(core.Raise, RewriteLimits);
    }

    internal sealed class Members
    {
        internal required MethodInfo Min { get; init; }
        internal required MethodInfo Max { get; init; }
        internal required MethodInfo UnlimitedMin { get; init; }
        internal required MethodInfo UnlimitedMax { get; init; }
    }

    internal static void Verify()
    {
        Group.Confirm("precision raising uses Heightmap Unlimited JvL limits.");
    }

    private static IEnumerable<HarmonyLib.CodeInstruction> RewriteLimits(
        IEnumerable<HarmonyLib.CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        return Group.Transpile(__originalMethod, instructions, "precision limits changed", code =>
        {
            var members = Group.State;
            // The Min call must appear exactly once and be followed at once by the Max call, so a
            // match at index i means i+1 is the Max call.
            var position = ILMatch.Unique(code, i => code[i].Calls(members.Min));
            if (position < 0 || !ILMatch.Sequence(code, position,
                ILMatch.Calls(members.Min), ILMatch.Calls(members.Max)))
                return false;
            // Exactly one Max call may exist in the whole body, so no other use of the limits is
            // left unchanged.
            if (code.Count(i => i.Calls(members.Max)) != 1) return false;
            // Only operands change, so the instruction count and any branch targets stay as they
            // were.
            code[position].operand = members.UnlimitedMin;
            code[position + 1].operand = members.UnlimitedMax;
            return true;
        });
    }
}
