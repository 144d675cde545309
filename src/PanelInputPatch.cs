using System.Reflection;

namespace CrossModCompat;

/// <summary>The teleport panel ignores its keys while the player types or a menu is open.</summary>
internal static class PanelInputPatch
{
    internal static readonly PatchGroup Group = new("UI.PanelInput");

    internal static void Prepare(Assembly? teleportEverything)
    {
        if (Group.Installed || Group.Absent(teleportEverything, "TeleportEverything")) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("The teleport panel ignores its keys while the player types or a menu is open.");
}
