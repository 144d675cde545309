// Stand-in for MagicRevamp (blacks7ar.MagicRevamp, Harmony id seltetor.MagicRevamp): spell scrolls
// used as staff ammo, kept in a spell book worn as a Backpacks backpack; spell cycling and its HUD
// preview, the inventory postfixes that reach into the book, the spell's eitr cost, the crosshair
// tint and the teleport portal.
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MagicRevamp
{
    [BepInPlugin("blacks7ar.MagicRevamp", "MagicRevamp", "1.0.0")]
    public class MagicRevampPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("seltetor.MagicRevamp").PatchAll(typeof(MagicRevampPlugin).Assembly);
    }
}

namespace MagicRevamp.Functions
{
    public static class CycleSpells
    {
        public const string SpellAmmo = "$ammo_spells";
        public const string SpellBook = "$bmr_spellbook";

        /// <summary>The equipped book's contents, or null without one.</summary>
        public static Inventory SpellBookContainer(Player player)
        {
            ItemDrop.ItemData book = player ? player.m_shoulderItem : null;
            return book != null && book.m_shared.m_name == SpellBook ? (Inventory)AccessTools.Method("Backpacks.API:GetInventory").Invoke(null, [book]) : null;
        }

        /// <summary>The scrolls the local player can cast: the book's, or without one the inventory's.</summary>
        private static List<ItemDrop.ItemData> Spells(Player player) =>
            (SpellBookContainer(player) ?? player.GetInventory()).GetAllItems().Where(i => i.m_shared.m_ammoType == SpellAmmo).ToList();

        /// <summary>Switches the local player's staff to the next scroll when there is one to switch to.</summary>
        public static void CycleSpell()
        {
            if (CountSpellStacks() < 2) return;
            EquipNextSpell();
        }

        public static int CountSpellStacks() => Spells(Player.m_localPlayer).Count;

        /// <summary>Equips and returns the scroll after the equipped one, wrapping round.</summary>
        public static ItemDrop.ItemData EquipNextSpell()
        {
            List<ItemDrop.ItemData> spells = Spells(Player.m_localPlayer);
            ItemDrop.ItemData next = spells.Count == 0 ? null : spells[(spells.IndexOf(Player.m_localPlayer.GetAmmoItem()) + 1) % spells.Count];
            if (next != null) Player.m_localPlayer.EquipItem(next);
            return next;
        }

        /// <summary>Stack and name of the equipped, next and previous scrolls.</summary>
        public static (int, string, int, string, int, string) GetSpellHudNames(Player player)
        {
            List<ItemDrop.ItemData> spells = Spells(player);
            if (spells.Count == 0) return (0, "", 0, "", 0, "");
            int at = spells.IndexOf(player.GetAmmoItem());
            ItemDrop.ItemData current = at < 0 ? null : spells[at], next = spells[(at + 1) % spells.Count], previous = spells[(at + spells.Count - 1) % spells.Count];
            return (current?.m_stack ?? 0, current?.m_shared.m_name ?? "", next.m_stack, next.m_shared.m_name, previous.m_stack, previous.m_shared.m_name);
        }
    }

    /// <summary>A portal a teleport spell opens: the first player to step in goes to its destination, and the portal is spent.</summary>
    public class TeleportMagic : MonoBehaviour
    {
        public Vector3 m_destination;
        public bool m_teleported;

        public void OnTriggerEnter(Collider other)
        {
            Player player = other.GetComponentInParent<Player>();
            if (player == null || m_teleported) return;
            Vector3 destination = m_destination;
            player.TeleportTo(destination, player.transform.rotation, true);
            m_teleported = true;
        }
    }
}

namespace MagicRevamp.Patches
{
    using static MagicRevamp.Functions.CycleSpells;

    [HarmonyPatch]
    public static class InventoryPatch
    {
        private static Inventory Book(Inventory inventory, ItemDrop.ItemData item) =>
            item?.m_shared.m_ammoType == SpellAmmo && SpellBookContainer(Player.m_localPlayer) is { } book && book != inventory ? book : null;

        /// <summary>A scroll in the book counts as held.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem)), HarmonyPostfix]
        public static void ContainsItem_Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!__result && Book(__instance, item) is { } book) __result = book.ContainsItem(item);
        }

        /// <summary>Spell ammo not found is looked up in the book.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem)), HarmonyPostfix]
        public static void GetAmmoItem_Postfix(Inventory __instance, ref ItemDrop.ItemData __result, string ammoName, string matchPrefabName)
        {
            if (__result == null && ammoName == SpellAmmo && SpellBookContainer(Player.m_localPlayer) is { } book && book != __instance)
                __result = book.GetAmmoItem(ammoName, matchPrefabName);
        }

        /// <summary>A scroll not removed is taken from the book's stack of that name.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(ItemDrop.ItemData), typeof(int)), HarmonyPostfix]
        public static void RemoveItem_Postfix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            if (!__result && Book(__instance, item) is { } book && book.GetAllItems().Find(i => i.m_shared.m_name == item.m_shared.m_name) is { } scroll)
                __result = book.RemoveItem(scroll, amount);
        }

        /// <summary>A scroll added to the local player's inventory moves into the book.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)), HarmonyPostfix]
        public static void AddItem_Postfix(Inventory __instance, ref ItemDrop.ItemData __result)
        {
            if (__result != null && __result.m_shared.m_name.StartsWith("$bmr_scroll_") && __instance == Player.m_localPlayer?.GetInventory() &&
                SpellBookContainer(Player.m_localPlayer) is { } book && __instance.RemoveItem(__result))
                book.AddItem(__result);
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr))]
    public static class AttackPatch
    {
        /// <summary>Reads the cost through GetAttackEitr below instead of the weapon attack's field.</summary>
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> EitrTranspiler(IEnumerable<CodeInstruction> instructions) =>
            instructions.Select(code => code.LoadsField(AccessTools.Field(typeof(Attack), nameof(Attack.m_attackEitr)))
                ? new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AttackPatch), nameof(GetAttackEitr))).MoveLabelsFrom(code) : code);

        /// <summary>The local player's equipped scroll's cost, else the attack's own.</summary>
        public static float GetAttackEitr(Attack attack) =>
            Player.m_localPlayer?.GetAmmoItem() is { } ammo && ammo.m_shared.m_ammoType == SpellAmmo ? ammo.m_shared.m_attack.m_attackEitr : attack.m_attackEitr;
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    public static class HudPatch
    {
        /// <summary>Tints the crosshair violet while a spell staff is held.</summary>
        [HarmonyPostfix]
        public static void UpdateCrosshair_Postfix(Hud __instance, Player player)
        {
            if (player.GetCurrentWeapon()?.m_shared.m_ammoType == SpellAmmo && __instance.m_crosshair) __instance.m_crosshair.color = new Color(0.6f, 0.3f, 1f);
        }
    }
}
