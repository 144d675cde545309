/*
 * Resets BetterMap's static session state between game sessions and controls when its pin and
 * vehicle records are flushed and reloaded. Prepare builds an ordered list of reset actions from
 * BetterMap delegates and from closures that clear collections, null fields or restore values. It
 * then patches BetterMap's logout postfix, both loaders and Flush, plus the character save,
 * Game.Shutdown and the ZDOMan constructor. pinPlayer and vehiclePlayer remember which local
 * player the records were loaded for. Loading for a different player first forgets old records,
 * and flushing is allowed only for the player the pins were loaded for. Reset runs every action,
 * then the persistence session reset, then clears both players.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace CrossModCompat;

internal static class BetterMapSessionPatch
{
    internal sealed class Members
    {
        internal required MethodInfo Logout { get; init; }
        internal required Action FlushNow { get; init; }
        internal required Action ForgetPins { get; init; }
        internal required Action ForgetVehicles { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new("Map.Session");
    /// <summary>
    /// Filled by Prepare and run in order by Reset.
    /// </summary>
    private static readonly List<Action> resets = [];
    /// <summary>
    /// Reads Game's private shutdown flag so AfterShutdown can tell whether a real shutdown is in
    /// progress.
    /// </summary>
    private static readonly FieldRef<Game, bool> shuttingDown = AccessTools.FieldRefAccess<Game, bool>("m_shuttingDown");
    /// <summary>
    /// Player whose pin records are loaded; null after Reset, so the next load for anyone forgets
    /// the old records.
    /// </summary>
    private static Player? pinPlayer;
    private static Player? vehiclePlayer;

    internal static void Prepare(Assembly assembly)
    {
        if (Group.Installed)
        {
            return;
        }
        BetterMapAccess? api = BetterMapAccess.Prepare(assembly, Group, clientOnly: false);
        if (api is null)
        {
            return;
        }
        // Emptied first, so a second Prepare replaces the actions instead of appending duplicates.
        resets.Clear();
        MethodInfo flush = api.Method("Pins.PinRecord", "Flush", typeof(void));
        Action flushNow = AccessTools.MethodDelegate<Action>(flush);
        Action forgetPins = AccessTools.MethodDelegate<Action>(
            api.Method("Pins.PinRecord", "Forget", typeof(void)));
        Action forgetVehicles = AccessTools.MethodDelegate<Action>(
            api.Method("Vehicles.VehicleMemory", "Forget", typeof(void)));
        string[] trackers = ["Vehicles.VehicleTracker", "Creatures.CreatureTracker"];
        foreach (string type in trackers)
        {
            resets.Add(AccessTools.MethodDelegate<Action>(api.Method(type, "Clear", typeof(void))));
        }
        resets.Add(AccessTools.MethodDelegate<Action>(api.Method("Vehicles.VehicleRpc", "Reset", typeof(void))));
        resets.Add(forgetPins);
        resets.Add(forgetVehicles);

        // Each helper resolves its field now, so a missing field fails during Prepare rather than
        // when a reset runs.
        Clear(api, "Vehicles.VehicleTracker", "_gone");
        Set(api, "Vehicles.VehicleTracker", "_named", false);
        Clear(api, "Creatures.CreatureTracker", "_leaving", "_characters");
        Set(api, "Creatures.CreatureTracker", "_nextRefresh", 0f);
        Clear(api, "Vehicles.VehicleIndex", "_records", "_pending", "_found", "_matched");
        Set(api, "Vehicles.VehicleIndex", "_kindIndex", 0);
        Set(api, "Vehicles.VehicleIndex", "_sectorIndex", 0);
        Set(api, "Vehicles.VehicleIndex", "_scanning", false);
        Set(api, "Vehicles.VehicleIndex", "_scannedAt", float.NegativeInfinity);
        Clear(api, "Pins.AutoPins", "_holds");
        Set(api, "Pins.AutoPins", "_nextSweep", 0f);
        Set(api, "Pins.AutoPins", "_proxyHash", 0);
        string[] autoPins = ["_byPrefab", "_byLocation", "_byComponent", "_componentTypes"];
        foreach (string name in autoPins)
        {
            SetNull(api, "Pins.AutoPins", name);
        }
        SetNull(api, "Pins.PinNames", "_categories");
        SetNull(api, "Pins.PortalPins", "_prefabs");
        Set(api, "Pins.PortalPins", "_typeFound", false);
        Set(api, "Pins.PortalPins", "_type", Minimap.PinType.Icon4);
        SetNull(api, "Vehicles.VehicleKinds", "_all");
        SetNull(api, "Vehicles.VehicleKinds", "_byHash");
        Clear(api, "Pins.PinLegend", "_types", "_categories");
        SetProperty(api, "Pins.PinLegend", "CreatureType", Minimap.PinType.Icon3);
        SetProperty(api, "Pins.PinLegend", "VehicleType", Minimap.PinType.Icon0);
        string[] legend = ["_builtInto", "_panel", "_extras", "_area"];
        foreach (string name in legend)
        {
            SetNull(api, "Pins.PinLegend", name);
        }
        SetNull(api, "Pins.PinFilters", "_restoredOnto");
        Set(api, "Creatures.CreatureStars", "_gaveUp", false);
        resets.Add(AccessTools.MethodDelegate<Action>(api.Method("Map.DeathMarkers", "Invalidate", typeof(void))));

        Type zoomType = api.Type("Map.MapZoom+Zoom");
        // The Ready flag is an instance field on each Zoom object, not a static field.
        FieldRef<object, bool> ready = AccessTools.FieldRefAccess<object, bool>(Guard.Field(zoomType, "Ready", typeof(bool), false));
        foreach (string zoomName in new[] { "Large", "Small" })
        {
            FieldRef<object?> zoom = AccessTools.StaticFieldRefAccess<object?>(api.Field("Map.MapZoom", zoomName, zoomType));
            // zoom() is read when the reset runs, so it targets whichever Zoom object the static
            // field holds at that moment.
            resets.Add(() => ready(zoom()!) = false);
        }
        Set(api, "Map.MapZoom", "_input", false);

        Group.State = new Members
        {
            Logout = api.Method("Vehicles.VehiclePatches", "Game_Logout_Postfix", typeof(void)),
            FlushNow = flushNow,
            ForgetPins = forgetPins,
            ForgetVehicles = forgetVehicles
        };
        // While enabled, BetterMap's logout postfix is skipped, and Reset handles the clearing
        // instead.
        Group.Prefix(Group.State.Logout, LogoutRequest);
        Group.Prefix(api.Method("Pins.PinRecord", "Load", typeof(void)), BeforePinLoad);
        Group.Prefix(api.Method("Vehicles.VehicleMemory", "Load", typeof(void)), BeforeVehicleLoad);
        Group.Prefix(flush, CanFlush);
        Group.Prefix(Guard.Method(typeof(PlayerProfile), "SavePlayerData", typeof(void), typeof(Player)), BeforeSave);
        Group.Postfix(Guard.Method(typeof(Game), "Shutdown", typeof(void), typeof(bool)), AfterShutdown);
        // A prefix on this constructor runs Reset before each new ZDOMan is built. A missing
        // constructor throws here and stops Prepare.
        ConstructorInfo creation = AccessTools.Constructor(typeof(ZDOMan), new[] { typeof(int) }) ??
            throw new MissingMethodException(nameof(ZDOMan), ".ctor");
        Group.Prefix(creation, BeforeSession);
    }

    /// <summary>
    /// The value is captured by the closure and written back on every reset.
    /// </summary>
    private static void Set<T>(BetterMapAccess api, string type, string name, T value)
    {
        FieldRef<T> field = AccessTools.StaticFieldRefAccess<T>(api.Field(type, name, typeof(T)));
        resets.Add(() => field() = value);
    }

    private static void SetProperty<T>(BetterMapAccess api, string type, string name, T value)
    {
        Action<T> set = AccessTools.MethodDelegate<Action<T>>(
            Guard.Setter(api.Type(type), name, typeof(T)));
        resets.Add(() => set(value));
    }

    private static void SetNull(BetterMapAccess api, string type, string name)
    {
        FieldRef<object?> field = AccessTools.StaticFieldRefAccess<object?>(api.StaticField(type, name));
        resets.Add(() => field() = null);
    }

    /// <summary>
    /// Each field's declared type must have a parameterless Clear. cache() is read at reset time,
    /// so the collection held then is the one cleared.
    /// </summary>
    private static void Clear(BetterMapAccess api, string type, params string[] names)
    {
        foreach (string name in names)
        {
            FieldInfo field = api.StaticField(type, name);
            FieldRef<object?> cache = AccessTools.StaticFieldRefAccess<object?>(field);
            Action<object> clear = ModAccess.Call<Action<object>>(
                Guard.Method(field.FieldType, "Clear", typeof(void)));
            resets.Add(() => clear(cache()!));
        }
    }

    internal static void Verify()
    {
        Group.Confirm("flushing BetterMap records on save and clearing session state on logout.", () =>
        {
            MethodInfo logout = Guard.Method(typeof(Game), "Logout", typeof(void), typeof(bool), typeof(bool));
            // Fails the confirmation unless BetterMap's logout handler is attached to Game.Logout
            // as a postfix.
            BetterMapAccess.Require(Group, logout, Group.State!.Logout, HarmonyPatchType.Postfix);
            Group.Rebuild(logout, "BetterMap");
        });
    }

    private static bool LogoutRequest()
    {
        return !Group.Enabled;
    }

    private static void BeforePinLoad()
    {
        // The same player loading again keeps their records; only a change of local player forgets
        // them.
        if (!Group.Active(out Members m) || Player.m_localPlayer == null || ReferenceEquals(pinPlayer, Player.m_localPlayer))
        {
            return;
        }
        m.ForgetPins();
        pinPlayer = Player.m_localPlayer;
    }

    private static void BeforeVehicleLoad()
    {
        if (!Group.Active(out Members m) || Player.m_localPlayer == null || ReferenceEquals(vehiclePlayer, Player.m_localPlayer))
        {
            return;
        }
        m.ForgetVehicles();
        vehiclePlayer = Player.m_localPlayer;
    }

    private static bool CanFlush()
    {
        // If another character has become local before its pins load, pinPlayer still names the
        // old one and the flush is skipped, so one player's records are not written while another
        // is local.
        return !Group.Enabled || ReferenceEquals(pinPlayer, Player.m_localPlayer);
    }

    private static void BeforeSave(Player player)
    {
        // Flushes only for a save of the local player whose pins are loaded.
        if (!Group.Active(out Members m) || !ReferenceEquals(player, pinPlayer) || !ReferenceEquals(player, Player.m_localPlayer))
        {
            return;
        }
        try
        {
            m.FlushNow();
        }
        catch (Exception ex)
        {
            // A failed flush is logged and the character save still goes ahead.
            CompatibilityInstaller.Error("Map.Session: discovery records not flushed before the character save. " + ex.Message);
        }
    }

    private static void AfterShutdown(Game __instance)
    {
        // Runs after Shutdown, and resets only when the game's shutdown flag is set.
        if (Group.Enabled && shuttingDown(__instance))
        {
            Reset();
        }
    }

    internal static void BeforeSession()
    {
        if (Group.Enabled)
        {
            Reset();
        }
    }

    private static void Reset()
    {
        foreach (Action reset in resets)
        {
            reset();
        }
        BetterMapPersistencePatch.ResetSession();
        vehiclePlayer = null;
        pinPlayer = null;
    }
}
