using System.Reflection;

namespace CrossModCompat;

/// <summary>Holds OdinShip to its audited build; the other OdinShip groups check it before touching OdinShip.</summary>
internal static class OdinShipCorePatch
{
    internal static readonly PatchGroup Group = new("OdinShip.Core", "OdinShip retained");

    /// <summary>Both OdinShip and the game must be the audited builds before OdinShip is touched.</summary>
    internal static void CheckBuild(Assembly assembly)
    {
        Guard.Build(assembly, ExpectedBuilds.OdinShip);
        Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimAllRoles);
    }

    internal static void Prepare(Assembly? odinShip)
    {
        if (Group.Installed || Group.Absent(odinShip, "OdinShip")) return;
        CheckBuild(odinShip);
        Group.Await();
    }

    internal static void Verify() => Group.Confirm("OdinShip is the audited build.");
}
