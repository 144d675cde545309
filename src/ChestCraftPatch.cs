using System.Reflection;

namespace CrossModCompat;

/// <summary>Crafting takes what it lacks from the chests Crafty Boxes finds in range.</summary>
internal static class ChestCraftPatch
{
    internal static readonly PatchGroup Group = new("Chests.Craft");

    internal static void Install(Assembly? crafty)
    {
        if (Group.Installed || Group.Absent(crafty, "AzuCraftyBoxes")) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("crafting takes ingredients from chests in range.");
}
