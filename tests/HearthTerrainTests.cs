/*
 * Checks that HearthBelow's voxel pickaxe cuts are filled when the game's surface edits, a
 * foundation rune or precision tools raise, level or smooth the same ground, and that the fills
 * are saved as carve ops in the zone's ZDO and replayed on load. Each test clears old heightmaps,
 * starts the harness with the mods it names, builds a terrain object, digs cuts with Dig and
 * changes the surface through Edit or the mods' own entry points. Floor then reads the cut's floor
 * out of the voxel density grid. Full zones, unreadable saved data and foreign IL rewrites must
 * each leave the cut and the saved bytes alone and log a warning or error.
 */
extern alias lib;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HearthBelow;
using HearthBelow.Patches;
using HearthBelow.VoxelMagic;
using TerrainTools.Core;
using TerrainTools.Visualization;
using UnityEngine;
using ValheimMod.Monobehaviours;
using Xunit;

namespace CrossModCompat.Tests;

public class HearthTerrainTests
{
    /// <summary>
    /// Mod name paired with its expected build, as Harness.Start takes it.
    /// </summary>
    private static readonly (string, string) Hearth = ("HearthBelow", ExpectedBuilds.HearthBelow);

    [Fact]
    public void RaisingOverACutFillsItAndTheSavedRepairsFillItAgainOnLoad()
    {
        Start(Hearth);
        Assert.Contains("Terrain.HearthBelow.Replay: APPLIED; saved terrain repairs fill their pickaxe cuts.", Harness.Lines(LogLevel.Info));
        TerrainComp comp = Terrain();
        Dig(0f);
        Assert.Equal(-3f, Floor(comp, 0f), 3);
        // The arguments go to the game's private RaiseTerrain in its own parameter order.
        Edit(comp, "RaiseTerrain", Vector3.zero, 2f, 1f, false, 1f);
        // The raise lifted the surface to 1 and the cut's floor one step.
        Assert.Equal(1f, comp.GetComponent<Heightmap>().GetHeight(16, 16));
        Assert.Equal(-2f, Floor(comp, 0f), 3);
        // The saved bytes are kept to seed the reloaded terrain below.
        byte[] saved = comp.GetComponent<ZNetView>().GetZDO().GetByteArray(CarveData.ZdoKey);
        CarveData.Read(saved, out List<CarveOp> ops);
        Assert.Equal(5, ops.Count(op => op.Type == 200));

        // Loaded anew: the same heights and saved data, a fresh voxel zone.
        float[] heights = comp.GetComponent<Heightmap>().m_heights;
        Object.DestroyImmediate(comp.gameObject);
        TerrainComp loaded = Terrain();
        heights.CopyTo(loaded.GetComponent<Heightmap>().m_heights, 0);
        loaded.GetComponent<ZNetView>().GetZDO().Set(CarveData.ZdoKey, saved);
        // Replays the saved ops into a freshly built zone at the origin, giving the same -2 floor
        // the live edit produced.
        Assert.True(VoxelWorld.TryApplyData(loaded, VoxelWorld.ZoneKey(Vector3.zero)));
        Assert.Equal(-2f, Floor(loaded, 0f), 3);
    }

    [Fact]
    public void LevelingSmoothingAndAFoundationRuneFillCuts()
    {
        Start(Hearth, ("RuneMagic", ExpectedBuilds.RuneMagic));
        Assert.Contains("Terrain.HearthBelow: APPLIED; surface leveling also fills pickaxe cuts.", Harness.Lines(LogLevel.Info));
        TerrainComp comp = Terrain();
        // Three separate cuts, one for each kind of fill checked below.
        foreach (float x in new[] { -8f, 0f, 8f }) Dig(x);
        Edit(comp, "LevelTerrain", new Vector3(-8f, 0f, 0f), 1f, false);
        Assert.Equal(0f, Floor(comp, -8f), 3);
        // Smoothing lifts the middle cut one step, from -3 to -2.
        Edit(comp, "SmoothTerrain", Vector3.zero, 1f, false, 3f);
        Assert.Equal(-2f, Floor(comp, 0f), 3);
        FoundationRune rune = new GameObject("rune").AddComponent<FoundationRune>();
        rune.transform.position = new Vector3(8f, 0f, 0f);
        rune.radius = 1f;
        // The ground is already at the rune's height, so only the queued fill makes this true.
        Assert.True(rune.adjustTerrain(comp));
        Assert.Equal(0f, Floor(comp, 8f), 3);
    }

    [Fact]
    public void AFullOrUnreadableZoneIsLeftAloneWithItsWarning()
    {
        Start(Hearth);
        TerrainComp comp = Terrain();
        ZDO zdo = comp.GetComponent<ZNetView>().GetZDO();
        Dig(0f);
        // The dig already used the one op allowed, so the raise's fill cannot be saved.
        HearthBelowPlugin.MaxOpsPerZone.Value = 1;
        Edit(comp, "RaiseTerrain", Vector3.zero, 2f, 1f, false, 1f);
        Assert.Contains("Terrain.HearthBelow: HearthBelow's carve limit for this zone is reached; surface edits no longer fill pickaxe cuts here.", Harness.Lines(LogLevel.Warning));
        // The saved data still reads and holds only the dig.
        Assert.Equal(CarveDataState.Loaded, CarveData.Read(zdo.GetByteArray(CarveData.ZdoKey), out List<CarveOp> ops));
        Assert.Single(ops);
        Assert.Equal(-3f, Floor(comp, 0f), 3);

        // Two bytes that CarveData cannot read.
        byte[] unreadable = [9, 9];
        zdo.Set(CarveData.ZdoKey, unreadable);
        // The limit is raised again so only the unreadable data can refuse the next fill.
        HearthBelowPlugin.MaxOpsPerZone.Value = 512;
        Edit(comp, "RaiseTerrain", Vector3.zero, 2f, 2f, false, 1f);
        Assert.Contains("Terrain.HearthBelow: saved terrain is unreadable; this edit does not fill pickaxe cuts.", Harness.Lines(LogLevel.Warning));
        // The same array stays in the ZDO; the refused edit never rewrites it.
        Assert.Same(unreadable, zdo.GetByteArray(CarveData.ZdoKey));
        Assert.Equal(-3f, Floor(comp, 0f), 3);
    }

    [Fact]
    public void PrecisionToolsFillCutsAndPlaceSquareStepsOfTheSpinner()
    {
        Start(Hearth, ("TerrainTools", ExpectedBuilds.TerrainTools));
        Assert.Contains("Terrain.HearthBelow.Precision: APPLIED; precision tools also fill pickaxe cuts.", Harness.Lines(LogLevel.Info));
        TerrainComp comp = Terrain();
        Dig(-8f);
        Dig(8f);
        // A precise raise of 0.5 at -8 lifts that cut's floor from -3 to -2.5.
        TerrainOperations.PreciseRaiseTerrain(comp, new Vector3(-8f, 0f, 0f), 0.5f);
        Assert.Equal(-2.5f, Floor(comp, -8f), 3);
        TerrainOperations.PreciseSmoothTerrain(comp, new Vector3(8f, 0f, 0f));
        Assert.Equal(-2f, Floor(comp, 8f), 3);

        // A placed precise raise becomes a square voxel raise of radius 1 by the spinner's step.
        GameObject ghost = new("ghost");
        ghost.AddComponent<OverlayVisualizer>();
        TerrainOp op = ghost.AddComponent<TerrainOp>();
        op.m_settings = new() { m_raise = true, m_raiseDelta = 1f, m_raiseRadius = 3f, m_square = false };
        // The spinner value becomes the op's depth, while the settings' raise delta and radius of
        // 3 are not used.
        GroundLevelSpinner.Value = 0.05f;
        TerrainOp_Awake_Patch.Prefix(op);
        CarveData.Read(comp.GetComponent<ZNetView>().GetZDO().GetByteArray(CarveData.ZdoKey), out List<CarveOp> ops);
        // The op just appended by the prefix.
        CarveOp raise = ops.Last();
        Assert.Equal(((byte)VoxelOpType.Raise, (byte)1, 1f, 0.05f), (raise.Type, raise.Shape, raise.Radius, raise.Depth));
    }

    [Fact]
    public void AForeignRaiseShapeIsRefusedAndTheRaiseRunsAsBefore()
    {
        Start(Hearth, ("TerrainTools", ExpectedBuilds.TerrainTools));
        MethodInfo raise = typeof(TerrainComp).GetMethod("RaiseTerrain", BindingFlags.NonPublic | BindingFlags.Instance);
        // Priority.High makes this transpiler run ahead of the group's, which then meets the
        // halved limits.
        new lib::HarmonyLib.Harmony("CrossModCompat.Tests").Patch(raise,
            transpiler: new lib::HarmonyLib.HarmonyMethod(typeof(HearthTerrainTests), nameof(HalveLimits)) { priority = lib::HarmonyLib.Priority.High });
        Assert.Contains("Terrain.HearthBelow: NO LONGER APPLIED; terrain IL changed on RaiseTerrain; original behavior retained.", Harness.Lines(LogLevel.Error));
        // The precision group depends on the same RaiseTerrain rewrite and is reported failed too.
        Assert.Contains("FAILED Terrain.HearthBelow.Precision", Harness.Outcomes);
        TerrainComp comp = Terrain();
        Dig(0f);
        Edit(comp, "RaiseTerrain", Vector3.zero, 2f, 1f, false, 1f);
        Assert.Equal(1f, comp.GetComponent<Heightmap>().GetHeight(16, 16));
        // The surface still rises but the cut keeps its -3 floor.
        Assert.Equal(-3f, Floor(comp, 0f), 3);
    }

    /// <summary>Another mod's rewrite: every ±8 limit is halved.</summary>
    private static IEnumerable<lib::HarmonyLib.CodeInstruction> HalveLimits(IEnumerable<lib::HarmonyLib.CodeInstruction> code) =>
        code.SelectMany(i => i.opcode == OpCodes.Ldc_R4 && i.operand is 8f or -8f
            ? new[] { i, new lib::HarmonyLib.CodeInstruction(OpCodes.Ldc_R4, 2f), new lib::HarmonyLib.CodeInstruction(OpCodes.Div) } : new[] { i });

    private static void Start(params (string, string)[] mods)
    {
        // Loops over a copy so the loop does not depend on whether destroying a heightmap changes
        // the collection, and no zone from an earlier test overlaps the new terrain.
        foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray()) Object.DestroyImmediate(map.gameObject);
        Harness.Start(mods);
    }

    private static TerrainComp Terrain()
    {
        GameObject terrain = new("terrain");
        terrain.AddComponent<Heightmap>();
        // This instance owns the view's ZDO, where the tests read and write the carve data.
        terrain.AddComponent<ZNetView>().ClaimOwnership();
        // Added last, so the heightmap and view already exist when TerrainComp is attached.
        return terrain.AddComponent<TerrainComp>();
    }

    /// <summary>A pickaxe cut of radius 1 from the surface at height 0 down to -3.</summary>
    private static void Dig(float x) => TerrainComp_InternalDoOperation_Patch.ApplyAsVoxelOps(new Vector3(x, 0f, 0f),
        new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1f, m_raiseDelta = -3f });

    /// <summary>
    /// Invokes a private instance method by name; the argument list must match that method's
    /// parameters in order and type.
    /// </summary>
    private static void Edit(TerrainComp comp, string method, params object[] arguments) =>
        typeof(TerrainComp).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(comp, arguments);

    /// <summary>The topmost height where solid voxel ground meets air in the column at (x, 0).</summary>
    private static float Floor(TerrainComp comp, float x)
    {
        VoxelZone zone = VoxelWorld.GetZone(comp.GetComponent<Heightmap>());
        // Rounds to the nearest grid cell at world x and z = 0.
        int column = Mathf.RoundToInt(x - zone.Origin.x), row = Mathf.RoundToInt(-zone.Origin.z);
        // The grid is stored with x fastest, then z, then y.
        float Density(int y) => zone.Density[(y * zone.NZ + row) * zone.NX + column];
        // Starts at NY-2 so y + 1 stays inside the grid, scanning downward to find the topmost
        // crossing.
        for (int y = zone.NY - 2; y >= 0; y--)
            if (Density(y) > 0f && Density(y + 1) <= 0f) return zone.Origin.y + y + Density(y) / (Density(y) - Density(y + 1));
        // NaN when the column has no solid cell under an air cell.
        return float.NaN;
    }
}
