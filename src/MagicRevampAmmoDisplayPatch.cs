/*
 * Rewrites one ammo-count call inside the UI mod's ammo icon UpdateState so that spell ammo is
 * counted from the equipped spellbook rather than the player's main inventory. Prepare resolves
 * the target method and GetCurrentAmmo, checks assembly builds and the target's local-variable
 * layout, and stores the results in Group.State. Verify later installs Rewrite as a Harmony
 * transpiler ordered after the ammo count patch's owner. Edit swaps the matched callvirt for a
 * static call to SelectedCount, passing the player and the slot's ammo item as two extra
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CrossModCompat;

internal static class MagicRevampAmmoDisplayPatch
{
    internal static readonly PatchGroup<Members> Group = new(
        "MagicRevamp.AmmoDisplay",
        "MyLittleUI behavior retained",
        null,
        MagicRevampInventoryPatch.Group
    );

    /// <summary>
    /// Resolved up front so Edit can recognise the ldfld pair that loads an item's shared name
    /// before each count call.
    /// </summary>
    private static readonly FieldInfo shared = Guard.Field(typeof(ItemDrop.ItemData), "m_shared",
        typeof(ItemDrop.ItemData.SharedData));
    private static readonly FieldInfo name = Guard.Field(typeof(ItemDrop.ItemData.SharedData), "m_name",
        typeof(string));

    /// <summary>
    /// The instance Inventory.CountItems(string, int, bool). CountCall matches callvirts to it, and
    /// SelectedCount falls back to it.
    /// </summary>
    private static readonly MethodInfo count = Guard.Method(typeof(Inventory), "CountItems", typeof(int),
        typeof(string), typeof(int), typeof(bool));

    private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(typeof(MagicRevampAmmoDisplayPatch),
        nameof(Rewrite));

    private static readonly MethodInfo selectedCount = AccessTools.DeclaredMethod(typeof(MagicRevampAmmoDisplayPatch),
        nameof(SelectedCount));

    internal static void Prepare(Assembly? magic, Assembly? backpacks, Assembly? myLittleUi)
    {
        // Returns without doing anything when already installed, when any of the three assemblies
        // is missing, or on a server, leaving State unset.
        if (Group.Installed) return;
        if (Group.Absent(magic, "MagicRevamp")
            || Group.Absent(backpacks, "Backpacks")
            || Group.Absent(myLittleUi, "MyLittleUI")) return;
        if (Group.OnServer()) return;

        // Only the exact observed versions shipped by these optional mods
        // reach this transpiler. An unexpected version is rejected up front.
        Guard.Build(magic!, ExpectedBuilds.MagicRevamp);
        Guard.Build(backpacks!, ExpectedBuilds.Backpacks);
        Guard.Build(myLittleUi!, ExpectedBuilds.MyLittleUi);
        Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimClient);
        var extra = Guard.Type(myLittleUi!, "MyLittleUI.AmmoCountIcon+ElementExtraData");
        var target = Guard.Method(extra, "UpdateState", typeof(void), Guard.Type(myLittleUi!, "MyLittleUI.AmmoCountTemplates"), typeof(Player));
        var currentAmmo = Guard.Method(extra, "GetCurrentAmmo", typeof(ItemDrop.ItemData), typeof(Player));
        // Edit loads locals 0, 1 and 5 and reads local 1 as the ammo item, so the local count and
        // these slot types are checked here. The pattern's ldarg.0 and ldarg.2 only mean the
        // receiver and the player when the method is an instance method.
        if (target.IsStatic || currentAmmo.IsStatic || count.IsStatic
            || !ILMatch.Locals(target, 13, (0, typeof(Inventory)), (1, typeof(ItemDrop.ItemData)),
                (2, typeof(int)), (5, typeof(ItemDrop.ItemData)), (7, typeof(int))))
            throw new NotSupportedException("MyLittleUI ammo count target shape changed.");
        Group.State = new Members { Target = target, CurrentAmmo = currentAmmo };
        Group.Await();
    }

    internal static void Verify()
    {
        // Does nothing unless Prepare reached Await.
        if (!Group.Pending) return;
        var target = Group.State!.Target;
        // Ordering after the ammo count patch's owner makes this transpiler work on the IL that
        // patch has already produced.
        Group.Confirm("spell staff ammo display reads from the spellbook.",
            () => Group.Transpiler(target, new HarmonyMethod(rewrite) { after = [AmmoCountPatch.Group.Owner] }));
    }

    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
        MethodBase original) =>
        Group.Lost ? instructions : Group.Transpile(original, instructions, "the selected ammo count no longer matches",
            Edit);

    // The exact UpdateState count call receives the slot's own ammo item, not
    // the weapon. The spell staff decides its ammo from that slot item. Every
    // other inventory keeps the original count.
    private static bool Edit(List<CodeInstruction> code)
    {
        var ammo = Group.State!.CurrentAmmo;
        // Site is the index of the CountItems callvirt, the 13th instruction of a run starting 12
        // earlier: this.GetCurrentAmmo(player) stored to local 1, a null branch, then
        // local0.CountItems(local1.m_shared.m_name, -1, true).
        var site = ILMatch.Site(code, i =>
            ILMatch.Sequence(code, i - 12, ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Is(OpCodes.Ldarg_2), ILMatch.Calls(ammo),
                             ILMatch.IsStore(1), ILMatch.IsLoad(1), ILMatch.Is(OpCodes.Brfalse), ILMatch.IsLoad(0),
                             ILMatch.IsLoad(1), ILMatch.Loads(shared), ILMatch.Loads(name), ILMatch.Is(OpCodes.Ldc_I4_M1),
                             ILMatch.Is(OpCodes.Ldc_I4_1), CountCall));
        var items = ILMatch.Unique(code, i =>
            ILMatch.Sequence(code, i - 6, ILMatch.IsLoad(0), ILMatch.IsLoad(5), ILMatch.Loads(shared),
                             ILMatch.Loads(name), ILMatch.Is(OpCodes.Ldc_I4_M1), ILMatch.Is(OpCodes.Ldc_I4_1),
                             CountCall));
        // The edit proceeds only if that call was found, the count call on local 5 appears exactly
        // once and after it, and exactly two CountItems callvirts exist. Otherwise it returns
        // false with the list unchanged.
        if (site < 0 || items <= site || code.Count(CountCall) != 2) return false;
        // The stack at the call already holds inventory, name, -1 and true. The inserted ldarg.2
        // and ldloc.1 add the player and the ammo item, matching SelectedCount's six parameters.
        // code[site] is edited in place before the insertion shifts it two slots later.
        code[site].opcode = OpCodes.Call;
        code[site].operand = selectedCount;
        code.InsertRange(site, [new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Ldloc_1)]);
        return true;
    }

    private static bool CountCall(CodeInstruction instruction) =>
        instruction.opcode == OpCodes.Callvirt && instruction.Calls(count);

    internal static int SelectedCount(Inventory inventory, string itemName, int quality, bool matchWorldLevel,
        Player player, ItemDrop.ItemData item)
    {
        // A spell-ammo item checked against the player's own inventory is counted with
        // book.CountItems only when the equipped book holds that exact item object. A missing
        // book, a book without the item, a disabled group or any other inventory all fall through
        // to the original count.
        if (Group.Enabled && item.m_shared.m_ammoType == MagicRevampInventoryPatch.SpellAmmo && inventory == player.GetInventory())
        {
            var book = MagicRevampInventoryPatch.EquippedBook(player);
            if (book != null && book.GetAllItems().Contains(item))
                return book.CountItems(itemName, quality, matchWorldLevel);
        }

        return inventory.CountItems(itemName, quality, matchWorldLevel);
    }

    /// <summary>
    /// Carries the target and GetCurrentAmmo resolved in Prepare to Verify and Edit.
    /// </summary>
    internal sealed class Members
    {
        internal required MethodInfo Target { get; init; }
        internal required MethodInfo CurrentAmmo { get; init; }
    }
}
