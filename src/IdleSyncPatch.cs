using System;
using System.Collections.Generic;

namespace CrossModCompat;

/// <summary>Skips the sync of a transform at rest, and counts the syncs it checked and skipped.</summary>
internal static class IdleSyncPatch
{
    internal static readonly PatchGroup Group = new("World.IdleSync", "every transform synced", Clear);
    private static readonly HashSet<ZSyncTransform> settled = [];

    internal static bool Active => Group.Enabled;
    internal static int Settled => Live().Count;
    internal static long Skipped { get; private set; }
    internal static long Checked { get; private set; }

    /// <summary>Whether the component's last sync found it at rest.</summary>
    internal static bool IsSettled(ZSyncTransform sync) => Live().Contains(sync);

    /// <summary>The settled transforms, less those destroyed since their last sync.</summary>
    private static HashSet<ZSyncTransform> Live()
    {
        settled.RemoveWhere(sync => !sync);
        return settled;
    }

    internal static void Prepare()
    {
        if (Group.Installed) return;
        Guard.Build(typeof(ZSyncTransform).Assembly, ExpectedBuilds.ValheimAllRoles);
        Group.Prefix(Guard.Method(typeof(ZSyncTransform), "SyncPosition", typeof(void)), Sync);
    }

    internal static void Verify() => Group.Confirm("transforms at rest are not synced again.");

    /// <summary>A transform whose ZDO already holds its position and rotation is at rest.</summary>
    private static bool Sync(ZSyncTransform __instance)
    {
        if (!Group.Enabled) return true;
        Checked++;
        ZDO zdo = __instance.m_nview.GetZDO();
        bool rest = zdo.m_position == __instance.transform.position && zdo.m_rotation == __instance.transform.rotation;
        if (!rest)
        {
            settled.Remove(__instance);
            return true;
        }
        settled.Add(__instance);
        Skipped++;
        return false;
    }

    private static void Clear()
    {
        settled.Clear();
        Skipped = 0;
        Checked = 0;
    }
}
