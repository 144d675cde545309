/*
 * Replaces the final float add of InventoryGui.UpdateRecipe's upgrader sum with a call to
 * Duration, so the two operands already on the stack become Duration's arguments and its result
 * takes the sum's place. Prepare looks up AAA Crafting's toggle and duration entries by
 * reflection, stores them in Group.State, and then registers Rewrite. Duration reads that state
 * and the local option at every call. If BindConfig has not run, forgeSpeed is null and Duration
 * returns the vanilla sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;

namespace CrossModCompat;

// Applies AAA Crafting's crafting duration to the Forge of Potential. The
// upgrader duration sum in InventoryGui.UpdateRecipe is replaced by a call to
// Duration, which returns AAA Crafting's duration while its Override Crafting
// Speed is on and this option is enabled, and the vanilla sum otherwise.
internal static class ForgeSpeedPatch
{
    internal static readonly PatchGroup<Members> Group = new("Crafting.ForgeOfPotential", "vanilla forge timing retained");

    /// <summary>
    /// Duration takes two floats and returns one float, exactly as the add does, so swapping Add
    /// for a Call leaves the stack balanced.
    /// </summary>
    private static readonly MethodInfo hook = AccessTools.DeclaredMethod(typeof(ForgeSpeedPatch), nameof(Duration));

    private static ConfigEntry<bool>? forgeSpeed;

    internal static void BindConfig(ConfigFile config, ConfigSync sync)
    {
        var entry = config.Bind("Crafting", "Forge of Potential speed", true,
            "Apply AAA Crafting's Crafting Speed to the Forge of Potential when Override Crafting Speed is on. Server-controlled by default; takes effect immediately.");
        ((ConditionalConfigSync.ConditionalConfigSync)sync).AddConfigEntry(entry);
        forgeSpeed = entry;
    }

    internal static void Prepare(Assembly assembly)
    {
        // When any of these checks returns early, no transpiler is registered and Duration is
        // never called.
        if (Group.Installed || Group.Absent(assembly, "AzuAntiArthriticCrafting") || Group.OnServer())
            return;
        Guard.Build(assembly, ExpectedBuilds.AaaCrafting);
        Guard.Build(typeof(InventoryGui).Assembly, ExpectedBuilds.ValheimClient);

        var plugin = Guard.Type(assembly, "AzuAntiArthriticCrafting.AzuAntiArthriticCraftingPlugin");
        // The '+' is reflection's separator for a nested type.
        var toggle = Guard.Type(assembly, plugin.FullName + "+Toggle");
        // The toggle enum is only known at run time, so the field type is closed over it here.
        var overrideField = Guard.Field(plugin, "OverrideCraftingDuration", typeof(ConfigEntry<>).MakeGenericType(toggle), true);
        var durationField = Guard.Field(plugin, "CraftingDuration", typeof(ConfigEntry<float>), true);
        // The entry is read once and captured, so later changes to its Value are still seen
        // through mode; a null entry fails here rather than during play.
        var entry = AccessTools.StaticFieldRefAccess<object>(overrideField)() ?? throw new InvalidOperationException("AAA Crafting's speed override config is not initialized.");
        // The receiver is cast from object, and the enum result passes unchanged as int when its
        // underlying type is int; otherwise the builder throws.
        var mode = ModAccess.Call<Func<object, int>>(Guard.Getter(overrideField.FieldType, "Value", toggle));

        Group.State = new Members
        {
            OverrideMode = () => mode(entry),
            Duration = AccessTools.StaticFieldRefAccess<ConfigEntry<float>>(durationField)() ?? throw new InvalidOperationException("AAA Crafting's duration config is not initialized."),
            UpgraderDuration = Guard.Field(typeof(InventoryGui), "m_upgraderDuration", typeof(float)),
            UpgraderPerLevel = Guard.Field(typeof(InventoryGui), "m_upgraderDurationPerLevel", typeof(float)),
        };

        var updateRecipe = Guard.Method(typeof(InventoryGui), "UpdateRecipe", typeof(void), typeof(Player), typeof(float));
        Group.Transpiler(updateRecipe, Rewrite);
    }

    internal static void Verify() => Group.Confirm("Forge of Potential uses AAA Crafting's crafting speed.");

    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase original) =>
        Group.Transpile(original, instructions, matcher => EditRewrite(matcher, Group.State));

    // Matches m_upgraderDuration + level * m_upgraderDurationPerLevel and
    // turns the final add into a call to Duration.
    private static string? EditRewrite(CodeMatcher matcher, Members m)
    {
        // Before the Add, the stack holds the base duration and the level (local 2, converted to
        // float) multiplied by the per-level duration. For example, base 2, per-level 1 and level
        // 3 give 5 in vanilla, while the override ignores both operands.
        CodeMatch[] pattern =
        [
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, m.UpgraderDuration),
            new(OpCodes.Ldloc_2),
            new(OpCodes.Conv_R4),
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, m.UpgraderPerLevel),
            new(OpCodes.Mul),
            new(OpCodes.Add, null, "sum"),
        ];
        matcher.MatchStartForward(pattern);
        // Reject runs before the match is used, so the field-count check also covers the case
        // where no match is found.
        var problem = Reject(matcher, m, pattern.Length);
        if (problem != null)
            return problem;

        // The Add instruction is edited in place, so any labels or blocks it carries stay attached
        // to it.
        var sum = matcher.NamedMatch("sum");
        sum.opcode = OpCodes.Call;
        sum.operand = hook;
        return null;
    }

    private static string? Reject(CodeMatcher matcher, Members m, int length)
    {
        var code = matcher.InstructionEnumeration().ToList();
        // The whole method is scanned; a second load of either field means the sum occurs in
        // another form too, so the method is left unedited.
        if (code.Count(i => i.LoadsField(m.UpgraderDuration)) != 1 || code.Count(i => i.LoadsField(m.UpgraderPerLevel)) != 1)
            return "InventoryGui.UpdateRecipe does not load each upgrader duration field exactly once";
        if (matcher.IsInvalid)
            return "InventoryGui.UpdateRecipe has no upgrader duration sum";
        // The first instruction is skipped because a jump to the start of the expression is
        // harmless; a label further in would let control enter with a partial stack.
        if (matcher.Instructions(length).Skip(1).Any(i => i.labels.Count != 0 || i.blocks.Count != 0))
            return "the upgrader duration sum contains a branch target or exception boundary";
        return null;
    }

    private static float Duration(float baseDuration, float levelDuration)
    {
        // Any nonzero override value counts as on.
        if (Group.Active(out var members) && forgeSpeed?.Value == true && members.OverrideMode() != 0)
            return members.Duration.Value;
        return baseDuration + levelDuration;
    }

    internal sealed class Members
    {
        /// <summary>
        /// Each call re-reads AAA Crafting's current toggle value.
        /// </summary>
        internal required Func<int> OverrideMode { get; init; }
        internal required ConfigEntry<float> Duration { get; init; }
        internal required FieldInfo UpgraderDuration { get; init; }
        internal required FieldInfo UpgraderPerLevel { get; init; }
    }
}
