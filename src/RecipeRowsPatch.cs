/*
 * Prepare finds AAA Crafting's recipe list postfix and registers Rewrite. Edit locates the
 * instructions that load the kept set and the row, call Contains, and skip a SetActive(false) call
 * when the result is true. It then retargets that call to Discard. The stack at that point holds
 * the row followed by false, which matches Discard's static parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

// In AAA Crafting's recipe list postfix, each row that is not in its kept set
// is deactivated. This replaces that SetActive call with Discard, which also
// destroys the row while this group is enabled.
internal static class RecipeRowsPatch
{
    internal static readonly PatchGroup Group = new("UI.AAARecipeRows", "AAA behavior retained");

    private static readonly MethodInfo contains = Guard.Method(typeof(HashSet<GameObject>), nameof(HashSet<GameObject>.Contains), typeof(bool), typeof(GameObject));
    private static readonly MethodInfo setActive = Guard.Method(typeof(GameObject), nameof(GameObject.SetActive), typeof(void), typeof(bool));
    private static readonly MethodInfo discard = AccessTools.DeclaredMethod(typeof(RecipeRowsPatch), nameof(Discard));

    // Deactivates the row as before and destroys it while this group is enabled.
    private static void Discard(GameObject row, bool active)
    {
        // SetActive runs first so the row is hidden at once, because Unity's Destroy takes effect
        // only at the end of the frame.
        row.SetActive(active);
        if (Group.Enabled)
            UnityEngine.Object.Destroy(row);
    }

    internal static void Prepare(Assembly assembly)
    {
        if (Group.Installed || Group.Absent(assembly, "AzuAntiArthriticCrafting") || Group.OnServer())
            return;
        Guard.Build(assembly, ExpectedBuilds.AaaCrafting);
        Guard.Build(typeof(InventoryGui).Assembly, ExpectedBuilds.ValheimClient);

        var postfix = Guard.Method(
            Guard.Type(assembly, "AzuAntiArthriticCrafting.Patches.PaginatorPatches+InventoryGuiUpdateRecipeListPatch"),
            "Postfix", typeof(void), typeof(InventoryGui), typeof(List<global::Recipe>).MakeByRefType());
        Group.Transpiler(postfix, Rewrite);
    }

    internal static void Verify() => Group.Confirm("cleaning up discarded AAA Crafting upgrade recipe rows.");

    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
        Group.Transpile(__originalMethod, instructions, "the discarded-row branch no longer matches", code => Edit(__originalMethod, code));

    private static bool Edit(MethodBase method, List<CodeInstruction> code)
    {
        // BranchesTo requires the brtrue at i+3 to jump to the load of local 34 at i+7, so the
        // SetActive in between runs only for rows that are not in the set.
        var site = ILMatch.Site(code, i => ILMatch.Sequence(code, i, [
            ILMatch.IsLoad(10), ILMatch.IsLoad(35), ILMatch.Calls(contains), BranchTrue,
            ILMatch.IsLoad(35), ILMatch.Is(OpCodes.Ldc_I4_0), ILMatch.Calls(setActive), ILMatch.IsLoad(34),
        ]) && ILMatch.BranchesTo(code, i + 3, i + 7) && code.Skip(i).Take(7).All(ILMatch.Plain));
        // When there is no site or the local types differ, nothing is changed.
        if (site < 0 || !ILMatch.Locals(method, 47, (10, typeof(HashSet<GameObject>)), (34, typeof(int)), (35, typeof(GameObject))))
            return false;

        // site+6 is the SetActive call; Call is used because Discard is static.
        code[site + 6].opcode = OpCodes.Call;
        code[site + 6].operand = discard;
        return true;
    }

    /// <summary>
    /// Both the long and short branch forms are accepted.
    /// </summary>
    private static bool BranchTrue(CodeInstruction code) => code.opcode == OpCodes.Brtrue || code.opcode == OpCodes.Brtrue_S;
}
