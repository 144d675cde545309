/*
 * Adapts MagicRevamp's spell scrolls to work alongside Backpacks and the vanilla client through
 * four patch groups: spell cycling, spell eitr cost, crosshair HUD and inventory queries. Each
 * Prepare returns early when its group is already installed, when a required assembly is absent,
 * or on a server. It then checks builds, resolves target and MagicRevamp members by reflection,
 * and stores them in its group's State. The cycle group installs its hooks in Prepare; the others
 * install theirs inside Verify's Confirm callback, once MagicRevamp's own patches are in place.
 * The cycle group filters with the inventory group's SpellAmmo and ScrollPrefix constants, and the
 * eitr group names the inventory group as required.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CrossModCompat;

/// <summary>
/// Makes spell cycling and the HUD's current/next/previous preview walk one list: distinct scroll
/// names in grid order, drawn from the spell book when there is one, otherwise from the player
/// inventory minus the first eight hotbar slots.
/// </summary>
[SuppressMessage("ReSharper", "RedundantJumpStatement")]
internal static class MagicRevampCyclePatch
{
	internal static readonly PatchGroup<Members> Group = new("MagicRevamp.Cycle");
	[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
	internal sealed class Members
	{
		/// <summary>
		/// The two MethodInfos locate call sites inside CycleSpell, and the delegates call
		/// MagicRevamp's own implementations whenever the replacements fall back.
		/// </summary>
		internal required MethodInfo CountSpellStacksMethod { get; init; }
		internal required MethodInfo EquipNextSpellMethod { get; init; }
		internal required Func<int> CountSpellStacks { get; init; }
		internal required Func<ItemDrop.ItemData?> EquipNextSpell { get; init; }
		internal required Func<Player, Inventory?> SpellBook { get; init; }
	}

	internal static void Prepare(Assembly magic, Assembly backpacks)
	{
		if (Group.Installed) return;
		if (Group.Absent(magic, "MagicRevamp")) return;
		if (Group.OnServer() || Group.Absent(backpacks, "Backpacks")) return;
		Guard.Build(magic, ExpectedBuilds.MagicRevamp);
		Guard.Build(backpacks, ExpectedBuilds.Backpacks);
		Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimClient);
		Type type = Guard.Type(magic, "MagicRevamp.Functions.CycleSpells");
		MethodInfo cycle = Guard.Method(type, "CycleSpell", typeof(void));
		MethodInfo names = Guard.Method(type, "GetSpellHudNames", typeof((int, string, int, string, int, string)), typeof(Player));
		MethodInfo count = Guard.Method(type, "CountSpellStacks", typeof(int));
		MethodInfo next = Guard.Method(type, "EquipNextSpell", typeof(ItemDrop.ItemData));
		// State must be set before the transpiler and prefix are installed, because EditCycle,
		// CycleCount, CycleNext and Names all read it.
		Group.State = new()
		{
			CountSpellStacksMethod = count,
			EquipNextSpellMethod = next,
			CountSpellStacks = AccessTools.MethodDelegate<Func<int>>(count),
			EquipNextSpell = AccessTools.MethodDelegate<Func<ItemDrop.ItemData?>>(next),
			SpellBook = AccessTools.MethodDelegate<Func<Player, Inventory?>>(Guard.Method(type, "SpellBookContainer", typeof(Inventory), typeof(Player)))
		};
		Group.Transpiler(cycle, RewriteCycle);
		Group.Prefix(names, Names);
	}

	internal static void Verify() => Group.Confirm("spell cycling skips hotbar scrolls and matches preview order.");

	private static MethodInfo Hook(string name) => AccessTools.DeclaredMethod(typeof(MagicRevampCyclePatch), name);
	private static readonly MethodInfo cycleCountMethod = Hook(nameof(CycleCount));
	private static readonly MethodInfo cycleNextMethod = Hook(nameof(CycleNext));

	private static IEnumerable<CodeInstruction> RewriteCycle(IEnumerable<CodeInstruction> instructions, MethodBase original) => Group.Transpile(original, instructions, "MagicRevamp cycle call sites changed", EditCycle);

	/// <summary>
	/// Only the call operands are swapped. CycleCount and CycleNext take no arguments and return
	/// the same types as the methods they replace, so the stack is left unchanged. A negative index
	/// from either match returns false, and the rewrite is then treated as not applied.
	/// </summary>
	private static bool EditCycle(List<CodeInstruction> code)
	{
		Members m = Group.State;
		int count = ILMatch.Unique(code, index => code[index].Calls(m.CountSpellStacksMethod));
		int next = ILMatch.Unique(code, index => code[index].Calls(m.EquipNextSpellMethod));
		if (count < 0 || next < 0) return false;
		code[count].operand = cycleCountMethod;
		code[next].operand = cycleNextMethod;
		return true;
	}

	/// <summary>
	/// Falls back to MagicRevamp's count when the group is disabled or the current weapon does not
	/// use spell ammo. With a single distinct scroll that is not the current ammo, it reports 2
	/// instead of 1. For example, Items=[fire] with current=null gives 2, Items=[fire] with
	/// current=fire gives 1, and no items gives 0.
	/// </summary>
	private static int CycleCount()
	{
		Members original = Group.State;
		if (!Group.Enabled) return original.CountSpellStacks();
		Player? player = Player.m_localPlayer;
		if (player.GetCurrentWeapon().m_shared.m_ammoType != MagicRevampInventoryPatch.SpellAmmo) return original.CountSpellStacks();
		Selection selection = Select(player, original);
		ItemDrop.ItemData? current = selection.Current(player.GetAmmoItem());
		return selection.Items.Count == 1 && current?.m_shared.m_name != selection.Items[0].m_shared.m_name ? 2 : selection.Items.Count;
	}

	private static ItemDrop.ItemData? CycleNext()
	{
		Members original = Group.State;
		if (!Group.Enabled) return original.EquipNextSpell();
		Player? player = Player.m_localPlayer;
		if (player.GetCurrentWeapon().m_shared.m_ammoType != MagicRevampInventoryPatch.SpellAmmo) return original.EquipNextSpell();
		Selection selection = Select(player, original);
		// Equips the scroll, as MagicRevamp's EquipNextSpell does, and returns it to CycleSpell.
		ItemDrop.ItemData? next = selection.Next(selection.Current(player.GetAmmoItem()));
		player.EquipItem(next);
		return next;
	}

	/// <summary>
	/// Harmony prefix on GetSpellHudNames, where __0 is the player argument. Returning false skips
	/// MagicRevamp's version and leaves __result as the tuple built here. The tuple holds stack and
	/// name for the current, next and previous scrolls. A missing entry gets stack 0 and a blank
	/// name.
	/// </summary>
	private static bool Names(Player __0, ref (int, string, int, string, int, string) __result)
	{
		if (!Group.Active(out Members m) || __0.GetCurrentWeapon().m_shared.m_ammoType != MagicRevampInventoryPatch.SpellAmmo) return true;
		Selection selection = Select(__0, m);
		ItemDrop.ItemData? current = selection.Current(__0.GetAmmoItem());
		ItemDrop.ItemData? next = selection.Items.Count == 0 ? null : selection.Next(current);
		ItemDrop.ItemData? previous = selection.Items.Count == 0 ? null : selection.Previous(current);
		__result = (current?.m_stack ?? 0, current?.m_shared.m_name ?? "", next?.m_stack ?? 0, next?.m_shared.m_name ?? "", previous?.m_stack ?? 0, previous?.m_shared.m_name ?? "");
		return false;
	}

	/// <summary>
	/// The hotbar filter applies only when reading the player inventory, that is, when there is no
	/// book. Deduplication keeps the first item per name in GetAllItems order, and the survivors
	/// are then sorted by grid position.
	/// </summary>
	private static Selection Select(Player player, Members m)
	{
		Inventory? book = m.SpellBook(player);
		Inventory inventory = player.GetInventory();
		Inventory source = book ?? inventory;
		HashSet<string> names = [];
		List<ItemDrop.ItemData> result = [];
		foreach (ItemDrop.ItemData item in source.GetAllItems())
		{
			// Row 0, columns 0 to 7 are the hotbar slots that cycling must skip.
			bool hotbarScroll = book == null && item.m_gridPos.y == 0 && item.m_gridPos.x is >= 0 and < 8;
			if (IsSpell(item) && !hotbarScroll && names.Add(item.m_shared.m_name)) result.Add(item);
		}

		result.Sort((a, b) => Position(source, a).CompareTo(Position(source, b)));
		return new(source, inventory, result);
	}

	/// <summary>
	/// Flattens a grid position row by row using the source's width. For example, with width 8, an
	/// item at x=3, y=2 gets 2*8+3=19.
	/// </summary>
	private static int Position(Inventory source, ItemDrop.ItemData item) => item.m_gridPos.y * source.GetWidth() + item.m_gridPos.x;

	private static bool IsSpell(ItemDrop.ItemData item) => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == MagicRevampInventoryPatch.SpellAmmo && item.m_shared.m_name.StartsWith(MagicRevampInventoryPatch.ScrollPrefix);

	/// <summary>
	/// Wraps the ordered scroll list together with the inventory it came from, so that positions
	/// for next and previous are always measured in that inventory's grid.
	/// </summary>
	private sealed class Selection(Inventory source, Inventory playerInventory, List<ItemDrop.ItemData> items)
	{
		internal readonly List<ItemDrop.ItemData> Items = items;

		internal ItemDrop.ItemData? Current(ItemDrop.ItemData? current)
		{
			// Accepts the equipped ammo only if it is a scroll and lies in either the source or
			// the player inventory. This lets a scroll in the player inventory still count as
			// current while a book is the source.
			return current == null || !IsSpell(current) || !source.GetAllItems().Contains(current) && !playerInventory.GetAllItems().Contains(current) ? null : current;
		}

		/// <summary>
		/// Returns the first scroll placed after the current one, wrapping to the first. A current
		/// item outside the source counts as position -1. For example, with positions [2,5,9],
		/// current 5 gives 9, current 9 wraps to 2, and current null gives 2.
		/// </summary>
		internal ItemDrop.ItemData? Next(ItemDrop.ItemData? current)
		{
			int position = current != null && source.GetAllItems().Contains(current) ? Position(source, current) : -1;
			return Items.Find(item => Position(source, item) > position) ?? Items[0];
		}

		/// <summary>
		/// Mirror of Next: returns the last scroll placed before the current one, wrapping to the
		/// last. For example, with positions [2,5,9], current 5 gives 2, and current 2 or null
		/// gives 9.
		/// </summary>
		internal ItemDrop.ItemData? Previous(ItemDrop.ItemData? current)
		{
			int position = current != null && source.GetAllItems().Contains(current) ? Position(source, current) : -1;
			return Items.LastOrDefault(item => Position(source, item) < position) ?? Items[^1];
		}
	}
}

/// <summary>
/// Replaces MagicRevamp's eitr cost calculation inside Attack.GetAttackEitr so that the cost comes
/// from the spell ammo that will be fired.
/// </summary>
[SuppressMessage("ReSharper", "RedundantJumpStatement")]
internal static class MagicRevampEitrPatch
{
	internal static readonly PatchGroup<Members> Group = new("MagicRevamp.Eitr",
		requires: MagicRevampInventoryPatch.Group);
	/// <summary>
	/// These two field handles and the helper MethodInfo describe the exact IL sequence that
	/// EditRewrite expects MagicRevamp's transpiler to leave behind.
	/// </summary>
	private static readonly FieldInfo shared = Guard.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared), typeof(ItemDrop.ItemData.SharedData));
	private static readonly FieldInfo attack = Guard.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_attack), typeof(Attack));
	private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(typeof(MagicRevampEitrPatch), nameof(Rewrite));
	private static readonly MethodInfo resolve = AccessTools.DeclaredMethod(typeof(MagicRevampEitrPatch), nameof(ResolveCost));

	[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
	internal sealed class Members
	{
		internal required MethodInfo Target { get; init; }
		internal required MethodInfo MagicRevampTranspiler { get; init; }
		internal required MethodInfo MagicRevampHelper { get; init; }
		internal required Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData?> FindAmmo { get; init; }
		internal required Func<Attack, float> MagicRevampCost { get; init; }
	}

	internal static void Prepare(Assembly magic)
	{
		if (Group.Installed) return;
		if (Group.Absent(magic, "MagicRevamp")) return;
		if (Group.OnServer()) return;
		Guard.Build(magic, ExpectedBuilds.MagicRevamp);
		Guard.Build(typeof(Attack).Assembly, ExpectedBuilds.ValheimClient);
		Type type = Guard.Type(magic, "MagicRevamp.Patches.AttackPatch");
		MethodInfo target = Guard.Method(typeof(Attack), "GetAttackEitr", typeof(float), typeof(Character), typeof(ItemDrop.ItemData));
		MethodInfo transpiler = Guard.Method(type, "EitrTranspiler", typeof(IEnumerable<CodeInstruction>), typeof(IEnumerable<CodeInstruction>));
		MethodInfo cost = Guard.Method(type, "GetAttackEitr", typeof(float), typeof(Attack));
		MethodInfo find = Guard.Method(typeof(Attack), "FindAmmo", typeof(ItemDrop.ItemData), typeof(Humanoid), typeof(ItemDrop.ItemData));
		// The rewrite stores into local 0 and passes argument 0 as the Attack instance, so the
		// target must be an instance method with float locals in slots 0 and 1, and the hooks must
		// be static.
		if (!transpiler.IsStatic || !cost.IsStatic || !find.IsStatic || target.IsStatic ||
			!ILMatch.Locals(target, 2, (0, typeof(float)), (1, typeof(float))))
			throw new NotSupportedException("MagicRevamp eitr hook or target signature changed.");
		Group.State = new()
		{
			Target = target,
			MagicRevampTranspiler = transpiler,
			MagicRevampHelper = cost,
			FindAmmo = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData?>>(find),
			MagicRevampCost = AccessTools.MethodDelegate<Func<Attack, float>>(cost)
		};
		Group.Await();
	}

	internal static void Verify()
	{
		// MagicRevamp's transpiler must be the only one of its kind on the target. The new
		// transpiler is ordered after it, so it sees IL that already contains the helper call.
		Group.Confirm("spell eitr cost uses the selected spell.", () =>
		{
			Members m = Group.State;
			Guard.Sole(m.Target, m.MagicRevampTranspiler, "seltetor.MagicRevamp", HarmonyPatchType.Transpiler);
			Group.Transpiler(m.Target, new HarmonyMethod(rewrite) { after = ["seltetor.MagicRevamp"] });
		});
	}

	internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase original)
	{
		return Group.Lost ? instructions : Group.Transpile(original, instructions, "the MagicRevamp eitr rewrite no longer matches", EditRewrite);
	}

	/// <summary>
	/// Matches ldarg.2, ldfld m_shared, ldfld m_attack, call helper, stloc.0, where helper-3 is the
	/// ldarg.2. Inserting ldarg.1 and ldarg.2 just before the call makes the stack read attack,
	/// character, weapon, which matches ResolveCost's parameters. The existing stloc.0 then stores
	/// its result.
	/// </summary>
	private static bool EditRewrite(List<CodeInstruction> code)
	{
		Members m = Group.State;
		int helper = ILMatch.Site(code, i => code[i].opcode == OpCodes.Call && code[i].Calls(m.MagicRevampHelper));
		if (helper < 0 || !ILMatch.Sequence(code, helper - 3, ILMatch.Is(OpCodes.Ldarg_2), ILMatch.Loads(shared), ILMatch.Loads(attack), ILMatch.Calls(m.MagicRevampHelper), ILMatch.IsStore(0))) return false;
		code[helper].operand = resolve;
		code.InsertRange(helper, [new(OpCodes.Ldarg_1), new(OpCodes.Ldarg_2)]);
		return true;
	}

	/// <summary>
	/// When disabled, this returns MagicRevamp's cost unchanged. For a player whose weapon's ammo
	/// type contains "ammo_spells", it uses the eitr of the ammo FindAmmo picks. In every other
	/// case it uses the shared attack's own eitr, bypassing MagicRevamp's helper.
	/// </summary>
	private static float ResolveCost(Attack sharedAttack, Character character, ItemDrop.ItemData weapon)
	{
		Members original = Group.State;
		if (!Group.Enabled) return original.MagicRevampCost(sharedAttack);
		if (character is Player player && weapon.m_shared.m_ammoType.Contains("ammo_spells"))
		{
			ItemDrop.ItemData? ammo = original.FindAmmo(player, weapon);
			if (ammo != null) return ammo.m_shared.m_attack.m_attackEitr;
		}

		return sharedAttack.m_attackEitr;
	}
}

/// <summary>
/// Removes MagicRevamp's crosshair postfix from Hud.UpdateCrosshair so that the vanilla crosshair
/// color feedback stays.
/// </summary>
[SuppressMessage("ReSharper", "RedundantJumpStatement")]
internal static class MagicRevampHudPatch
{
	internal static readonly PatchGroup<Assembly> Group = new("MagicRevamp.Hud", "MagicRevamp hook retained");

	internal static void Prepare(Assembly magic)
	{
		if (Group.Installed) return;
		if (Group.Absent(magic, "MagicRevamp")) return;
		if (Group.OnServer()) return;
		Guard.Build(magic, ExpectedBuilds.MagicRevamp);
		Guard.Build(typeof(Hud).Assembly, ExpectedBuilds.ValheimClient);
		Group.State = magic;
		Group.Await();
	}

	internal static void Verify()
	{
		if (!Group.Pending) return;
		Assembly magic = Group.State;
		// Target and postfix are resolved only inside the callback, and only while the group is
		// still pending.
		Group.Confirm("keeping vanilla crosshair color feedback.", () =>
		{
			MethodInfo target = Guard.Method(typeof(Hud), "UpdateCrosshair", typeof(void), typeof(Player), typeof(float));
			MethodInfo postfix = Guard.Method(Guard.Type(magic, "MagicRevamp.Patches.HudPatch"), "UpdateCrosshair_Postfix", typeof(void), typeof(Hud), typeof(Player));
			Group.Remove(target, postfix, "seltetor.MagicRevamp", HarmonyPatchType.Postfix);
		});
	}
}

/// <summary>
/// Narrows three MagicRevamp postfixes on Inventory (ContainsItem, GetAmmoItem, RemoveItem) so that
/// they act only on the local player's inventory while a spell weapon is held. Removal is handled
/// here, taking the item from the spell book.
/// </summary>
[SuppressMessage("ReSharper", "RedundantJumpStatement")]
internal static class MagicRevampInventoryPatch
{
	internal const string SpellAmmo = "$ammo_spells";
	internal const string ScrollPrefix = "$bmr_scroll_";
	/// <summary>
	/// Unity's object bool check rejects a missing or destroyed player. A book is returned only for
	/// the local player while the group is active.
	/// </summary>
	internal static Inventory? EquippedBook(Player player) => Group.Active(out Members m) && player && player == Player.m_localPlayer ? m.SpellBook(player) : null;

	internal static readonly PatchGroup<Members> Group = new("MagicRevamp.Inventory");
	[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
	internal sealed class Members
	{
		internal required MethodInfo Contains { get; init; }
		internal required MethodInfo Ammo { get; init; }
		internal required MethodInfo Remove { get; init; }
		internal required MethodInfo MagicRevampContains { get; init; }
		internal required MethodInfo MagicRevampAmmo { get; init; }
		internal required MethodInfo MagicRevampRemove { get; init; }
		internal required Func<Player, Inventory?> SpellBook { get; init; }
	}

	internal static void Prepare(Assembly magic, Assembly backpacks)
	{
		if (Group.Installed) return;
		if (Group.Absent(magic, "MagicRevamp") || Group.Absent(backpacks, "Backpacks")) return;
		if (Group.OnServer()) return;
		Guard.Build(magic, ExpectedBuilds.MagicRevamp);
		Guard.Build(backpacks, ExpectedBuilds.Backpacks);
		Guard.Build(typeof(Inventory).Assembly, ExpectedBuilds.ValheimClient);
		Type type = Guard.Type(magic, "MagicRevamp.Patches.InventoryPatch");
		Type cycle = Guard.Type(magic, "MagicRevamp.Functions.CycleSpells");
		Type item = typeof(ItemDrop.ItemData);
		// By-ref bool used to match the postfixes' by-ref result parameters.
		Type flag = typeof(bool).MakeByRefType();
		MethodInfo magicRevampContains = Guard.Method(type, "ContainsItem_Postfix", typeof(void), typeof(Inventory), item, flag);
		MethodInfo magicRevampAmmo = Guard.Method(type, "GetAmmoItem_Postfix", typeof(void), typeof(Inventory), item.MakeByRefType(), typeof(string), typeof(string));
		MethodInfo magicRevampRemove = Guard.Method(type, "RemoveItem_Postfix", typeof(void), typeof(Inventory), item, typeof(int), flag);
		MethodInfo spellBook = Guard.Method(cycle, "SpellBookContainer", typeof(Inventory), typeof(Player));
		Group.State = new()
		{
			Contains = Guard.Method(typeof(Inventory), "ContainsItem", typeof(bool), item),
			Ammo = Guard.Method(typeof(Inventory), "GetAmmoItem", item, typeof(string), typeof(string)),
			Remove = Guard.Method(typeof(Inventory), "RemoveItem", typeof(bool), item, typeof(int)),
			MagicRevampContains = magicRevampContains,
			MagicRevampAmmo = magicRevampAmmo,
			MagicRevampRemove = magicRevampRemove,
			SpellBook = AccessTools.MethodDelegate<Func<Player, Inventory?>>(spellBook)
		};
		Group.Await();
	}

	internal static void Verify()
	{
		Group.Confirm("spellbook queries and removals use the local player's inventory.", () =>
		{
			Members m = Group.State;
			Guard.Sole(m.Contains, m.MagicRevampContains, "seltetor.MagicRevamp", HarmonyPatchType.Postfix);
			Guard.Sole(m.Ammo, m.MagicRevampAmmo, "seltetor.MagicRevamp", HarmonyPatchType.Postfix);
			Guard.Sole(m.Remove, m.MagicRevampRemove, "seltetor.MagicRevamp", HarmonyPatchType.Postfix);
			// These prefixes sit on MagicRevamp's postfix methods themselves, so returning false
			// makes a postfix do nothing for that call.
			Group.Prefix(m.MagicRevampContains, ScopeContains);
			Group.Prefix(m.MagicRevampAmmo, ScopeAmmo);
			Group.Prefix(m.MagicRevampRemove, RemoveFromBook);
			// The Inventory methods already built call MagicRevamp's postfixes directly, so they are
			// rebuilt to call the scoped ones.
			foreach (MethodInfo target in new[] { m.Contains, m.Ammo, m.Remove }) Group.Rebuild(target, "MagicRevamp");
		});
	}

	private static bool PlayerInventory(Inventory inventory, out Player player)
	{
		player = Player.m_localPlayer;
		return player && inventory == player.GetInventory();
	}

	private static bool SpellWeapon(Player player) => player.GetCurrentWeapon()?.m_shared is { } shared && shared.m_ammoType == SpellAmmo;

	private static bool SpellItem(ItemDrop.ItemData? item) => item?.m_shared?.m_ammoType == SpellAmmo;

	/// <summary>
	/// Lets MagicRevamp's ContainsItem postfix run when disabled, or when it is the local player's
	/// inventory, the item is spell ammo and the weapon takes spells.
	/// </summary>
	private static bool ScopeContains(Inventory __0, ItemDrop.ItemData __1) => !Group.Enabled || PlayerInventory(__0, out Player player) && SpellItem(__1) && SpellWeapon(player);

	/// <summary>
	/// __2 is the postfix's first string argument. It must equal the spell ammo name before
	/// MagicRevamp's GetAmmoItem postfix may run.
	/// </summary>
	private static bool ScopeAmmo(Inventory __0, string __2) => !Group.Enabled || __2 == SpellAmmo && PlayerInventory(__0, out Player player) && SpellWeapon(player);

	/// <summary>
	/// While active, this always skips MagicRevamp's removal postfix. It removes from the book only
	/// when the original RemoveItem failed, the amount is positive, and the inventory, item, weapon
	/// and book all qualify. __3 is the postfix's by-ref result, so writing the book's result into
	/// it sets RemoveItem's return value.
	/// </summary>
	private static bool RemoveFromBook(Inventory __0, ItemDrop.ItemData __1, int __2, ref bool __3)
	{
		if (!Group.Active(out Members m)) return true;
		if (!__3 && __2 > 0 && PlayerInventory(__0, out Player player) && SpellItem(__1) && SpellWeapon(player) &&
			m.SpellBook(player) is { } book && book.GetAllItems().Contains(__1))
			__3 = book.RemoveItem(__1, __2);
		return false;
	}
}
