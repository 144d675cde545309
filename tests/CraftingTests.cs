/*
 * Exercises the cross-mod crafting patches by running the game's InventoryGui methods through
 * reflection on objects built in each test, after Harness.Start has loaded the named mods with
 * their expected builds. Upgrade drives one quality upgrade either straight through DoCrafting or
 * through UpdateRecipe's timer, and ListRecipes builds a recipe row list. SkipCrafting and Relabel
 * install foreign Harmony patches under the tests' own id after the harness has started, to check
 * how the groups behave beside other mods' prefixes and transpilers. Each test reads the harness
 * log lines and outcomes, then the resulting quality, rows or drawn equipment.
 */
extern alias lib;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using AzuAntiArthriticCrafting;
using AzuExtendedPlayerInventory;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Toggle = AzuAntiArthriticCrafting.AzuAntiArthriticCraftingPlugin.Toggle;

namespace CrossModCompat.Tests;

public class CraftingTests
{
    /// <summary>
    /// One Harmony instance applies every patch the tests add themselves, kept apart from the mods'
    /// own patch ids.
    /// </summary>
    private static readonly lib::HarmonyLib.Harmony Tests = new("CrossModCompat.Tests");
    /// <summary>
    /// Label reads this while Harmony runs it, which happens inside Tests.Patch, so Relabel assigns
    /// it just before patching.
    /// </summary>
    private static OpCode labelled;

    /// <summary>
    /// Searches public and non-public, static and instance methods alike; an unknown name yields
    /// null and fails later at Invoke, and an overloaded name makes GetMethod throw.
    /// </summary>
    private static MethodInfo Method(System.Type type, string name) =>
        type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!;

    /// <summary>
    /// The params array is handed to Invoke as the argument list, so a single list argument must be
    /// passed as one object.
    /// </summary>
    private static void Call(InventoryGui gui, string name, params object[] args) => Method(typeof(InventoryGui), name).Invoke(gui, args);

    /// <summary>
    /// A fresh object per call, so craft fields set by one upgrade never carry into the next.
    /// </summary>
    private static InventoryGui Gui() => new GameObject("gui").AddComponent<InventoryGui>();

    private static Player NewPlayer() => new GameObject("player").AddComponent<Player>();

    /// <summary>
    /// The nested initializer sets m_name on the m_shared instance the constructor already made
    /// rather than assigning a new one.
    /// </summary>
    private static ItemDrop.ItemData Item(string name) => new() { m_shared = { m_name = name } };

    /// <summary>Upgrades a quality 1 item, at the Forge of Potential or another station, by DoCrafting; returns the item.</summary>
    private static ItemDrop.ItemData Upgrade(bool forge, Player player = null, float seconds = -1f)
    {
        InventoryGui gui = Gui();
        // DoCrafting needs a recipe present; an empty one is enough because only the upgrade item
        // matters here.
        gui.m_craftRecipe = new Recipe();
        // True takes the Forge of Potential path, false an ordinary station.
        gui.m_craftUpgrader = forge;
        gui.m_craftUpgradeItem = Item("$item_sword");
        player ??= NewPlayer();
        // The default of -1 skips the timer and crafts at once; any seconds of zero or more go
        // through the timed path instead.
        if (seconds < 0f) Call(gui, "DoCrafting", player);
        else
        {
            // Starting from zero means one UpdateRecipe call with this delta crafts only if the
            // seconds reach the craft duration, for example 1 s reaches 0.5 s but not 4 s.
            gui.m_craftTimer = 0f;
            Call(gui, "UpdateRecipe", player, seconds);
        }
        // The quality is raised on this same object, so a skipped or unfinished craft leaves
        // m_quality at 1.
        return gui.m_craftUpgradeItem;
    }

    /// <summary>A prefix that runs before all others and skips DoCrafting.</summary>
    public static bool Skip() => false;

    /// <summary>
    /// The harness has already installed the mods' prefixes, so Priority.First, not patch order,
    /// puts this one ahead of them.
    /// </summary>
    private static void SkipCrafting() => Tests.Patch(Method(typeof(InventoryGui), "DoCrafting"),
        prefix: new lib::HarmonyLib.HarmonyMethod(Method(typeof(CraftingTests), nameof(Skip))) { priority = lib::HarmonyLib.Priority.First });

    /// <summary>A foreign transpiler, run before the groups', that labels every instruction with the opcode in labelled.</summary>
    public static IEnumerable<lib::HarmonyLib.CodeInstruction> Label(IEnumerable<lib::HarmonyLib.CodeInstruction> code, ILGenerator il)
    {
        foreach (lib::HarmonyLib.CodeInstruction instruction in code)
        {
            // The new label is never branched to, so the method still behaves the same; only the
            // instruction shape that later transpilers inspect changes.
            if (instruction.opcode == labelled) instruction.labels.Add(il.DefineLabel());
            yield return instruction;
        }
    }

    private static void Relabel(MethodBase target, OpCode opcode)
    {
        labelled = opcode;
        // Priority.First runs this transpiler before the groups' transpilers on the same method,
        // so they see the labels.
        Tests.Patch(target, transpiler: new lib::HarmonyLib.HarmonyMethod(Method(typeof(CraftingTests), nameof(Label))) { priority = lib::HarmonyLib.Priority.First });
    }

    private static List<GameObject> ListRecipes(params string[] names)
    {
        InventoryGui gui = Gui();
        // The rows are created under this root.
        gui.m_recipeListRoot = new GameObject("list").transform;
        Call(gui, "UpdateRecipeList", names.Select(name => new Recipe { name = name }).ToList());
        // Discarded rows stay in the list as destroyed objects, which Unity's bool conversion
        // reads as false.
        return gui.m_recipeList;
    }

    private static readonly string[] ElevenRows = ["a", "b", "b", "c", "d", "e", "f", "g", "h", "i", "j"];

    [Fact]
    public void AForgeUpgradeTakesAaaCraftingSpeedWhileItsOverrideAndTheOptionAreOn()
    {
        // Every test restarts the harness with only the mods it names and their expected builds.
        Harness.Start(("AzuAntiArthriticCrafting", ExpectedBuilds.AaaCrafting));
        Assert.Contains("Crafting.ForgeOfPotential: APPLIED; Forge of Potential uses AAA Crafting's crafting speed.", Harness.Lines(LogLevel.Info));
        // Binding the same section and key returns the entry the plugin already holds, so setting
        // this value flips the live option.
        var option = Chainloader.PluginInfos[CrossModCompatPlugin.Guid].Instance.Config.Bind("Crafting", "Forge of Potential speed", true);

        // AAA Crafting's 0.5 s against the game's 2 + 2 x 1 s for quality 2.
        AzuAntiArthriticCraftingPlugin.OverrideCraftingDuration.Value = Toggle.On;
        Assert.Equal(2, Upgrade(forge: true, seconds: 1f).m_quality);
        // With the option off, 1 s no longer reaches the game's 4 s, so the item stays at quality
        // 1.
        option.Value = false;
        Assert.Equal(1, Upgrade(forge: true, seconds: 1f).m_quality);
        Assert.Equal(2, Upgrade(forge: true, seconds: 4f).m_quality);
        option.Value = true;
        // With the mod's override off the patch keeps the game's timing even though the option is
        // on.
        AzuAntiArthriticCraftingPlugin.OverrideCraftingDuration.Value = Toggle.Off;
        Assert.Equal(1, Upgrade(forge: true, seconds: 1f).m_quality);
    }

    [Fact]
    public void AaaRecipeRowsItDiscardsAreDestroyed()
    {
        Harness.Start(("AzuAntiArthriticCrafting", ExpectedBuilds.AaaCrafting));
        Assert.Contains("UI.AAARecipeRows: APPLIED; cleaning up discarded AAA Crafting upgrade recipe rows.", Harness.Lines(LogLevel.Info));

        // Eight rows on the first page; the second "b" (an upgrade row of the same recipe) and the
        // two rows of the second page are discarded.
        List<GameObject> rows = ListRecipes(ElevenRows);
        // The row guard skips destroyed rows before activeSelf is read.
        Assert.Equal(8, rows.Count(row => row && row.activeSelf));
        // Positions 2, 9 and 10 read true here, the destroyed rows.
        Assert.Equal([false, false, true, false, false, false, false, false, false, true, true], rows.Select(row => !row).ToArray());
    }

    [Fact]
    public void AForeignShapeIsRefusedAndTheForeignCodeRunsAsBefore()
    {
        Harness.Start(("AzuAntiArthriticCrafting", ExpectedBuilds.AaaCrafting));
        // The override is on, so only the refusal can explain a 1 s upgrade staying at quality 1.
        AzuAntiArthriticCraftingPlugin.OverrideCraftingDuration.Value = Toggle.On;
        // Labels every multiply in UpdateRecipe, placing branch targets inside the duration sum
        // the group rewrites.
        Relabel(Method(typeof(InventoryGui), "UpdateRecipe"), OpCodes.Mul);
        // Labels every integer zero load in the mod's list postfix, so the discarded-row branch no
        // longer matches the group's pattern.
        Relabel(Method(typeof(AzuAntiArthriticCrafting.Patches.PaginatorPatches.InventoryGuiUpdateRecipeListPatch), "Postfix"), OpCodes.Ldc_I4_0);

        string[] errors = [.. Harness.Lines(LogLevel.Error)];
        Assert.Contains("Crafting.ForgeOfPotential: NO LONGER APPLIED; the upgrader duration sum contains a branch target or exception boundary; vanilla forge timing retained.", errors);
        Assert.Contains("UI.AAARecipeRows: NO LONGER APPLIED; the discarded-row branch no longer matches; AAA behavior retained.", errors);
        Assert.Contains("FAILED Crafting.ForgeOfPotential", Harness.Outcomes);
        Assert.Equal(1, Upgrade(forge: true, seconds: 1f).m_quality);
        List<GameObject> rows = ListRecipes(ElevenRows);
        // Refused, the group destroys nothing; the mod's own code still leaves eight active rows.
        Assert.All(rows, row => Assert.True(row));
        Assert.Equal(8, rows.Count(row => row.activeSelf));
    }

    [Fact]
    public void ReforgedPotentialCraftsOnlyWhenNoEarlierPrefixSkippedTheCraft()
    {
        Harness.Start(("ReforgedPotential", ExpectedBuilds.ReforgedPotential));
        Assert.Contains("Crafting.ReforgedPotential: APPLIED; Forge of Potential upgrades wait for a deferred craft.", Harness.Lines(LogLevel.Info));

        // Its reforge raises the quality once and stands in for the game's craft.
        ItemDrop.ItemData item = Upgrade(forge: true);
        Assert.Equal(2, item.m_quality);
        Assert.Equal("1", item.m_customData[ReforgedPotential.ReforgedPotential.Reforges]);
        // At an ordinary station the game's own craft still raises the quality.
        Assert.Equal(2, Upgrade(forge: false).m_quality);

        // From here DoCrafting's body never runs, so the deferred reforge has no craft to wait for
        // and neither raises the quality nor writes custom data.
        SkipCrafting();
        item = Upgrade(forge: true);
        Assert.Equal(1, item.m_quality);
        Assert.Empty(item.m_customData);
    }

    [Fact]
    public void ImpactfulSkillsQualityBonusGoesOnlyToACraftThatRan()
    {
        Harness.Start(("ImpactfulSkills", ExpectedBuilds.ImpactfulSkills), ("CraftyBoxes", ExpectedBuilds.CraftyBoxes),
            ("AzuAntiArthriticCrafting", ExpectedBuilds.AaaCrafting));
        Assert.Contains("Crafting.Quality: APPLIED; upgraded items keep the quality level that was asked for when their craft is skipped.", Harness.Lines(LogLevel.Info));

        Player crafter = NewPlayer();
        // With this skill factor the crafter gains one extra level over the plain upgrade on the
        // next line.
        crafter.m_skillFactors[Skills.SkillType.Crafting] = 0.6f;
        Assert.Equal(3, Upgrade(forge: false, crafter).m_quality);
        Assert.Equal(2, Upgrade(forge: false).m_quality);

        SkipCrafting();
        // The skip blocks the bonus as well as the craft, so the level asked for stays at 1.
        Assert.Equal(1, Upgrade(forge: false, crafter).m_quality);
    }

    [Fact]
    public void TheCharacterPreviewShowsTheExtraEquipmentSlots()
    {
        Harness.Start(("AzuExtendedPlayerInventory", ExpectedBuilds.AzuEpi));
        Assert.Contains("UI.CharacterPreview: APPLIED; the inventory screen's character preview shows the extra equipment slots.", Harness.Lines(LogLevel.Info));

        Player player = NewPlayer();
        // The player gets its own VisEquipment, so the check proves the slots are drawn on the
        // separate preview object.
        VisEquipment own = player.gameObject.AddComponent<VisEquipment>();
        ItemDrop.ItemData helmet = Item("$item_helmet");
        helmet.m_equipped = true;
        player.GetInventory().AddItem(helmet);
        // The extra slots are kept in a static table keyed by player, removed in the finally block
        // so the entry cannot reach later tests.
        ExtraSlots.Equipped[player] = [Item("$item_cape")];
        InventoryGui gui = Gui();
        gui.m_characterPreview = new GameObject("preview").AddComponent<VisEquipment>();
        try
        {
            Call(gui, "UpdateCharacterPreview", player);
            // The inventory's equipped helmet comes first, then the extra slot's cape.
            Assert.Equal(["$item_helmet", "$item_cape"], gui.m_characterPreview.m_drawn);
        }
        finally { ExtraSlots.Equipped.Remove(player); }
    }
}
