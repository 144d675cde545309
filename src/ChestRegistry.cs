using System.Reflection;

namespace CrossModCompat;

/// <summary>Keeps the chests Crafty Boxes can pull from known.</summary>
internal static class ChestRegistry
{
    internal static readonly PatchGroup Group = new("Chests.Registry");

    internal static void Install(Assembly? crafty)
    {
        if (Group.Installed || Group.Absent(crafty, "AzuCraftyBoxes")) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("chests in Crafty Boxes' range are known.");
}
