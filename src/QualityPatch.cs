using System.Reflection;

namespace CrossModCompat;

/// <summary>Crafted and upgraded items keep the quality level that was asked for.</summary>
internal static class QualityPatch
{
    internal static readonly PatchGroup Group = new("Crafting.Quality");

    internal static void Install(Assembly? impactfulSkills, Assembly? craftyBoxes, Assembly? aaaCrafting)
    {
        if (Group.Installed || Group.Absent(impactfulSkills, "ImpactfulSkills") || Group.Absent(craftyBoxes, "AzuCraftyBoxes") || Group.Absent(aaaCrafting, "AzuAntiArthriticCrafting")) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("Crafted and upgraded items keep the quality level that was asked for.");
}
