// Stand-in for ImpactfulSkills' cart: the puller's run skill lightens the cart it pulls.
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ImpactfulSkills.Patches
{
    [HarmonyPatch(typeof(Vagon), "UpdateMass")]
    public static class Cart
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float SkillFactor(Vagon cart) =>
            cart.m_puller is Player player ? 1f - 0.5f * player.GetSkillFactor(Skills.SkillType.Run) : 1f;

        [HarmonyPostfix]
        public static void Vagon_UpdateMass_Postfix(Vagon __instance) => __instance.m_mass = __instance.m_baseMass * SkillFactor(__instance);
    }
}
