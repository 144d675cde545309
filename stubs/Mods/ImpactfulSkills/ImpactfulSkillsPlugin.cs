// Stand-in for Impactful Skills (MidnightsFX.ImpactfulSkills): its plug-in class, which applies every
// patch class of this assembly under its Harmony id.
using BepInEx;
using HarmonyLib;

namespace ImpactfulSkills
{
    [BepInPlugin("MidnightsFX.ImpactfulSkills", "ImpactfulSkills", "0.5.8")]
    public partial class ImpactfulSkillsPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("MidnightsFX.ImpactfulSkills").PatchAll(typeof(ImpactfulSkillsPlugin).Assembly);
    }
}
