/*
 * Each time PlantEverything rebuilds its pieces, strips placement dust effects from them again, as
 * long as at least one dust-removal mod is loaded. Prepare resolves a getter that takes a piece
 * record to its Piece and a reference to the static list of records. It stores both as group state
 * and adds StripDust as a postfix to InitPieces with last priority. StripDust then rewrites each
 * piece's place effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CrossModCompat;

internal static class PlacementDustPatch
{
	internal sealed class Members
	{
		internal required AccessTools.FieldRef<IEnumerable> Pieces { get; init; }
		internal required Func<object, Piece> Piece { get; init; }
	}

	internal static readonly PatchGroup<Members> Group = new("PlantEverything.Dust");

	internal static void Prepare(Assembly assembly, Assembly cultivatorDust, Assembly buildDust)
	{
		if (Group.Installed) return;
		if (Group.Absent(assembly, "PlantEverything")) return;

		if (cultivatorDust is null && buildDust is null)
		{
			Group.Inactive("no placement dust mod installed");
			return;
		}
		if (Group.OnServer()) return;

		Guard.Build(assembly, ExpectedBuilds.PlantEverything);
		if (cultivatorDust is not null) Guard.Build(cultivatorDust, ExpectedBuilds.NoCultivatorDust);
		if (buildDust is not null) Guard.Build(buildDust, ExpectedBuilds.NoBuildDust);
		Guard.Build(typeof(Piece).Assembly, ExpectedBuilds.ValheimClient);

		var pieceDb = Guard.Type(assembly, "Advize_PlantEverything.PieceDB");
		var piece = ModAccess.Call<Func<object, Piece>>(Guard.Getter(pieceDb, "Piece", typeof(Piece)));
		var members = Guard.Type(assembly, "Advize_PlantEverything.StaticMembers");
		// The list is a List of PieceDB, a type unknown at compile time, so it is read as a plain
		// IEnumerable, and each record goes through the Piece getter.
		var pieceRefs = AccessTools.StaticFieldRefAccess<IEnumerable>(
			Guard.Field(members, "pieceRefs", typeof(List<>).MakeGenericType(pieceDb), isStatic: true));
		var initPieces = Guard.Method(Guard.Type(assembly, "Advize_PlantEverything.PluginInitUtils"), "InitPieces", typeof(void));

		Group.State = new Members { Pieces = pieceRefs, Piece = piece };
		Group.Postfix(initPieces, StripDust, Priority.Last);
	}

	internal static void Verify() => Group.Confirm("placement dust stays removed when PlantEverything reinitializes its pieces.");

	private static void StripDust()
	{
		var members = Group.State;
		try
		{
			foreach (var record in members.Pieces())
			{
				var piece = members.Piece(record);
				// Keeps only effects whose prefab name lacks "vfx". For example, a sound prefab
				// and a vfx prefab become just the sound prefab.
				piece.m_placeEffect.m_effectPrefabs = piece.m_placeEffect.m_effectPrefabs
					.Where(effect => !effect.m_prefab.name.Contains("vfx")).ToArray();
			}
		}
		catch (Exception error)
		{
			// Any failure, such as a null piece or prefab, is logged here instead of escaping from
			// the InitPieces postfix.
			CompatibilityInstaller.Error($"PlantEverything.Dust: could not remove placement dust after piece initialization. {error}");
		}
	}
}
