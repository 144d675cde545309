/*
 * Makes each loaded GPU grass provider's ForeignBuild(ClutterSystem) return true while HearthBelow
 * is present. Prepare needs HearthBelow and at least one of SteadyFrame or FarLands, and it skips
 * servers. It checks the builds and resolves VoxelZone.Swap, then Add prefixes each provider that
 * is present.
 */
using System;
using System.Reflection;

namespace CrossModCompat;

internal static class GpuGrassTerrainPatch
{
    internal static readonly PatchGroup Group = new("Grass.ColliderGround");

    internal static void Prepare(Assembly? hearth, Assembly? steadyFrame, Assembly? farLands)
    {
        if (Group.Installed) return;
        if (Group.Absent(hearth, "HearthBelow")) return;
        if (steadyFrame is null && farLands is null)
        {
            Group.Inactive("optional mod absent");
            return;
        }
        if (Group.OnServer()) return;
        Guard.Build(typeof(ClutterSystem).Assembly, ExpectedBuilds.ValheimClient);
        Guard.Build(hearth!, ExpectedBuilds.HearthBelow);
        Guard.Method(Guard.Type(hearth!, "HearthBelow.VoxelMagic.VoxelZone"), "Swap", typeof(void));
        Add(steadyFrame, ExpectedBuilds.SteadyFrame);
        Add(farLands, ExpectedBuilds.FarLands);
    }

    /// <summary>
    /// A null assembly is skipped. A non-static ForeignBuild throws NotSupportedException before
    /// any prefix is added.
    /// </summary>
    private static void Add(Assembly? assembly, string build)
    {
        if (assembly is null) return;
        Guard.Build(assembly, build);
        MethodInfo prefix = Guard.Method(Guard.Type(assembly, "ValheimMods.Shared.GpuGrass"), "ForeignBuild", typeof(bool), typeof(ClutterSystem));
        if (!prefix.IsStatic) throw new NotSupportedException("GPU grass provider methods must be static.");
        Group.Prefix(prefix, ColliderGround);
    }

    internal static void Verify() => Group.Confirm("GPU grass follows HearthBelow ground height.");

    /// <summary>
    /// As a Harmony prefix, it sets the return value to true and returns false, so the ForeignBuild
    /// body never runs.
    /// </summary>
    private static bool ColliderGround(ref bool __result)
    {
        __result = true;
        return false;
    }
}
