// Stand-in for Azu's Crafty Boxes (Azumatt.AzuCraftyBoxes): its settings (pull range, leave one, the
// key that stops pulling), the chests it knows (each chest registers as it wakes), which items each
// chest lets be pulled, its query for the chests in range of a player, and its chest adapters.
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes.IContainers;
using AzuCraftyBoxes.Util.Functions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AzuCraftyBoxes
{
    public partial class AzuCraftyBoxesPlugin
    {
        public enum Toggle { On = 1, Off = 0 }

        public static ConfigEntry<float> mRange = null!;
        public static ConfigEntry<Toggle> leaveOne = null!;
        public static ConfigEntry<KeyCode> preventModifierKey = null!;

        private void Awake()
        {
            mRange = Config.Bind("General", "Container Range", 20f, "Metres within which chests lend their items to crafting.");
            leaveOne = Config.Bind("General", "Leave One", Toggle.Off, "Leave one item of each stack in the chest.");
            preventModifierKey = Config.Bind("General", "Prevent Pulling Key", KeyCode.LeftAlt, "While held, nothing is pulled from chests.");
            new Harmony("Azumatt.AzuCraftyBoxes").Patch(AccessTools.Method(typeof(Container), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(Boxes), nameof(Boxes.AddContainer))));
        }
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        /// <summary>True while the player holds the key that stops pulling.</summary>
        public static bool ShouldPrevent() => Input.GetKey(AzuCraftyBoxesPlugin.preventModifierKey.Value);
    }

    public static class Boxes
    {
        public static readonly List<Container> Containers = new();
        /// <summary>Per chest prefab, the item prefabs or names never pulled from it.</summary>
        public static readonly Dictionary<string, HashSet<string>> Excluded = new();

        public static void AddContainer(Container __instance)
        {
            if (!Containers.Contains(__instance)) Containers.Add(__instance);
        }

        public static bool CanItemBePulled(string container, string prefab, string name) =>
            !Excluded.TryGetValue(container, out HashSet<string> items) || !items.Contains(prefab) && !items.Contains(name);

        public static class QueryFrame
        {
            /// <summary>The live chests within range of the origin, nearest first.</summary>
            public static List<IContainer> Get<T>(T origin, float range) where T : Component
            {
                Containers.RemoveAll(chest => !chest);
                Vector3 at = origin.transform.position;
                return Containers.Where(chest => Vector3.Distance(chest.transform.position, at) <= range)
                    .OrderBy(chest => Vector3.Distance(chest.transform.position, at))
                    .Select(chest => (IContainer)new VanillaContainer(chest)).ToList();
            }
        }
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        Inventory GetInventory();
        string GetPrefabName();
        int ItemCount(string name);
        void Save();
    }

    /// <summary>The game's own chest.</summary>
    public class VanillaContainer : IContainer
    {
        private readonly Container _container;
        public VanillaContainer(Container container) => _container = container;
        public Inventory GetInventory() => _container.GetInventory();
        public string GetPrefabName() => _container.name.Replace("(Clone)", "");
        public int ItemCount(string name) => _container.GetInventory().CountItems(name);
        public void Save() => _container.Save();
    }
}
