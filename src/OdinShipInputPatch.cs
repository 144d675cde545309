/*
 * Keeps OdinShip's per-frame hotkey handlers from acting while the local player is typing or in a
 * menu. Prepare does nothing on a server or without OdinShip, and otherwise puts a prefix on the
 * Player_Update_Postfix handler of two OdinShip patch types. A prefix skips its handler only when
 * the group is enabled, the player is local, a watched key went down this frame and input is
 * unavailable.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

internal static class OdinShipInputPatch
{
    internal static readonly PatchGroup Group = new("OdinShip.Input", "OdinShip controls retained");
    private static readonly KeyCode[] customizationKeys = [KeyCode.G, KeyCode.H, KeyCode.J, KeyCode.L, KeyCode.K];
    private static readonly KeyCode[] turretKeys = [KeyCode.T];
    internal static readonly Func<Player, bool> takeInput = AccessTools
        .MethodDelegate<Func<Player, bool>>(Guard.Method(typeof(Player), "TakeInput", typeof(bool)));

    internal static void Prepare(Assembly assembly)
    {
        if (Group.Installed || Group.Absent(assembly, "OdinShip") || Group.OnServer()) return;
        OdinShipCorePatch.CheckBuild(assembly);
        Group.Prefix(Handler(assembly, "ShipCustomizationPatch"), GateCustomization);
        Group.Prefix(Handler(assembly, "TurretModePatch"), GateTurret);
    }

    internal static void Verify() => Group.Confirm("OdinShip hotkeys ignored while typing or in menus.");

    private static MethodInfo Handler(Assembly assembly, string type)
    {
        Type handler = Guard.Type(assembly, "OdinShip." + type);
        return Guard.Method(handler, "Player_Update_Postfix", typeof(void), typeof(Player));
    }

    private static bool GateCustomization(Player __0) => Gate(__0, customizationKeys);
    private static bool GateTurret(Player __0) => Gate(__0, turretKeys);

    /// <summary>
    /// For example, with the group enabled and the local player pressing G while the minimap is
    /// open, every clause is false, so the customization handler is skipped that frame.
    /// </summary>
    private static bool Gate(Player player, KeyCode[] keys)
        => !Group.Enabled || player != Player.m_localPlayer || !AnyDown(keys) || Available();

    private static bool AnyDown(KeyCode[] keys)
    {
        foreach (KeyCode key in keys)
            if (Input.GetKeyDown(key)) return true;
        return false;
    }

    private static bool Available()
    {
        Player player = Player.m_localPlayer;
        // No local player, or one whose TakeInput returns false, counts as unavailable.
        if (player == null || !takeInput(player)) return false;
        return !(TextInput.IsVisible() || Minimap.IsOpen() || Hud.InRadial())
            && (TextViewer.instance == null || !TextViewer.instance.IsVisible());
    }
}
