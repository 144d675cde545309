/*
 * Moves freshly crafted scroll output from the local player's inventory into the equipped
 * spellbook after Inventory.AddItem(string, ...) returns. A prefix pushes a Scope onto a stack
 * held in `current`. A call injected at the method start records the requested name and amount
 * plus a stack snapshot. A finalizer then checks the inventory's gains against that snapshot,
 * transfers them, and pops the scope. The other mod's own AddItem postfix is suppressed while the
 * group is enabled. Items move through vanilla Inventory methods, first merging into matching book
 * stacks and then into one empty slot, with leftovers put back in the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

internal static class MagicRevampCraftingPatch
{
    /// <summary>
    /// State for one AddItem call. Previous links to the enclosing call's scope, so nested AddItem
    /// calls each capture into their own Scope. Before stays null unless Capture accepted the call,
    /// and Finish uses that to skip the transfer.
    /// </summary>
    private sealed class Scope
    {
        internal Scope? Previous;
        internal Inventory? Source;
        internal Inventory? Destination;
        internal string Name = "";
        internal int Requested;
        internal Dictionary<ItemDrop.ItemData, int>? Before;
    }

    private static Scope? current;

    /// <summary>
    /// Bound as an open-instance delegate, so the target inventory is passed as the first argument.
    /// </summary>
    internal delegate bool AddAt(Inventory inventory, ItemDrop.ItemData item, int amount, int x, int y,
        bool skipValidPositionCheck);

    internal sealed class Members
    {
        internal required MethodInfo Add { get; init; }
        internal required MethodInfo MagicRevampAdd { get; init; }
        internal required MethodInfo Database { get; init; }
        internal required MethodInfo Prefab { get; init; }
        internal required AddAt AddAt { get; init; }
        internal required Action<Inventory, bool, bool> Changed { get; init; }
        internal required Func<Player, Inventory?> SpellBook { get; init; }
    }

    internal static readonly PatchGroup<Members> Group =
        new("MagicRevamp.Crafting", clearState: Clear);

    private static readonly MethodInfo capture = AccessTools.DeclaredMethod(typeof(MagicRevampCraftingPatch),
        nameof(Capture));

    internal static void Prepare(Assembly? magic, Assembly? backpacks)
    {
        if (Group.Installed) return;
        if (Group.Absent(magic, "MagicRevamp")
            || Group.Absent(backpacks, "Backpacks")) return;
        if (Group.OnServer()) return;

        // The valid-shape slice edit is only proven on these exact builds.
        // Unknown versions fail here, before any patch is applied or pended.
        Guard.Build(magic!, ExpectedBuilds.MagicRevamp);
        Guard.Build(backpacks!, ExpectedBuilds.Backpacks);
        Guard.Build(typeof(Inventory).Assembly, ExpectedBuilds.ValheimClient);
        var item = typeof(ItemDrop.ItemData);
        var addMethod = Guard.Method(typeof(Inventory), "AddItem", item, typeof(string), typeof(int), typeof(int),
            typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool));
        var addPostfix = Guard.Method(Guard.Type(magic!, "MagicRevamp.Patches.InventoryPatch"), "AddItem_Postfix",
            typeof(void), typeof(Inventory), item.MakeByRefType());
        var addAt = AccessTools.MethodDelegate<AddAt>(Guard.Method(typeof(Inventory), "AddItem", typeof(bool), item,
            typeof(int), typeof(int), typeof(int), typeof(bool)), null, true);
        var changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(Guard.Method(typeof(Inventory),
            "Changed", typeof(void), typeof(bool), typeof(bool)), null, true);
        var database = Guard.Getter(typeof(ObjectDB), "instance", typeof(ObjectDB));
        var prefab = Guard.Method(typeof(ObjectDB), "GetItemPrefab", typeof(GameObject), typeof(string));
        var spellBook = Guard.Method(Guard.Type(magic!, "MagicRevamp.Functions.CycleSpells"),
            "SpellBookContainer", typeof(Inventory), typeof(Player));
        Group.State = new Members
        {
            Add = addMethod, MagicRevampAdd = addPostfix, Database = database, Prefab = prefab, AddAt = addAt,
            Changed = changed,
            SpellBook = AccessTools.MethodDelegate<Func<Player, Inventory?>>(spellBook)
        };
        Group.Await();
    }

    internal static void Verify()
    {
        Group.Confirm("moving crafted scrolls into the spellbook cleanly.", () =>
        {
            var m = Group.State!;
            // Checks the other mod's postfix on AddItem under its owner id before anything is
            // added. Open runs first among prefixes so the scope exists early. Suppress is
            // attached to that postfix itself.
            Guard.Sole(m.Add, m.MagicRevampAdd, "seltetor.MagicRevamp", HarmonyPatchType.Postfix);
            Group.Prefix(m.Add, Open, Priority.First);
            Group.Transpiler(m.Add, Rewrite);
            Group.Finalizer(m.Add, Finish);
            Group.Prefix(m.MagicRevampAdd, Suppress);
        });
    }

    // One partial crafting update cannot leak an inactive owner into the next.
    private static void Clear() => current = null;
    /// <summary>
    /// Returning false from this Harmony prefix skips the other mod's AddItem postfix whenever this
    /// group is enabled.
    /// </summary>
    private static bool Suppress() => !Group.Enabled;

    /// <summary>
    /// Pushes a fresh scope and hands it to Finish through __state. When the group is disabled,
    /// __state stays null and Finish leaves `current` alone.
    /// </summary>
    private static void Open(out Scope? __state)
    {
        __state = null;
        if (!Group.Enabled) return;
        __state = new Scope { Previous = current };
        current = __state;
    }

    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
        MethodBase original) =>
        Group.Transpile(original, instructions, "the output method entry no longer matches", Edit);

    private static bool Edit(List<CodeInstruction> code)
    {
        var m = Group.State!;
        // The target must begin by fetching ObjectDB.instance, loading the name argument and
        // calling GetItemPrefab. Capture is inserted ahead of that with this, name and the first
        // int argument, which is the requested stack.
        if (!ILMatch.Sequence(code, 0, ILMatch.Plain(ILMatch.Calls(m.Database)), ILMatch.Is(OpCodes.Ldarg_1),
                ILMatch.Calls(m.Prefab)))
            return false;
        code.InsertRange(0, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Call, capture)]);
        return true;
    }

    private static void Capture(Inventory inventory, string name, int requested)
    {
        var scope = current; var player = Player.m_localPlayer;
        // Fills the innermost scope only for the local player's own inventory, a positive request,
        // and a name that starts with BMR_ or contains Scroll. A missing spellbook, or one that is
        // the same inventory, leaves the scope unfilled. The snapshot maps each existing item
        // object to its stack.
        if (!Group.Enabled || scope == null || !player || inventory != player.GetInventory()) return;
        if (requested <= 0 || name == null || !name.StartsWith("BMR_") && !name.Contains("Scroll")) return;
        var destination = Group.State!.SpellBook(player);
        if (destination == null || destination == inventory) return;
        scope.Source = inventory; scope.Destination = destination; scope.Name = name;
        scope.Requested = requested;
        scope.Before = inventory.GetAllItems().ToDictionary(item => item, item => item.m_stack);
    }

    /// <summary>
    /// Only outputs whose shared name carries the scroll prefix qualify, and only while the book
    /// has at least one empty slot.
    /// </summary>
    private static bool Scroll(Scope scope, ItemDrop.ItemData result) =>
        result.m_shared.m_name.StartsWith(MagicRevampInventoryPatch.ScrollPrefix) && scope.Destination?.HaveEmptySlot() == true;

    private static Exception? Finish(Exception? __exception, ItemDrop.ItemData? __result, Scope? __state)
    {
        try
        {
            // Transfer runs only after a normal return from a captured call. The finally pops this
            // scope even if the check or the transfer throws. Returning __exception passes the
            // original outcome through unchanged.
            if (__exception == null && Group.Enabled && __state?.Before != null && __result != null && Scroll(__state, __result)) Transfer(__state, __result);
        }
        finally
        {
            if (__state != null) current = __state.Previous;
        }

        return __exception;
    }

    private static void Transfer(Scope scope, ItemDrop.ItemData result)
    {
        var m = Group.State!;
        if (scope.Source is not { } source || scope.Destination is not { } book || scope.Before is not { } before) return;
        var after = source.GetAllItems();
        var afterSet = new HashSet<ItemDrop.ItemData>(after);
        // Flags a snapshot item that left the inventory or lost stacks. Any such change aborts the
        // transfer, since the gains could no longer be read as AddItem's output alone.
        bool changed(KeyValuePair<ItemDrop.ItemData, int> pair) => !afterSet.Contains(pair.Key) || pair.Key.m_stack < pair.Value;
        // Rejects a gain on an item of another name, quality or world level. It also rejects a
        // gain on the result itself unless that gain equals its whole stack, so the result must be
        // a new stack rather than a grown one.
        bool foreign(ItemDrop.ItemData item, int count) => item.m_shared.m_name != result.m_shared.m_name || item.m_quality != result.m_quality || item.m_worldLevel != result.m_worldLevel || item == result && count != result.m_stack;
        if (before.Any(changed))
        {
            CompatibilityInstaller.Error.Invoke($"{Group.Name}: inventory changed while adding {scope.Name}; spellbook transfer skipped.");
            return;
        }
        // The gain per item is the current stack minus the snapshot, or the whole stack for new
        // items. Example: with a request of 5, an old stack grows from 3 to 5 and a new result
        // stack holds 3. The gains are 2 and 3, totalling 5, so the transfer proceeds; a total of
        // 6 would abort.
        var ordered = after.Select(item =>
                new { Item = item, Count = item.m_stack - (before.TryGetValue(item, out var previous) ? previous : 0) })
            .Where(pair => pair.Count > 0)
            .ToList();
        // Fail before a partial mutation if an unrelated item gained stacks
        // or the credits exceed the requested amount.
        if (ordered.Exists(pair => foreign(pair.Item, pair.Count)) || ordered.Sum(pair => pair.Count) > scope.Requested)
        {
            CompatibilityInstaller.Error.Invoke($"{Group.Name}: output credits for {scope.Name} are ambiguous; spellbook transfer skipped.");
            return;
        }
        // Move the crafted slice first.
        var available = result.m_stack;
        try
        {
            // Sorting true before false moves the result's own slice first. An exception from any
            // move ends the loop and is reported, leaving later credits in the source.
            foreach (var pair in ordered.OrderByDescending(pair => pair.Item == result))
                TransferCredit(m, source, book, after, result, pair.Item, pair.Count, available);
        }
        catch (Exception error)
        {
            CompatibilityInstaller.Error.Invoke($"{Group.Name}: spell output transfer interrupted; inspect the inventory and error. {error}");
        }
    }

    private static Vector2i EmptySlot(Inventory inventory)
    {
        // Scans row by row, left to right, and returns the first free cell, or (-1, -1) when the
        // inventory is full.
        for (var y = 0; y < inventory.GetHeight(); y++)
            for (var x = 0; x < inventory.GetWidth(); x++)
                if (inventory.GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private static void TransferCredit(Members m, Inventory source, Inventory book, List<ItemDrop.ItemData> after,
        ItemDrop.ItemData result, ItemDrop.ItemData item, int count, int returnedCount)
    {
        var outputSlice = item == result;
        var remaining = count;
        try
        {
            // Use existing container stacks first.
            remaining = MergeIntoStacks(m, source, book, item, remaining);
            PlaceRemaining(m, source, book, item, remaining);
        }
        finally
        {
            // If the output slice moved, a clone carrying the current stack replaces result in
            // `after`. The result object is then set back to its pre-move count, and Changed is
            // raised when it was still listed.
            if (outputSlice && result.m_stack != returnedCount)
            {
                var index = after.IndexOf(result);
                if (index >= 0) after[index] = result.Clone();
                result.m_stack = returnedCount;
                if (index >= 0) m.Changed(source, false, false);
            }
        }
    }

    private static int MergeIntoStacks(Members m, Inventory source, Inventory book, ItemDrop.ItemData item, int remaining)
    {
        // Iterates over a copy because Move adds to the book's item list.
        foreach (var destination in book.GetAllItems().ToList())
        {
            if (remaining == 0) break;
            if (destination.m_quality != item.m_quality || !destination.IsSameType(item)) continue;
            // Example: a max stack of 20 and a book stack of 17 give a capacity of 3. With 5
            // remaining, 3 are offered and Move's accepted count is subtracted, leaving 2 for the
            // next stack or an empty slot.
            var capacity = destination.m_shared.m_maxStackSize - destination.m_stack;
            if (capacity <= 0) continue;
            var amount = Math.Min(remaining, capacity);
            var slice = Slice(item, amount);
            // Merges only when the book stack and the slice match on every field SameStored
            // compares.
            if (!SameStored(destination.Clone(), slice)) continue;
            remaining -= Move(source, book, item, slice, amount, destination.m_gridPos, m);
        }

        return remaining;
    }

    private static void PlaceRemaining(Members m, Inventory source, Inventory book, ItemDrop.ItemData item,
        int remaining)
    {
        // Only the first empty slot is tried. If the book is full or nothing remains, the rest
        // stays in the source, and a partial acceptance is reported.
        var position = EmptySlot(book);
        if (remaining <= 0 || position.x < 0) return;
        if (Move(source, book, item, Slice(item, remaining), remaining, position, m) < remaining)
            CompatibilityInstaller.Error.Invoke($"{Group.Name}: output transfer rejected; remaining items stay in player inventory.");
    }

    // The complete stored identity of the output, including its own serialized
    // fields.
    private static bool SameStored(ItemDrop.ItemData left, ItemDrop.ItemData right)
    {
        var core = left.IsSameType(right) && left.m_quality == right.m_quality && left.m_variant == right.m_variant
                   && left.m_durability.Equals(right.m_durability);
        var state = left.m_pickedUp == right.m_pickedUp && left.m_cheated == right.m_cheated &&
                    left.m_crafterID == right.m_crafterID && left.m_crafterName == right.m_crafterName;
        // The drop prefab and last projectile are compared by reference through object casts.
        var runtime = (object)left.m_dropPrefab == right.m_dropPrefab && left.m_lastAttackTime.Equals(right.m_lastAttackTime) &&
                      (object)left.m_lastProjectile == right.m_lastProjectile;
        // Custom data matches when both dictionaries have the same count and every key maps to an
        // equal string.
        var data = left.m_customData.Count == right.m_customData.Count && left.m_customData.All(pair =>
            right.m_customData.TryGetValue(pair.Key, out var value) && value == pair.Value);

        return core && state && runtime && data;
    }

    private static ItemDrop.ItemData Slice(ItemDrop.ItemData item, int amount)
    {
        // The clone is unequipped so the book copy never carries the source item's equipped flag.
        var slice = item.Clone();
        slice.m_stack = amount;
        slice.m_equipped = false;
        return slice;
    }

    // Vanilla owns target capacity, validation, and placement.
    private static int Move(Inventory source, Inventory book, ItemDrop.ItemData item, ItemDrop.ItemData slice,
        int amount, Vector2i position, Members m)
    {
        // A whole-stack move takes the item object out with RemoveItem, and success needs both its
        // return value and the item's absence from the list. A partial move only lowers the source
        // stack.
        var was = item.m_stack;
        var inventory = source.GetAllItems();
        var index = inventory.IndexOf(item);
        var wholeStack = amount == was;
        // Throws when the item is no longer in the source, and Transfer catches and reports this.
        if (index < 0) throw new InvalidOperationException($"{Group.Name}: source output is no longer present.");
        var removed = false;
        try
        {
            if (wholeStack)
            {
                bool accepted;
                try { accepted = source.RemoveItem(item); }
                finally { removed = !inventory.Contains(item); }
                if (!accepted || !removed) return 0;
            }
            else
            {
                item.m_stack -= amount; removed = true;
                m.Changed(source, false, false);
            }

            // Whatever AddAt leaves in slice.m_stack is treated as unplaced. The finally returns
            // it to the source, reinserting a removed item at its old index clamped to the list
            // length. It also runs if AddAt throws, before the exception reaches Transfer.
            m.AddAt(book, slice, amount, position.x, position.y, false);
        }
        finally
        {
            if (removed && slice.m_stack > 0)
            {
                if (wholeStack)
                { item.m_stack = slice.m_stack; inventory.Insert(Math.Min(index, inventory.Count), item); }
                else item.m_stack += slice.m_stack;
                m.Changed(source, false, false);
            }
        }

        // Example: moving 5 where AddAt leaves 2 in the slice returns 3 and puts 2 back on the
        // source.
        return amount - slice.m_stack;
    }
}
