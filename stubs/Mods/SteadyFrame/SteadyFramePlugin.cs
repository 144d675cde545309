// Stand-in for SteadyFrame (ru.ivest.steadyframe): its plug-in class, which applies its frame
// pacing under its own Harmony id.
using BepInEx;
using HarmonyLib;

namespace SteadyFrame
{
    [BepInPlugin("ru.ivest.steadyframe", "SteadyFrame", "1.0.0")]
    public class SteadyFramePlugin : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony("ru.ivest.steadyframe").Patch(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.UpdateSupport)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SupportBudget), nameof(SupportBudget.UpdateSupport))));
    }
}
