/*
 * Changes MagicRevamp's portal trigger so that a teleport refused for the local player no longer
 * sets the portal's m_teleported flag. Prepare resolves the trigger method and the flag field,
 * keeps the field in Group.State and registers Rewrite. The transpiler finds the single TeleportTo
 * call followed by the flag store and sends its discarded result through MarkPortal, which decides
 * whether the store runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat
{
    /// <summary>
    /// MagicRevamp's portal sets `m_teleported` after `Character.TeleportTo` whatever its result,
    /// so a refused local teleport still marks the portal for removal. Success and every other
    /// path keep the mod's behaviour.
    /// </summary>
    internal static class MagicRevampPortalPatch
    {
        private static readonly MethodInfo teleport = Guard.Method(typeof(Character), nameof(Character.TeleportTo),
            typeof(bool), typeof(Vector3), typeof(Quaternion), typeof(bool));
        private static readonly MethodInfo getTransform = Guard.Getter(typeof(Component), nameof(Component.transform), typeof(Transform));
        private static readonly MethodInfo getRotation = Guard.Getter(typeof(Transform), nameof(Transform.rotation), typeof(Quaternion));
        private static readonly MethodInfo mark = AccessTools.DeclaredMethod(typeof(MagicRevampPortalPatch), nameof(MarkPortal));

        internal static void Prepare(Assembly assembly)
        {
            if (Group.Installed || Group.Absent(assembly, "MagicRevamp")) return;
            // Only the player that touched the portal performs the refused teleport.
            if (Group.OnServer()) return;
            Guard.Build(assembly, ExpectedBuilds.MagicRevamp);
            Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimClient);
            var portal = Guard.Type(assembly, "MagicRevamp.Functions.TeleportMagic");
            var method = Guard.Method(portal, "OnTriggerEnter", typeof(void), typeof(Collider));
            // The rewrite relies on ldarg.0 being the portal instance, so a static trigger cannot
            // be patched.
            if (method.IsStatic) throw new NotSupportedException("MagicRevamp's portal trigger changed.");
            Group.State = Guard.Field(portal, "m_teleported", typeof(bool), false);
            Group.Transpiler(method,
                Rewrite);
        }

        internal static void Verify() => Group.Confirm(
            "a rejected local teleport no longer marks its portal for removal.");

        /// <summary>Keeps the portal alive when this client's own teleport is refused.</summary>
        private static bool MarkPortal(bool accepted, Player player)
            => !Group.Enabled || accepted || !player.IsOwner();

        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
            => Group.Transpile(__originalMethod, instructions, "the portal teleport result no longer matches", code =>
            {
                var teleported = Group.State;
                // Matches the twelve instructions from the teleport arguments to the ret, with
                // local 0 as the player and local 1 as the destination. The first eleven must
                // carry no labels or blocks and the ret no blocks, so no branch lands inside the
                // span.
                var site = ILMatch.Site(code, inner => ILMatch.Sequence(code, inner,
                    ILMatch.IsLoad(0), ILMatch.IsLoad(1), ILMatch.IsLoad(0),
                    ILMatch.Calls(getTransform), ILMatch.Calls(getRotation),
                    ILMatch.Is(OpCodes.Ldc_I4_1), ILMatch.Calls(teleport), ILMatch.Is(OpCodes.Pop),
                    ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Is(OpCodes.Ldc_I4_1),
                    c => c.StoresField(teleported), ILMatch.Is(OpCodes.Ret))
                    // The callback delimits no region by itself.
                    && code.Skip(inner).Take(11).All(ILMatch.Plain)
                    && ILMatch.Sequence(code, inner + 11, ILMatch.NoBlocks));
                // The local slots are checked so that ldloc.0 below really loads the Player. The
                // single teleport call, the single flag store and the absence of any exception
                // block are checked across the whole method.
                if (site < 0 || !ILMatch.Locals(__originalMethod, 2,
                        (0, typeof(Player)), (1, typeof(Vector3)))
                    || code.Count(c => c.Calls(teleport)) != 1
                    || code.Count(c => c.StoresField(teleported)) != 1
                    || code.Exists(c => c.blocks.Count > 0))
                    return false;
                var skip = generator.DefineLabel();
                // The label is attached to the ret before the insertion and travels with that
                // instruction, so the shifted indices do not matter.
                code[site + 11].labels.Add(skip);
                // The pop becomes ldloc.0, leaving the TeleportTo result and the player for
                // MarkPortal. When MarkPortal returns false, the branch jumps straight to ret and
                // skips the m_teleported store. It returns false only when the group is enabled,
                // the teleport was refused and the player is owned here.
                code[site + 7].opcode = OpCodes.Ldloc_0;
                code.InsertRange(site + 8, new[]
                {
                    new CodeInstruction(OpCodes.Call, mark),
                    new CodeInstruction(OpCodes.Brfalse, skip)
                });
                return true;
            });

        internal static readonly PatchGroup<FieldInfo> Group = new PatchGroup<FieldInfo>(
            "MagicRevamp.Portal");
    }
}
