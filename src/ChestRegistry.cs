using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CrossModCompat;

/// <summary>Resolves Crafty Boxes' access and tells the observer each chest that comes into or leaves its pull range.</summary>
internal static class ChestRegistry
{
    /// <summary>The chests the last query found.</summary>
    private static readonly HashSet<Container> known = [];

    internal static readonly PatchGroup<CraftyAccess> Group = new("Chests.Registry", clearState: known.Clear);

    internal static void Install(Assembly? crafty)
    {
        // The settings summary reads Crafty Boxes' settings whether or not this group applies; with
        // Crafty Boxes absent they fall back to their defaults.
        CraftyAccess.ResolveSettings(crafty);
        if (Group.Installed || Group.Absent(crafty, "AzuCraftyBoxes") || Group.OnServer()) return;
        Guard.Build(crafty, ExpectedBuilds.CraftyBoxes);
        Guard.Build(typeof(Container).Assembly, ExpectedBuilds.ValheimClient);
        Group.State = CraftyAccess.Resolve(crafty);
        Group.Postfix(Group.State.QueryGet, Found);
    }

    internal static void Verify() => Group.Confirm("chests in Crafty Boxes' range are known.");

    /// <summary>
    /// Compares the game's chests behind the query's adapters with the ones known. The runtime shares
    /// the query's code across its instantiations, so queries around anything but a player are left out.
    /// </summary>
    private static void Found(object __0, IEnumerable __result)
    {
        if (__0 is not Player || !Group.Active(out var access) || __result == null) return;
        HashSet<Container> found = [.. __result.Cast<object>().Select(adapter => new CraftyContainer(access, adapter).Vanilla).Where(chest => chest != null)];
        // The changes one query finds are reported inside one operation scope.
        Action? close = CompatEvents.EnterScope("CraftyBoxes.Query");
        try
        {
            foreach (Container chest in found)
                if (known.Add(chest)) CompatEvents.Emit("ChestInRange", chest, chest.name);
            foreach (Container chest in known.Except(found).ToList())
            {
                known.Remove(chest);
                CompatEvents.Emit("ChestOutOfRange", chest, chest ? chest.name : "");
            }
        }
        finally { close?.Invoke(); }
    }
}
