/*
 * Replaces BetterMap's postfix on ZoneSystem.GetLocationIcons with this mod's own trader reveal.
 * Prepare checks that BetterMap and the game are the expected builds, resolves the target method,
 * BetterMap's postfix and two static BetterMap fields, and then waits. The swap happens in Verify,
 * which removes BetterMap's postfix under its Harmony id and adds RevealTraders in its place. The
 * replacement adds an icon for each location instance whose prefab name is a key of BetterMap's
 * Occupants map. It does so only on the server and only while BetterMap's reveal setting is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

internal static class BetterMapTradersPatch
{
    internal sealed class Members
    {
        internal required MethodInfo Target { get; init; }
        internal required MethodInfo BetterMapPostfix { get; init; }
        internal required AccessTools.FieldRef<ConfigEntry<bool>> RevealTraders { get; init; }
        internal required AccessTools.FieldRef<Dictionary<string, string>> Occupants { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new("Map.Traders",
        "BetterMap's hook retained");

    internal static void Prepare(Assembly assembly)
    {
        if (Group.Installed || Group.Absent(assembly, "BetterMap"))
        {
            return;
        }
        Guard.Build(assembly, ExpectedBuilds.BetterMap);
        Guard.Build(typeof(ZoneSystem).Assembly, ExpectedBuilds.ValheimAllRoles);
        Type plugin = Guard.Type(assembly, "BetterMap.Plugin");
        Type namedPins = Guard.Type(assembly, "BetterMap.Scripts.Pins.NamedPins");
        Type namedPinPatches = Guard.Type(assembly, "BetterMap.Scripts.Pins.NamedPinPatches");
        Group.State = new Members
        {
            Target = Guard.Method(typeof(ZoneSystem), "GetLocationIcons", typeof(void), typeof(Dictionary<Vector3, string>)),
            BetterMapPostfix = Guard.Method(namedPinPatches, "ZoneSystem_GetLocationIcons_Postfix", typeof(void),
                typeof(ZoneSystem), typeof(Dictionary<Vector3, string>)),
            RevealTraders = AccessTools.StaticFieldRefAccess<ConfigEntry<bool>>(Guard.Field(plugin, "revealTraders", typeof(ConfigEntry<bool>), true)),
            Occupants = AccessTools.StaticFieldRefAccess<Dictionary<string, string>>(Guard.Field(namedPins, "Occupants", typeof(Dictionary<string, string>), true))
        };
        Group.Await();
    }

    internal static void Verify()
    {
        // Verify does nothing unless Prepare reached Await and left the group pending.
        if (!Group.Pending)
        {
            return;
        }
        Group.Confirm("replacing BetterMap's trader reveal so location icons don't crash.", () =>
        {
            Members m = Group.State!;
            Group.Remove(m.Target, m.BetterMapPostfix, "xtav1m.BetterMap", HarmonyPatchType.Postfix);
            Group.Postfix(m.Target, RevealTraders);
        });
    }

    private static void RevealTraders(ZoneSystem __instance, Dictionary<Vector3, string> icons)
    {
        // The config entry is read on each call, so toggling the setting takes effect without
        // repatching.
        if (!Group.Active(out Members m) || !m.RevealTraders().Value)
        {
            return;
        }
        if (ZNet.instance == null || !ZNet.instance.IsServer() || __instance.m_locationInstances is null)
        {
            return;
        }
        Dictionary<string, string> occupants = m.Occupants();
        foreach (ZoneSystem.LocationInstance instance in __instance.m_locationInstances.Values)
        {
            ZoneSystem.ZoneLocation location = instance.m_location;
            // A null prefab name is skipped before ContainsKey, which throws on a null key.
            if (location is not null && location.m_prefabName is not null && occupants.ContainsKey(location.m_prefabName))
            {
                // The indexer overwrites any icon already at that position, where Add would throw
                // on a duplicate key.
                icons[instance.m_position] = location.m_prefabName;
            }
        }
    }
}
