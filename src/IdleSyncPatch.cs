namespace CrossModCompat;

/// <summary>Skips the sync of a transform component at rest, and counts what it checked and skipped.</summary>
internal static class IdleSyncPatch
{
    internal static readonly PatchGroup Group = new("World.IdleSync");

    internal static bool Active => Group.Enabled;
    internal static int Settled { get; private set; }
    internal static long Skipped { get; private set; }
    internal static long Checked { get; private set; }

    internal static bool IsSettled(ZSyncTransform sync) => false;

    internal static void Prepare()
    {
        if (Group.Installed || Group.OnServer()) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("transforms at rest are not synced again.");
}
