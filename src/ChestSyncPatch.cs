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
        internal required ConfigEntry<float> StackRange { get; init; }
        internal required ConfigEntry<float> RestockRange { get; init; }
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

    private static Operation? current;

    internal static readonly PatchGroup<Members> Group = new("Chests.Sync", clearState: () => current = null);

    internal static float StackRange => Group.Active(out var members) ? members.StackRange.Value : 0f;
    internal static float RestockRange => Group.Active(out var members) ? members.RestockRange.Value : 0f;

    internal static void Install(Assembly? multiUserChest, Assembly? quickStack)
    {
        if (Group.Installed || Group.Absent(multiUserChest, "MultiUserChest") || Group.Absent(quickStack, "QuickStackStore")) return;
        if (Group.OnServer()) return;
        Guard.Build(multiUserChest, ExpectedBuilds.MultiUserChest);
        Guard.Build(quickStack, ExpectedBuilds.QuickStack);
        Guard.Build(typeof(Container).Assembly, ExpectedBuilds.ValheimClient);

        Type config = Guard.Type(quickStack, "QuickStackStore.QSSConfig");
        Type finder = Guard.Type(quickStack, "QuickStackStore.ContainerFinder");
        Group.State = new Members
        {
            StackRange = Entry(config, "QuickStackToNearbyRange"),
            RestockRange = Entry(config, "RestockFromNearbyRange"),
            Chests = (List<Container>)Guard.Field(finder, "AllContainers", typeof(List<Container>), true).GetValue(null)!,
            Refresh = AccessTools.MethodDelegate<Action<Container>>(Guard.Method(
                Guard.Type(multiUserChest, "MultiUserChest.InventoryHandler"), "RefreshContainer", typeof(void), typeof(Container))),
        };
        MethodInfo stack = Guard.Method(Guard.Type(quickStack, "QuickStackStore.QuickStackModule"), "DoQuickStack", typeof(void), typeof(Player));
        MethodInfo restock = Guard.Method(Guard.Type(quickStack, "QuickStackStore.RestockModule"), "DoRestock", typeof(void), typeof(Player));
        Group.Prefix(stack, BeginStack);
        Group.Finalizer(stack, End);
        Group.Prefix(restock, BeginRestock);
        Group.Finalizer(restock, End);
        Group.Postfix(Guard.Method(finder, "FindContainersInRange", typeof(List<Container>), typeof(Player), typeof(float)), Include);
    }

    internal static void Verify() => Group.Confirm("quick stack and restock act on chests in range.");

    private static ConfigEntry<float> Entry(Type config, string name) =>
        Guard.Field(config, name, typeof(ConfigEntry<float>), true).GetValue(null) as ConfigEntry<float>
        ?? throw new MissingFieldException(config.FullName, name);

    private static void BeginStack(Player __0) => Begin("QuickStack", __0, StackRange);

    private static void BeginRestock(Player __0) => Begin("Restock", __0, RestockRange);

    private static void Begin(string operation, Player player, float range)
    {
        if (Group.Enabled) current = new Operation(CompatEvents.BeginOperation(operation, player, range));
    }

    /// <summary>Adds the chests in range that other users hold, and notes the chests outside it.</summary>
    private static void Include(Player __0, float __1, List<Container> __result)
    {
        if (current is not { } operation || !Group.Active(out var members)) return;
        foreach (Container chest in members.Chests.Where(chest => chest))
        {
            float distance = Vector3.Distance(chest.transform.position, __0.transform.position);
            if (distance > __1) operation.Outside.Add((chest, distance));
            else if (chest.IsInUse() && !__result.Contains(chest))
            {
                __result.Add(chest);
                operation.Held.Add(chest);
            }
        }
    }

    /// <summary>Refreshes the held chests for their users, then tells the observer and closes the operation.</summary>
    private static void End(Exception? __exception)
    {
        Operation? operation = current;
        current = null;
        if (operation == null || !Group.Active(out var members)) return;
        foreach (Container chest in operation.Held) members.Refresh(chest);
        operation.Handle?.TrackChests(operation.Held, operation.Outside);
        operation.Handle?.End(__exception!);
    }
}
