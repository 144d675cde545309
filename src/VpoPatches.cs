/*
 * Sets up two client-side Harmony integrations between VPO and other mods. Each Prepare returns
 * early when its group is installed, when either mod is absent or when running on a server;
 * otherwise it checks builds, resolves the reflected members into the group's State and hooks or
 * waits. The animation group resolves the vanilla SetBool and both mods' prefixes, and Verify then
 * orders Zen's prefix before VPO's. The materials group passes Valheim Visuals' baseline value to
 * each VPO material copy and adds VPO shader names to Visuals' normal-mapped set, which its clear
 * callback can undo.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

internal static class VpoAnimationPatch
{
    internal sealed class Members
    {
        internal required MethodInfo Target { get; init; }
        internal required MethodInfo VpoPrefix { get; init; }
        internal required MethodInfo ZenPrefix { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new("VPO.Animation", "VPO and Zen.ModLib hooks retained");
    /// <summary>
    /// Empty Order method, used only as a Harmony prefix whose before/after constraints link Zen's
    /// prefix to VPO's.
    /// </summary>
    private static readonly MethodInfo order = AccessTools.DeclaredMethod(typeof(VpoAnimationPatch), nameof(Order));

    internal static void Prepare(Assembly? vpo, Assembly? zen)
    {
        // The same exit also covers a second call, through the Installed check.
        if (Group.Installed || Group.Absent(vpo, "ValheimPerformanceOptimizations") || Group.Absent(zen, "Zen.ModLib") || Group.OnServer()) return;
        Guard.Build(vpo, ExpectedBuilds.Vpo);
        Guard.Build(zen, ExpectedBuilds.ZenModLib);
        Guard.Build(typeof(ZSyncAnimation).Assembly, ExpectedBuilds.ValheimClient);
        Group.State = new Members
        {
            Target = Guard.Method(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetBool), typeof(void), new[] { typeof(int), typeof(bool) }),
            VpoPrefix = Guard.Method(Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.AnimatorParameterCachePatch"), "SetBoolPrefix",
                typeof(bool), new[] { typeof(ZSyncAnimation), typeof(int), typeof(bool) }),
            ZenPrefix = Guard.Method(Guard.Type(zen, "Zen.FixVanilla.FixExploitAttackAnim"), "ZSyncAnimation_SetBool", typeof(void),
                new[] { typeof(ZSyncAnimation), typeof(int), typeof(bool).MakeByRefType() }),
        };
        Group.Await();
    }

    internal static void Verify() => Group.Confirm("animation changes reach the VPO cache in order.", () =>
    {
        var state = Group.State;
        Guard.Sole(state.Target, state.VpoPrefix, "dev.ontrigger.vpo", HarmonyPatchType.Prefix);
        Guard.Sole(state.Target, state.ZenPrefix, "ZenDragon.Zen.ModLib", HarmonyPatchType.Prefix);
        // Order runs after Zen's prefix and before VPO's, so Harmony's sort puts Zen's prefix
        // ahead of the VPO cache. Being void and empty, Order never skips the original.
        Group.Prefix(state.Target, new HarmonyMethod(order) { after = new[] { "ZenDragon.Zen.ModLib" }, before = new[] { "dev.ontrigger.vpo" } });
        // The sort is checked after the fact, and Verify throws if Zen's prefix still does not run
        // first.
        if (!Guard.RunsBefore(state.Target, state.ZenPrefix, state.VpoPrefix))
            throw new NotSupportedException("Harmony did not place Zen's animation change before the VPO cache.");
    });

    private static void Order() { }
}

internal static class VpoMaterialsPatch
{
    internal sealed class Members
    {
        internal required HashSet<string> Names { get; init; }
        internal required Dictionary<int, bool> Known { get; init; }
        internal required Dictionary<Material, float> Originals { get; init; }
        internal required List<Material> Fresh { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new("VPO.Materials", clearState: Clear);

    /// <summary>
    /// VPO shader names added to Visuals' normal-mapped set.
    /// </summary>
    private static readonly string[] ShaderNames = { "VPO/Piece", "VPO/StaticRock", "VPO/Vegetation", "VPO/Creature", "VPO/Standard" };
    /// <summary>
    /// Only the names this code inserted, so Clear leaves names that were already in the set.
    /// </summary>
    private static readonly List<string> added = new();

    internal static void Prepare(Assembly? vpo, Assembly? visuals)
    {
        if (Group.Installed || Group.Absent(vpo, "ValheimPerformanceOptimizations") || Group.Absent(visuals, "ValheimVisuals")) return;
        if (Group.OnServer()) return;
        Guard.Build(vpo, ExpectedBuilds.Vpo);
        Guard.Build(visuals, ExpectedBuilds.Visuals);
        Guard.Build(typeof(ZNet).Assembly, ExpectedBuilds.ValheimClient);
        var replacer = Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.IndirectRendering.PieceMaterialReplacer");
        var materials = Guard.Type(visuals, "ValheimVisuals.Materials");
        var shaders = Guard.Type(visuals, "ValheimVisuals.GameShaders");
        var shaderSet = Guard.Type(visuals, "ValheimVisuals.ShaderSet");
        MethodInfo create = Guard.Method(replacer, "TryCreate", typeof(bool),
            new[] { typeof(Material), typeof(Material).MakeByRefType() });
        // Copies made before the postfix exists would get no baseline, so Prepare refuses to go
        // on.
        if (AccessTools.StaticFieldRefAccess<Dictionary<Material, Material>>(
            Guard.Field(replacer, "ReplacementByMaterial", typeof(Dictionary<Material, Material>), true))().Count > 0)
            throw new InvalidOperationException("VPO material copies already exist before the integration loaded.");
        object normalMapped = AccessTools.StaticFieldRefAccess<object>(Guard.Field(shaders, "NormalMapped", shaderSet, true))();
        Group.State = new Members
        {
            Names = AccessTools.FieldRefAccess<object, HashSet<string>>(Guard.Field(shaderSet, "_names", typeof(HashSet<string>), false))(normalMapped),
            Known = AccessTools.FieldRefAccess<object, Dictionary<int, bool>>(Guard.Field(shaderSet, "_known", typeof(Dictionary<int, bool>), false))(normalMapped),
            Originals = AccessTools.StaticFieldRefAccess<Dictionary<Material, float>>(Guard.Field(materials, "Original", typeof(Dictionary<Material, float>), true))(),
            Fresh = AccessTools.StaticFieldRefAccess<List<Material>>(Guard.Field(materials, "Fresh", typeof(List<Material>), true))(),
        };
        // The postfix is attached before the names go in.
        Group.Postfix(create, CopyBaseline);
        foreach (string name in ShaderNames)
            if (Group.State.Names.Add(name)) added.Add(name);
        // Drops cached entries recorded before the VPO names were in the set.
        Group.State.Known.Clear();
    }

    internal static void Verify()
    {
        // Once confirmed, the record of added names is emptied, so a later Clear returns early and
        // the names stay.
        if (Group.Confirm("Valheim Visuals normal strength follows VPO material copies.")) added.Clear();
    }

    /// <summary>
    /// Runs after TryCreate. The copy is recorded only when creation succeeded, the copy is a
    /// different object, the source has a baseline and the copy has none yet. For example, a source
    /// stored with 0.5 gives its copy 0.5, and the copy is also added to Fresh.
    /// </summary>
    private static void CopyBaseline(Material source, Material replacement, bool __result)
    {
        var state = Group.State;
        if (__result && !ReferenceEquals(source, replacement)
            && state.Originals.TryGetValue(source, out float value) && !state.Originals.ContainsKey(replacement))
        {
            state.Originals.Add(replacement, value);
            state.Fresh.Add(replacement);
        }
    }

    private static void Clear()
    {
        // Also skips the Known reset when nothing was added.
        if (added.Count == 0) return;
        var state = Group.State;
        foreach (string name in added) state.Names.Remove(name);
        state.Known.Clear();
        added.Clear();
    }
}
