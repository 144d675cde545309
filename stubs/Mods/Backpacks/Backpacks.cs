// Stand-in for Backpacks (org.bepinex.plugins.backpacks): the container each backpack item carries,
// which MagicRevamp's spell book is.
using System.Runtime.CompilerServices;
using BepInEx;

namespace Backpacks
{
    [BepInPlugin("org.bepinex.plugins.backpacks", "Backpacks", "1.0.0")]
    public class BackpacksPlugin : BaseUnityPlugin { }

    public static class API
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Inventory> contents = new();

        /// <summary>The items the backpack holds, empty the first time it is opened.</summary>
        public static Inventory GetInventory(ItemDrop.ItemData backpack) => contents.GetValue(backpack, _ => new Inventory("Backpack", 6, 3));
    }
}
