// Stand-in for Zen.ModLib (ZenDragon.Zen.ModLib): its plug-in class, which applies its fixes to
// vanilla under its own Harmony id.
using BepInEx;
using HarmonyLib;

namespace Zen
{
    [BepInPlugin("ZenDragon.Zen.ModLib", "Zen.ModLib", "1.2.0")]
    public class ZenModLibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Harmony harmony = new("ZenDragon.Zen.ModLib");
            harmony.Patch(AccessTools.Method(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetBool)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(FixVanilla.FixExploitAttackAnim), nameof(FixVanilla.FixExploitAttackAnim.ZSyncAnimation_SetBool))));
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "SendZDOToPeers2"),
                prefix: new HarmonyMethod(typeof(FixVanilla.Optimizations.OptimizeNetworkZDOManSendToPeers2), nameof(FixVanilla.Optimizations.OptimizeNetworkZDOManSendToPeers2.ZDOMan_SendZDOToPeers2)));
        }
    }
}
