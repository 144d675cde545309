using System.Reflection;

namespace CrossModCompat;

/// <summary>Structural support settles both mods' hooks on one game method.</summary>
internal static class StructureSupportPatch
{
    internal static readonly PatchGroup Group = new("Rendering.StructureSupport");

    internal static void Prepare(Assembly? steadyframe, Assembly? vpo)
    {
        if (Group.Installed || Group.Absent(steadyframe, "SteadyFrame") || Group.Absent(vpo, "ValheimPerformanceOptimizations")) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("Structural support settles both mods' hooks on one game method.");
}
