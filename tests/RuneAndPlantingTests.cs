/*
 * Covers RuneMagic's groups, NoSmokeStayLit's controls, PlantEasily's grid cost, PlantEverything's
 * dust removal beside NoBuildDust, and the localization group that applies with no mods. Applied
 * demands both the info line and an entry in the outcomes. The requirement lookup test reads
 * instructions through Harmony to confirm the name read comes before the enumerator loop. It then
 * applies a foreign transpiler and checks that the group withdraws, the loop returns to running
 * first, and the answers stay the same throughout.
 */
extern alias lib;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Advize_PlantEasily;
using Advize_PlantEverything;
using BepInEx.Logging;
using NoSmokeStayLit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMod;
using ValheimMod.Monobehaviours;
using Xunit;
using Instruction = lib::HarmonyLib.CodeInstruction;
using RuneMod = ValheimMod.ValheimMod;

namespace CrossModCompat.Tests;

public class RuneAndPlantingTests
{
    private static readonly (string, string) Rune = ("RuneMagic", ExpectedBuilds.RuneMagic);

    private static void Applied(string group)
    {
        Assert.Contains(Harness.Lines(LogLevel.Info), l => l.StartsWith(group + ": APPLIED"));
        Assert.Contains(group, Harness.Outcomes.Split(", "));
    }

    private static Piece Piece(string name) => new GameObject(name).AddComponent<Piece>();

    [Fact]
    public void IceStartsAtAThousandthOfItsFullScale()
    {
        Harness.Start(Rune);
        Applied("RuneMagic.Ice");
        IceTimedDestruction ice = new GameObject("ice").AddComponent<IceTimedDestruction>();
        // The scale must already be at a thousandth of maxScale right after the component is
        // added.
        Assert.Equal(ice.maxScale * 0.001f, ice.transform.localScale);
    }

    [Fact]
    public void TheMaterialCopyOfARuneSpriteIsDestroyedWithIt()
    {
        Harness.Start(Rune);
        Applied("RuneMagic.SpriteMaterials");
        GameObject rune = new("rune");
        SpriteRenderer sprite = rune.AddComponent<SpriteRenderer>();
        // A null shader is enough here because only material identity is compared.
        Material shared = new((Shader)null);
        sprite.sharedMaterial = shared;
        rune.AddComponent<SpriteFadeInOut>();
        // SpriteFadeInOut gives the sprite its own copy, so the shared material must be left in
        // place.
        Material copy = sprite.sharedMaterial;
        Assert.NotSame(shared, copy);
        UnityEngine.Object.Destroy(rune);
        // Unity's == reports a destroyed object as null; destroying the rune takes the copy with
        // it but not the shared material.
        Assert.True(copy == null);
        Assert.False(shared == null);
    }

    [Fact]
    public void UnlockCheckReadsThePieceNameOnceBeforeTheLoopAndAnswersAsBefore()
    {
        Harness.Start(Rune);
        Applied("RuneMagic.RequirementLookup");
        MethodInfo check = typeof(UnlockManager).GetMethod(nameof(UnlockManager.isUnlockable));
        Answers();
        List<Instruction> code = lib::HarmonyLib.PatchProcessor.GetCurrentInstructions(check);
        // The name getter must appear before GetEnumerator, so the piece name is read once and not
        // on every pass of the loop.
        Assert.True(code.FindIndex(ReadsName) < code.FindIndex(i => i.operand is MethodInfo { Name: "GetEnumerator" }));

        // A foreign rewrite that moves the audited shape is refused, and the check answers as before.
        new lib::HarmonyLib.Harmony("test.foreign").Patch(check, transpiler: new lib::HarmonyLib.HarmonyMethod(
            typeof(RuneAndPlantingTests).GetMethod(nameof(Foreign), BindingFlags.NonPublic | BindingFlags.Static)) { priority = 800 });
        // The foreign transpiler only prepends a nop, which is enough to move the audited shape.
        Assert.Contains("RuneMagic.RequirementLookup: NO LONGER APPLIED; isUnlockable no longer has the audited null check and name lookup loop; original behavior retained.",
            Harness.Lines(LogLevel.Error));
        Assert.Contains("FAILED RuneMagic.RequirementLookup", Harness.Outcomes);
        Answers();
        code = lib::HarmonyLib.PatchProcessor.GetCurrentInstructions(check);
        // After the withdrawal the name read is back inside the loop.
        Assert.True(code.FindIndex(ReadsName) > code.FindIndex(i => i.operand is MethodInfo { Name: "GetEnumerator" }));

        static void Answers()
        {
            // Only piece_rune_b is unlockable; piece_rune_a is listed but not unlockable,
            // wood_wall is not listed, and null must answer false.
            RuneMod.runemagicPieceConfigs = [new() { pieceName = "piece_rune_a" }, new() { pieceName = "piece_rune_b", unlockable = true }];
            Assert.True(UnlockManager.isUnlockable(Piece("piece_rune_b")));
            Assert.False(UnlockManager.isUnlockable(Piece("piece_rune_a")));
            Assert.False(UnlockManager.isUnlockable(Piece("wood_wall")));
            Assert.False(UnlockManager.isUnlockable(null));
        }
        // Matches instructions that call the getter of UnityEngine.Object.name.
        static bool ReadsName(Instruction i) => Equals(i.operand, typeof(UnityEngine.Object).GetProperty("name").GetMethod);
    }

    private static IEnumerable<Instruction> Foreign(IEnumerable<Instruction> code) => code.Prepend(new Instruction(OpCodes.Nop));

    [Fact]
    public void AFireplaceModeToggleClaimsOwnershipFirst()
    {
        Harness.Start(("NoSmokeStayLit", ExpectedBuilds.NoSmokeStayLit));
        Applied("NoSmokeStayLit.Controls");
        GameObject fire = new("fire");
        ZNetView view = fire.AddComponent<ZNetView>();
        // Owner set to 2 so the view starts out not owned by the local peer.
        view.GetZDO().m_owner = 2;
        TastyUtils.ToggleFireplaceMode(fire.AddComponent<Fireplace>());
        Assert.True(view.IsOwner());
        // After the toggle the view is owned and the stored mode is the single byte 1.
        Assert.Equal([1], view.GetZDO().GetByteArray(TastyUtils.Mode));
    }

    [Fact]
    public void GridPlacementScalesEveryExtraIngredientAndPutsTheAmountsBackEvenWhenUpdateThrows()
    {
        Harness.Start(("PlantEasily", ExpectedBuilds.PlantEasily));
        Applied("PlantEasily.GridCost");
        Player player = new GameObject("player").AddComponent<Player>();
        // 3 seeds and 4 ash against a sapling costing 1 seed and 2 ash; the grid is 1 row of 3
        // cells, and each cell's cost grows with its position.
        player.GetInventory().GetAllItems().AddRange([Item("$item_seed", 3), Item("$item_ash", 4)]);
        Piece sapling = Piece("sapling");
        sapling.m_resources = [Requirement("$item_seed", 1), Requirement("$item_ash", 2)];
        player.m_selectedPiece = sapling;
        (GhostGrid.rows, GhostGrid.columns) = (1, 3);
        GhostGrid.ghosts.Clear();
        GhostGrid.ghosts.AddRange([new GameObject("g0"), new GameObject("g1"), new GameObject("g2")]);

        // The third cell needs 3 seeds and 6 ash; the player has 4 ash.
        GhostGrid.Update(player);
        // The second cell needs 2 seeds and 4 ash, exactly what the player holds, so it stays
        // active; afterwards the costs are back at 1 and 2.
        Assert.Equal([true, true, false], GhostGrid.ghosts.Select(g => g.activeSelf));
        Assert.Equal([1, 2], sapling.m_resources.Select(r => r.m_amount));

        // With only two ghosts for three columns, Update throws, and the amounts must still be put
        // back.
        GhostGrid.ghosts.RemoveAt(2);
        Assert.Throws<ArgumentOutOfRangeException>(() => GhostGrid.Update(player));
        Assert.Equal([1, 2], sapling.m_resources.Select(r => r.m_amount));

        // The nested initializer sets the name on the m_shared the new item already has.
        static ItemDrop.ItemData Item(string name, int stack) => new() { m_stack = stack, m_shared = { m_name = name } };
        static Piece.Requirement Requirement(string name, int amount)
        {
            ItemDrop item = new GameObject(name).AddComponent<ItemDrop>();
            item.m_itemData = Item(name, 1);
            return new() { m_resItem = item, m_amount = amount };
        }
    }

    [Fact]
    public void PlacementDustStaysRemovedAfterPlantEverythingReinitialisesItsPieces()
    {
        (string, string) plantEverything = ("PlantEverything", ExpectedBuilds.PlantEverything);
        // The scene holds the prefabs by name, including the cultivator effects a placed piece
        // uses.
        ZNetScene.instance = new GameObject("scene").AddComponent<ZNetScene>();
        ZNetScene.instance.m_prefabs.AddRange([new("sfx_build_cultivator"), new("vfx_Place_cultivate"), new("Pickable_Mushroom")]);

        Harness.Start(plantEverything);
        Assert.Contains("PlantEverything.Dust: no placement dust mod installed; inactive.", Harness.Lines(LogLevel.Info));
        // With no dust mod installed, both placement effects stay.
        Assert.Equal(["sfx_build_cultivator", "vfx_Place_cultivate"], PlaceEffects());

        Harness.Start(plantEverything, ("NoBuildDust", ExpectedBuilds.NoBuildDust));
        Applied("PlantEverything.Dust");
        Assert.Equal(["sfx_build_cultivator"], PlaceEffects());
        // Calling twice shows that InitPieces rebuilding the pieces does not bring the dust back.
        Assert.Equal(["sfx_build_cultivator"], PlaceEffects());

        static IEnumerable<string> PlaceEffects()
        {
            // InitPieces rebuilds pieceRefs on every call, so each read sees freshly initialised
            // pieces.
            PluginInitUtils.InitPieces();
            return StaticMembers.pieceRefs.Single().Piece.m_placeEffect.m_effectPrefabs.Select(e => e.m_prefab.name);
        }
    }

    [Fact]
    public void InactiveLabelsAreSkippedByLocalization()
    {
        // Started with no mods; the localization group applies anyway.
        Harness.Start();
        Applied("UI.VisibleLocalization");
        Localization.instance.AddWord("shown", "Shown");
        Localization.instance.AddWord("hidden", "Hidden");
        GameObject panel = new("panel");
        Text shown = Child(true).AddComponent<Text>(), hidden = Child(false).AddComponent<Text>();
        TMP_Text tmp = Child(true).AddComponent<TextMeshProUGUI>();
        (shown.text, hidden.text, tmp.text) = ("$shown", "$hidden", "$shown");
        Localization.instance.ReLocalizeVisible(panel.transform);
        // The inactive label keeps its raw token, while the active Text and TMP labels are both
        // localized.
        Assert.Equal(["Shown", "$hidden", "Shown"], new[] { shown.text, hidden.text, tmp.text });

        GameObject Child(bool active)
        {
            GameObject label = new("label");
            label.transform.SetParent(panel.transform);
            label.SetActive(active);
            return label;
        }
    }
}
