/*
 * Integration tests that load the map mod and the skill mod through the harness, build a bare game
 * session and check each Map group's effect. The effects covered are explore radius, per-character
 * pin records, trader icons, pin categories across saves whose slots differ, portal and vehicle
 * pins, and refusal of an unrecorded build. World sets the session up as game statics, which the
 * code under test then reads, so each test starts with it or with Harness.Start. Exact log lines
 * are asserted, so their wording is part of what is tested.
 */
extern alias lib;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Advize_CartographySkill;
using BepInEx.Logging;
using BetterMap.Scripts;
using BetterMap.Scripts.Pins;
using BetterMap.Scripts.Vehicles;
using UnityEngine;
using Xunit;
using AccessTools = lib::HarmonyLib.AccessTools;
using CodeInstruction = lib::HarmonyLib.CodeInstruction;

namespace CrossModCompat.Tests;

public class BetterMapTests
{
    /// <summary>Starts with both mods behind the guard, in a new session on a new map of world 42.</summary>
    private static Minimap World()
    {
        Harness.Start(("BetterMap", ExpectedBuilds.BetterMap), ("CartographySkill", ExpectedBuilds.Cartography));
        // All six Map groups must log APPLIED at Info level. If any was refused during setup,
        // every test that uses World fails here rather than in its own checks.
        Assert.Equal(6, Harness.Lines(LogLevel.Info).Count(l => l.StartsWith("Map.") && l.Contains(": APPLIED;")));
        ZNet.instance = new GameObject("net").AddComponent<ZNet>();
        ZNet.instance.m_worldUID = 42;
        ZNetScene.instance = new GameObject("scene").AddComponent<ZNetScene>();
        Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
        new ZDOMan(0);
        return NewMap();
    }

    private static Minimap NewMap() => Minimap.instance = new GameObject("map").AddComponent<Minimap>();

    private static ref bool Redraw(Minimap map) => ref AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired")(map);

    private static ZoneSystem Zones()
    {
        ZoneSystem zones = new GameObject("zones").AddComponent<ZoneSystem>();
        // These are a placed location with a prefab at x = 1 and an unplaced one with a null
        // prefab at x = 2. The trader test expects icons for both, in that order.
        foreach ((string name, bool placed, int x) in new[] { ("Vendor_BlackForest", true, 1), ("Hildir_camp", false, 2) })
            zones.m_locationInstances[new Vector2i(x, 0)] = new() { m_placed = placed, m_position = new Vector3(x, 0f, 0f), m_location = new() { m_prefabName = name, m_prefab = placed ? new GameObject(name) : null } };
        return zones;
    }

    [Fact]
    public void WhileTheSkillIsEnabledItsExploreRadiusIsUsedAndBetterMapsPrefixSkipped()
    {
        Minimap map = World();
        Player.m_localPlayer.m_skillFactors[(Skills.SkillType)1337] = 0.5f;
        MethodInfo explore = AccessTools.Method(typeof(Minimap), "UpdateExplore");
        explore.Invoke(map, [0f, Player.m_localPlayer]);
        // With the skill enabled the radius is 200. Once the config switch is turned off, the next
        // call gives 150, so the switch is read on each call.
        Assert.Equal(200f, map.m_exploreRadius);
        CartographySkill.config.enableSkill.Value = false;
        explore.Invoke(map, [0f, Player.m_localPlayer]);
        Assert.Equal(150f, map.m_exploreRadius);
    }

    [Fact]
    public void RecordsFlushBeforeTheSaveForTheirCharacterOnlyAndClearOnShutdownAndANewSession()
    {
        World();
        Player player = Player.m_localPlayer;
        Vector3 spot = new(5f, 0f, 7f);
        PinRecord.Load();
        PinRecord.Add(PinCategory.Tin, spot);
        Game game = new GameObject("game").AddComponent<Game>();
        // Saving flushes the record into the character's custom data: world UID 42, then 1, then
        // the spot's x and z, 5 and 7.
        game.m_profile.SavePlayerData(player);
        Assert.Equal("42;1;5;7", player.m_customData["BetterMap.pinned"]);
        // With another character set as local, the flush writes nothing to it, so records stay
        // with the character they were loaded for.
        Player other = Player.m_localPlayer = new GameObject("other").AddComponent<Player>();
        PinRecord.Flush();
        Assert.Empty(other.m_customData);
        Player.m_localPlayer = player;
        // Shutdown is private. It drops the in-memory records; loading from the same character
        // brings the Tin record back, and a new ZDOMan drops it again.
        AccessTools.Method(typeof(Game), "Shutdown").Invoke(game, [false]);
        Assert.False(PinRecord.Has(PinCategory.Tin, spot, 1f));
        PinRecord.Load();
        Assert.True(PinRecord.Has(PinCategory.Tin, spot, 1f));
        new ZDOMan(1);
        Assert.False(PinRecord.Has(PinCategory.Tin, spot, 1f));
    }

    [Fact]
    public void TraderIconsAreAddedWithoutBetterMapsPostfix()
    {
        World();
        Dictionary<Vector3, string> icons = new();
        Zones().GetLocationIcons(icons);
        Assert.Equal(["Vendor_BlackForest", "Hildir_camp"], icons.Values);
    }

    [Fact]
    public void PinCategoriesSurviveASaveAndALoadByNameWhenSlotsDifferWithLegacyPinsAndACorruptTrailer()
    {
        Minimap map = World();
        // Copper takes slot 18 and Tin slot 19 on this map. Each map in the loop allocates Tin
        // first, so there Tin gets 18 and Copper 19, and a pin saved as Tin's 19 must load as 18.
        Assert.Equal((Minimap.PinType)18, PinLegend.Allocate(map, PinCategory.Copper));
        Assert.Equal((Minimap.PinType)19, PinLegend.Allocate(map, PinCategory.Tin));
        map.Explore(Vector3.zero, 300f);
        AutoPins.Place(PinRules.All[0], null, new Vector3(10f, 0f, 10f));
        map.AddPin(new Vector3(20f, 0f, 20f), (Minimap.PinType)19, "my tin", true, false);
        byte[] saved = map.GetMapData();
        Player.m_localPlayer.m_customData["BetterMap.pinned"] = "42;0;10;10";
        // The last 8 bytes are an int length followed by one more int. Cutting length + 8 bytes
        // off the end leaves the bare native body, which is the loop's second input.
        int length = BitConverter.ToInt32(saved, saved.Length - 8);
        byte[] corrupt = (byte[])saved.Clone();
        // One byte within the last length bytes is overwritten, so the native body stays whole
        // while the metadata is rejected. That rejection is the single warning checked after the
        // loop.
        corrupt[saved.Length - length] = 42;
        foreach (byte[] data in new[] { saved, saved[..^(length + 8)], corrupt })
        {
            new ZDOMan(0);
            Minimap next = NewMap();
            PinLegend.Allocate(next, PinCategory.Tin);
            PinLegend.Allocate(next, PinCategory.Copper);
            next.SetMapData(data);
            Assert.Equal(map.Explored, next.Explored);
            Assert.Equal(2, MapPins.Of(next).Count);
            Assert.Equal((Minimap.PinType)19, MapPins.Of(next).Single(p => p.m_name == "Copper").m_type);
            // Only the full data carries the manual pin's category over, moving it from 19 to
            // Tin's new slot 18.
            if (data == saved) Assert.Equal((Minimap.PinType)18, MapPins.Of(next).Single(p => p.m_name == "my tin").m_type);
        }
        Assert.Single(Harness.Lines(LogLevel.Warning), l => l.StartsWith("Map.Persistence: pin metadata or native data rejected"));

        // A shared pin past the 19-slot visibility array falls back to the hidden Icon3 slot, and the rest of the table loads.
        Minimap shared = NewMap();
        PinLegend.Allocate(shared, PinCategory.Copper);
        MapPins.Visible(shared)[(int)Minimap.PinType.Icon3] = false;
        ZPackage table = new();
        foreach (int value in new[] { 3, 0, 2 }) table.Write(value);
        // Each pin is written as a long, a name, a position, a type, a flag and a string. Copper's
        // type 20 lies past the visibility array.
        foreach ((string name, int type) in new[] { ("Copper", 20), ("hut", 0) })
        {
            table.Write(7L);
            table.Write(name);
            table.Write(new Vector3(type, 0f, 0f));
            table.Write(type);
            table.Write(false);
            table.Write("");
        }
        Assert.True(shared.AddSharedMapData(table.GetArray()));
        Assert.Equal(["Copper", "hut"], MapPins.Of(shared).Select(p => p.m_name));
        Assert.False(MapPins.Visible(shared)[(int)Minimap.PinType.Icon3]);
    }

    [Fact]
    public void MapDataRefusesBadVersionsBoundsAndMetadata()
    {
        static byte[] Ints(params int[] values)
        {
            ZPackage package = new();
            foreach (int value in values) package.Write(value);
            return package.GetArray();
        }
        static void Refused<T>(byte[] data, bool shared, string message) where T : Exception =>
            Assert.Equal(message, Assert.Throws<T>(() => new BetterMapMapData(data, shared)).Message);
        byte[] empty = Ints(3, 0, 0);
        Refused<NotSupportedException>(Ints(9), false, "Unsupported native map version 9");
        Refused<NotSupportedException>(Ints(4), true, "Unsupported native map version 4");
        Refused<InvalidDataException>(Ints(3, 100, 0), true, "Map exploration length exceeds its body.");
        Refused<InvalidDataException>(Ints(3, 0, 1000), true, "Invalid native pin count.");
        // A trailer ends in a length and the constant 1145982288. Here a length of 4 is refused.
        Refused<InvalidDataException>([.. empty, .. Ints(4, 1145982288)], true, "Invalid BetterMap metadata length.");
        // Length 8 covers the ints 3 and 0. The first is read as the metadata version, and 3 is
        // not supported.
        Refused<NotSupportedException>([.. empty, .. Ints(3, 0, 8, 1145982288)], true, "Unsupported BetterMap pin metadata version.");
        Refused<InvalidDataException>([.. empty, .. Ints(2, 1, 8, 1145982288)], true, "Invalid BetterMap metadata count.");
        Refused<InvalidDataException>(BetterMapMapData.Append(empty, [new(0, false)]), true, "BetterMap metadata pin count disagrees with the native body.");
        Assert.Throws<InvalidDataException>(() => BetterMapMapData.Append(empty, [new(-1, true)]));
    }

    [Fact]
    public void APortalsAutomaticPinIsRenamedOnRetagAndRemovedOnDestroyAManualOneKept()
    {
        Minimap map = World();
        ZDO portal = new() { m_position = new Vector3(100f, 0f, 100f), m_prefab = "portal_wood".GetStableHashCode() };
        portal.Set("tag", "home");
        AutoPins.Portal(portal, Vector3.zero, 40000f, 5f);
        Minimap.PinData manual = map.AddPin(new Vector3(101f, 0f, 100f), PortalPins.PinType, "my gate", true, false);
        portal.Set("tag", "away");
        NamedPins.Retag(portal.m_position, "away");
        AutoPins.Portal(portal, portal.m_position, 1f, 5f);
        // Portal away stays ahead of the manual pin, so the retag renamed the automatic pin in
        // place rather than adding a new one.
        Assert.Equal(["Portal away", "my gate"], MapPins.Of(map).Select(p => p.m_name));
        // Destroying the portal removes only its automatic pin. The record at its position stays,
        // matched within 0.1.
        PortalPins.Destroyed(portal);
        Assert.Equal([manual], MapPins.Of(map));
        Assert.True(PinRecord.Has(PinCategory.Portal, portal.m_position, 0.1f));
    }

    [Fact]
    public void AVehiclePinsMoveOrTurnRedrawsTheMapUntilAForeignRewriteChangesTheShape()
    {
        Minimap map = World();
        Transform ship = new GameObject("Karve").transform;
        VehicleIndex.Index(ship);
        VehicleTracker.Reconcile();
        Redraw(map) = false;
        VehicleTracker.UpdatePositions();
        Assert.False(Redraw(map));
        ship.rotation = new Quaternion(0f, 0.7071068f, 0f, 0.7071068f);
        VehicleTracker.UpdatePositions();
        Assert.True(Redraw(map));
        Redraw(map) = false;
        ship.position = new Vector3(3f, 0f, 4f);
        VehicleTracker.UpdatePositions();
        Assert.True(Redraw(map));

        // A foreign transpiler at priority 800 runs over UpdatePositions. The group's check then
        // counts 0 position writes and logs that the group is no longer applied.
        new lib::HarmonyLib.Harmony("CrossModCompat.Tests").Patch(AccessTools.Method(typeof(VehicleTracker), nameof(VehicleTracker.UpdatePositions)),
            transpiler: new lib::HarmonyLib.HarmonyMethod(typeof(BetterMapTests), nameof(Foreign)) { priority = 800 });
        Assert.Contains("Map.VehicleUpdates: NO LONGER APPLIED; VehicleTracker.UpdatePositions writes 0 positions and 1 headings; original behavior retained.", Harness.Lines(LogLevel.Error));
        Redraw(map) = false;
        ship.position = new Vector3(6f, 0f, 8f);
        VehicleTracker.UpdatePositions();
        Assert.Equal(ship.position, VehicleTracker.All.Single().Pin.m_pos);
        Assert.False(Redraw(map));
    }

    /// <summary>
    /// Each stfld of m_pos becomes a call to the static Move. Its two parameters take the pin and
    /// the value already on the stack, so behavior is kept while the IL changes.
    /// </summary>
    private static IEnumerable<CodeInstruction> Foreign(IEnumerable<CodeInstruction> code) =>
        code.Select(i => i.opcode == OpCodes.Stfld && ((FieldInfo)i.operand).Name == "m_pos" ? new CodeInstruction(OpCodes.Call, typeof(BetterMapTests).GetMethod(nameof(Move))) : i);

    public static void Move(Minimap.PinData pin, Vector3 to) => pin.m_pos = to;

    [Fact]
    public void AnUnrecordedBetterMapBuildIsRefusedAndItsTraderRevealRunsAsBefore()
    {
        Harness.Start(("BetterMap", null), ("CartographySkill", ExpectedBuilds.Cartography));
        Assert.Equal(6, Harness.Lines(LogLevel.Error).Count(l => l.StartsWith("Map.") && l.Contains(": NOT APPLIED;") && l.Contains("BetterMap build changed")));
        // Unpatched, GetLocationIcons throws ArgumentException on the same zone data, which shows
        // the game's own path is left running.
        Assert.Throws<ArgumentException>(() => Zones().GetLocationIcons(new()));
    }
}
