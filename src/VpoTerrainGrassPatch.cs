/*
 * Makes grass clutter wait for VPO's threaded terrain collision by postfixing VPO's static
 * heightmap readiness check. Prepare resolves VPO and game members into the group's state and
 * registers the postfix. Verify, run later, resets the group if VPO's collision prefix is not
 * installed, and otherwise confirms it after checking VPO's hooks with Guard.Sole. The postfix
 * reads the finished-heightmap dictionary captured during Prepare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using HarmonyLib;

using UnityEngine;

namespace CrossModCompat;

internal static class VpoTerrainGrassPatch
{
    internal sealed class Members
    {
        internal required MethodInfo Collision { get; init; }
        internal required MethodInfo CollisionPrefix { get; init; }
        internal required MethodInfo GameReady { get; init; }
        internal required MethodInfo ReadyPostfix { get; init; }
        internal required Dictionary<Heightmap, bool> Finished { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new(Name);

    private const string Name = "VPO.TerrainGrass";

    internal static void Prepare(Assembly vpo)
    {
        // Installed covers Pending, Enabled and Lost, so a repeated call does not hook twice.
        if (Group.Installed) return;
        if (Group.Absent(vpo, "ValheimPerformanceOptimizations") || Group.OnServer()) return;
        Guard.Build(vpo, ExpectedBuilds.Vpo);
        Guard.Build(typeof(Heightmap).Assembly, ExpectedBuilds.ValheimClient);
        Type patch = Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.HeightmapGeneration.ThreadedHeightmapCollisionBakePatch");
        MethodInfo ready = Guard.Method(patch, "IsHeightmapReady", typeof(bool), typeof(Vector3));
        MethodInfo collision = Guard.Method(typeof(Heightmap), "RebuildCollisionMesh", typeof(void));
        MethodInfo prefix = Guard.Method(patch, "RebuildCollisionMeshPatch", typeof(bool), typeof(Heightmap));
        MethodInfo readiness = Guard.Method(typeof(ClutterSystem), "IsHeightmapReady", typeof(bool));
        MethodInfo postfix = Guard.Method(patch, "IsHeightmapReadyPatch", typeof(void), typeof(ClutterSystem), typeof(bool).MakeByRefType());
        FieldInfo finishedField = Guard.Field(patch, "HeightmapFinished", typeof(Dictionary<Heightmap, bool>), true);
        // The postfix binds __0 as the queried position, which assumes a static method whose first
        // argument is that Vector3.
        if (!ready.IsStatic) throw new NotSupportedException("VPO's terrain readiness signature changed.");
        Group.State = new Members
        {
            Collision = collision, CollisionPrefix = prefix, GameReady = readiness, ReadyPostfix = postfix,
            Finished = AccessTools.StaticFieldRefAccess<Dictionary<Heightmap, bool>>(finishedField)()
        };
        Group.Postfix(ready, WaitForGrassTerrain);
    }

    internal static void Verify()
    {
        if (!Group.Pending) return;
        Members m = Group.State;
        Patches patches = Harmony.GetPatchInfo(m.Collision);
        // Without VPO's collision prefix there is nothing to wait for, so the group is reset
        // without being confirmed.
        if (patches is null || !patches.Prefixes.Any(p => p.PatchMethod == m.CollisionPrefix))
        {
            Group.Inactive("VPO threaded terrain collision is inactive");
            Group.Reset();
            return;
        }
        Group.Confirm("grass waits for VPO terrain colliders throughout its range.",
            () =>
            {
                Guard.Sole(m.Collision, m.CollisionPrefix, "dev.ontrigger.vpo", HarmonyPatchType.Prefix);
                Guard.Sole(m.GameReady, m.ReadyPostfix, "dev.ontrigger.vpo", HarmonyPatchType.Postfix);
            });
    }

    /// <summary>
    /// Can only turn a true result into false. For example, with a clutter distance of 80, any
    /// heightmap within 80 of the position that is missing from Finished or mapped to false makes
    /// VPO report not ready.
    /// </summary>
    private static void WaitForGrassTerrain(Vector3 __0, ref bool __result)
    {
        if (!__result) return;
        Members m = Group.State;
        ClutterSystem? clutter = ClutterSystem.instance;
        if (clutter == null) return;
        Player? player = Player.m_localPlayer;
        // The local player's position is used unless the camera is in free fly or there is no
        // player, in which case the queried point is used.
        Vector3 position = GameCamera.InFreeFly() || player == null ? __0 : player.transform.position;
        foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
            if (heightmap.IsPointInside(position, clutter.m_distance)
                && (!m.Finished.TryGetValue(heightmap, out bool finished) || !finished))
            {
                __result = false;
                return;
            }
    }
}
