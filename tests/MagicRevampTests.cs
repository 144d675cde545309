/*
 * Exercises the MagicRevamp integration groups, alone and beside Backpacks and MyLittleUI, by
 * starting the harness with expected builds, checking the logged outcome of one group, then
 * driving game objects built in memory and asserting what they report. The helpers build a local
 * player holding a 5-eitr staff, ammo items, scrolls carrying the spell ammo type, and a spellbook
 * inventory that Backpacks keeps for the player's shoulder item. Each test starts the harness
 * before it creates objects and reads the outcomes right after the start. LocalPlayer overwrites
 * the static Player.m_localPlayer every time it runs. The last test reshapes patched methods with
 * a foreign transpiler after start, to check that groups withdraw once the code they matched
 * changes.
 */
extern alias lib;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using MagicRevamp.Functions;
using MyLittleUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Code = lib::HarmonyLib.CodeInstruction;

namespace CrossModCompat.Tests;

public class MagicRevampTests
{
    /// <summary>
    /// Ammo type shared by every scroll and by the staff in LocalPlayer; this shared value is what
    /// ties a scroll to the staff's attack.
    /// </summary>
    private const string Spell = "$ammo_spells";

    /// <summary>
    /// Fails unless group appears among the comma-separated outcomes and is logged as APPLIED at
    /// info level; the error lines become the assertion message, so a refusal shows its reason.
    /// </summary>
    private static void StartAll(string group)
    {
        Harness.Start(("MagicRevamp", ExpectedBuilds.MagicRevamp), ("Backpacks", ExpectedBuilds.Backpacks), ("MyLittleUI", ExpectedBuilds.MyLittleUi));
        Assert.True(Harness.Outcomes.Split(", ").Contains(group), string.Join("\n", Harness.Lines(LogLevel.Error)));
        Assert.Contains(Harness.Lines(LogLevel.Info), l => l.StartsWith(group + ": APPLIED"));
    }

    /// <summary>
    /// Builds an ammo item in memory; grid position, stack and eitr cost matter only to the tests
    /// that read them.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, string ammo, int stack = 1, int x = 2, int y = 2, float eitr = 0f) => new()
    {
        m_shared = new() { m_name = name, m_ammoType = ammo, m_itemType = ItemDrop.ItemData.ItemType.Ammo, m_maxStackSize = 20, m_attack = new() { m_attackEitr = eitr } },
        m_stack = stack,
        m_gridPos = new Vector2i(x, y)
    };

    /// <summary>
    /// Every scroll name gets the $bmr_scroll_ prefix and the spell ammo type, so Scroll("fire")
    /// and Item("$bmr_scroll_fire", Spell) describe the same kind of item.
    /// </summary>
    private static ItemDrop.ItemData Scroll(string name, int x = 2, int y = 2, int stack = 1) => Item("$bmr_scroll_" + name, Spell, stack, x, y);

    /// <summary>The local player, holding a spell staff whose own attack costs 5 eitr.</summary>
    private static Player LocalPlayer()
    {
        Player player = new GameObject("player").AddComponent<Player>();
        player.m_rightItem = new() { m_shared = new() { m_name = "$item_staff", m_ammoType = Spell, m_attack = new() { m_attackEitr = 5f } } };
        return Player.m_localPlayer = player;
    }

    /// <summary>
    /// The assignment equips the spellbook before Backpacks is asked for the inventory of that
    /// shoulder item.
    /// </summary>
    private static Inventory Book(Player player) => Backpacks.API.GetInventory(player.m_shoulderItem = Item("$bmr_spellbook", ""));

    private static TMP_Text Label() => new GameObject("label").AddComponent<TextMeshProUGUI>();

    [Fact]
    public void CyclingSkipsHotbarScrollsAndThePreviewFollowsTheSameOrder()
    {
        StartAll("MagicRevamp.Cycle");
        Player player = LocalPlayer();
        // Row 1 holds b at column 1 and d at column 3, and row 2 holds c; a sits in row 0 and is
        // never selected. The items are added out of grid order, so the cycle cannot simply follow
        // the list.
        ItemDrop.ItemData a = Scroll("a", 0, 0), b = Scroll("b", 1, 1), c = Scroll("c", 2, 2), d = Scroll("d", 3, 1);
        player.GetInventory().GetAllItems().AddRange([a, d, b, c]);
        player.m_ammoItem = b;
        CycleSpells.CycleSpell();
        Assert.Same(d, player.GetAmmoItem());
        // The preview gives stack and name for the current scroll and the next two in cycle order
        // (d, c, b), and the two cycles that follow do land back on b.
        Assert.Equal((1, "$bmr_scroll_d", 1, "$bmr_scroll_c", 1, "$bmr_scroll_b"), CycleSpells.GetSpellHudNames(player));
        CycleSpells.CycleSpell();
        CycleSpells.CycleSpell();
        Assert.Same(b, player.GetAmmoItem());
        // With empty hands the game gives the unarmed weapon, so MagicRevamp's own cycle runs.
        player.m_rightItem = null;
        CycleSpells.CycleSpell();
        // MagicRevamp's own cycle moves from b to c, not to d as the sorted order does.
        Assert.Same(c, player.GetAmmoItem());
    }

    [Fact]
    public void ASpellsEitrCostFollowsTheSelectedScroll()
    {
        StartAll("MagicRevamp.Eitr");
        Player player = LocalPlayer();
        player.GetInventory().GetAllItems().Add(Item("$bmr_scroll_fire", Spell, eitr: 25f));
        // The fire scroll's 25 replaces the staff's own 5, even though the scroll is only in the
        // inventory and is not set as the ammo item.
        Assert.Equal(25f, new Attack().GetAttackEitr(player, player.GetCurrentWeapon()));
    }

    [Fact]
    public void WithoutTheInventoryGroupTheEitrGroupIsRefusedAndMagicRevampsCostStays()
    {
        // Without Backpacks the Inventory group does not apply, so the Eitr group that depends on
        // it is refused at error level and the cost stays at the staff's 5.
        Harness.Start(("MagicRevamp", ExpectedBuilds.MagicRevamp));
        Assert.Contains("MagicRevamp.Eitr: NOT APPLIED; MagicRevamp.Inventory is not applied; original behavior retained.", Harness.Lines(LogLevel.Error));
        Assert.Contains("FAILED MagicRevamp.Eitr", Harness.Outcomes.Split(", "));
        Player player = LocalPlayer();
        player.GetInventory().GetAllItems().Add(Item("$bmr_scroll_fire", Spell, eitr: 25f));
        Assert.Equal(5f, new Attack().GetAttackEitr(player, player.GetCurrentWeapon()));
    }

    [Fact]
    public void MagicRevampsCrosshairTintIsGone()
    {
        StartAll("MagicRevamp.Hud");
        Hud hud = new GameObject("hud").AddComponent<Hud>();
        hud.m_crosshair = new GameObject("crosshair").AddComponent<Image>();
        // UpdateCrosshair is private, so it is called through reflection with the player and a
        // zero delta. The colour staying default shows that nothing wrote a tint, while the
        // staff's name still reaches the crosshair text.
        typeof(Hud).GetMethod("UpdateCrosshair", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(hud, [LocalPlayer(), 0f]);
        Assert.Equal(default, hud.m_crosshair.color);
        Assert.Equal("$item_staff", hud.m_crosshairText);
    }

    [Fact]
    public void BookQueriesAndRemovalsStayOnTheLocalPlayersInventoryAndBook()
    {
        StartAll("MagicRevamp.Inventory");
        Player player = LocalPlayer();
        ItemDrop.ItemData fire = Scroll("fire", stack: 5);
        // The scroll lives only in the book, yet the player's own inventory is expected to find
        // it, return it as spell ammo and take 2 of its 5 away.
        Book(player).GetAllItems().Add(fire);
        // The chest is an unrelated 5x2 inventory; it must answer none of these queries and must
        // refuse the removal.
        Inventory own = player.GetInventory(), chest = new("chest", 5, 2);
        Assert.True(own.ContainsItem(fire));
        Assert.False(chest.ContainsItem(fire));
        Assert.Same(fire, own.GetAmmoItem(Spell));
        Assert.Null(chest.GetAmmoItem(Spell));
        Assert.False(chest.RemoveItem(Scroll("fire"), 1));
        Assert.True(own.RemoveItem(fire, 2));
        Assert.Equal(3, fire.m_stack);
    }

    [Fact]
    public void ACraftedScrollMovesIntoTheBook()
    {
        StartAll("MagicRevamp.Crafting");
        Player player = LocalPlayer();
        Inventory book = Book(player);
        ObjectDB.instance = new GameObject("db").AddComponent<ObjectDB>();
        GameObject prefab = new("BMR_ScrollFire");
        ItemDrop.ItemData made = prefab.AddComponent<ItemDrop>().m_itemData = Scroll("fire");
        ObjectDB.instance.m_items.Add(prefab);
        // The book already holds 2 fire scrolls before the craft.
        book.AddItem(made.Clone(), 2, 0, 0);
        // Adds 3 by prefab name; the returned item reports 3 while the player inventory stays
        // empty and the book's stack grows from 2 to 5.
        ItemDrop.ItemData result = player.GetInventory().AddItem("BMR_ScrollFire", 3, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, true);
        Assert.Equal(3, result.m_stack);
        Assert.Empty(player.GetInventory().GetAllItems());
        Assert.Equal(5, Assert.Single(book.GetAllItems()).m_stack);
    }

    [Fact]
    public void ARefusedLocalTeleportKeepsItsPortal()
    {
        StartAll("MagicRevamp.Portal");
        (TeleportMagic portal, Player player, Collider body) = Portal();
        portal.OnTriggerEnter(body);
        Assert.False(portal.m_teleported);
        player.m_teleporting = false;
        portal.OnTriggerEnter(body);
        Assert.True(portal.m_teleported);
        // Once teleporting is cleared, the second entry moves the player to the destination set in
        // Portal.
        Assert.Equal(new Vector3(1f, 2f, 3f), player.transform.position);
    }

    private static (TeleportMagic, Player, Collider) Portal()
    {
        // This player is not made the local player; its collider is the body passed to
        // OnTriggerEnter.
        Player player = new GameObject("player").AddComponent<Player>();
        player.m_teleporting = true;
        TeleportMagic portal = new GameObject("portal").AddComponent<TeleportMagic>();
        portal.m_destination = new Vector3(1f, 2f, 3f);
        return (portal, player, player.gameObject.AddComponent<BoxCollider>());
    }

    /// <summary>An arrow count of 12 over a bow, drawn once the label shows the given text.</summary>
    private static (AmmoCountIcon.ElementExtraData, Player) Bow(string shown)
    {
        Player player = LocalPlayer();
        player.GetInventory().GetAllItems().Add(Item("$item_arrow", "$ammo_arrows", 12));
        AmmoCountIcon.ElementExtraData element = new() { m_item = Item("$item_bow", "$ammo_arrows"), m_ammo = Label(), m_bait = Label() };
        // The label is preset so the caller can check whether UpdateState replaced this exact
        // string instance.
        element.m_ammo.text = shown;
        element.UpdateState(new AmmoCountTemplates(), player);
        return (element, player);
    }

    [Fact]
    public void TheAmmoLabelIsRewrittenOnlyWhenItsNumberChanges()
    {
        StartAll("MyLittleUI.AmmoCount");
        // Built from a char array, so it is a separate instance from the literal "12"; Assert.Same
        // then proves the label was left alone because the count of 12 already matched.
        string shown = new(['1', '2']);
        (AmmoCountIcon.ElementExtraData element, Player player) = Bow(shown);
        Assert.Same(shown, element.m_ammo.text);
        // Dropping the arrow stack to 11 changes the number, so the next UpdateState must write
        // the label.
        player.GetInventory().GetAllItems()[0].m_stack = 11;
        element.UpdateState(new AmmoCountTemplates(), player);
        Assert.Equal("11", element.m_ammo.text);
    }

    [Fact]
    public void ForASpellStaffTheAmmoLabelCountsTheBook()
    {
        StartAll("MagicRevamp.AmmoDisplay");
        Player player = LocalPlayer();
        Book(player).GetAllItems().Add(Scroll("fire", stack: 7));
        // The staff's ammo lives only in the book, so the 7 can come from nowhere but the book.
        AmmoCountIcon.ElementExtraData element = new() { m_item = player.GetCurrentWeapon(), m_ammo = Label(), m_bait = Label() };
        element.UpdateState(new AmmoCountTemplates(), player);
        Assert.Equal("7", element.m_ammo.text);
    }

    /// <summary>
    /// Target call for the Reshape transpiler, kept in a static field because the transpiler is a
    /// static method with no other state.
    /// </summary>
    private static MethodInfo reshaped;

    /// <summary>Another mod's transpiler that puts a nop before each call to <see cref="reshaped"/>.</summary>
    private static IEnumerable<Code> Reshape(IEnumerable<Code> code) =>
        code.SelectMany(c => c.operand as MethodInfo == reshaped ? new[] { new Code(OpCodes.Nop), c } : [c]);

    /// <summary>
    /// Records the call first, then patches target at Priority.First so this transpiler runs ahead
    /// of other transpilers. The lookup by parameter types picks the IEnumerable overload rather
    /// than this method.
    /// </summary>
    private static void Reshape(MethodBase target, MethodInfo call)
    {
        reshaped = call;
        new lib::HarmonyLib.Harmony("CrossModCompat.Tests").Patch(target, transpiler: new lib::HarmonyLib.HarmonyMethod(
            typeof(MagicRevampTests).GetMethod(nameof(Reshape), BindingFlags.Static | BindingFlags.NonPublic, [typeof(IEnumerable<Code>)])) { priority = lib::HarmonyLib.Priority.First });
    }

    [Fact]
    public void ForeignShapesThatNoLongerMatchAreRefusedAndRunAsBefore()
    {
        StartAll("MagicRevamp.Portal");
        // A nop placed before SetText in UpdateState and before TeleportTo in OnTriggerEnter
        // changes the shapes the two groups matched, so both report NO LONGER APPLIED and FAILED.
        Reshape(typeof(AmmoCountIcon.ElementExtraData).GetMethod("UpdateState")!, typeof(TMP_Text).GetMethod("SetText")!);
        Reshape(typeof(TeleportMagic).GetMethod("OnTriggerEnter")!, typeof(Character).GetMethod("TeleportTo")!);
        string[] errors = Harness.Lines(LogLevel.Error).ToArray();
        Assert.Contains("MyLittleUI.AmmoCount: NO LONGER APPLIED; the ammo label write no longer matches; My Little UI behavior retained.", errors);
        Assert.Contains("MagicRevamp.Portal: NO LONGER APPLIED; the portal teleport result no longer matches; original behavior retained.", errors);
        Assert.Contains("FAILED MyLittleUI.AmmoCount", Harness.Outcomes.Split(", "));
        Assert.Contains("FAILED MagicRevamp.Portal", Harness.Outcomes.Split(", "));
        string shown = new(['1', '2']);
        // With the group gone the label is rewritten even though the count still matches, so the
        // preset instance is replaced.
        Assert.NotSame(shown, Bow(shown).Item1.m_ammo.text);
        (TeleportMagic portal, _, Collider body) = Portal();
        // The Portal player still has m_teleporting set, yet the portal now teleports, because the
        // refusal no longer runs.
        portal.OnTriggerEnter(body);
        Assert.True(portal.m_teleported);
    }
}
