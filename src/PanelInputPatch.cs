using System;
using System.Reflection;
using UnityEngine;

namespace CrossModCompat;

/// <summary>TeleportEverything's panel ignores its key while the player types or a menu is open.</summary>
internal static class PanelInputPatch
{
    internal static readonly PatchGroup Group = new("UI.PanelInput", "TeleportEverything panel keys retained");

    internal static void Prepare(Assembly? teleportEverything)
    {
        if (Group.Installed || Group.Absent(teleportEverything, "TeleportEverything") || Group.OnServer()) return;
        Guard.Build(teleportEverything, ExpectedBuilds.TeleportEverything);
        Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimClient);
        Type panel = Guard.Type(teleportEverything, "TeleportEverything.Panel");
        Group.Prefix(Guard.Method(panel, "HandleKeys", typeof(void)), Gate);
    }

    internal static void Verify() => Group.Confirm("TeleportEverything's panel key ignored while typing or in menus.");

    /// <summary>Returning false skips the panel's keys for this frame; with no local player they are blocked.</summary>
    private static bool Gate()
    {
        Player player = Player.m_localPlayer;
        return !Group.Enabled || player != null && OdinShipInputPatch.takeInput(player);
    }
}
