// Stand-in for ReforgedPotential (akuichi.ReforgedPotential): at the Forge of Potential, an upgrade
// is its own reforge, which raises the item's quality and counts the reforge on the item, in place
// of the game's craft.
using BepInEx;
using HarmonyLib;

namespace ReforgedPotential
{
    [BepInPlugin("akuichi.ReforgedPotential", "ReforgedPotential", "0.9.4")]
    public class ReforgedPotential : BaseUnityPlugin
    {
        public const string Reforges = "ReforgedPotential.Reforges";

        private void Awake() => new Harmony("selvito.ReforgedPotential").Patch(
            AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(InventoryGuiPatch), nameof(InventoryGuiPatch.DoCraftingPrefix))));

        public static class InventoryGuiPatch
        {
            /// <summary>Reforges an item upgraded at the Forge of Potential, and skips the game's craft then.</summary>
            public static bool DoCraftingPrefix(InventoryGui __instance, Player player)
            {
                ItemDrop.ItemData item = __instance.m_craftUpgradeItem;
                if (!__instance.m_craftUpgrader || item == null) return true;
                item.m_quality++;
                item.m_customData.TryGetValue(Reforges, out string done);
                item.m_customData[Reforges] = (int.TryParse(done, out int count) ? count + 1 : 1).ToString();
                return false;
            }
        }
    }
}
