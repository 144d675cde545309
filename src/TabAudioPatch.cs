using System;
using UnityEngine;

namespace CrossModCompat;

/// <summary>A tab button's sound plays once per frame, however many times the tab fires it.</summary>
internal static class TabAudioPatch
{
    internal static readonly PatchGroup Group = new("UI.TabAudio", clearState: () => ticket = null);
    private static TabAudioTicket? ticket;

    internal static void Prepare()
    {
        if (Group.Installed || Group.OnServer()) return;
        Guard.Build(typeof(ButtonSfx).Assembly, ExpectedBuilds.ValheimClient);
        Group.Prefix(Guard.Method(typeof(ButtonSfx), nameof(ButtonSfx.OnClick), typeof(void)), Once);
    }

    internal static void Verify() => Group.Confirm("a tab's sound plays once per frame.");

    /// <summary>Each play issues a ticket; a play that consumes the previous one, the same button and sound in the same frame, is skipped.</summary>
    private static bool Once(ButtonSfx __instance)
    {
        if (!Group.Enabled) return true;
        bool repeat = ticket != null && ticket.Consume(__instance, __instance.m_sfxPrefab, Time.frameCount);
        ticket = new TabAudioTicket(__instance, __instance.m_sfxPrefab, Time.frameCount);
        return !repeat;
    }
}

internal sealed class TabAudioTicket
{
    private readonly ButtonSfx button;
    private readonly GameObject prefab;
    private readonly int frame;
    private bool consumed;

    internal TabAudioTicket(ButtonSfx button, GameObject prefab, int frame)
    {
        this.button = button;
        this.prefab = prefab;
        this.frame = frame;
    }

    internal bool Matches(ButtonSfx source, GameObject effect, int currentFrame) =>
        !consumed && frame == currentFrame && ReferenceEquals(button, source) && ReferenceEquals(prefab, effect);

    /// <summary>
    /// This returns true at most once per ticket, and only for the same button and prefab
    /// references in the frame it was issued.
    /// </summary>
    internal bool Consume(ButtonSfx source, GameObject effect, int currentFrame)
    {
        if (!Matches(source, effect, currentFrame)) return false;
        consumed = true;
        return true;
    }
}
