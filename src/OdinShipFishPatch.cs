using System.Reflection;

namespace CrossModCompat;

/// <summary>Fishing works from OdinShip's ships.</summary>
internal static class OdinShipFishPatch
{
    internal static readonly PatchGroup Group = new("OdinShip.Fish");

    internal static void Prepare(Assembly? odinShip)
    {
        if (Group.Installed || Group.Absent(odinShip, "OdinShip")) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("Fishing works from OdinShip's ships.");
}
