using System;
using System.Reflection;
using HarmonyLib;

namespace CrossModCompat;

/// <summary>
/// UsefulPaths restarts its path status effect every frame the player is on a path, so it never
/// runs its course: Effects gives it once. With ImpactfulSkills, each mod sets the cart's mass from
/// its base, so the last one wins: Cart applies both.
/// </summary>
internal static class PathEffectsAndCartPatch
{
    internal sealed class CartMembers
    {
        internal required Func<Vagon, float> PathFactor { get; init; }
        internal required Func<Vagon, float> SkillFactor { get; init; }
    }

    internal static readonly PatchGroup<MethodInfo> Effects = new("UsefulPaths.Effects", "UsefulPaths' path effect retained");
    internal static readonly PatchGroup<CartMembers> Cart = new("UsefulPaths.Cart", "the last cart mass retained");
    private static readonly MethodInfo update = Guard.Method(typeof(Player), "Update", typeof(void));
    private static string effect = "";
    private static Func<Character, bool> onPath = _ => false;

    internal static void PrepareEffects(Assembly? usefulPaths)
    {
        if (Effects.Installed || Effects.Absent(usefulPaths, "UsefulPaths")) return;
        Guard.Build(usefulPaths, ExpectedBuilds.UsefulPaths);
        Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimAllRoles);
        Type paths = Guard.Type(usefulPaths, "UsefulPaths.PathEffects");
        effect = (string)Guard.Field(paths, "Effect", typeof(string), true).GetValue(null)!;
        onPath = AccessTools.MethodDelegate<Func<Character, bool>>(Guard.Method(paths, "OnPath", typeof(bool), typeof(Character)));
        Effects.State = Guard.Method(paths, "Player_Update_Postfix", typeof(void), typeof(Player));
        Effects.Prefix(Effects.State, Once);
    }

    internal static void PrepareCart(Assembly? usefulPaths, Assembly? impactfulSkills)
    {
        if (Cart.Installed || Cart.Absent(usefulPaths, "UsefulPaths") || Cart.Absent(impactfulSkills, "ImpactfulSkills")) return;
        Guard.Build(usefulPaths, ExpectedBuilds.UsefulPaths);
        Guard.Build(impactfulSkills, ExpectedBuilds.ImpactfulSkills);
        Guard.Build(typeof(Vagon).Assembly, ExpectedBuilds.ValheimAllRoles);
        Cart.State = new CartMembers
        {
            PathFactor = AccessTools.MethodDelegate<Func<Vagon, float>>(Guard.Method(Guard.Type(usefulPaths, "UsefulPaths.PathCart"), "PathFactor", typeof(float), typeof(Vagon))),
            SkillFactor = AccessTools.MethodDelegate<Func<Vagon, float>>(Guard.Method(Guard.Type(impactfulSkills, "ImpactfulSkills.Patches.Cart"), "SkillFactor", typeof(float), typeof(Vagon))),
        };
        // The lowest priority runs after both mods' postfixes.
        Cart.Postfix(Guard.Method(typeof(Vagon), "UpdateMass", typeof(void)), Combine, Priority.Last);
    }

    internal static void VerifyEffects() => Effects.Confirm("the path status effect is given once.", () =>
    {
        // The player's update calls UsefulPaths' postfix, so it is rebuilt to call the gated one.
        Guard.Sole(update, Effects.State, "RustyMods.UsefulPaths", HarmonyPatchType.Postfix);
        Effects.Rebuild(update, "UsefulPaths");
    });

    internal static void VerifyCart() => Cart.Confirm("a cart on a path keeps both the path's and the skill's lightening.");

    /// <summary>Skips UsefulPaths' postfix only while the player is on a path and already has the effect, so leaving the path still removes it.</summary>
    private static bool Once(Player __0) => !Effects.Enabled || !onPath(__0) || !__0.GetSEMan().HaveStatusEffect(effect);

    private static void Combine(Vagon __instance)
    {
        if (Cart.Active(out CartMembers? m))
            __instance.m_mass = __instance.m_baseMass * m.PathFactor(__instance) * m.SkillFactor(__instance);
    }
}
