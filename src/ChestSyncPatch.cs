/*
 * Extends Quick Stack Store's quick stack and restock to chests in range that another user has
 * open, then has Multi User Chest refresh those chests. Each operation's prefix stores an
 * Operation in the shared field current. The finder's postfix uses that operation to add held
 * chests in range and to record the chests beyond it. The finalizer takes the operation, clears
 * the field, refreshes the added chests and reports them to the observer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

/// <summary>Quick stack and restock also act on the chests in their ranges that other users hold, which Multi User Chest then refreshes for them.</summary>
internal static class ChestSyncPatch
{
    internal sealed class Members
    {
        internal required List<Container> Chests { get; init; }
        internal required Action<Container> Refresh { get; init; }
    }

    /// <summary>The quick stack or restock running now: its observer handle, the held chests it added, and the chests outside its range.</summary>
    private sealed class Operation(CompatEvents.OperationHandle? handle)
    {
        internal readonly CompatEvents.OperationHandle? Handle = handle;
        internal readonly List<Container> Held = [];
        internal readonly List<(Container Chest, float Range)> Outside = [];
    }

    /// <summary>
    /// Set by Begin and cleared by End; while it is null, Include changes nothing.
    /// </summary>
    private static Operation? current;

    internal static readonly PatchGroup<Members> Group = new("Chests.Sync", clearState: () => current = null);

    /// <summary>Quick Stack Store's ranges, which the settings summary reads whether or not this group applies; 0 with it absent.</summary>
    private static ConfigEntry<float>? stackRange, restockRange;
    /// <summary>
    /// 0 when Quick Stack Store is absent or the field is not a ConfigEntry&lt;float&gt;.
    /// </summary>
    internal static float StackRange => stackRange?.Value ?? 0f;
    internal static float RestockRange => restockRange?.Value ?? 0f;

    internal static void Install(Assembly? multiUserChest, Assembly? quickStack)
    {
        // Read before the presence checks, so the ranges are there even when the group does not
        // apply.
        stackRange = Entry(quickStack, "QuickStackToNearbyRange");
        restockRange = Entry(quickStack, "RestockFromNearbyRange");
        if (Group.Installed || Group.Absent(multiUserChest, "MultiUserChest") || Group.Absent(quickStack, "QuickStackStore")) return;
        if (Group.OnServer()) return;
        Guard.Build(multiUserChest, ExpectedBuilds.MultiUserChest);
        Guard.Build(quickStack, ExpectedBuilds.QuickStack);
        Guard.Build(typeof(Container).Assembly, ExpectedBuilds.ValheimClient);
        // If both entries are missing, the exception names the stack range.
        if (stackRange == null || restockRange == null)
            throw new MissingFieldException("QuickStackStore.QSSConfig", stackRange == null ? "QuickStackToNearbyRange" : "RestockFromNearbyRange");

        Type finder = Guard.Type(quickStack, "QuickStackStore.ContainerFinder");
        Group.State = new Members
        {
            Chests = (List<Container>)Guard.Field(finder, "AllContainers", typeof(List<Container>), true).GetValue(null)!,
            Refresh = AccessTools.MethodDelegate<Action<Container>>(Guard.Method(
                Guard.Type(multiUserChest, "MultiUserChest.InventoryHandler"), "RefreshContainer", typeof(void), typeof(Container))),
        };
        MethodInfo stack = Guard.Method(Guard.Type(quickStack, "QuickStackStore.QuickStackModule"), "DoQuickStack", typeof(void), typeof(Player));
        MethodInfo restock = Guard.Method(Guard.Type(quickStack, "QuickStackStore.RestockModule"), "DoRestock", typeof(void), typeof(Player));
        Group.Prefix(stack, BeginStack);
        // A finalizer runs even when the operation throws, so current is always cleared and the
        // exception reaches the observer.
        Group.Finalizer(stack, End);
        Group.Prefix(restock, BeginRestock);
        Group.Finalizer(restock, End);
        Group.Postfix(Guard.Method(finder, "FindContainersInRange", typeof(List<Container>), typeof(Player), typeof(float)), Include);
    }

    internal static void Verify() => Group.Confirm("quick stack and restock act on chests in range.");

    private static ConfigEntry<float>? Entry(Assembly? quickStack, string name) =>
        quickStack?.GetType("QuickStackStore.QSSConfig", false)?.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<float>;

    private static void BeginStack(Player __0) => Begin("QuickStack", __0, StackRange);

    private static void BeginRestock(Player __0) => Begin("Restock", __0, RestockRange);

    private static void Begin(string operation, Player player, float range)
    {
        // A disabled group opens no operation, so Include leaves the finder's result unchanged.
        if (Group.Enabled) current = new Operation(CompatEvents.BeginOperation(operation, player, range));
    }

    /// <summary>Adds the chests in range that other users hold, keeping the list nearest first, and notes the chests outside it.</summary>
    private static void Include(Player __0, float __1, List<Container> __result)
    {
        if (current is not { } operation || !Group.Active(out var members)) return;
        float Distance(Container chest) => Vector3.Distance(chest.transform.position, __0.transform.position);
        // Unity's object test drops destroyed chests from the walk.
        foreach (Container chest in members.Chests.Where(chest => chest))
        {
            float distance = Distance(chest);
            // A chest exactly at the range counts as inside it.
            if (distance > __1) operation.Outside.Add((chest, distance));
            else if (chest.IsInUse() && !__result.Contains(chest))
            {
                __result.Add(chest);
                operation.Held.Add(chest);
            }
        }
        // Appended chests land at the end, so the whole list is sorted again. For example, chests
        // at 4 and 2 plus an added one at 1 end up ordered 1, 2, 4.
        __result.Sort((a, b) => Distance(a).CompareTo(Distance(b)));
    }

    /// <summary>Refreshes the held chests for their users, then tells the observer and closes the operation.</summary>
    private static void End(Exception? __exception)
    {
        Operation? operation = current;
        // Cleared before the Active check, so an operation never carries over into a later call.
        current = null;
        if (operation == null || !Group.Active(out var members)) return;
        // Held chests are refreshed before the observer is told.
        foreach (Container chest in operation.Held) members.Refresh(chest);
        operation.Handle?.TrackChests(operation.Held, operation.Outside);
        operation.Handle?.End(__exception!);
    }
}
