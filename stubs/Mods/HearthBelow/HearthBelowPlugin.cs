// Stand-in for HearthBelow (Azumatt.HearthBelow): its plug-in class, which binds the per-zone carve
// limit and hooks placed terrain ops (TerrainOp.Awake) under its own Harmony id, and its patches on
// terrain operations: a placed op is also carried out on the voxel ground below the heightmap.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HearthBelow.Digging;
using HearthBelow.VoxelMagic;
using UnityEngine;

namespace HearthBelow
{
    [BepInPlugin("Azumatt.HearthBelow", "HearthBelow", "1.4.2")]
    public class HearthBelowPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> MaxOpsPerZone;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            MaxOpsPerZone = Config.Bind("Voxels", "Max carve ops per zone", 512, "Carve ops a zone keeps in its saved data.");
            new Harmony("Azumatt.HearthBelow").Patch(AccessTools.Method(typeof(TerrainOp), "Awake"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(Patches.TerrainOp_Awake_Patch), nameof(Patches.TerrainOp_Awake_Patch.Prefix))));
        }
    }
}

namespace HearthBelow.Digging
{
    /// <summary>How a terrain op digs: a raise with a negative delta cuts into the voxel ground.</summary>
    public sealed class DigProfile
    {
        public float Radius;
        public float Depth;

        public static DigProfile Of(TerrainOp.Settings settings) =>
            settings.m_raise && settings.m_raiseDelta < 0f ? new DigProfile { Radius = settings.m_raiseRadius, Depth = -settings.m_raiseDelta } : null;
    }
}

namespace HearthBelow.Patches
{
    public static class TerrainComp_InternalDoOperation_Patch
    {
        /// <summary>Carries an op's leveling, digging or raising, and smoothing into the voxel ground.</summary>
        public static void ApplyAsVoxelOps(Vector3 point, TerrainOp.Settings settings)
        {
            if (settings.m_level) VoxelWorld.FlattenAt(point, settings.m_levelRadius, settings.m_square);
            if (DigProfile.Of(settings) is { } dig) VoxelWorld.DigAt(point, dig.Radius, dig.Depth);
            else if (settings.m_raise) VoxelWorld.RaiseAt(point, settings.m_raiseRadius, settings.m_raiseDelta, settings.m_raisePower, settings.m_square);
            if (settings.m_smooth) VoxelWorld.SmoothAt(point, settings.m_smoothRadius, settings.m_smoothPower);
        }
    }

    public static class TerrainOp_Awake_Patch
    {
        /// <summary>
        /// Runs the op on the voxel ground first. The voxel flatten has leveled the heightmap as well,
        /// so the game's own leveling is turned off, and a dig keeps the heightmap's surface: the cut
        /// lies below it.
        /// </summary>
        public static void Prefix(TerrainOp __instance)
        {
            Vector3 point = __instance.transform.position;
            TerrainOp.Settings settings = __instance.m_settings;
            DigProfile profile = DigProfile.Of(settings);
            TerrainComp_InternalDoOperation_Patch.ApplyAsVoxelOps(point, settings);
            settings.m_level = false;
            if (profile != null) settings.m_raise = false;
        }
    }
}
