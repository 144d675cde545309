using System.Reflection;

namespace CrossModCompat;

/// <summary>Checks OdinShip's build for every OdinShip group.</summary>
internal static class OdinShipCorePatch
{
    internal static readonly PatchGroup Group = new("OdinShip.Core");

    /// <summary>Both OdinShip and the game must be the audited builds before OdinShip is touched.</summary>
    internal static void CheckBuild(Assembly assembly)
    {
        Guard.Build(assembly, ExpectedBuilds.OdinShip);
        Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimClient);
    }

    internal static void Prepare(Assembly? odinShip)
    {
        if (Group.Installed || Group.Absent(odinShip, "OdinShip")) return;
        CheckBuild(odinShip);
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("OdinShip's build is the audited one.");
}
