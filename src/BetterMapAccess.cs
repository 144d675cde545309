/*
 * Resolves BetterMap's pin-category types, lookup methods and two plugin settings by name once, in
 * the constructor, and binds them to delegates and field refs so later calls skip reflection
 * lookups. Prepare is the entry point: it returns null when BetterMap is absent or when a
 * client-only group runs on a server, checks both builds, then constructs. Categories travel as
 * plain ints. CategoryFor maps a pin type to a category and AllocatedTypeFor maps back, with the
 * boss-altar and portal categories handled apart. Static field refs reach Minimap's pin list,
 * visibility flags and redraw flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

/// <summary>
/// The part of BetterMap this plugin uses: its pin categories, their icons and pin types, and its
/// auto-pin settings.
/// </summary>
sealed class BetterMapAccess
{
  readonly Assembly assembly;
  internal readonly Type Category;
  internal readonly Type Rule;
  readonly CategoryOfCall categoryOf;
  readonly Func<int, Minimap.PinType> typeOf;
  readonly Func<int, bool> hasType;
  readonly Func<int, Sprite> iconFor;
  readonly Func<Minimap.PinType> portalType;
  readonly AccessTools.FieldRef<ConfigEntry<bool>> autoPinPortals;
  readonly AccessTools.FieldRef<ConfigEntry<float>> autoPinMergeDistance;

  /// <summary>
  /// AllocatedTypeFor skips the hasType check for both of these categories; PortalCategory also
  /// skips typeOf and takes its type from PortalPins.PinType.
  /// </summary>
  internal const int BossAltarCategory = 9;
  internal const int PortalCategory = 10;

  internal BetterMapAccess(Assembly assembly)
  {
    this.assembly = assembly;
    Category = Type("Pins.PinCategory");
    // The '+' names the nested type Rule inside PinRules.
    Rule = Type("Pins.PinRules+Rule");
    // Read outside the BetterMap.Scripts namespace that Type() prefixes.
    Type plugin = Guard.Type(assembly, "BetterMap.Plugin");
    categoryOf = ModAccess.Call<CategoryOfCall>(
      Method("Pins.PinLegend", "CategoryOf", typeof(bool), typeof(Minimap.PinType), Category.MakeByRefType()));
    typeOf = ModAccess.Call<Func<int, Minimap.PinType>>(Method("Pins.PinLegend", "TypeOf", typeof(Minimap.PinType), Category));
    hasType = ModAccess.Call<Func<int, bool>>(Method("Pins.PinLegend", "HasType", typeof(bool), Category));
    iconFor = ModAccess.Call<Func<int, Sprite>>(Method("Icons", "For", typeof(Sprite), Category));
    portalType = AccessTools.MethodDelegate<Func<Minimap.PinType>>(
      Guard.Getter(Type("Pins.PortalPins"), "PinType", typeof(Minimap.PinType)));
    // Field refs fetch the current ConfigEntry on each read, so AutoPinPortals and
    // AutoPinMergeDistance return live values.
    autoPinPortals = Setting<bool>(plugin, "autoPinPortals");
    autoPinMergeDistance = Setting<float>(plugin, "autoPinMergeDistance");
  }

  /// <summary>
  /// Checks BetterMap is loaded and is the build this plugin was made for; null when it is not
  /// loaded, or when <paramref name="clientOnly"/> and this is a server.
  /// </summary>
  internal static BetterMapAccess Prepare(Assembly assembly, PatchGroup group, bool clientOnly)
  {
    // && binds tighter than ||, so this returns null when BetterMap is absent, or when clientOnly
    // is set and this is a server.
    if (group.Absent(assembly, "BetterMap") || clientOnly && group.OnServer())
    {
      return null;
    }
    // The build checks come before any member lookup in the constructor.
    Guard.Build(assembly, ExpectedBuilds.BetterMap);
    Guard.Build(typeof(Minimap).Assembly, ExpectedBuilds.ValheimAllRoles);
    return new BetterMapAccess(assembly);
  }

  /// <summary>
  /// Fails <paramref name="group"/> unless BetterMap's <paramref name="hook"/> is patched onto
  /// <paramref name="target"/> exactly once.
  /// </summary>
  internal static void Require(PatchGroup group, MethodBase target, MethodInfo hook, HarmonyPatchType kind)
  {
    // Counts patches of this kind on target that are owned by BetterMap's Harmony id and use hook;
    // zero and two or more both fail the group.
    if (Guard.Of(Harmony.GetPatchInfo(target), kind)
      .Count(patch => patch.owner == "xtav1m.BetterMap" && patch.PatchMethod == hook) != 1)
    {
      group.Fail("BetterMap's " + Guard.Name(hook) + " is not registered once on " + Guard.Name(target));
    }
  }

  /// <summary>
  /// Names are relative, so "Icons" resolves BetterMap.Scripts.Icons.
  /// </summary>
  internal Type Type(string name) => Guard.Type(assembly, "BetterMap.Scripts." + name);

  internal MethodInfo Method(string type, string name, Type returns, params Type[] arguments)
    => Guard.Method(Type(type), name, returns, arguments);

  internal FieldInfo Field(string type, string name, Type expected)
    => Guard.Field(Type(type), name, expected, true);

  /// <summary>
  /// Unlike Field, this checks no field type, only that the field exists and is static.
  /// </summary>
  internal FieldInfo StaticField(string type, string name)
  {
    Type declaring = Type(type);
    FieldInfo field = AccessTools.Field(declaring, name);
    if (field == null)
    {
      throw new MissingFieldException(declaring.FullName, name);
    }
    if (!field.IsStatic)
    {
      throw new NotSupportedException(declaring.FullName + "." + name + " field signature changed.");
    }
    return field;
  }

  static AccessTools.FieldRef<ConfigEntry<T>> Setting<T>(Type pluginType, string name)
    => AccessTools.StaticFieldRefAccess<ConfigEntry<T>>(Guard.Field(pluginType, name, typeof(ConfigEntry<T>), true));

  internal bool AutoPinPortals => autoPinPortals().Value;

  internal float AutoPinMergeDistance => autoPinMergeDistance().Value;

  /// <summary>
  /// BetterMap's category for a pin type, or -1 when it has none.
  /// </summary>
  internal int CategoryFor(Minimap.PinType type)
  {
    // The out value is used only when CategoryOf returns true; -1 lies outside
    // SerializableCategory's range.
    if (!categoryOf(type, out int category))
    {
      return -1;
    }
    return category;
  }

  Minimap.PinType TypeFor(int category)
  {
    if (category != PortalCategory)
    {
      return typeOf(category);
    }
    return PortalType;
  }

  /// <summary>
  /// The pin type BetterMap gave a category, or null when it allocated none.
  /// </summary>
  internal Minimap.PinType? AllocatedTypeFor(int category)
  {
    // AllocatedTypeFor(10) gives PortalType, AllocatedTypeFor(9) gives typeOf(9) without asking
    // hasType, and any other category gives null unless hasType is true.
    if (category is BossAltarCategory or PortalCategory)
    {
      return TypeFor(category);
    }
    if (!hasType(category))
    {
      return null;
    }
    return TypeFor(category);
  }

  internal Minimap.PinType PortalType => portalType();

  internal Sprite IconFor(int category) => iconFor(category);

  /// <summary>
  /// Accepts 0 through 10 inclusive, so the -1 from CategoryFor fails.
  /// </summary>
  internal static bool SerializableCategory(int category) => category >= 0 && category <= PortalCategory;

  internal static List<Minimap.PinData> Pins(Minimap map) => pins(map);

  internal static bool[] Visible(Minimap map) => visible(map);

  /// <summary>
  /// Sets Minimap's m_pinUpdateRequired flag through the ref.
  /// </summary>
  internal static void Redraw(Minimap map) => redraw(map) = true;

  /// <summary>
  /// Bound once, by field name, and shared by all instances.
  /// </summary>
  static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> pins =
    AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
  static readonly AccessTools.FieldRef<Minimap, bool[]> visible =
    AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");
  static readonly AccessTools.FieldRef<Minimap, bool> redraw =
    AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

  delegate bool CategoryOfCall(Minimap.PinType type, out int category);
}
