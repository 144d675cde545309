/*
 * Integration tests of the chest groups, with the chest mods loaded at recorded or changed builds.
 * Each test places a player and chests around its own origin far along x. It then checks which
 * chests a range query reports, what a craft takes from chests, what restock and quick stack move,
 * and that refused builds change nothing. Every chest goes into a static list that DestroyChests
 * empties in a finally block. Observer callbacks are flattened into strings, so a whole event
 * sequence is compared at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AzuCraftyBoxes;
using AzuCraftyBoxes.Util.Functions;
using BepInEx.Logging;
using QuickStackStore;
using UnityEngine;
using Xunit;

namespace CrossModCompat.Tests;

public class ChestTests
{
    /// <summary>
    /// This list is shared by all tests. A test that creates chests must call DestroyChests, or its
    /// chest objects remain for the next test.
    /// </summary>
    private static readonly List<Container> chests = [];

    private static Player NewPlayer(Vector3 at, params ItemDrop.ItemData[] items)
    {
        Player player = new GameObject("player").AddComponent<Player>();
        player.transform.position = at;
        foreach (ItemDrop.ItemData item in items) player.GetInventory().AddItem(item);
        return player;
    }

    private static ItemDrop.ItemData Item(string name, int stack) => new() { m_stack = stack, m_shared = { m_name = name, m_maxStackSize = 50 } };

    /// <summary>
    /// Each chest gets a ZNetView, whose ZDO the tests read afterwards to check that the chest's
    /// items were saved.
    /// </summary>
    private static Container Chest(string name, Vector3 at, params ItemDrop.ItemData[] items)
    {
        GameObject body = new(name);
        body.AddComponent<ZNetView>();
        Container chest = body.AddComponent<Container>();
        chest.transform.position = at;
        foreach (ItemDrop.ItemData item in items) chest.GetInventory().AddItem(item);
        chests.Add(chest);
        return chest;
    }

    private static void DestroyChests()
    {
        foreach (Container chest in chests) UnityEngine.Object.DestroyImmediate(chest.gameObject);
        chests.Clear();
    }

    /// <summary>
    /// Only a Player or a Container may be passed; any other component fails the cast.
    /// </summary>
    private static int Count(Component holder, string name) =>
        (holder is Player player ? player.GetInventory() : ((Container)holder).GetInventory()).CountItems(name);

    /// <summary>An observer that writes what it receives into seen.</summary>
    private static IDisposable Observe(List<string> seen) => CompatEvents.Register(
        (kind, chest, details, _, _) => seen.Add(kind + " " + details),
        scope => { seen.Add(scope); return () => seen.Add("/" + scope); },
        (_, description, inventories, unmeasured) =>
        {
            seen.Add($"craft {description} {inventories.Count} {unmeasured}");
            return exception => seen.Add("end " + (exception?.Message ?? "ok"));
        },
        (operation, _, range) =>
        {
            seen.Add(operation + " " + range);
            // The operation opener returns two callbacks. One lists the refreshed chests and those
            // outside the range with their distances; the other logs the end or the exception
            // message.
            return ((refreshed, outside) => seen.Add("refreshed " + string.Join(",", refreshed.Select(c => c.name)) +
                "; outside " + string.Join(",", outside.Select(o => o.Chest.name + " " + o.Range))),
                exception => seen.Add("end " + (exception?.Message ?? "ok")));
        });

    /// <summary>Crafts a club from 5 wood with the player; true when the club was made.</summary>
    private static bool CraftClub(Player player)
    {
        ItemDrop wood = new GameObject("Wood").AddComponent<ItemDrop>();
        wood.m_itemData = Item("$item_wood", 1);
        ItemDrop club = new GameObject("Club").AddComponent<ItemDrop>();
        club.m_itemData = Item("$item_club", 1);
        InventoryGui gui = new GameObject("gui").AddComponent<InventoryGui>();
        gui.m_craftRecipe = new Recipe { name = "Recipe_Club", m_item = club, m_resources = [new Piece.Requirement { m_resItem = wood, m_amount = 5 }] };
        // DoCrafting is private and is invoked with the recipe set on the GUI. Success is judged
        // only by the player now holding one club.
        typeof(InventoryGui).GetMethod("DoCrafting", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(gui, [player]);
        return Count(player, "$item_club") == 1;
    }

    [Fact]
    public void CraftyBoxesQueriesTellTheObserverWhichChestsComeIntoAndLeaveRange()
    {
        Harness.Start(("CraftyBoxes", ExpectedBuilds.CraftyBoxes));
        Assert.Contains("Chests.Registry: APPLIED; chests in Crafty Boxes' range are known.", Harness.Lines(LogLevel.Info));
        Vector3 at = new(5000f, 0f, 0f);
        Player player = NewPlayer(at);
        Container chest = Chest("piece_chest_wood", at + new Vector3(5f, 0f, 0f));
        List<string> seen = [];
        IDisposable observer = Observe(seen);
        try
        {
            // The chest 5 m away is within the 20 m range, so the first query reports it coming
            // into range. The repeat reports no chest event.
            Boxes.QueryFrame.Get(player, 20f);
            Boxes.QueryFrame.Get(player, 20f);
            // A query around another origin leaves the known chests alone.
            Boxes.QueryFrame.Get(Chest("origin", at + new Vector3(25f, 0f, 0f)), 10f);
            // At 30 m the chest is beyond 20 m, so the next query from the player reports it
            // leaving range.
            chest.transform.position = at + new Vector3(30f, 0f, 0f);
            Boxes.QueryFrame.Get(player, 20f);
            Assert.Equal(["CraftyBoxes.Query", "ChestInRange piece_chest_wood", "/CraftyBoxes.Query", "CraftyBoxes.Query", "/CraftyBoxes.Query",
                "CraftyBoxes.Query", "ChestOutOfRange piece_chest_wood", "/CraftyBoxes.Query"], seen);
        }
        finally
        {
            observer.Dispose();
            DestroyChests();
        }
    }

    [Fact]
    public void ACraftTakesWhatItLacksFromChestsInRangeLeavingOneOfEachStack()
    {
        Harness.Start(("CraftyBoxes", ExpectedBuilds.CraftyBoxes));
        Assert.Contains("Chests.Craft: APPLIED; crafting takes ingredients from chests in range.", Harness.Lines(LogLevel.Info));
        AzuCraftyBoxesPlugin.leaveOne.Value = AzuCraftyBoxesPlugin.Toggle.On;
        // The summary shows the 20 m crafting range and leave one turned on, which this test's
        // chest distances rely on.
        Assert.Equal("Crafty range 20 m, leave one True; crafting handoff active; Quick Stack range 0 m, restock range 0 m", CompatEvents.ChestSettingsSummary());
        Vector3 at = new(6000f, 0f, 0f);
        Player player = NewPlayer(at);
        Container near = Chest("piece_chest_wood", at + new Vector3(5f, 0f, 0f), Item("$item_wood", 3), Item("$item_wood", 3));
        Container far = Chest("piece_chest", at + new Vector3(30f, 0f, 0f), Item("$item_wood", 10));
        List<string> seen = [];
        IDisposable observer = Observe(seen);
        try
        {
            // Crafty Boxes' key stops pulling, so the craft lacks wood.
            Input.pressed.Add(KeyCode.LeftAlt);
            Assert.False(CraftClub(player));
            Input.pressed.Remove(KeyCode.LeftAlt);
            Assert.Empty(seen);
            // The chests lend 4 of the 5 wood, so the craft can't be covered and takes nothing.
            Assert.False(CraftClub(player));
            Assert.Equal([0, 6, 10], new Component[] { player, near, far }.Select(holder => Count(holder, "$item_wood")));

            // One wood of the player's own plus the 4 the chests can lend makes the 5 the recipe
            // needs.
            player.GetInventory().AddItem(Item("$item_wood", 1));
            Assert.True(CraftClub(player));
            // Near gives 4 of its 6 and keeps 2, one per stack, while far keeps all 10.
            Assert.Equal([0, 2, 10], new Component[] { player, near, far }.Select(holder => Count(holder, "$item_wood")));
            Assert.NotNull(near.m_nview.GetZDO().GetByteArray("items"));
            // Query scopes are filtered out. The craft ran over 2 inventories, pulled 4 wood in
            // one event and ended without an exception.
            Assert.Equal(["ChestInRange piece_chest_wood", "craft Recipe_Club 2 False", "IngredientPulled 4 $item_wood", "end ok"], seen.Where(s => !s.Contains("Query")));
        }
        finally
        {
            // The key is released again here, so a failed assertion cannot leave it pressed for
            // later tests.
            Input.pressed.Remove(KeyCode.LeftAlt);
            observer.Dispose();
            DestroyChests();
        }
    }

    [Fact]
    public void QuickStackAndRestockActOnChestsInTheirRangesThatOthersHold()
    {
        Harness.Start(("MultiUserChest", ExpectedBuilds.MultiUserChest), ("QuickStackStore", ExpectedBuilds.QuickStack));
        Assert.Contains("Chests.Sync: APPLIED; quick stack and restock act on chests in range.", Harness.Lines(LogLevel.Info));
        QSSConfig.RestockFromNearbyRange.Value = 4f;
        // Restock now reaches 4 m and quick stack 10 m. The chests sit at 2, 6, 9 and 15 m, so
        // each range takes in a different set.
        Assert.Equal("Crafty range 60 m, leave one False; crafting handoff inactive; Quick Stack range 10 m, restock range 4 m", CompatEvents.ChestSettingsSummary());
        Vector3 at = new(7000f, 0f, 0f);
        // Quick stack leaves equipped items alone, so only restock moves the arrows.
        ItemDrop.ItemData arrows = Item("$item_arrow", 3);
        arrows.m_equipped = true;
        Player player = NewPlayer(at, Item("$item_wood", 5), arrows);
        Container near = Chest("near", at + new Vector3(2f, 0f, 0f), Item("$item_arrow", 10));
        Container held = Chest("held", at + new Vector3(6f, 0f, 0f), Item("$item_wood", 1), Item("$item_arrow", 20));
        Container free = Chest("free", at + new Vector3(9f, 0f, 0f), Item("$item_wood", 1));
        Container far = Chest("far", at + new Vector3(15f, 0f, 0f), Item("$item_wood", 1));
        // The chest at 6 m is marked in use, standing for a chest another player holds.
        held.SetInUse(true);
        List<string> seen = [];
        IDisposable observer = Observe(seen);
        try
        {
            RestockModule.DoRestock(player);
            QuickStackModule.DoQuickStack(player);
            // Restock reaches only near, at 2 m, and takes all 10 of its arrows, giving 3 + 10 =
            // 13. Held, at 6 m, keeps its 20.
            Assert.Equal([13, 0, 20], new Component[] { player, near, held }.Select(holder => Count(holder, "$item_arrow")));
            // The held chest at 6 m is nearer than the free one at 9 m, so it takes the wood.
            Assert.Equal([0, 6, 1, 1], new Component[] { player, held, free, far }.Select(holder => Count(holder, "$item_wood")));
            Assert.NotNull(held.m_nview.GetZDO().GetByteArray("items"));
            // Outside lists each chest beyond the range with its distance. Here only held, the
            // in-use chest, is refreshed, and only by quick stack, whose 10 m range reaches it.
            Assert.Equal(["Restock 4", "refreshed ; outside held 6,free 9,far 15", "end ok",
                "QuickStack 10", "refreshed held; outside far 15", "end ok"], seen);
        }
        finally
        {
            observer.Dispose();
            DestroyChests();
        }
    }

    [Fact]
    public void ChangedBuildsAreRefusedAndChestsActAsBefore()
    {
        Harness.Start(("CraftyBoxes", null), ("MultiUserChest", null), ("QuickStackStore", ExpectedBuilds.QuickStack));
        // Both builds are unrecorded, so all three chest groups log a build-changed refusal and
        // record a FAILED outcome.
        string[] errors = [.. Harness.Lines(LogLevel.Error)];
        foreach (string group in new[] { "Chests.Registry", "Chests.Craft", "Chests.Sync" })
        {
            Assert.Contains(errors, line => line.StartsWith(group + ": NOT APPLIED; original behavior retained.") && line.Contains("build changed"));
            Assert.Contains("FAILED " + group, Harness.Outcomes);
        }
        // With the groups refused, the summary shows leave one off, no crafting handoff, and 10 m
        // for both quick stack and restock.
        Assert.Equal("Crafty range 20 m, leave one False; crafting handoff inactive; Quick Stack range 10 m, restock range 10 m", CompatEvents.ChestSettingsSummary());
        Vector3 at = new(8000f, 0f, 0f);
        Player player = NewPlayer(at, Item("$item_wood", 5));
        Container held = Chest("held", at + new Vector3(6f, 0f, 0f), Item("$item_wood", 1));
        held.SetInUse(true);
        try
        {
            Assert.False(CraftClub(NewPlayer(at)));
            QuickStackModule.DoQuickStack(player);
            // The in-use chest at 6 m takes none of the player's 5 wood, so quick stack passes
            // over a held chest while the sync group is refused.
            Assert.Equal([5, 1], new Component[] { player, held }.Select(holder => Count(holder, "$item_wood")));
        }
        finally { DestroyChests(); }
    }
}
