// Stand-in for HarmonyX's rule that a prefix returning nothing always runs, even after another
// prefix skipped the original (Lib.Harmony skips such a prefix when it takes an object argument).
extern alias lib;

using System.Reflection;

namespace HarmonyLib
{
    internal static class PrefixRuns
    {
        private static readonly MethodInfo rule = lib::HarmonyLib.AccessTools.Method("HarmonyLib.MethodCreatorTools:AffectsOriginal");
        private static readonly MethodInfo always = typeof(PrefixRuns).GetMethod(nameof(Always), BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>Puts the rule in place, again after anything unpatched it.</summary>
        internal static void Ensure()
        {
            if (lib::HarmonyLib.Harmony.GetPatchInfo(rule)?.Postfixes.Count is not > 0)
                new lib::HarmonyLib.Harmony("HarmonyX.PrefixRuns").Patch(rule, postfix: new lib::HarmonyLib.HarmonyMethod(always));
        }

        private static void Always(MethodInfo __1, ref bool __result) => __result &= __1.ReturnType != typeof(void);
    }
}
