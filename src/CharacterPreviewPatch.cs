/*
 * Adds a postfix to InventoryGui.UpdateCharacterPreview that hands the previewed player and the
 * preview's VisEquipment to Extended Player Inventory's ExtraSlots.DrawExtraItems. Prepare returns
 * at once when Installed, Absent or OnServer reports true. Otherwise it fills Group.State with a
 * delegate bound to that method before it adds the postfix, so the delegate is set before Preview
 * can first run.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace CrossModCompat;

/// <summary>The inventory screen's character preview also shows the items in Extended Player Inventory's extra equipment slots.</summary>
internal static class CharacterPreviewPatch
{
    internal sealed class Members
    {
        internal required Action<Player, VisEquipment> DrawExtraItems { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new("UI.CharacterPreview");

    internal static void Prepare(Assembly? extendedPlayerInventory)
    {
        if (Group.Installed || Group.Absent(extendedPlayerInventory, "AzuExtendedPlayerInventory") || Group.OnServer()) return;
        Guard.Build(extendedPlayerInventory, ExpectedBuilds.AzuEpi);
        Guard.Build(typeof(InventoryGui).Assembly, ExpectedBuilds.ValheimClient);

        // Extended Player Inventory draws its extra slots only on the character's own model.
        var slots = Guard.Type(extendedPlayerInventory, "AzuExtendedPlayerInventory.ExtraSlots");
        Group.State = new Members
        {
            DrawExtraItems = AccessTools.MethodDelegate<Action<Player, VisEquipment>>(
                Guard.Method(slots, "DrawExtraItems", typeof(void), typeof(Player), typeof(VisEquipment))),
        };
        Group.Postfix(Guard.Method(typeof(InventoryGui), "UpdateCharacterPreview", typeof(void), typeof(Player)), Preview);
    }

    internal static void Verify() => Group.Confirm("the inventory screen's character preview shows the extra equipment slots.");

    /// <summary>
    /// Harmony passes the patched method's first argument, the Player, as __0. Nothing is drawn
    /// while the group is not active or m_characterPreview is null.
    /// </summary>
    private static void Preview(InventoryGui __instance, Player __0)
    {
        if (Group.Active(out var members) && __instance.m_characterPreview != null)
            members.DrawExtraItems(__0, __instance.m_characterPreview);
    }
}
