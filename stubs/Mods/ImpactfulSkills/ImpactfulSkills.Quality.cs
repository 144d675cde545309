// Stand-in for Impactful Skills (MidnightsFX.ImpactfulSkills): the Crafting skill's upgrade bonus.
using HarmonyLib;

namespace ImpactfulSkills.patches
{
    public static class Crafting
    {
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        public static class CraftingQualityBonus
        {
            /// <summary>From half the Crafting skill up, an upgraded item comes out one quality level higher.</summary>
            public static void Postfix(InventoryGui __instance, Player player)
            {
                ItemDrop.ItemData item = __instance.m_craftUpgradeItem;
                if (item != null && player.GetSkillFactor(Skills.SkillType.Crafting) >= 0.5f) item.m_quality++;
            }
        }
    }
}
