// Stand-in for Quick Stack Store (goldenrevolver.quick_stack_store): its two ranges, the chests it
// knows (each chest registers as it wakes), quick stack of the player's items into chests in range
// that already hold that item, and restock of the player's stacks from chests in range. Chests
// another user holds are left alone.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack - Store - Sort - Trash - Restock", "1.4.9")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            QSSConfig.QuickStackToNearbyRange = Config.Bind("Quick Stack", "Quick Stack To Nearby Range", 10f, "Metres within which chests take quick-stacked items.");
            QSSConfig.RestockFromNearbyRange = Config.Bind("Restock", "Restock From Nearby Range", 10f, "Metres within which chests restock the player's stacks.");
            new Harmony("goldenrevolver.quick_stack_store").Patch(AccessTools.Method(typeof(Container), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ContainerFinder), nameof(ContainerFinder.Register))));
        }
    }

    public static class QSSConfig
    {
        public static ConfigEntry<float> QuickStackToNearbyRange = null!;
        public static ConfigEntry<float> RestockFromNearbyRange = null!;
    }

    public static class ContainerFinder
    {
        public static readonly List<Container> AllContainers = new();

        public static void Register(Container __instance) => AllContainers.Add(__instance);

        /// <summary>The live chests within range of the player that no other user holds, nearest first.</summary>
        public static List<Container> FindContainersInRange(Player player, float range)
        {
            AllContainers.RemoveAll(chest => !chest);
            Vector3 at = player.transform.position;
            return AllContainers.Where(chest => !chest.IsInUse() && Vector3.Distance(chest.transform.position, at) <= range)
                .OrderBy(chest => Vector3.Distance(chest.transform.position, at)).ToList();
        }
    }

    public static class QuickStackModule
    {
        /// <summary>Moves each unequipped stack of the player's into the first chest in range that holds that item.</summary>
        public static void DoQuickStack(Player player)
        {
            Inventory own = player.GetInventory();
            foreach (Container chest in ContainerFinder.FindContainersInRange(player, QSSConfig.QuickStackToNearbyRange.Value))
                foreach (ItemDrop.ItemData item in own.GetAllItems().Where(i => !i.m_equipped).ToList())
                    if (chest.GetInventory().CountItems(item.m_shared.m_name) > 0 && own.RemoveItem(item) && !chest.GetInventory().AddItem(item))
                        own.AddItem(item);
        }
    }

    public static class RestockModule
    {
        /// <summary>Fills each of the player's stacks up to its maximum from the same items in chests in range.</summary>
        public static void DoRestock(Player player)
        {
            foreach (Container chest in ContainerFinder.FindContainersInRange(player, QSSConfig.RestockFromNearbyRange.Value))
                foreach (ItemDrop.ItemData mine in player.GetInventory().GetAllItems())
                    foreach (ItemDrop.ItemData theirs in chest.GetInventory().GetAllItems().Where(mine.IsSameType).ToList())
                    {
                        int take = Mathf.Min(mine.m_shared.m_maxStackSize - mine.m_stack, theirs.m_stack);
                        if (take <= 0) break;
                        mine.m_stack += take;
                        chest.GetInventory().RemoveItem(theirs, take);
                    }
        }
    }
}
