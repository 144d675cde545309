/*
 * Exercises terrain height limits across mod combinations: TerrainTools precision raising,
 * FarLands' decoded terrain and cache identities, and GPU grass ground under HearthBelow. Each
 * test starts the harness with chosen mods and builds, checks the logged outcome, then drives the
 * patched code and compares numbers. A later Harness.Start replaces the earlier setup, so one test
 * can compare several combinations in turn.
 */
extern alias lib;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using FarLands;
using UnityEngine;
using Xunit;

namespace CrossModCompat.Tests;

public class TerrainLimitsTests
{
    /// <summary>
    /// Each pair is a mod name and the build the harness reports. Taking the build from
    /// ExpectedBuilds makes it the recognised one.
    /// </summary>
    private static readonly (string, string) Tools = ("TerrainTools", ExpectedBuilds.TerrainTools);
    private static readonly (string, string) Unlimited = ("HeightmapUnlimited", ExpectedBuilds.HeightmapUnlimited);

    /// <summary>Raises the middle vertex of a new terrain by 20 with TerrainTools and returns its level delta.</summary>
    private static float PreciseRaise()
    {
        GameObject zone = new("zone");
        zone.AddComponent<Heightmap>();
        TerrainComp terrain = zone.AddComponent<TerrainComp>();
        try
        {
            TerrainTools.Core.TerrainOperations.PreciseRaiseTerrain(terrain, Vector3.zero, 20f);
            // The level-delta grid is 33 vertices wide, so 16 * 33 + 16 = 544 is the middle
            // vertex. The zone is destroyed in finally, so every raise starts on fresh terrain.
            return terrain.m_levelDelta[16 * 33 + 16];
        }
        finally { UnityEngine.Object.DestroyImmediate(zone); }
    }

    [Fact]
    public void PrecisionRaisingUsesHeightmapUnlimitedLimits()
    {
        Harness.Start(Tools, Unlimited);
        Assert.Contains("Terrain.PrecisionLimits: APPLIED; precision raising uses Heightmap Unlimited JvL limits.", Harness.Lines(LogLevel.Info));
        // The full raise of 20 survives here; the other test shows the same raise held to 8.
        Assert.Equal(20f, PreciseRaise());
    }

    [Fact]
    public void PrecisionLimitsStayOffWithAdvancedHeightMapOrAnUnknownBuild()
    {
        // With AdvancedHeightMap present the group stands aside, and the raise is held to 8.
        Harness.Start(Tools, Unlimited, ("AdvancedHeightMap", null));
        Assert.Contains("Terrain.PrecisionLimits: AdvancedHeightMap sets the limits; inactive.", Harness.Lines(LogLevel.Info));
        Assert.Equal(8f, PreciseRaise());

        // A null TerrainTools build is refused with an error, and the raise again stays at 8.
        Harness.Start(("TerrainTools", null), Unlimited);
        Assert.Contains(Harness.Lines(LogLevel.Error), l => l.StartsWith("Terrain.PrecisionLimits: NOT APPLIED") && l.Contains("TerrainTools build changed"));
        Assert.Equal(8f, PreciseRaise());
    }

    private static float[] Parse(params float[] deltas)
    {
        // The buffer is the height count as an int followed by every float in order, so six floats
        // give three heights. The decoder adds each pair, e.g. 3 + 7 = 10, which the patched
        // decoder clamps.
        byte[] data = BitConverter.GetBytes(deltas.Length / 2).Concat(deltas.SelectMany(BitConverter.GetBytes)).ToArray();
        return TerrainCompData.Parse(0, 0, data).Heights;
    }

    /// <summary>
    /// Returns the identity of a FarBuildings store made over the given identity, showing whether a
    /// limits suffix was appended.
    /// </summary>
    private static string Buildings(string identity) => new FarBuildings("cache", identity, 7, 9L).Store.Identity;

    [Fact]
    public void FarLandsTerrainAndCachesKeepToTheGameWindowUntilTheDecoderChanges()
    {
        Harness.Start(("FarLands", ExpectedBuilds.FarLands));
        Assert.Contains("Terrain.FarLands: APPLIED; FarLands distant terrain uses extended height limits.", Harness.Lines(LogLevel.Info));
        // The pairs sum to 10, -11 and 3. Under the clamp the first two become 8 and -8, while 3
        // passes unchanged.
        Assert.Equal(new[] { 8f, -8f, 3f }, Parse(3, 7, -12, 1, 2, 1));
        Assert.Equal("abc|dnc-terrain2|-8|8", Buildings("abc"));
        // The world identity ends with the same limits suffix as the building cache identity.
        Assert.Equal("7|64|500|dnc-terrain2|-8|8", WorldIdentity.Of(new WorldSampler(), null, 7, 500f));

        // Another mod's rewrite rebuilds the decoder in a shape the manipulator no longer accepts.
        new lib::HarmonyLib.Harmony("CrossModCompat.Tests").Patch(typeof(TerrainCompData).GetMethod("Parse"),
            transpiler: new lib::HarmonyLib.HarmonyMethod(typeof(TerrainLimitsTests).GetMethod(nameof(PadDelta), BindingFlags.NonPublic | BindingFlags.Static)));
        // Once the decoder's IL changes, the group reports NO LONGER APPLIED and Parse returns the
        // unclamped sum 3 + 7 = 10.
        Assert.Contains("Terrain.FarLands: NO LONGER APPLIED; FarLands terrain decoder IL changed; original behavior retained.", Harness.Lines(LogLevel.Error));
        Assert.Equal(new[] { 10f }, Parse(3, 7));
    }

    /// <summary>
    /// Inserts a Nop before every call to a method named Delta. The values stay the same, but the
    /// instruction sequence no longer matches what the manipulator accepts.
    /// </summary>
    private static IEnumerable<lib::HarmonyLib.CodeInstruction> PadDelta(IEnumerable<lib::HarmonyLib.CodeInstruction> code) =>
        code.SelectMany(i => i.operand is MethodInfo { Name: "Delta" } ? new[] { new lib::HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Nop), i } : new[] { i });

    [Fact]
    public void FarLandsFollowsHeightmapUnlimitedAndRefusesAnUnknownBuildOfIt()
    {
        Harness.Start(("FarLands", ExpectedBuilds.FarLands), Unlimited);
        Assert.Contains("Terrain.FarLands: APPLIED; FarLands distant terrain uses extended height limits.", Harness.Lines(LogLevel.Info));
        // With Heightmap Unlimited the clamp widens to 64. 60 + 40 = 100 becomes 64, -20 + -10 =
        // -30 is within range, and the cache identity gains -64|64.
        Assert.Equal(new[] { 64f, -30f }, Parse(60, 40, -20, -10));
        Assert.Equal("abc|dnc-terrain2|-64|64", Buildings("abc"));

        // An unknown Heightmap Unlimited build refuses the group, so 60 + 40 stays 100 and the
        // identity is returned as given.
        Harness.Start(("FarLands", ExpectedBuilds.FarLands), ("HeightmapUnlimited", null));
        Assert.Contains(Harness.Lines(LogLevel.Error), l => l.StartsWith("Terrain.FarLands: NOT APPLIED") && l.Contains("HeightmapUnlimited build changed"));
        Assert.Equal(new[] { 100f }, Parse(60, 40));
        Assert.Equal("abc", Buildings("abc"));
    }

    [Fact]
    public void GpuGrassProvidersStandOnColliderGroundUnderHearthBelow()
    {
        GameObject ground = new("ground");
        ground.AddComponent<Heightmap>();
        ClutterSystem clutter = new GameObject("clutter").AddComponent<ClutterSystem>();
        GameCamera.m_position = Vector3.zero;
        // Invokes the static ForeignBuild on the shared GpuGrass type in the named mod's assembly,
        // passing the clutter system.
        bool ForeignBuild(string mod) => (bool)Assembly.Load(mod).GetType("ValheimMods.Shared.GpuGrass").GetMethod("ForeignBuild").Invoke(null, [clutter]);
        try
        {
            (string, string) hearth = ("HearthBelow", ExpectedBuilds.HearthBelow);
            Harness.Start(hearth, ("SteadyFrame", ExpectedBuilds.SteadyFrame), ("FarLands", ExpectedBuilds.FarLands));
            Assert.Contains("Grass.ColliderGround: APPLIED; GPU grass follows HearthBelow ground height.", Harness.Lines(LogLevel.Info));
            // With HearthBelow active, both SteadyFrame and FarLands report true.
            Assert.True(ForeignBuild("SteadyFrame"));
            Assert.True(ForeignBuild("FarLands"));

            // HearthBelow alone logs the optional mod as absent. SteadyFrame without HearthBelow
            // reports false.
            Harness.Start(hearth);
            Assert.Contains("Grass.ColliderGround: optional mod absent; inactive.", Harness.Lines(LogLevel.Info));
            Harness.Start(("SteadyFrame", ExpectedBuilds.SteadyFrame));
            Assert.False(ForeignBuild("SteadyFrame"));
        }
        finally { UnityEngine.Object.DestroyImmediate(ground); }
    }
}
