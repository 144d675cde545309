/*
 * Replaces one label write inside My Little UI's ammo icon update with a call that skips the write
 * when the label already shows the count. Prepare resolves the target method and the
 * TMP_Text.SetText and int.ToString methods, stores them in Group.State, then registers Rewrite as
 * a transpiler. Edit reads that state while matching, so State must be set before the transpiler
 * runs. Edit checks the whole method's shape and changes only the first of its two SetText calls,
 * leaving the baitAmountText write as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using TMPro;

namespace CrossModCompat
{
    /// <summary>
    /// My Little UI rewrites its ammo label on every update. The count is now written only when
    /// the label does not already show it.
    /// </summary>
    internal static class AmmoCountPatch
    {
        /// <summary>
        /// Methods resolved once in Prepare and read back by Edit through Group.State.
        /// </summary>
        internal sealed class Members
        {
            internal required MethodInfo SetText { get; init; }
            internal required MethodInfo Number { get; init; }
        }

        /// <summary>
        /// The private SetCount, which the rewritten call site invokes in place of int.ToString.
        /// </summary>
        private static readonly MethodInfo setCount = AccessTools.DeclaredMethod(typeof(AmmoCountPatch), nameof(SetCount));

        internal static void Prepare(Assembly assembly)
        {
            if (Group.Installed || Group.Absent(assembly, "MyLittleUI")) return;
            if (Group.OnServer()) return;
            Guard.Build(assembly, ExpectedBuilds.MyLittleUi);
            Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimClient);
            Guard.Build(typeof(TMP_Text).Assembly, ExpectedBuilds.UnityTextMeshPro);
            var data = Guard.Type(assembly, "MyLittleUI.AmmoCountIcon+ElementExtraData");
            var target = Guard.Method(data, "UpdateState", typeof(void), Guard.Type(assembly, "MyLittleUI.AmmoCountTemplates"), typeof(Player));
            Group.State = new Members
            {
                SetText = Guard.Method(typeof(TMP_Text), "SetText", typeof(void), typeof(string)),
                Number = Guard.Method(typeof(int), "ToString", typeof(string))
            };
            Group.Transpiler(target,
                Rewrite);
        }

        internal static void Verify() => Group.Confirm("ammo counts redraw only when the displayed number changes.");

        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
            => Group.Transpile(__originalMethod, instructions, "the ammo label write no longer matches", code => Edit(__originalMethod, code));

        /// <summary>Rewrites the ammo label write only when both label writes still match.</summary>
        private static bool Edit(MethodBase method, List<CodeInstruction> code)
        {
            var setText = Group.State.SetText;
            var number = Group.State.Number;
            var sites = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(setText)).ToArray();
            var type = method.DeclaringType;
            var count = type == null ? null : AccessTools.Field(type, "m_ammo");
            var bait = type == null ? null : AccessTools.Field(type, "baitAmountText");
            // Every check must pass or the list is left untouched: exactly two SetText calls and
            // two int.ToString calls. The first SetText must be preceded by the m_ammo load, an
            // int local's address and ToString, with no labels or blocks on the last two. The
            // second must be preceded directly by the baitAmountText load.
            if (count == null || bait == null || sites.Length != 2
                || code.Count(instruction => instruction.Calls(number)) != 2
                || !ILMatch.Sequence(code, sites[0] - 3,
                    ILMatch.Loads(count), CountAddress, ILMatch.Plain(ILMatch.Calls(number)), ILMatch.Plain(ILMatch.Calls(setText)))
                || !ILMatch.Sequence(code, sites[1] - 1,
                    ILMatch.Loads(bait), ILMatch.Calls(setText)))
                return false;
            var site = sites[0];
            // The stack now holds the label and the int's value instead of its address, which is
            // what SetCount(TMP_Text, int) takes. The call keeps its opcode and only its target
            // changes, and the SetText call is dropped.
            code[site - 2].opcode = OpCodes.Ldloc_S;
            code[site - 1].operand = setCount;
            code.RemoveAt(site);
            return true;
        }

        /// <summary>Recognises the count's address without matching by local slot.</summary>
        private static bool CountAddress(CodeInstruction instruction)
            => instruction.opcode == OpCodes.Ldloca_S
                && instruction.operand is LocalBuilder builder && builder.LocalType == typeof(int);

        /// <summary>Writes the count only when the label does not already show it.</summary>
        private static void SetCount(TMP_Text label, int count)
        {
            if (!Shows(label.text, count)) label.SetText(count.ToString());
        }

        /// <summary>Whether the text is exactly the decimal digits of a non-negative count.</summary>
        private static bool Shows(string? text, int count)
        {
            // Negative counts never match, so the label is always rewritten for them, as it is for
            // null text.
            if (text == null || count < 0) return false;
            var end = text.Length;
            // Digits are compared from the right. For example, text "42" with count 42 matches '2'
            // at index 1 and '4' at index 0 and ends with end 0. "042" stops at end 1 and "2" runs
            // out at -1, so both are false. A count of 0 still checks one digit.
            do
            {
                if (--end < 0 || text[end] != (char)('0' + count % 10)) return false;
                count /= 10;
            } while (count > 0);
            return end == 0;
        }

        internal static readonly PatchGroup<Members> Group = new PatchGroup<Members>(
            "MyLittleUI.AmmoCount", "My Little UI behavior retained");
    }
}
