using System;
using System.Reflection;
using HarmonyLib;

namespace CrossModCompat;

/// <summary>Impactful Skills' upgrade quality bonus goes only to a craft that ran, so a skipped upgrade keeps its quality.</summary>
internal static class QualityPatch
{
    internal sealed class Members
    {
        internal required MethodInfo Target { get; init; }
        internal required MethodInfo Bonus { get; init; }
        internal required Action<InventoryGui, Player> Grant { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new("Crafting.Quality");

    internal static void Install(Assembly? impactfulSkills, Assembly? craftyBoxes, Assembly? aaaCrafting)
    {
        if (Group.Installed || Group.Absent(impactfulSkills, "ImpactfulSkills") || Group.Absent(craftyBoxes, "AzuCraftyBoxes") || Group.Absent(aaaCrafting, "AzuAntiArthriticCrafting")) return;
        if (Group.OnServer()) return;
        // Crafty Boxes and AAA Crafting skip or defer crafts from their own DoCrafting prefixes, and
        // Harmony still runs Impactful Skills' postfix then; the three were audited together.
        Guard.Build(impactfulSkills, ExpectedBuilds.ImpactfulSkills);
        Guard.Build(craftyBoxes, ExpectedBuilds.CraftyBoxes);
        Guard.Build(aaaCrafting, ExpectedBuilds.AaaCrafting);
        Guard.Build(typeof(InventoryGui).Assembly, ExpectedBuilds.ValheimClient);

        var bonus = Guard.Method(Guard.Type(impactfulSkills, "ImpactfulSkills.patches.Crafting+CraftingQualityBonus"),
            "Postfix", typeof(void), typeof(InventoryGui), typeof(Player));
        Group.State = new Members
        {
            Target = Guard.Method(typeof(InventoryGui), "DoCrafting", typeof(void), typeof(Player)),
            Bonus = bonus,
            Grant = AccessTools.MethodDelegate<Action<InventoryGui, Player>>(bonus),
        };
        // Patching is deferred to Verify, once every plug-in has patched.
        Group.Await();
    }

    internal static void Verify() => Group.Confirm("upgraded items keep the quality level that was asked for when their craft is skipped.", () =>
    {
        var members = Group.State;
        // Impactful Skills' own postfix is removed first, so its bonus runs only through the
        // postfix added below.
        Group.Remove(members.Target, members.Bonus, "MidnightsFX.ImpactfulSkills", HarmonyPatchType.Postfix);
        Group.Postfix(members.Target, Grant);
    });

    /// <summary>Gives the bonus only when no prefix skipped DoCrafting.</summary>
    private static void Grant(InventoryGui __instance, Player __0, bool __runOriginal)
    {
        if (__runOriginal) Group.State.Grant(__instance, __0);
    }
}
