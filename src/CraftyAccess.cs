/*
 * Wraps Azu's Crafty Boxes through reflection. Resolve looks up its two settings fields and its
 * container, query and permission members, and packs them as delegates into a CraftyAccess.
 * Containers runs the query with the current pull range and wraps each result in a
 * CraftyContainer, which forwards inventory, prefab, count and save calls to that adapter. The
 * settings fields and their ConfigEntry objects live in static fields that every instance shares,
 * and the entries are cached lazily. ResolveSettings, called directly or through Resolve, must run
 * first; until then Range gives its default and LeavingOne gives false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace CrossModCompat;

/// <summary>
/// The part of Azu's Crafty Boxes this plugin uses: its settings, and the containers it pulls
/// ingredients from.
/// </summary>
sealed class CraftyAccess
{
  const string Plugin = "AzuCraftyBoxes.AzuCraftyBoxesPlugin";

  /// <summary>
  /// Set only by ResolveSettings; null when the plugin type or a matching static field is missing.
  /// </summary>
  static FieldInfo range;
  static FieldInfo leaveOne;
  /// <summary>
  /// Filled on first read; if Read yields null, the field stays null and the read is retried on the
  /// next access.
  /// </summary>
  static ConfigEntry<float> rangeEntry;
  static ConfigEntryBase leaveOneEntry;

  internal required Type Functions { get; init; }
  internal required Type Boxes { get; init; }
  internal required Type Container { get; init; }
  internal required MethodInfo QueryGet { get; init; }
  /// <summary>
  /// Bound to QueryFrame's generic Get closed over Player.
  /// </summary>
  internal required Func<Player, float, IEnumerable> Query { get; init; }
  internal required Func<bool> ShouldPrevent { get; init; }
  internal required Func<string, string, string, bool> CanPull { get; init; }
  internal required Func<object, Inventory> ContainerInventory { get; init; }
  internal required Func<object, string> ContainerPrefab { get; init; }
  internal required Func<object, string, int> ContainerCount { get; init; }
  internal required Action<object> ContainerSave { get; init; }
  internal required Type VanillaContainer { get; init; }
  internal required AccessTools.FieldRef<object, Container> VanillaChest { get; init; }

  /// <summary>
  /// The containers in range of <paramref name="player"/>, as Crafty Boxes finds them.
  /// </summary>
  internal IEnumerable<CraftyContainer> Containers(Player player)
  {
    // A null result becomes an empty sequence. Select is lazy, so each adapter is wrapped only as
    // the caller enumerates.
    IEnumerable adapters = Query(player, Range);
    if (adapters == null)
    {
      return Array.Empty<CraftyContainer>();
    }
    return adapters.Cast<object>().Select(adapter => new CraftyContainer(this, adapter));
  }

  /// <summary>
  /// The configured pull range, or 60 when the setting cannot be read.
  /// </summary>
  internal static float Range
  {
    get
    {
      ConfigEntry<float> entry = rangeEntry ??= Read<ConfigEntry<float>>(range);
      if (entry == null)
      {
        // Fallback when the field was not resolved or holds no ConfigEntry<float>.
        return 60f;
      }
      return entry.Value;
    }
  }

  internal static bool LeavingOne
  {
    get
    {
      ConfigEntryBase entry = leaveOneEntry ??= Read<ConfigEntryBase>(leaveOne);
      // The boxed enum converts to its underlying int; any nonzero value counts as on, and a
      // missing entry counts as off.
      return entry != null && Convert.ToInt32(entry.BoxedValue) != 0;
    }
  }

  internal static int Pullable(int count) => IngredientSelector.Available(count, LeavingOne);

  /// <summary>
  /// A null field gives null, and so does a value that is not a T, through the as cast.
  /// </summary>
  static T Read<T>(FieldInfo field) where T : class => field?.GetValue(null) as T;

  internal static void ResolveSettings(Assembly crafty)
  {
    // A null assembly or a missing plugin type leaves plugin null, so both settings resolve to
    // null.
    Type plugin = crafty?.GetType(Plugin, false);
    range = Setting(plugin, "mRange", type => type == typeof(ConfigEntry<float>));
    leaveOne = Setting(plugin, "leaveOne", IsToggle);
    // Clears the cached entries so the next read comes from the newly resolved fields.
    rangeEntry = null;
    leaveOneEntry = null;
  }

  /// <summary>
  /// A config entry of an int-backed enum, which Crafty Boxes uses for its on/off settings.
  /// </summary>
  static bool IsToggle(Type type)
  {
    // For example, a ConfigEntry of an int-backed enum passes, while ConfigEntry<bool> or
    // ConfigEntry<int> fails.
    if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(ConfigEntry<>))
    {
      return false;
    }
    Type value = type.GetGenericArguments()[0];
    return value != null && value.IsEnum && Enum.GetUnderlyingType(value) == typeof(int);
  }

  static FieldInfo Setting(Type plugin, string name, Func<Type, bool> expected)
  {
    // DeclaredField looks only at fields declared on the plugin type itself, not on base types.
    FieldInfo field = plugin == null ? null : AccessTools.DeclaredField(plugin, name);
    if (field == null || !field.IsStatic || !expected(field.FieldType))
    {
      return null;
    }
    return field;
  }

  internal static CraftyAccess Resolve(Assembly crafty)
  {
    ResolveSettings(crafty);
    // Unlike ResolveSettings, Resolve fails when either setting is missing; when both are, the
    // exception names mRange.
    if (range == null || leaveOne == null)
    {
      throw new MissingFieldException(Plugin, range == null ? "mRange" : "leaveOne");
    }

    Type functions = Guard.Type(crafty, "AzuCraftyBoxes.Util.Functions.MiscFunctions");
    Type boxes = Guard.Type(crafty, "AzuCraftyBoxes.Util.Functions.Boxes");
    Type container = Guard.Type(crafty, "AzuCraftyBoxes.IContainers.IContainer");
    Type vanilla = Guard.Type(crafty, "AzuCraftyBoxes.IContainers.VanillaContainer");

    // Needs one private instance field of type Container: none throws MissingFieldException, and
    // more than one makes SingleOrDefault throw.
    FieldInfo chest = vanilla.GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
      .SingleOrDefault(field => field.FieldType == typeof(Container))
      ?? throw new MissingFieldException(vanilla.FullName, "Container");

    // Exactly one generic Get must exist; closing it over Player lets MethodDelegate bind it to
    // Func<Player, float, IEnumerable>.
    MethodInfo query = Guard.Type(crafty, "AzuCraftyBoxes.Util.Functions.Boxes+QueryFrame")
      .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
      .Single(m => m.Name == "Get" && m.IsGenericMethodDefinition)
      .MakeGenericMethod(typeof(Player));

    return new CraftyAccess
    {
      Functions = functions,
      Boxes = boxes,
      Container = container,
      QueryGet = query,
      Query = AccessTools.MethodDelegate<Func<Player, float, IEnumerable>>(query),
      ShouldPrevent = AccessTools.MethodDelegate<Func<bool>>(Guard.Method(functions, "ShouldPrevent", typeof(bool))),
      CanPull = AccessTools.MethodDelegate<Func<string, string, string, bool>>(
        Guard.Method(boxes, "CanItemBePulled", typeof(bool), typeof(string), typeof(string), typeof(string))),
      ContainerInventory = ModAccess.Call<Func<object, Inventory>>(Guard.Method(container, "GetInventory", typeof(Inventory))),
      ContainerPrefab = ModAccess.Call<Func<object, string>>(Guard.Method(container, "GetPrefabName", typeof(string))),
      ContainerCount = ModAccess.Call<Func<object, string, int>>(Guard.Method(container, "ItemCount", typeof(int), typeof(string))),
      ContainerSave = ModAccess.Call<Action<object>>(Guard.Method(container, "Save", typeof(void))),
      VanillaContainer = vanilla,
      VanillaChest = AccessTools.FieldRefAccess<object, Container>(chest),
    };
  }
}

/// <summary>
/// One of Crafty Boxes' container adapters.
/// </summary>
readonly struct CraftyContainer
{
  /// <summary>
  /// A default CraftyContainer has null access, so Present is false, Vanilla, Prefab and Contents
  /// give null, Count gives 0 and Save does nothing.
  /// </summary>
  readonly CraftyAccess access;
  readonly object instance;

  internal CraftyContainer(CraftyAccess access, object adapter)
  {
    this.access = access;
    instance = adapter;
  }

  internal bool Present => access != null;

  /// <summary>
  /// The game's own chest behind the adapter, when it wraps one.
  /// </summary>
  internal Container Vanilla
  {
    get
    {
      // An exact type comparison, so adapters of a type derived from VanillaContainer also return
      // null.
      if (access == null || instance == null || instance.GetType() != access.VanillaContainer)
      {
        return null;
      }
      return access.VanillaChest(instance);
    }
  }

  internal string Prefab => access?.ContainerPrefab(instance);

  internal Inventory Contents => access?.ContainerInventory(instance);

  internal int Count(string name) => access?.ContainerCount(instance, name) ?? 0;

  internal void Save() => access?.ContainerSave(instance);
}
