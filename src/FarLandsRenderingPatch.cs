/*
 * Makes FarLands piece hiding and material checks work when VPO renders those pieces through
 * indirect instances. Prepare resolves VPO and FarLands members, stores them in Group.State, seeds
 * a replacement-to-original material map and installs Harmony patches. Calls to
 * Renderer.forceRenderingOff inside PieceHider are rerouted to SetHidden, which also disables the
 * renderer's indirect instance and records it in suspended. Later hooks keep that set consistent:
 * VPO resuming a batch, FarLands restoring everything, LOD changes, and Tick after the group is
 * disabled. Material lookups swap VPO replacements back to their source material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

internal static class FarLandsRenderingPatch
{
    /// <summary>
    /// Clear runs as the group's clearState callback, so tearing down re-enables suspended
    /// instances and empties the material map.
    /// </summary>
    internal static readonly PatchGroup<Members> Group = new("FarLands.Rendering", clearState: Clear);

    /// <summary>
    /// Static target that RewriteHide and RewriteRestore substitute for the forceRenderingOff
    /// setter call.
    /// </summary>
    private static readonly MethodInfo visibility =
        AccessTools.DeclaredMethod(typeof(FarLandsRenderingPatch), nameof(SetHidden));

    /// <summary>
    /// Keyed by VPO replacement material, valued by the original it was made from.
    /// </summary>
    private static readonly Dictionary<Material, Material> sources = [];
    /// <summary>
    /// Indirect instances hidden by SetHidden, which VPO must not re-enable until FarLands restores
    /// them.
    /// </summary>
    private static readonly HashSet<Behaviour> suspended = [];

    internal static void Prepare(Assembly farlands, Assembly vpo)
    {
        // Preparing twice would re-add the seeded materials, and Dictionary.Add throws on a
        // repeated key.
        if (Group.Installed) return;
        if (Group.Absent(farlands, "FarLands") || Group.Absent(vpo, "ValheimPerformanceOptimizations") || Group.OnServer()) return;
        Guard.Build(farlands, ExpectedBuilds.FarLands);
        Guard.Build(vpo, ExpectedBuilds.Vpo);
        Guard.Build(typeof(ZNet).Assembly, ExpectedBuilds.ValheimClient);
        var batchType = Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.IndirectRendering.VPOBatchedPrefab");
        var instancesField = AccessTools.DeclaredField(batchType, "instances");
        // The array element type is read here to find the indirect rendering assembly before that
        // assembly's build can be checked.
        if (instancesField == null || instancesField.IsStatic || !instancesField.FieldType.IsArray) throw new MissingFieldException(batchType.FullName, "instances");
        var indirect = instancesField.FieldType.GetElementType()?.Assembly;
        if (indirect == null) throw new NotSupportedException("VPO batched instances are not an array of a resolved type.");
        Guard.Build(indirect, ExpectedBuilds.VpoIndirect);
        var indirectType = Guard.Type(indirect, "IndirectRendering.IndirectInstance");
        // Re-checks the field against the exact resolved element type once that type is known.
        Guard.Field(batchType, "instances", indirectType.MakeArrayType(), false);
        if (!typeof(Behaviour).IsAssignableFrom(indirectType)) throw new NotSupportedException("VPO indirect instances are not behaviours.");
        var fallback = AccessTools.FieldRefAccess<object, bool>(Guard.Field(batchType, "fallback", typeof(bool), false));
        var instances = AccessTools.FieldRefAccess<object, Behaviour[]>(instancesField);
        var assignLods = AccessTools.MethodDelegate<Action<GameObject>>(Guard.Method(
                Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.IndirectRendering.LodRanges"), "Assign", typeof(void), typeof(GameObject)));
        var materialReplacer = Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.IndirectRendering.PieceMaterialReplacer");
        // Group.State must be set before any patch below runs, because the transpilers and hooks
        // read it.
        Group.State = new() { Indirect = indirectType, Batched = batchType, Fallback = fallback, Instances = instances, AssignLods = assignLods,
            ForceOff = Guard.Setter(typeof(Renderer), "forceRenderingOff", typeof(bool)) };
        // VPO's map runs original to replacement, so each pair is stored reversed; two originals
        // sharing one replacement would make Add throw.
        foreach (var pair in AccessTools.StaticFieldRefAccess<Dictionary<Material, Material>>(Guard.Field(materialReplacer,
                     "ReplacementByMaterial", typeof(Dictionary<Material, Material>), true))()) sources.Add(pair.Value, pair.Key);
        var hider = Guard.Type(farlands, "FarLands.PieceHider");
        var zone = Guard.Type(farlands, "FarLands.PieceHider+Zone");
        Group.Transpiler(Guard.Method(hider, "SwitchOff", typeof(void), typeof(Renderer), zone), RewriteHide);
        Group.Transpiler(Guard.Method(hider, "RestoreSome", typeof(bool), zone), RewriteRestore);
        Group.Postfix(Guard.Method(hider, "RestoreAll", typeof(void)), RestoreSuspended);
        Group.Postfix(Guard.Method(batchType, "ResumeIndirectRendering", typeof(void)), SuspendHidden);
        // Runs after FarLands changes LOD levels so VPO's own LOD ranges are reapplied to the same
        // object.
        Group.Postfix(Guard.Method(Guard.Type(farlands, "FarLands.GameLods"), "Set",
            typeof(void), typeof(GameObject), typeof(int)), RefreshLods);
        Group.Postfix(Guard.Method(materialReplacer, "TryCreate", typeof(bool), typeof(Material), typeof(Material).MakeByRefType()), CopySource);
        Group.Postfix(Guard.Method(Guard.Type(farlands, "FarLands.GameLooks"), "Materials", typeof(Material[]), typeof(GameObject), typeof(MeshRenderer), typeof(bool)), SourceMaterials);
        // These prefixes swap the Material argument for its source, so FarLands classifies pieces
        // by the material it expects.
        Group.Prefix(Guard.Method(Guard.Type(farlands, "FarLands.FarPieceMaterials"), "Of",
            typeof(ValueTuple<Material, int>), typeof(Material)), SourceMaterial);
        Group.Prefix(Guard.Method(Guard.Type(farlands, "FarLands.RockTypes+<>c"), "<IsBigRock>b__28_1",
            typeof(bool), typeof(Material)), SourceMaterial);
        var treeLambda = Guard.Type(farlands, "FarLands.TreeTypes+<>c");
        Group.Prefix(Guard.Method(treeLambda, "<IsBigPlant>b__15_2", typeof(bool), typeof(Material)), SourceMaterial);
        Group.Prefix(Guard.Method(treeLambda, "<IsUnderstorey>b__18_2", typeof(bool), typeof(Material)), SourceMaterial);
    }

    internal static void Verify() => Group.Confirm("FarLands visibility, LOD ranges and source materials follow VPO.");
    /// <summary>
    /// Restoring happens before the map is cleared; both rely only on static state.
    /// </summary>
    private static void Clear()
    {
        RestoreSuspended();
        sources.Clear();
    }

    internal static IEnumerable<CodeInstruction> RewriteHide(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        => Rewrite(instructions, __originalMethod, OpCodes.Ldc_I4_1);

    private static IEnumerable<CodeInstruction> RewriteRestore(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        => Rewrite(instructions, __originalMethod, OpCodes.Ldc_I4_0);

    /// <summary>
    /// Each setter call site must be preceded by the given constant (true for hiding, false for
    /// restoring); otherwise the lambda returns false rather than rewriting.
    /// </summary>
    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase method, OpCode value)
    {
        return Group.Transpile(method, instructions, "the native visibility setter changed", code =>
        {
            var setter = Group.State.ForceOff;
            int call = ILMatch.Site(code, index => code[index].Calls(setter));
            if (!ILMatch.Sequence(code, call - 1, ILMatch.Is(value), ILMatch.Calls(setter)))
                return false;
            // SetHidden takes the renderer and the bool in the same stack order as the instance
            // setter, so only the opcode and target change.
            code[call].opcode = OpCodes.Call;
            code[call].operand = visibility;
            return true;
        });
    }

    private static void SetHidden(Renderer renderer, bool hidden)
    {
        renderer.forceRenderingOff = hidden;
        // The renderer flag is always set first, so a disabled group still behaves like unpatched
        // FarLands.
        if (!Group.Active(out var state)) return;
        var found = renderer.GetComponent(state.Indirect);
        if (found == null || found is not Behaviour component) return;
        if (hidden)
        {
            component.enabled = false;
            suspended.Add(component);
            return;
        }
        // Restoring leaves the instance disabled when its batch is on VPO's fallback path, where
        // Unity renders the renderer directly.
        component.enabled = !UnityPath(renderer, state);
        suspended.Remove(component);
    }

    /// <summary>
    /// Returns the batch's fallback flag; an instance with no VPOBatchedPrefab parent throws
    /// instead.
    /// </summary>
    private static bool UnityPath(Component instance, Members m)
    {
        var root = instance.GetComponentInParent(m.Batched);
        if (root == null)
            throw new InvalidOperationException("A VPO indirect instance has no VPOBatchedPrefab parent.");
        return m.Fallback(root);
    }

    /// <summary>
    /// VPO resuming a batch would re-enable every instance, so those FarLands still hides are
    /// switched back off.
    /// </summary>
    private static void SuspendHidden(object __instance)
    {
        if (!Group.Active(out var state)) return;
        foreach (var instance in state.Instances(__instance))
            if (suspended.Contains(instance)) instance.enabled = false;
    }
    private static void RestoreSuspended()
    {
        foreach (var instance in suspended)
            if (instance != null) instance.enabled = !UnityPath(instance, Group.State);
        suspended.Clear();
    }
    /// <summary>
    /// Once the group is disabled, the next tick re-enables anything still suspended, since
    /// SetHidden no longer tracks instances.
    /// </summary>
    internal static void Tick() { if (!Group.Enabled && suspended.Count != 0) RestoreSuspended(); }
    private static void RefreshLods(GameObject root)
    {
        if (!Group.Active(out var state)) return;
        state.AssignLods(root);
        // Includes inactive children; only enabled instances are cycled.
        foreach (Behaviour instance in root.GetComponentsInChildren(state.Indirect, true))
            if (instance.enabled)
            {
                // Disabling then enabling fires OnDisable and OnEnable, so each instance picks up
                // the newly assigned LOD ranges.
                instance.enabled = false;
                instance.enabled = true;
            }
    }
    /// <summary>
    /// Records only successful replacements that produced a different material; a later replacement
    /// overwrites an earlier entry for the same key.
    /// </summary>
    private static void CopySource(Material source, Material replacement, bool __result)
    {
        if (Group.Enabled && __result && !ReferenceEquals(source, replacement)) sources[replacement] = source;
    }
    /// <summary>
    /// Null and unknown materials come back unchanged.
    /// </summary>
    private static Material Source(Material material) => Group.Enabled && material != null && sources.TryGetValue(material, out var original) ? original : material;
    private static void SourceMaterial(ref Material __0) => __0 = Source(__0);
    /// <summary>
    /// Copy-on-write: the array FarLands returned is never modified; for [a, r] with r made from a,
    /// a new array [a, a] is returned, and if nothing maps, the same array is kept.
    /// </summary>
    private static void SourceMaterials(ref Material[] __result)
    {
        if (!Group.Enabled) return; Material[] copy = null;
        for (int i = 0; i < __result.Length; i++)
        {
            var material = Source(__result[i]);
            if (ReferenceEquals(material, __result[i])) continue;
            copy ??= [.. __result];
            copy[i] = material;
        }
        if (copy != null) __result = copy;
    }
    /// <summary>
    /// Resolved VPO members stored in Group.State by Prepare.
    /// </summary>
    internal sealed class Members
    {
        internal required Type Indirect { get; init; }
        internal required Type Batched { get; init; }
        internal required AccessTools.FieldRef<object, bool> Fallback { get; init; }
        internal required AccessTools.FieldRef<object, Behaviour[]> Instances { get; init; }
        internal required Action<GameObject> AssignLods { get; init; }
        internal required MethodInfo ForceOff { get; init; }
    }
}
