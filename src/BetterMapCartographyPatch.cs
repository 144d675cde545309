using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

/// <summary>
/// BetterMap, when the Cartography Skill mod is installed: while that mod's skill is enabled, its
/// explore radius is used and BetterMap's own explore prefix is skipped.
/// </summary>
static class BetterMapCartographyPatch
{
  /// <summary>
  /// Last explore inputs seen, so the skill's recalculation is told to run rather than assuming
  /// the other mod does.
  /// </summary>
  static float seenFactor;
  static float seenBase;
  static float seenStep;
  static float seenRadius;

  internal static readonly PatchGroup<Members> Group = new("Map.Cartography");

  internal sealed class Members
  {
    internal required MethodInfo BetterMapExplore { get; init; }
    internal required Func<object, bool> SkillEnabled { get; init; }
    internal required Func<object, float> BaseRadius { get; init; }
    internal required Func<object, float> RadiusStep { get; init; }
    internal required Action Calculate { get; init; }
    internal required AccessTools.FieldRef<object> Config { get; init; }
  }

  /// <summary>
  /// Prepares against BetterMap and Cartography together, when both are loaded.
  /// </summary>
  internal static void Prepare(Assembly betterMap, Assembly cartography)
  {
    // The Installed check keeps a second call from preparing and patching again.
    if (Group.Installed || Group.Absent(cartography, "CartographySkill"))
    {
      return;
    }
    if (BetterMapAccess.Prepare(betterMap, Group, clientOnly: true) is not BetterMapAccess better)
    {
      return;
    }
    // This is only reached once BetterMap is prepared, so this check never runs on a server.
    Guard.Build(cartography, ExpectedBuilds.Cartography);
    Type type = Guard.Type(cartography, "Advize_CartographySkill.CartographySkill");
    Type config = Guard.Type(cartography, "Advize_CartographySkill.ModConfig");

    // Unset, so the first frame sizes the survey
    seenRadius = float.NaN;

    Members members = new()
    {
      BetterMapExplore = better.Method("Map.MapPatches", "Minimap_UpdateExplore_Prefix", typeof(void), typeof(Minimap)),
      SkillEnabled = ModAccess.Call<Func<object, bool>>(Guard.Getter(config, "EnableSkill", typeof(bool))),
      BaseRadius = ModAccess.Call<Func<object, float>>(Guard.Getter(config, "BaseExploreRadius", typeof(float))),
      RadiusStep = ModAccess.Call<Func<object, float>>(Guard.Getter(config, "ExploreRadiusIncrease", typeof(float))),
      Calculate = AccessTools.MethodDelegate<Action>(Guard.Method(type, "UpdateExploreRadius", typeof(void))),
      Config = AccessTools.StaticFieldRefAccess<object>(Guard.Field(type, "config", config, true)),
    };
    Group.State = members;

    // The prefix goes onto BetterMap's prefix itself, at normal priority. Returning false skips that
    // prefix alone, not UpdateExplore.
    Group.Prefix(members.BetterMapExplore, Explore);
  }

  internal static void Verify()
  {
    Group.Confirm("BetterMap uses CartographySkill's explore radius.", () =>
    {
      // BetterMap's prefix must sit once on UpdateExplore before the rebuild, or the group fails.
      MethodInfo update = Guard.Method(typeof(Minimap), "UpdateExplore", typeof(void), typeof(float), typeof(Player));
      BetterMapAccess.Require(Group, update, Group.State.BetterMapExplore, HarmonyPatchType.Prefix);
      Group.Rebuild(update, "BetterMap");
    });
  }
  /// <summary>
  /// Runs ahead of BetterMap's <i>Minimap.UpdateExplore</i> prefix. While the skill is enabled it
  /// keeps the skill's explore radius current and skips BetterMap's prefix; otherwise BetterMap's
  /// prefix runs as before.
  /// </summary>
  static bool Explore()
  {
    Player player = Player.m_localPlayer;
    Minimap map = Minimap.instance;
    // Any missing piece lets BetterMap's prefix run unchanged.
    if (!Group.Active(out Members members) ||
      player == null || map == null)
    {
      return true;
    }
    object config = members.Config();
    if (config == null)
    {
      return true;
    }
    if (!members.SkillEnabled(config))
    {
      return true;
    }
    float factor = player.GetSkillFactor((Skills.SkillType)1337);
    float radius = members.BaseRadius(config);
    float step = members.RadiusStep(config);
    // The recalculation is told to run whenever its inputs differ from the last it saw, or the
    // radius was changed elsewhere, rather than on every frame.
    if (factor != seenFactor || radius != seenBase || step != seenStep || map.m_exploreRadius != seenRadius)
    {
      members.Calculate();
      seenFactor = factor;
      seenBase = radius;
      seenStep = step;
      // The radius is stored after Calculate, so the value it just wrote is not taken as an
      // outside change next frame.
      seenRadius = map.m_exploreRadius;
    }
    // While the skill is enabled, BetterMap's prefix is skipped every frame, even when nothing was
    // recalculated.
    return false;
  }
}
