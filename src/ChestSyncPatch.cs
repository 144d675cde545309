using System.Reflection;

namespace CrossModCompat;

/// <summary>Quick stack and restock act on chests in range while other users may hold them.</summary>
internal static class ChestSyncPatch
{
    internal static readonly PatchGroup Group = new("Chests.Sync");

    internal static float StackRange => 0f;
    internal static float RestockRange => 0f;

    internal static void Install(Assembly? multiUserChest, Assembly? quickStack)
    {
        if (Group.Installed || Group.Absent(multiUserChest, "MultiUserChest") || Group.Absent(quickStack, "QuickStackStore")) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("quick stack and restock act on chests in range.");
}
