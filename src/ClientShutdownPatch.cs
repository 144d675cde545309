using System;
using System.Reflection;
using HarmonyLib;

namespace CrossModCompat;

/// <summary>ValheimTune's per-frame tuning sits out while the client shuts down and its scene is torn down.</summary>
internal static class ClientShutdownPatch
{
    internal static readonly PatchGroup<MethodInfo> Group = new("World.ClientShutdown", "ValheimTune's tuning retained");
    private static readonly AccessTools.FieldRef<Game, bool> shuttingDown = AccessTools.FieldRefAccess<Game, bool>("m_shuttingDown");

    internal static void Prepare(Assembly? valheimTune)
    {
        if (Group.Installed || Group.Absent(valheimTune, "ValheimTune") || Group.OnServer()) return;
        Guard.Build(valheimTune, ExpectedBuilds.ValheimTune);
        Guard.Build(typeof(Game).Assembly, ExpectedBuilds.ValheimClient);
        MethodInfo tuning = Guard.Method(Guard.Type(valheimTune, "ValheimTune.Patches.GameTuning"), "Game_Update_Postfix", typeof(void), typeof(Game));
        Group.State = tuning;
        Group.Prefix(tuning, Running);
    }

    internal static void Verify() => Group.Confirm("ValheimTune rests while the client shuts down.", () =>
    {
        // The game's update calls the tuning as a postfix, so it is rebuilt to call the gated one.
        MethodInfo update = Guard.Method(typeof(Game), "Update", typeof(void));
        Guard.Sole(update, Group.State, "akoozie.valheimtune", HarmonyPatchType.Postfix);
        Group.Rebuild(update, "ValheimTune");
    });

    private static bool Running(Game __0) => !Group.Enabled || !shuttingDown(__0);
}
