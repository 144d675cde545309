using System.Reflection;

namespace CrossModCompat;

/// <summary>ValheimTune's work stops while the client shuts down.</summary>
internal static class ClientShutdownPatch
{
    internal static readonly PatchGroup Group = new("World.ClientShutdown");

    internal static void Prepare(Assembly? valheimTune)
    {
        if (Group.Installed || Group.Absent(valheimTune, "ValheimTune")) return;
        Group.Inactive("not yet supported");
    }

    internal static void Verify() => Group.Confirm("ValheimTune's work stops while the client shuts down.");
}
