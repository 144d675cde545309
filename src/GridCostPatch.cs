/*
 * Scales the second and later ingredient amounts of a multi-ingredient piece while PlantEasily's
 * ghost grid updates, then restores them. A prefix on GhostGrid.Update resets the static state,
 * and each UpdateGhost call feeds Scale. A finalizer on Update puts the saved amounts back, and it
 * also runs when Update throws. The state is static, so it covers one Update call at a time.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CrossModCompat;

internal static class GridCostPatch
{
	internal static readonly PatchGroup Group = new("PlantEasily.GridCost");
	private static Piece.Requirement[] resources;
	private static int[] amounts = Array.Empty<int>();
	private static bool updating;

	internal static void Prepare(Assembly assembly)
	{
		if (Group.Installed) return;
		if (Group.Absent(assembly, "PlantEasily")) return;
		if (Group.OnServer()) return;

		Guard.Build(assembly, ExpectedBuilds.PlantEasily);
		Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimClient);

		var ghostGrid = Guard.Type(assembly, "Advize_PlantEasily.GhostGrid");
		var update = Guard.Method(ghostGrid, "Update", typeof(void), new[] { typeof(Player) });
		var updateGhost = Guard.Method(ghostGrid, "UpdateGhost",
									   typeof(void), new[] { typeof(Player), typeof(Piece), typeof(int), typeof(int), typeof(int) });
		// The result is discarded, so this lookup only checks that UpdatePieceCost still has this
		// signature.
		_ = Guard.Method(ghostGrid, "UpdatePieceCost", typeof(void), new[] { typeof(Piece), typeof(int), typeof(int) });

		Group.Prefix(update, Begin);
		Group.Finalizer(update, End);
		Group.Prefix(updateGhost, Scale);
	}

	internal static void Verify() => Group.Confirm("grid placement checks every ingredient of a multi-ingredient recipe.");

	private static void Begin() { resources = null; updating = true; }

	private static void Scale(Piece __1, int __4)
	{
		if (!updating) return;
		var current = __1 ? __1.m_resources : null;

		if (resources is null)
		{
			// The first ghost of an update must have __4 equal to 0 and at least two non-null
			// requirements. Otherwise scaling stays off until the next Begin.
			if (__4 != 0 || current is null || current.Length < 2 ||
				Array.Exists(current, r => r is null)) { updating = false; return; }

			resources = current;
			amounts = current.Select(r => r.m_amount).ToArray();
			return;
		}
		if (current != resources) return;
		// Index 0 keeps its amount. For example, saved amounts [1, 2] with __4 = 3 set the second
		// requirement to 2 × 4 = 8.
		for (var i = 1; i < resources.Length; i++) resources[i].m_amount = amounts[i] * (__4 + 1);
	}

	private static void End()
	{
		if (resources is not null)
			for (var i = 0; i < resources.Length; i++) resources[i].m_amount = amounts[i];
		resources = null;
		updating = false;
	}
}
