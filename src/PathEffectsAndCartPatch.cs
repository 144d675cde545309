using System.Reflection;

namespace CrossModCompat;

/// <summary>UsefulPaths' path status effects, and a cart on paths with ImpactfulSkills.</summary>
internal static class PathEffectsAndCartPatch
{
    internal static readonly PatchGroup Effects = new("UsefulPaths.Effects");
    internal static readonly PatchGroup Cart = new("UsefulPaths.Cart");

    internal static void PrepareEffects(Assembly? usefulPaths)
    {
        if (Effects.Installed || Effects.Absent(usefulPaths, "UsefulPaths")) return;
        Effects.Inactive("not yet supported");
    }

    internal static void PrepareCart(Assembly? usefulPaths, Assembly? impactfulSkills)
    {
        if (Cart.Installed || Cart.Absent(usefulPaths, "UsefulPaths") || Cart.Absent(impactfulSkills, "ImpactfulSkills")) return;
        Cart.Inactive("not yet supported");
    }

    internal static void VerifyEffects() => Effects.Confirm("path status effects apply once.");

    internal static void VerifyCart() => Cart.Confirm("a cart on a path keeps its skill bonus.");
}
