// Stand-in for Azu's Extended Player Inventory (Azumatt.AzuExtendedPlayerInventory): its extra
// equipment slots, whose items it draws on the character's own model only.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace AzuExtendedPlayerInventory
{
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "2.1.6")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("Azumatt.AzuExtendedPlayerInventory").PatchAll(typeof(AzuExtendedPlayerInventoryPlugin).Assembly);
    }

    public static class ExtraSlots
    {
        /// <summary>The items in each player's extra equipment slots.</summary>
        public static readonly Dictionary<Player, List<ItemDrop.ItemData>> Equipped = new();

        /// <summary>Draws the items of the player's extra equipment slots on a model.</summary>
        public static void DrawExtraItems(Player player, VisEquipment visEq)
        {
            if (Equipped.TryGetValue(player, out List<ItemDrop.ItemData> items))
                foreach (ItemDrop.ItemData item in items) visEq.m_drawn.Add(item.m_shared.m_name);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
        private static class DrawOnOwnModel
        {
            private static void Postfix(Humanoid __instance, VisEquipment visEq)
            {
                if (__instance is Player player && visEq == player.GetComponent<VisEquipment>()) DrawExtraItems(player, visEq);
            }
        }
    }
}
