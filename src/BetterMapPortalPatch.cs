/*
 * Makes BetterMap's portal pin updates act only on automatically placed portal pins. Prepare
 * resolves three delegates and the pin-list method through BetterMapAccess, stores them as group
 * state, then patches four BetterMap methods, one of them twice. While the group is enabled,
 * BetterMap's own retag request is skipped, and Refresh renames automatic pins sitting on a portal
 * inside the given range. On portal destruction, a transpiler makes BetterMap read only automatic
 * pins, and a prefix records the portal's position first. The group requires the persistence
 * group, whose AutomaticPortal, Record and Rename it calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

internal static class BetterMapPortalPatch
{
    internal sealed class Members
    {
        internal required BetterMapAccess Api { get; init; }
        internal required Func<ZDO, string> Tag { get; init; }
        internal required Func<string, string> Label { get; init; }
        internal required Func<int, bool> IsPortal { get; init; }
        internal required MethodInfo MapPins { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new("Map.Portals",
        requires: BetterMapPersistencePatch.Group);
    /// <summary>
    /// Spliced into Destroyed in place of the MapPins call; it is static, takes the same Minimap
    /// argument and returns the same list type, so the stack is unchanged.
    /// </summary>
    private static readonly MethodInfo automaticPins = AccessTools.DeclaredMethod(typeof(BetterMapPortalPatch), nameof(AutomaticPins));

    internal static void Prepare(Assembly assembly)
    {
        if (Group.Installed)
        {
            return;
        }

        // If no api comes back, no state is set and nothing is patched.
        BetterMapAccess? api = BetterMapAccess.Prepare(assembly, Group, true);
        if (api is null)
        {
            return;
        }

        // State is assigned before any patch is registered because every handler below reads it.
        Group.State = new Members
        {
            Api = api,
            Tag = AccessTools.MethodDelegate<Func<ZDO, string>>(
                api.Method("Pins.PortalPins", "TagOf", typeof(string), typeof(ZDO))),
            Label = AccessTools.MethodDelegate<Func<string, string>>(
                api.Method("Pins.PortalPins", "Label", typeof(string), typeof(string))),
            IsPortal = AccessTools.MethodDelegate<Func<int, bool>>(
                api.Method("Pins.PortalPins", "IsPortal", typeof(bool), typeof(int))),
            MapPins = api.Method("MapPins", "Of", typeof(List<Minimap.PinData>), typeof(Minimap))
        };
        Group.Prefix(api.Method("Pins.NamedPins", "Retag", typeof(void), typeof(Vector3), typeof(string)),
            RetagRequest);
        Group.Prefix(api.Method("Pins.AutoPins", "Portal", typeof(void), typeof(ZDO), typeof(Vector3), typeof(float), typeof(float)),
            Refresh);
        MethodInfo destroyed = api.Method("Pins.PortalPins", "Destroyed", typeof(void), typeof(ZDO));
        Group.Transpiler(destroyed,
            DestructionSelection);
        // Destroyed gets both a transpiler and a prefix, so BeforeDestruction runs ahead of the
        // rewritten body.
        Group.Prefix(destroyed, BeforeDestruction);
    }

    internal static void Verify()
    {
        Group.Confirm("updating and removing BetterMap portal pins on rename and destroy.");
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original, so BetterMap's Retag runs only while
    /// this group is disabled.
    /// </summary>
    private static bool RetagRequest()
    {
        return !Group.Enabled;
    }

    private static IEnumerable<CodeInstruction> DestructionSelection(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        return Group.Transpile(original, instructions, code =>
        {
            Members m = Group.State!;
            // Exactly one pin read is required; zero or two returns this message instead of a
            // rewrite.
            if (code.Count(i => i.Calls(m.MapPins)) != 1)
            {
                return "PortalPins.Destroyed no longer reads the map pins once";
            }
            for (int idx = 0; idx < code.Count; idx++)
            {
                if (code[idx].Calls(m.MapPins))
                {
                    // The copy constructor keeps the instruction's labels and exception blocks, so
                    // branches that target it still land on the new call.
                    code[idx] = new CodeInstruction(code[idx]) { opcode = OpCodes.Call, operand = automaticPins };
                }
            }
            return null;
        });
    }

    private static List<Minimap.PinData> AutomaticPins(Minimap map)
    {
        // When the group is disabled, the unfiltered list is returned and Destroyed sees every
        // pin.
        return Group.Enabled
            ? BetterMapAccess.Pins(map).Where(BetterMapPersistencePatch.AutomaticPortal).ToList()
            : BetterMapAccess.Pins(map);
    }

    private static void BeforeDestruction(ZDO zdo)
    {
        Minimap map = Minimap.instance;
        if (!Group.Active(out Members m) || map == null || zdo is null || !m.IsPortal(zdo.GetPrefab()))
        {
            return;
        }
        Vector3 position = zdo.GetPosition();
        Minimap.PinType type = m.Api.PortalType;
        foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
        {
            // The squared distance of 4 means within 2 units: a pin 1.5 away gives 2.25 and
            // matches, one 2.1 away gives 4.41 and does not.
            if (pin.m_type == type && (pin.m_pos - position).sqrMagnitude <= 4f &&
                BetterMapPersistencePatch.AutomaticPortal(pin))
            {
                BetterMapPersistencePatch.Record(BetterMapAccess.PortalCategory, position);
                // Only one record is written per destroyed portal, even if several pins match.
                return;
            }
        }
    }

    private static void Refresh(ZDO zdo, Vector3 origin, float rangeSqr)
    {
        Minimap map = Minimap.instance;
        if (!Group.Active(out Members m) || map == null || zdo is null || !m.Api.AutoPinPortals)
        {
            return;
        }
        Vector3 position = zdo.GetPosition();
        // Both sides are squared, so rangeSqr must be the range squared: a range of 50 means 2500.
        if ((position - origin).sqrMagnitude > rangeSqr)
        {
            return;
        }
        string label = m.Label(m.Tag(zdo));
        foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
        {
            // 0.01 squared is a 0.1-unit tolerance. Every matching pin is renamed, because there
            // is no early return.
            if (BetterMapPersistencePatch.AutomaticPortal(pin) &&
                (pin.m_pos - position).sqrMagnitude <= 0.01f)
            {
                BetterMapPersistencePatch.Rename(map, pin, label);
            }
        }
    }
}
