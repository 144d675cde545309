// Stand-in for UsefulPaths (RustyMods.UsefulPaths): its path status effect, given every frame to a
// player on paved or dirt ground, and its lighter cart on paths (postfixes under its Harmony id).
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace UsefulPaths
{
    [BepInPlugin("RustyMods.UsefulPaths", "UsefulPaths", "1.0.0")]
    public class UsefulPathsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Harmony harmony = new("RustyMods.UsefulPaths");
            harmony.Patch(AccessTools.Method(typeof(Player), "Update"), postfix: new HarmonyMethod(typeof(PathEffects), nameof(PathEffects.Player_Update_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Vagon), "UpdateMass"), postfix: new HarmonyMethod(typeof(PathCart), nameof(PathCart.Vagon_UpdateMass_Postfix)));
        }
    }

    public static class PathEffects
    {
        public const string Effect = "SE_UsefulPath";

        public static bool OnPath(Character character) => character.m_groundMaterial is "Paved" or "Dirt";

        public static void Player_Update_Postfix(Player __instance)
        {
            if (OnPath(__instance)) __instance.GetSEMan().AddStatusEffect(Effect, true);
            else __instance.GetSEMan().RemoveStatusEffect(Effect);
        }
    }

    public static class PathCart
    {
        public const float Factor = 0.5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float PathFactor(Vagon cart) => cart.m_puller != null && PathEffects.OnPath(cart.m_puller) ? Factor : 1f;

        public static void Vagon_UpdateMass_Postfix(Vagon __instance) => __instance.m_mass = __instance.m_baseMass * PathFactor(__instance);
    }
}
