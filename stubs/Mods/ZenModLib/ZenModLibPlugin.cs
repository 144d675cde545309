// Stand-in for Zen.ModLib (ZenDragon.Zen.ModLib): the plug-in class, which applies its fixes to the
// game under its own Harmony id.
using BepInEx;
using HarmonyLib;

namespace Zen
{
    [BepInPlugin("ZenDragon.Zen.ModLib", "Zen.ModLib", "1.0.0")]
    public class ZenModLibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("ZenDragon.Zen.ModLib").Patch(AccessTools.Method(typeof(ZDOMan), "SendZDOToPeers2"),
                prefix: new HarmonyMethod(typeof(FixVanilla.Optimizations.OptimizeNetworkZDOManSendToPeers2), nameof(FixVanilla.Optimizations.OptimizeNetworkZDOManSendToPeers2.ZDOMan_SendZDOToPeers2)));
        }
    }
}
