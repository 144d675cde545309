using System.Reflection;

namespace CrossModCompat;

/// <summary>The inventory screen's character preview shows the extra equipment slots.</summary>
internal static class CharacterPreviewPatch
{
    internal static readonly PatchGroup Group = new("UI.CharacterPreview");

    internal static void Prepare(Assembly? extendedPlayerInventory)
    {
        if (Group.Installed || Group.Absent(extendedPlayerInventory, "AzuExtendedPlayerInventory")) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("The inventory screen's character preview shows the extra equipment slots.");
}
