using System;
using System.Reflection;

namespace CrossModCompat;

/// <summary>
/// While HearthBelow is loaded, makes each GPU grass provider's ForeignBuild report true without
/// running its own body.
/// </summary>
internal static class GpuGrassTerrainPatch
{
    internal static readonly PatchGroup Group = new("Grass.ColliderGround", "original behavior retained");

    internal static void Prepare(Assembly? hearth, Assembly? steadyFrame, Assembly? farLands)
    {
        if (Group.Installed) return;
        if (Group.Absent(hearth, "HearthBelow")) return;
        // Needs HearthBelow plus at least one provider assembly. With neither provider present
        // there is nothing to hook.
        if (steadyFrame is null && farLands is null)
        {
            Group.Inactive("optional mod absent");
            return;
        }
        if (Group.OnServer()) return;
        const string hearthBuild = "85E2F266C36EC916E714832C48B771F6FA61F80C7360DF095E813E21B372C5E1";
        Guard.Build(typeof(ClutterSystem).Assembly, "9D03AE0E9A4C3C891EAB1A2981B8892D43A8C5654F272864276EBBB12D8CC25C");
        Guard.Build(hearth!, hearthBuild);
        Guard.Method(Guard.Type(hearth!, "HearthBelow.VoxelMagic.VoxelZone"), "Swap", typeof(void));
        Add(steadyFrame, "01255BF687217D57962A01470A3AC6F13C5CF4176E57000BDB7DAFDDF257384D");
        Add(farLands, "D1B71083EA8BF8FEF7E187D7B42F94442A7B34DF43224F63ED31D794ECB84213");
    }

    /// <summary>
    /// A null assembly is skipped, so either provider may be missing on its own.
    /// </summary>
    private static void Add(Assembly? assembly, string build)
    {
        if (assembly is null) return;
        Guard.Build(assembly, build);
        MethodInfo prefix = Guard.Method(Guard.Type(assembly, "ValheimMods.Shared.GpuGrass"), "ForeignBuild", typeof(bool), typeof(ClutterSystem));
        if (!prefix.IsStatic) throw new NotSupportedException("GPU grass provider methods must be static.");
        Group.Prefix(prefix, ColliderGround, 400);
    }

    internal static void Verify() => Group.Confirm("GPU grass follows HearthBelow ground height.");

    /// <summary>
    /// Setting true and returning false skips the provider's ForeignBuild body.
    /// </summary>
    private static bool ColliderGround(ref bool __result)
    {
        __result = true;
        return false;
    }
}
