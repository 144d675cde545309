// Stand-in for ImpactfulSkills (MidnightsFX.ImpactfulSkills): the plug-in class, which applies its
// skill effects to the game under its own Harmony id.
using BepInEx;
using HarmonyLib;

namespace ImpactfulSkills
{
    [BepInPlugin("MidnightsFX.ImpactfulSkills", "ImpactfulSkills", "1.0.0")]
    public class ImpactfulSkillsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Harmony harmony = new("MidnightsFX.ImpactfulSkills");
            harmony.Patch(AccessTools.Method(typeof(Vagon), "UpdateMass"), postfix: new HarmonyMethod(typeof(Patches.Cart), nameof(Patches.Cart.Vagon_UpdateMass_Postfix)));
        }
    }
}
