/*
 * Swaps ReforgedPotential's prefix on InventoryGui.DoCrafting for a wrapper that calls the same
 * prefix only while no earlier prefix has cancelled the original. Prepare checks builds, resolves
 * both methods, stores them as group state and then awaits. Verify removes the mod's own prefix
 * and adds the wrapper with last priority, so the wrapper sees the final __runOriginal value.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace CrossModCompat;

internal static class CraftWaitPatch
{
	internal sealed class Members
	{
		internal required MethodInfo Target { get; init; }
		internal required MethodInfo ReforgedCraft { get; init; }
		internal required Func<InventoryGui, Player, bool> Craft { get; init; }
	}

	internal static readonly PatchGroup<Members> Group = new("Crafting.ReforgedPotential");

	internal static void Prepare(Assembly reforged)
	{
		if (Group.Installed) return;
		if (Group.Absent(reforged, "ReforgedPotential")) return;
		if (Group.OnServer()) return;

		Guard.Build(reforged, ExpectedBuilds.ReforgedPotential);
		Guard.Build(typeof(InventoryGui).Assembly, ExpectedBuilds.ValheimClient);

		var inventoryGuiPatch = Guard.Type(reforged, "ReforgedPotential.ReforgedPotential+InventoryGuiPatch");
		var doCrafting = Guard.Method(typeof(InventoryGui), "DoCrafting", typeof(void), typeof(Player));
		var reforgedCraft = Guard.Method(inventoryGuiPatch, "DoCraftingPrefix", typeof(bool), typeof(InventoryGui), typeof(Player));

		Group.State = new Members
		{
			Target = doCrafting,
			ReforgedCraft = reforgedCraft,
			Craft = AccessTools.MethodDelegate<Func<InventoryGui, Player, bool>>(reforgedCraft)
		};
		Group.Await();
	}

	internal static void Verify() => Group.Confirm("Forge of Potential upgrades wait for a deferred craft.", () =>
	{
		var members = Group.State;
		Group.Remove(members.Target, members.ReforgedCraft, "selvito.ReforgedPotential", HarmonyPatchType.Prefix);
		Group.Prefix(members.Target, Craft, Priority.Last);
	});

	/// <summary>
	/// Returns false, which skips DoCrafting, when an earlier prefix already cancelled it or when
	/// ReforgedPotential's prefix returns false. __0 is the crafting Player.
	/// </summary>
	private static bool Craft(InventoryGui __instance, Player __0, bool __runOriginal)
		=> __runOriginal && Group.State.Craft(__instance, __0);
}
