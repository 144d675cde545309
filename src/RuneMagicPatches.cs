/*
 * Three separate patch groups adjust RuneMagic, and each one resolves its targets in Prepare.
 * RuneIcePatch makes the ice start at a tiny fraction of its maximum scale when it wakes.
 * RuneRequirementPatch rewrites the IL of UnlockManager.isUnlockable so the piece's GameObject
 * name is read once before the config loop, not on every pass. RuneSpritePatch sends
 * SpriteFadeInOut.Awake's material read through a hook that attaches a RuneSpriteMaterial, which
 * destroys the instanced material together with the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

internal static class RuneIcePatch
{
	internal static readonly PatchGroup<AccessTools.FieldRef<MonoBehaviour, Vector3>> Group = new("RuneMagic.Ice");
	private const float InitialScale = 0.001f;

	internal static void Prepare(Assembly rune)
	{
		if (Group.Installed) return;
		if (Group.Absent(rune, "RuneMagic")) return;

		Guard.Build(rune, ExpectedBuilds.RuneMagic);
		Guard.Build(typeof(ZNet).Assembly, ExpectedBuilds.ValheimAllRoles);

		var ice = Guard.Type(rune, "ValheimMod.Monobehaviours.IceTimedDestruction");
		var awake = Guard.Method(ice, "Awake", typeof(void));
		var maxScale = AccessTools.FieldRefAccess<MonoBehaviour, Vector3>(
			Guard.Field(ice, "maxScale", typeof(Vector3), isStatic: false));

		Group.State = maxScale;
		Group.Postfix(awake, Initialize);
	}

	internal static void Verify() => Group.Confirm("water-walking ice starts at a non-zero scale.");

	private static void Initialize(MonoBehaviour __instance)
	{
		// For example, a maxScale of (2, 2, 2) gives a starting scale of (0.002, 0.002, 0.002).
		// Nothing is set unless Group.Active supplies the accessor.
		if (Group.Active(out var maxScale)) __instance.transform.localScale = maxScale(__instance) * InitialScale;
	}
}

internal static class RuneRequirementPatch
{
	internal sealed class Members
	{
		internal required MethodInfo GetEnumerator { get; init; }
		internal required MethodInfo PieceNameGetter { get; init; }
		internal required FieldInfo PieceConfigsField { get; init; }
		internal required Type ConfigType { get; init; }
	}

	internal static readonly PatchGroup<Members> Group = new("RuneMagic.RequirementLookup");
	/// <summary>
	/// These are indices in the expected prologue: 3 is the brfalse after the null check, and 6 is
	/// the load of the config list that it jumps to.
	/// </summary>
	private const int NullBranch = 3, ListLoad = 6;

	private static readonly MethodInfo gameObjectGetter = Guard.Getter(typeof(Component), nameof(Component.gameObject), typeof(GameObject));
	private static readonly MethodInfo nameGetter = Guard.Getter(typeof(UnityEngine.Object), nameof(UnityEngine.Object.name), typeof(string));
	private static readonly MethodInfo objectEquality = Guard.Method(typeof(UnityEngine.Object), "op_Equality",
		typeof(bool), typeof(UnityEngine.Object), typeof(UnityEngine.Object));
	private static readonly MethodInfo stringEquals = Guard.Method(typeof(string), nameof(string.Equals), typeof(bool), typeof(string));

	internal static void Prepare(Assembly rune)
	{
		if (Group.Installed) return;
		if (Group.Absent(rune, "RuneMagic")) return;
		if (Group.OnServer()) return;

		Guard.Build(rune, ExpectedBuilds.RuneMagic);
		Guard.Build(typeof(Player).Assembly, ExpectedBuilds.ValheimClient);

		var unlockManager = Guard.Type(rune, "ValheimMod.UnlockManager");
		var mod = Guard.Type(rune, "ValheimMod.ValheimMod");
		var config = Guard.Type(rune, "ValheimMod.RunemagicPieceConfig");
		var list = typeof(List<>).MakeGenericType(config);
		var isUnlockable = Guard.Method(unlockManager, "isUnlockable", typeof(bool), typeof(Piece));
		var configs = Guard.Field(mod, "runemagicPieceConfigs", list, isStatic: true);

		// The rewrite loads argument 0 as the Piece, and that holds only for a static method.
		if (!isUnlockable.IsStatic) throw new NotSupportedException("RuneMagic's membership signature changed.");

		Group.State = new Members
		{
			GetEnumerator = Guard.Method(list, nameof(List<int>.GetEnumerator), typeof(List<>.Enumerator).MakeGenericType(config)),
			PieceNameGetter = Guard.Getter(config, "pieceName", typeof(string)),
			PieceConfigsField = configs,
			ConfigType = config
		};
		Group.Transpiler(isUnlockable, Rewrite);
	}

	internal static void Verify() => Group.Confirm("caching piece name lookup per RuneMagic check.");

	internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
		=> Group.Transpile(__originalMethod, instructions, "isUnlockable no longer has the audited null check and name lookup loop", code =>
		{
			var members = Group.State;

			// The name comparison site, the exact prologue and the locals (enumerator, config,
			// bool) must all match. If any check fails, the callback returns false without editing
			// the code.
			if (NameReadSite(code, members) is not { } nameSite || !Prologue(code, members) ||
				!ILMatch.Locals(__originalMethod, 3, (0, members.GetEnumerator.ReturnType), (1, members.ConfigType), (2, typeof(bool)))) return false;
			CacheName(code, nameSite, generator.DeclareLocal(typeof(string)));
			return true;
		});

	private static void CacheName(List<CodeInstruction> code, int nameSite, LocalBuilder name)
	{
		// Replaces ldarg.0, get_gameObject and get_name inside the loop with a load of the cached
		// name. This runs before the insert at ListLoad because nameSite lies after it and would
		// otherwise shift by four.
		code.RemoveRange(nameSite - 2, 3);
		code.Insert(nameSite - 2, new CodeInstruction(OpCodes.Ldloc, name));

		var compute = new[]
		{
			new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Callvirt, gameObjectGetter),
			new CodeInstruction(OpCodes.Callvirt, nameGetter), new CodeInstruction(OpCodes.Stloc, name)
		};
		// The brfalse at NullBranch targets ListLoad, so moving its labels makes the non-null path
		// compute the name first. A null piece still returns false before gameObject is read.
		compute[0].MoveLabelsFrom(code[ListLoad]);
		code.InsertRange(ListLoad, compute);
	}

	private static bool Prologue(List<CodeInstruction> code, Members m)
		=> ILMatch.Sequence(code, 0, ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Is(OpCodes.Ldnull),
			ILMatch.Calls(objectEquality), BranchIfFalse, ILMatch.Is(OpCodes.Ldc_I4_0), ILMatch.Is(OpCodes.Ret),
			ILMatch.Loads(m.PieceConfigsField), ILMatch.Calls(m.GetEnumerator), ILMatch.IsStore(0))
		&& ILMatch.BranchesTo(code, NullBranch, ListLoad)
		&& ILMatch.Sequence(code, ListLoad, ILMatch.NoBlocks);

	private static int? NameReadSite(List<CodeInstruction> code, Members m)
	{
		// Site is the first call to the name getter. The pattern starting four instructions
		// earlier is the pieceName of local 1, the piece's GameObject name, and then
		// string.Equals. The three instructions CacheName removes must be plain.
		var site = ILMatch.Site(code, i => code[i].Calls(nameGetter));
		return ILMatch.Sequence(code, site - 4, ILMatch.IsLoad(1), ILMatch.Calls(m.PieceNameGetter),
			ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Calls(gameObjectGetter), ILMatch.Calls(nameGetter),
			ILMatch.Calls(stringEquals)) &&
			code.Skip(site - 2).Take(3).All(ILMatch.Plain) ? site : null;
	}

	private static bool BranchIfFalse(CodeInstruction instruction) =>
		instruction.opcode == OpCodes.Brfalse || instruction.opcode == OpCodes.Brfalse_S;
}

internal static class RuneSpritePatch
{
	internal static readonly PatchGroup<FieldInfo> Group = new("RuneMagic.SpriteMaterials");
	private static readonly MethodInfo getMaterial = Guard.Getter(typeof(Renderer), nameof(Renderer.material), typeof(Material));
	private static readonly MethodInfo hook = AccessTools.DeclaredMethod(typeof(RuneSpritePatch), nameof(Instance));

	internal static void Prepare(Assembly rune)
	{
		if (Group.Installed) return;
		if (Group.Absent(rune, "RuneMagic")) return;

		Guard.Build(rune, ExpectedBuilds.RuneMagic);
		Guard.Build(typeof(ZNet).Assembly, ExpectedBuilds.ValheimAllRoles);

		var fade = Guard.Type(rune, "ValheimMod.Monobehaviours.SpriteFadeInOut");
		var awake = Guard.Method(fade, "Awake", typeof(void));
		var sprite = Guard.Field(fade, "sprite", typeof(SpriteRenderer), isStatic: false);

		Group.State = sprite;
		Group.Transpiler(awake, Rewrite);
	}

	internal static void Verify() => Group.Confirm("destroying leaked rune sprite material instances.");

	internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase original)
		=> Group.Transpile(original, instructions, "SpriteFadeInOut.Awake does not read sprite.material exactly once", Edit);

	private static bool Edit(List<CodeInstruction> code)
	{
		var sprite = Group.State;

		// Expects ldarg.0, ldfld sprite and then the material getter. The call becomes a static
		// call to Instance, and an ldarg.0 is inserted before it, so Instance receives the
		// renderer and the owning component.
		var site = ILMatch.Site(code, i => code[i].Calls(getMaterial));
		if (site < 0 ||
			!ILMatch.Sequence(code, site - 2, ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(sprite),
				ILMatch.Calls(getMaterial))) return false;
		code[site].opcode = OpCodes.Call;
		code[site].operand = hook;
		code.Insert(site, new CodeInstruction(OpCodes.Ldarg_0));
		return true;
	}

	private static Material Instance(Renderer renderer, MonoBehaviour owner)
	{
		// Reading Renderer.material can instantiate a copy of the shared material. When the result
		// differs from the shared one, a new RuneSpriteMaterial on the owner keeps it so it is
		// destroyed with the object. The value returned is the one the original read produced.
		var shared = renderer.sharedMaterial;
		var instance = renderer.material;

		if (instance != null && instance != shared) owner.gameObject.AddComponent<RuneSpriteMaterial>().Own(instance);
		return instance;
	}
}

/// <summary>
/// Holds one material instance and destroys it when its GameObject is destroyed. Unity's overloaded
/// bool check skips a material that is already destroyed.
/// </summary>
internal sealed class RuneSpriteMaterial : MonoBehaviour
{
	private Material material;

	internal void Own(Material instance) => material = instance;
	private void OnDestroy() { if (material) Destroy(material); material = null; }
}
