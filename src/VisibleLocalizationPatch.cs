/*
 * Rewrites the game's ReLocalizeVisible so that its child searches for Text and TMP_Text labels
 * pass false instead of true, which leaves inactive labels out. On the client, Prepare checks the
 * game builds and registers Rewrite as the method's transpiler. Rewrite hands Group.Transpile a
 * check that the method still reads activeInHierarchy exactly twice and that both searches match
 * the expected pattern. ExcludeInactive makes the edit for each search.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CrossModCompat;

internal static class VisibleLocalizationPatch
{
    internal static readonly PatchGroup Group = new("UI.VisibleLocalization");

    private static readonly MethodInfo gameObjectGetter = Guard.Getter(
        typeof(Component), "gameObject", typeof(GameObject));
    private static readonly MethodInfo activeInHierarchyGetter = Guard.Getter(
        typeof(GameObject), "activeInHierarchy", typeof(bool));
    /// <summary>
    /// This is the bool overload of GetComponentsInChildren, which is generic; the two closed
    /// versions built from it are what the IL calls are compared against.
    /// </summary>
    private static readonly MethodInfo childSearch = AccessTools.Method(
        typeof(GameObject), "GetComponentsInChildren",
        new[] { typeof(bool) });
    private static readonly MethodInfo textSearch = childSearch.MakeGenericMethod(typeof(Text));
    private static readonly MethodInfo tmpSearch = childSearch.MakeGenericMethod(typeof(TMPro.TMP_Text));

    internal static void Prepare()
    {
        if (Group.Installed || Group.OnServer()) return;
        Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimClient);
        Guard.Build(typeof(Localization).Assembly, ExpectedBuilds.GuiUtilsClient);
        Group.Transpiler(Guard.Method(typeof(Localization), "ReLocalizeVisible", typeof(void), new[] { typeof(Transform) }), Rewrite);
    }

    internal static void Verify() => Group.Confirm("skipping inactive UI labels during localization.");

    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        // The checks run left to right and stop at the first false one, so if activeInHierarchy is
        // not read exactly twice, neither search is edited.
        return Group.Transpile(original, instructions,
            "ReLocalizeVisible no longer has both audited visible text searches",
            code => code.Count(i => i.Calls(activeInHierarchyGetter)) == 2
                && ExcludeInactive(code, textSearch) && ExcludeInactive(code, tmpSearch));
    }

    // Search(true) includes inactive children; the flag is replaced with false.
    private static bool ExcludeInactive(List<CodeInstruction> code, MethodInfo search)
    {
        int call = ILMatch.Unique(code, i => code[i].Calls(search));
        // The four instructions that end at the call must load argument 1, get its gameObject,
        // push true, then search. For example, a call at index 10 checks indices 7 to 10, and
        // index 9 holds the flag.
        if (!ILMatch.Sequence(code, call - 3, ILMatch.Is(OpCodes.Ldarg_1), ILMatch.Calls(gameObjectGetter),
            ILMatch.Is(OpCodes.Ldc_I4_1), ILMatch.Calls(search))) return false;
        code[call - 1].opcode = OpCodes.Ldc_I4_0;
        return true;
    }
}
