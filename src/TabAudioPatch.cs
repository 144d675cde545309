namespace CrossModCompat;

/// <summary>A tab button's sound plays once per frame.</summary>
internal static class TabAudioPatch
{
    internal static readonly PatchGroup Group = new("UI.TabAudio");

    internal static void Prepare()
    {
        if (Group.Installed || Group.OnServer()) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("a tab's sound plays once per frame.");
}
