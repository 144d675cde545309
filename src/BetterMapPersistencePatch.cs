/*
 * Stores each BetterMap pin's category, automatic flag and legacy flag in a trailer appended to
 * the native personal and shared map bytes, and rebuilds those identities when the map loads.
 * During a load, BeginLoad reads the trailer, resolves legacy rows and rewrites the bytes so
 * categories use the current pin types. EndLoad then matches the newly added pins to rows, by
 * order or by position, and stores a PinIdentity for each pin in the session's weak table. Later,
 * Tick and Repair use these identities to fix pin types and icons, record discoveries and resolve
 * legacy pins from the player's custom data. The static counters loading, removing and placing are
 * nested by saving the prior value in Harmony state and restoring it in a finalizer. Prepare must
 * succeed before Verify runs, because Verify reads Group.State.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CrossModCompat;

internal static class BetterMapPersistencePatch
{
    /// <summary>
    /// Holds the delegates that Prepare resolves; every patch method checks Group.Active or
    /// Group.Enabled first and returns early when the group is not usable.
    /// </summary>
    internal static readonly PatchGroup<Members> Group = new PatchGroup<Members>(
        "Map.Persistence");

    /// <summary>
    /// Accessors into the mod's internals, bound through reflection in Prepare so that this code
    /// needs no compile-time reference to the mod.
    /// </summary>
    internal sealed class Members
    {
        internal required BetterMapAccess Api { get; init; }
        internal required AccessTools.FieldRef<object, int> RuleCategory { get; init; }
        internal required Func<object, Vector3, float, bool> RecordHas { get; init; }
        internal required Action<object, Vector3> RecordAdd { get; init; }
        /// <summary>
        /// Re-reads the mod's rule list on every call and wraps each rule, so later changes to that
        /// list are seen.
        /// </summary>
        internal required Func<IEnumerable<PinRule>> Rules { get; init; }
        internal required Action<Minimap, Minimap.PinData> DestroyMarker { get; init; }
        internal required Action<Minimap> RefreshFilters { get; init; }
    }

    /// <summary>
    /// A snapshot of one rule's fields; NameFor still calls back into the mod with the underlying
    /// rule object.
    /// </summary>
    internal sealed class PinRule
    {
        internal required int Category { get; init; }
        internal required string Token { get; init; }
        internal required string[] Prefabs { get; init; }
        internal required bool Location { get; init; }
        internal required Func<GameObject, string> NameFor { get; init; }
    }

    /// <summary>
    /// Per-session state; ResetSession replaces the whole object instead of clearing its fields.
    /// </summary>
    internal sealed class Session
    {
        /// <summary>
        /// Keyed weakly by pin, so an entry disappears with its pin and removed pins need no
        /// explicit cleanup.
        /// </summary>
        internal readonly ConditionalWeakTable<Minimap.PinData, PinIdentity> Identities = new ConditionalWeakTable<Minimap.PinData, PinIdentity>();
        /// <summary>
        /// The Minimap that Names was built for; BuildNames rebuilds Names whenever
        /// Minimap.instance differs from it.
        /// </summary>
        internal Minimap NamesMap;
        /// <summary>
        /// Maps a pin label to every rule category that can produce it; TryLegacy accepts a label
        /// only when its set has exactly one entry.
        /// </summary>
        internal Dictionary<string, HashSet<int>> Names = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// When true, the next Tick walks all pins even if the map, player and records are
        /// unchanged.
        /// </summary>
        internal bool Unsettled;
        /// <summary>
        /// The map, player and records string seen by the last full Tick, used to skip repeated
        /// passes.
        /// </summary>
        internal Minimap SettledMap;
        internal Player SettledPlayer;
        internal string SettledRecords;
    }

    internal sealed class PinIdentity
    {
        /// <summary>
        /// -1 means the category is unknown; such pins are never repaired or recorded.
        /// </summary>
        internal int Category;
        /// <summary>
        /// The pin type as loaded, before any repair; TryLegacy checks it when the category is
        /// resolved later.
        /// </summary>
        internal int OriginalType;
        internal bool Automatic;
        internal bool Legacy;
        /// <summary>
        /// Set for automatic pins with owner 0 whose discovery still has to be recorded once a
        /// player and network exist.
        /// </summary>
        internal bool PendingDiscovery;
        /// <summary>
        /// The map for which Repair last settled this pin; a new Minimap instance makes the pin
        /// eligible for repair again.
        /// </summary>
        internal Minimap ResolvedMap;
        /// <summary>
        /// The records string last used for a legacy retry, so TickPin retries only after the
        /// player's records change.
        /// </summary>
        internal string LegacyRecords;
    }

    /// <summary>
    /// Carries per-call data from the load prefix to the postfix and the finalizer of the same
    /// invocation.
    /// </summary>
    private sealed class LoadState
    {
        /// <summary>
        /// The value of loading before this call; FinishLoad restores it instead of decrementing
        /// the counter.
        /// </summary>
        internal int Depth;
        internal bool Finished;
        internal bool Shared;
        internal BetterMapMapData Data;
        /// <summary>
        /// Pins present before the load, so Classify can isolate the pins the load itself added.
        /// </summary>
        internal HashSet<Minimap.PinData> Existing = new HashSet<Minimap.PinData>();
    }

    private const string PinnedKey = "BetterMap.pinned";
    /// <summary>
    /// Non-zero while SetMapData or AddSharedMapData is running; while non-zero, AfterAdd assigns
    /// no identities and StoreFilter blocks the mod's store.
    /// </summary>
    private static int loading;
    /// <summary>
    /// Non-zero only inside RemovePin(Vector3, float); BeforeRemoval records automatic pins only
    /// inside that call.
    /// </summary>
    private static int removing;
    /// <summary>
    /// The category of the automatic placement in progress, or null; AfterAdd uses it to mark new
    /// pins automatic.
    /// </summary>
    private static int? placing;

    internal static Session Current { get; private set; } = new Session();

    internal static void ResetSession()
    {
        Current = new Session();
        loading = 0;
        removing = 0;
        placing = null;
    }

    /// <summary>
    /// Returns at once if the group is installed or the mod's API cannot be prepared; every
    /// accessor is resolved before any patch is registered.
    /// </summary>
    internal static void Prepare(Assembly assembly)
    {
        if (Group.Installed)
        {
            return;
        }

        BetterMapAccess api = BetterMapAccess.Prepare(assembly, Group, true);
        if (api == null)
        {
            return;
        }

        var ruleCategory = AccessTools.FieldRefAccess<object, int>(Guard.Field(api.Rule, nameof(BetterMapAccess.Category), api.Category, false));
        var recordHas = ModAccess.Call<Func<object, Vector3, float, bool>>(api.Method("Pins.PinRecord", "Has", typeof(bool), api.Category, typeof(Vector3), typeof(float)));
        var recordAdd = ModAccess.Call<Action<object, Vector3>>(api.Method("Pins.PinRecord", "Add", typeof(void), api.Category, typeof(Vector3)));
        // A static field reference to the mod's rule list, read through the non-generic
        // IEnumerable so the list's element type stays unknown here.
        var allRules = AccessTools.StaticFieldRefAccess<IEnumerable>(api.Field("Pins.PinRules", "All", typeof(List<>).MakeGenericType(api.Rule)));
        var rulePrefabs = AccessTools.FieldRefAccess<object, string[]>(Guard.Field(api.Rule, "Prefabs", typeof(string[]), false));
        var ruleToken = AccessTools.FieldRefAccess<object, string>(Guard.Field(api.Rule, "NameToken", typeof(string), false));
        var ruleLocation = AccessTools.FieldRefAccess<object, bool>(Guard.Field(api.Rule, "IsLocation", typeof(bool), false));
        var nameFor = ModAccess.Call<Func<object, GameObject, string>>(api.Method("Pins.PinNames", "For", typeof(string), api.Rule, typeof(GameObject)));
        var destroyMarker = AccessTools.MethodDelegate<Action<Minimap, Minimap.PinData>>(Guard.Method(typeof(Minimap), "DestroyPinMarker", typeof(void), typeof(Minimap.PinData)));
        var refreshFilters = AccessTools.MethodDelegate<Action<Minimap>>(api.Method("Pins.PinFilters", "Refresh", typeof(void), typeof(Minimap)));
        // Rules is a deferred query, so each call re-reads the list and creates fresh PinRule
        // wrappers.
        Group.State = new Members
        {
            Api = api,
            RuleCategory = ruleCategory,
            RecordHas = recordHas,
            RecordAdd = recordAdd,
            Rules = () => allRules().Cast<object>().Select(rule => new PinRule
            {
                Category = ruleCategory(rule),
                Token = ruleToken(rule),
                Prefabs = rulePrefabs(rule),
                Location = ruleLocation(rule),
                NameFor = prefab => nameFor(rule, prefab)
            }),
            DestroyMarker = destroyMarker,
            RefreshFilters = refreshFilters
        };

        // Postfixes on both getters append the identity trailer to the bytes the game is about to
        // save.
        Group.Postfix(Guard.Method(typeof(Minimap), nameof(Minimap.GetMapData), typeof(byte[])), SavePersonal);
        Group.Postfix(Guard.Method(typeof(Minimap), nameof(Minimap.GetSharedMapData), typeof(byte[]), typeof(byte[])), SaveShared);
        var set = Guard.Method(typeof(Minimap), nameof(Minimap.SetMapData), typeof(void), typeof(byte[]));
        var add = Guard.Method(typeof(Minimap), nameof(Minimap.AddSharedMapData), typeof(bool), typeof(byte[]));
        // Priority.First makes the byte rewrite run ahead of other prefixes; the finalizer
        // restores loading even when the original method throws.
        Group.Prefix(set, BeginLoadPersonal, Priority.First);
        Group.Postfix(set, EndLoad);
        Group.Finalizer(set, FinishLoad);
        Group.Prefix(add, BeginLoadShared, Priority.First);
        Group.Postfix(add, EndLoad);
        Group.Finalizer(add, FinishLoad);

        // The AddPin prefix and postfix re-hide pins added to a hidden slot during a load, and tag
        // pins added outside loads.
        var addPin = Guard.Method(typeof(Minimap), nameof(Minimap.AddPin), typeof(Minimap.PinData), typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool), typeof(bool), typeof(long), typeof(Splatform.PlatformUserID));
        Group.Prefix(addPin, BeforeAdd);
        Group.Postfix(addPin, AfterAdd);
        // The positional RemovePin brackets its inner RemovePin(PinData) calls, so only removals
        // made through it are recorded.
        var removePin = Guard.Method(typeof(Minimap), nameof(Minimap.RemovePin), typeof(bool), typeof(Vector3), typeof(float));
        Group.Prefix(removePin, BeginRemoval);
        Group.Finalizer(removePin, EndRemoval);
        Group.Prefix(Guard.Method(typeof(Minimap), nameof(Minimap.RemovePin), typeof(void), typeof(Minimap.PinData)), BeforeRemoval);
        Group.Prefix(api.Method("Pins.PinFilters", "Store", typeof(void), typeof(Minimap)), StoreFilter);
        // The auto-pin prefixes set placing for AfterAdd and can skip placement when a matching
        // automatic pin is already near.
        var autoPin = api.Method("Pins.AutoPins", "Place", typeof(void), api.Rule, typeof(ZNetView), typeof(Vector3));
        var autoPortal = api.Method("Pins.AutoPins", "Portal", typeof(void), typeof(ZDO), typeof(Vector3), typeof(float), typeof(float));
        Group.Prefix(autoPin, BeginPlacePlacement);
        Group.Finalizer(autoPin, EndPlacement);
        Group.Prefix(autoPortal, BeginPortalPlacement);
        Group.Finalizer(autoPortal, EndPlacement);
        // Replaces the mod's own Restore with Tick.
        Group.Prefix(api.Method("Pins.AutoPins", "Restore", typeof(void)), Restore);
    }

    internal static void Verify()
    {
        Group.Confirm(
            "saving BetterMap pin categories by name instead of slot index.",
            delegate ()
            {
                // Asks BetterMapAccess.Require to check that the mod's own SetMapData postfix is
                // patched onto SetMapData.
                BetterMapAccess.Require(
                    Group,
                    Guard.Method(typeof(Minimap), nameof(Minimap.SetMapData), typeof(void), typeof(byte[])),
                    Group.State.Api.Method(
                        "Map.MapPatches",
                        "Minimap_SetMapData_Postfix",
                        typeof(void)),
                    HarmonyPatchType.Postfix);
            }
        );
    }

    private static void SavePersonal(Minimap __instance, ref byte[] __result)
    {
        Save(__instance, false, ref __result);
    }

    private static void SaveShared(Minimap __instance, ref byte[] __result)
    {
        Save(__instance, true, ref __result);
    }

    /// <summary>
    /// Pins with m_save false are skipped, and so are death pins in shared data; identities follow
    /// pin order so a load can match rows by index. result is assigned only after Append succeeds,
    /// so a failure leaves the native bytes unchanged.
    /// </summary>
    private static void Save(Minimap instance, bool shared, ref byte[] result)
    {
        if (!Group.Active(out Members m))
        {
            return;
        }

        try
        {
            List<BetterMapMapData.Identity> identities = new List<BetterMapMapData.Identity>();
            foreach (Minimap.PinData pin in BetterMapAccess.Pins(instance))
            {
                if (!pin.m_save || shared && pin.m_type == Minimap.PinType.Death)
                {
                    continue;
                }

                identities.Add(IdentityOf(m, pin));
            }

            result = BetterMapMapData.Append(result, identities.ToArray());
        }
        catch (Exception exception)
        {
            CompatibilityInstaller.Error("Map.Persistence: category trailer not written; native map data retained. " + exception.Message);
        }
    }

    /// <summary>
    /// A stored identity wins; otherwise the category is derived from the pin's current type and
    /// the pin is treated as non-automatic.
    /// </summary>
    private static BetterMapMapData.Identity IdentityOf(Members m, Minimap.PinData pin)
    {
        if (Current.Identities.TryGetValue(pin, out PinIdentity value))
        {
            return new BetterMapMapData.Identity(value.Category, value.Automatic, value.Legacy);
        }

        return new BetterMapMapData.Identity(m.Api.CategoryFor(pin.m_type), false);
    }

    /// <summary>
    /// __0 is taken by ref so the prefix can hand the original method the translated byte array.
    /// </summary>
    private static void BeginLoadPersonal(Minimap __instance, ref byte[] __0, out LoadState __state)
    {
        BeginLoad(__instance, false, ref __0, out __state);
    }

    private static void BeginLoadShared(Minimap __instance, ref byte[] __0, out LoadState __state)
    {
        BeginLoad(__instance, true, ref __0, out __state);
    }

    /// <summary>
    /// Snapshots the existing pins, raises loading, reads the data and resolves legacy rows, then
    /// swaps in bytes translated to the current type allocation.
    /// </summary>
    private static void BeginLoad(Minimap instance, bool shared, ref byte[] bytes, out LoadState state)
    {
        // A null state makes EndLoad and FinishLoad do nothing, which is what happens when the
        // group is inactive.
        state = null;
        if (!Group.Active(out Members m))
        {
            return;
        }

        LoadState current = new LoadState
        {
            Depth = loading,
            Shared = shared,
            Existing = new HashSet<Minimap.PinData>()
        };
        foreach (Minimap.PinData pin in BetterMapAccess.Pins(instance))
        {
            current.Existing.Add(pin);
        }

        // state is assigned and loading raised before the try, so FinishLoad restores the counter
        // even when reading fails; after a failure Data stays null and the bytes are left
        // unchanged.
        state = current;
        loading++;
        try
        {
            BetterMapMapData data = Read(bytes, state.Shared);
            foreach (BetterMapMapData.Row row in data.Rows)
            {
                // Only rows marked legacy, or rows of a legacy type in data that has no metadata,
                // go through legacy resolution.
                if (!row.Identity.Legacy && (data.HasMetadata || !LegacyType(row.Type)))
                {
                    continue;
                }

                // A row that cannot be resolved is stored as category -1 with the legacy flag set,
                // so TickPin can retry it later.
                row.Identity = TryLegacy(m, row.Name, row.Position, row.Type, out int category)
                    ? new BetterMapMapData.Identity(category, false)
                    : new BetterMapMapData.Identity(-1, false, true);
            }

            // The bytes are replaced only after the translation succeeds, so an exception leaves
            // the original array in place.
            byte[] translated = data.Translate(m.Api.AllocatedTypeFor);
            state.Data = data;
            bytes = translated;
        }
        catch (Exception exception)
        {
            CompatibilityInstaller.Warning("Map.Persistence: map data not read; no category translation. " + exception.Message);
        }
    }

    /// <summary>
    /// Retries without the trailer only for InvalidDataException or NotSupportedException; any
    /// other exception reaches the catch in BeginLoad.
    /// </summary>
    private static BetterMapMapData Read(byte[] bytes, bool shared)
    {
        try
        {
            return new BetterMapMapData(bytes, shared, false);
        }
        catch (Exception exception) when (exception is InvalidDataException || exception is NotSupportedException)
        {
            CompatibilityInstaller.Warning("Map.Persistence: pin metadata or native data rejected; reading without the trailer. " + exception.Message);
            return new BetterMapMapData(bytes, shared, true);
        }
    }

    private static void EndLoad(Minimap __instance, LoadState __state)
    {
        if (__state == null)
        {
            return;
        }

        Members m = Group.State;
        // Set before classifying, so the next Tick revisits every pin even if classification
        // throws partway through.
        Current.Unsettled = true;
        try
        {
            Classify(m, __instance, __state);
            m.RefreshFilters(__instance);
        }
        catch (Exception exception)
        {
            CompatibilityInstaller.Error("Map.Persistence: loaded pins not fully classified. " + exception.Message);
        }
    }

    /// <summary>
    /// Direct matching applies only to personal loads in which the pin and row counts are equal and
    /// each row matches the pin at the same index. For example, 5 new pins and 5 rows that all
    /// match use rows by index; a single mismatch sends every pin through the position lookup.
    /// </summary>
    private static void Classify(Members m, Minimap map, LoadState state)
    {
        List<Minimap.PinData> pins = new List<Minimap.PinData>();
        foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
        {
            if (!state.Existing.Contains(pin))
            {
                pins.Add(pin);
            }
        }

        BetterMapMapData data = state.Data;
        if (data == null)
        {
            // Without trailer data, each new pin gets an unknown category and is flagged legacy
            // only if its own type is a legacy type.
            foreach (Minimap.PinData pin in pins)
            {
                SetIdentity(pin, -1, false, (int)pin.m_type, LegacyType((int)pin.m_type));
            }

            return;
        }

        // The number of visibility slots, passed to Matches along with the pin and its author.
        int slots = BetterMapAccess.Visible(map).Length;
        string[] authors = pins.Select(pin => pin.m_author.ToString()).ToArray();
        bool direct = !state.Shared && pins.Count == data.Rows.Count;
        for (int index = 0; direct && index < pins.Count; index++)
        {
            direct = data.Rows[index].Matches(pins[index], authors[index], slots);
        }

        var byPosition = direct ? null : RowsByPosition(data);
        for (int index = 0; index < pins.Count; index++)
        {
            BetterMapMapData.Row row = byPosition == null
                ? data.Rows[index]
                : Find(byPosition, pins[index], authors[index], slots, state.Shared);
            Identify(m, map, pins[index], row);
        }
    }

    /// <summary>
    /// Groups rows by their exact position value; rows that share a position end up in one list.
    /// </summary>
    private static Dictionary<Vector3, List<BetterMapMapData.Row>> RowsByPosition(BetterMapMapData data)
    {
        var rows = new Dictionary<Vector3, List<BetterMapMapData.Row>>();
        foreach (BetterMapMapData.Row row in data.Rows)
        {
            if (!rows.TryGetValue(row.Position, out List<BetterMapMapData.Row> list))
            {
                rows[row.Position] = list = new List<BetterMapMapData.Row>();
            }

            list.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// A null row means no match, so the pin is stored as unknown and not legacy; matched automatic
    /// pins with owner 0 are recorded and repaired at once if possible.
    /// </summary>
    private static void Identify(Members m, Minimap map, Minimap.PinData pin, BetterMapMapData.Row row)
    {
        if (row == null)
        {
            SetIdentity(pin, -1, false, (int)pin.m_type, false);
            return;
        }

        PinIdentity value = SetIdentity(pin, row.Identity.Category, row.Identity.Automatic, row.Type, row.Identity.Legacy);
        value.PendingDiscovery = row.Identity.Automatic && pin.m_ownerID == 0L;
        RestoreDiscovery(pin, value);
        Repair(m, map, pin, value);
    }

    /// <summary>
    /// In shared data the first matching row wins. In personal data, every matching row must agree
    /// on category, automatic flag and legacy flag; two matches at one spot with categories 2 and 5
    /// return null, and the pin becomes unknown.
    /// </summary>
    private static BetterMapMapData.Row Find(Dictionary<Vector3, List<BetterMapMapData.Row>> rows, Minimap.PinData pin, string author, int slots, bool shared)
    {
        if (!rows.TryGetValue(pin.m_pos, out List<BetterMapMapData.Row> candidates))
        {
            return null;
        }

        BetterMapMapData.Row found = null;
        foreach (BetterMapMapData.Row row in candidates)
        {
            if (!row.Matches(pin, author, slots))
            {
                continue;
            }

            if (shared)
            {
                return row;
            }

            if (found == null)
            {
                found = row;
            }
            else if (found.Identity.Category != row.Identity.Category || found.Identity.Automatic != row.Identity.Automatic || found.Identity.Legacy != row.Identity.Legacy)
            {
                return null;
            }
        }

        return found;
    }

    /// <summary>
    /// The Finished flag makes the restore happen once; resetting loading to Depth keeps the
    /// counter correct after nested or failed loads.
    /// </summary>
    private static void FinishLoad(LoadState __state)
    {
        if (__state == null || __state.Finished)
        {
            return;
        }

        __state.Finished = true;
        loading = __state.Depth;
    }

    private static void BeforeAdd(Minimap __instance, Minimap.PinType type, out int __state)
    {
        bool[] values = BetterMapAccess.Visible(__instance);
        // An out-of-range type is checked against the Icon3 slot instead.
        int index = (int)type >= 0 && (int)type < values.Length ? (int)type : (int)Minimap.PinType.Icon3;
        // The pin's slot when it was hidden before a load adds to it, so AfterAdd can hide it
        // again; otherwise -1.
        __state = Group.Enabled && loading > 0 && !values[index] ? index : -1;
    }

    /// <summary>
    /// Outside loads, saved pins get an identity: the placing category as an automatic pin, or a
    /// category derived from the pin type as a manual one. A negative category leaves the pin
    /// untracked.
    /// </summary>
    private static void AfterAdd(Minimap __instance, Minimap.PinData __result, int __state)
    {
        if (!Group.Active(out Members m) || __result == null)
        {
            return;
        }

        if (__state >= 0)
        {
            BetterMapAccess.Visible(__instance)[__state] = false;
            BetterMapAccess.Redraw(__instance);
        }

        if (loading == 0 && __result.m_save)
        {
            int category = placing ?? m.Api.CategoryFor(__result.m_type);
            if (category >= 0)
            {
                SetIdentity(__result, category, placing.HasValue, (int)__result.m_type, false);
                Current.Unsettled = true;
            }
        }
    }

    /// <summary>
    /// Returning false skips the mod's filter store while any load is in progress.
    /// </summary>
    private static bool StoreFilter()
    {
        return !Group.Enabled || loading == 0;
    }

    /// <summary>
    /// The previous value of placing travels in __state so EndPlacement can restore it. Returning
    /// false skips the mod's placement when an automatic pin of this rule's category lies within
    /// the merge distance.
    /// </summary>
    private static bool BeginPlacePlacement(object __0, Vector3 __2, out int? __state)
    {
        __state = placing;
        if (!Group.Active(out Members m))
        {
            return true;
        }

        int category = m.RuleCategory(__0);
        placing = category;
        Minimap map = Minimap.instance;
        return map == null || PinPlacement(map, category, __2, m.Api.AutoPinMergeDistance);
    }

    /// <summary>
    /// Placement proceeds untouched when the squared distance from the ZDO position to __1 exceeds
    /// __2; otherwise the ZDO position is checked against existing automatic portal pins within
    /// __3.
    /// </summary>
    private static bool BeginPortalPlacement(ZDO __0, Vector3 __1, float __2, float __3, out int? __state)
    {
        __state = placing;
        if (!Group.Active(out Members m))
        {
            return true;
        }

        int category = BetterMapAccess.PortalCategory;
        placing = category;
        Minimap map = Minimap.instance;
        if (map == null || !m.Api.AutoPinPortals)
        {
            return true;
        }

        Vector3 position = __0.GetPosition();
        return (position - __1).sqrMagnitude > __2 ? true : PinPlacement(map, category, position, __3);
    }

    /// <summary>
    /// Whenever a matching pin exists, placement is skipped; an unowned match also has its
    /// discovery recorded at that pin's position.
    /// </summary>
    private static bool PinPlacement(Minimap map, int category, Vector3 position, float merge)
    {
        Minimap.PinData pin = Pinned(map, category, position, merge);
        if (pin == null)
        {
            return true;
        }

        if (pin.m_ownerID == 0L)
        {
            Record(category, pin.m_pos);
        }

        return false;
    }

    private static void EndPlacement(int? __state)
    {
        placing = __state;
    }

    /// <summary>
    /// Distance is measured in the XZ plane only. With within 5, radiusSquared is 25, and a pin
    /// offset by x 3 and z 4 gives 25, which still counts. An unowned match returns at once;
    /// otherwise the last owned match is returned.
    /// </summary>
    private static Minimap.PinData Pinned(Minimap map, int category, Vector3 position, float within)
    {
        Minimap.PinData match = null;
        float radiusSquared = within * within;
        foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
        {
            float x = pin.m_pos.x - position.x;
            float z = pin.m_pos.z - position.z;
            if (x * x + z * z > radiusSquared || !Current.Identities.TryGetValue(pin, out PinIdentity value) || !value.Automatic || value.Category != category)
            {
                continue;
            }

            if (pin.m_ownerID == 0L)
            {
                return pin;
            }

            match = pin;
        }

        return match;
    }

    private static void BeginRemoval(out int? __state)
    {
        // A null state when the group is disabled tells EndRemoval to leave the counter alone.
        __state = Group.Enabled ? removing : null;
        if (Group.Enabled)
        {
            removing++;
        }
    }

    private static void EndRemoval(int? __state)
    {
        if (__state.HasValue)
        {
            removing = __state.Value;
        }
    }

    private static void BeforeRemoval(Minimap.PinData pin)
    {
        if (!Group.Enabled || removing == 0 || pin == null)
        {
            return;
        }

        // Only automatic pins with a known category are recorded, at the pin's position, before
        // they are removed.
        if (!Current.Identities.TryGetValue(pin, out PinIdentity value) || !value.Automatic || value.Category < 0)
        {
            return;
        }

        Record(value.Category, pin.m_pos);
    }

    /// <summary>
    /// Always stores a fresh PinIdentity, which clears ResolvedMap and PendingDiscovery; Remove
    /// comes before Add because ConditionalWeakTable.Add throws when the key already exists.
    /// </summary>
    private static PinIdentity SetIdentity(Minimap.PinData pin, int category, bool automatic, int original, bool legacy)
    {
        var value = new PinIdentity
        {
            Category = category,
            Automatic = automatic,
            OriginalType = original,
            Legacy = legacy
        };
        Current.Identities.Remove(pin);
        Current.Identities.Add(pin, value);
        return value;
    }

    internal static bool AutomaticPortal(Minimap.PinData pin)
    {
        return Group.Enabled
            && Current.Identities.TryGetValue(pin, out PinIdentity value)
            && value.Automatic
            && value.Category == BetterMapAccess.PortalCategory;
    }

    /// <summary>
    /// Whenever the group is enabled, returns false to skip the mod's Restore, even if Tick throws.
    /// </summary>
    private static bool Restore()
    {
        if (!Group.Enabled)
        {
            return true;
        }

        try
        {
            Tick();
        }
        catch (Exception exception)
        {
            CompatibilityInstaller.Error("Map.Persistence: pin restoration failed during the map load. " + exception.Message);
        }

        return false;
    }

    /// <summary>
    /// Does nothing until the map, the local player, the scene and the network all exist.
    /// </summary>
    internal static void Tick()
    {
        Minimap map = Minimap.instance;
        Player player = Player.m_localPlayer;
        if (!Group.Active(out Members m) || map == null || player == null
            || ZNetScene.instance == null || ZNet.instance == null)
        {
            return;
        }

        player.m_customData.TryGetValue(PinnedKey, out string records);
        // A watched value is still current when both references and the encoded value are unchanged.
        if (!Current.Unsettled && map == Current.SettledMap && player == Current.SettledPlayer && (object)records == Current.SettledRecords)
        {
            return;
        }

        // The snapshot is taken and Unsettled cleared before the pin pass, so TickPin can raise
        // Unsettled again for pins that are still unfinished.
        Current.Unsettled = false;
        Current.SettledMap = map;
        Current.SettledPlayer = player;
        Current.SettledRecords = records;
        foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
        {
            TickPin(m, map, pin, records);
        }
    }

    /// <summary>
    /// Legacy pins retry resolution only when the records string differs from the one last tried
    /// for that pin.
    /// </summary>
    private static void TickPin(Members m, Minimap map, Minimap.PinData pin, string records)
    {
        if (!Current.Identities.TryGetValue(pin, out PinIdentity value))
        {
            return;
        }

        if (value.Legacy && value.Category < 0 && records != null && records != value.LegacyRecords)
        {
            value.LegacyRecords = records;
            if (TryLegacy(m, pin.m_name, pin.m_pos, value.OriginalType, out int category))
            {
                value.Category = category;
                value.Legacy = false;
            }
        }

        RestoreDiscovery(pin, value);
        Repair(m, map, pin, value);
        // Keeps Unsettled set while a discovery is still pending or a categorized, non-portal pin
        // is unresolved for this map, so the next Tick runs a full pass again.
        Current.Unsettled |= value.PendingDiscovery || (value.Category >= 0 && value.Category != BetterMapAccess.PortalCategory && value.ResolvedMap != map);
    }

    private static void RestoreDiscovery(Minimap.PinData pin, PinIdentity value)
    {
        if (!value.PendingDiscovery || Player.m_localPlayer == null || ZNet.instance == null)
        {
            return;
        }

        Record(value.Category, pin.m_pos);
        value.PendingDiscovery = false;
    }

    /// <summary>
    /// Converts the int category to the mod's enum type and adds a record only when RecordHas,
    /// called with 0.1f, reports none at that position.
    /// </summary>
    internal static void Record(int category, Vector3 position)
    {
        if (!Group.Active(out Members m))
        {
            return;
        }

        object record = Enum.ToObject(m.Api.Category, category);
        if (!m.RecordHas(record, position, 0.1f))
        {
            m.RecordAdd(record, position);
        }
    }

    /// <summary>
    /// Skips pins with an unknown category, portal pins and pins already resolved for this map; it
    /// also stops when the category has no allocated pin type.
    /// </summary>
    private static void Repair(Members m, Minimap map, Minimap.PinData pin, PinIdentity value)
    {
        if (value.Category < 0 || value.Category == BetterMapAccess.PortalCategory || value.ResolvedMap == map)
        {
            return;
        }

        Minimap.PinType? desired = m.Api.AllocatedTypeFor(value.Category);
        if (!desired.HasValue)
        {
            return;
        }

        Minimap.PinType type = desired.Value;
        Sprite icon = m.Api.IconFor(value.Category);
        // Resolution is marked only when an icon exists or the category is the boss altar's, so other
        // categories without an icon are retried on later ticks.
        if (icon != null || value.Category == BetterMapAccess.BossAltarCategory)
        {
            value.ResolvedMap = map;
        }

        // Redraws only when the type or the icon actually changes.
        if (pin.m_type == type && (icon == null || pin.m_icon == icon))
        {
            return;
        }

        pin.m_type = type;
        if (icon != null)
        {
            pin.m_icon = icon;
            if (pin.m_iconElement != null)
            {
                pin.m_iconElement.sprite = icon;
            }
        }

        BetterMapAccess.Redraw(map);
    }

    /// <summary>
    /// The old marker is destroyed before the rename, and new name data is built from the updated
    /// pin.
    /// </summary>
    internal static void Rename(Minimap map, Minimap.PinData pin, string label)
    {
        if (pin.m_name == label)
        {
            return;
        }

        Group.State.DestroyMarker(map, pin);
        pin.m_name = label;
        pin.m_NamePinData = new Minimap.PinNameData(pin);
        BetterMapAccess.Redraw(map);
    }

    /// <summary>
    /// Succeeds only when the label maps to exactly one category and the player's records for this
    /// world hold exactly one kind within 0.1 units in the XZ plane, and that kind is the label's
    /// category. For example, label categories {4} and record kinds {4} give 4; record kinds {4, 6}
    /// fail.
    /// </summary>
    private static bool TryLegacy(Members m, string label, Vector3 position, int originalType, out int category)
    {
        category = -1;
        if (!LegacyType(originalType) || Player.m_localPlayer == null || ZNet.instance == null || ZNetScene.instance == null)
        {
            return false;
        }

        BuildNames(m);
        if (!Current.Names.TryGetValue(label, out HashSet<int> candidates) || candidates.Count != 1)
        {
            return false;
        }

        if (!Player.m_localPlayer.m_customData.TryGetValue(PinnedKey, out string data))
        {
            return false;
        }

        long world = ZNet.instance.GetWorldUID();
        var matches = new HashSet<int>();
        // Entries are separated by '|', and each entry holds four ';'-separated fields.
        foreach (string encoded in data.Split('|'))
        {
            if (!TryParseEntry(encoded, out long id, out int kind, out float x, out float z) || id != world)
            {
                continue;
            }

            float xDifference = x - position.x;
            float zDifference = z - position.z;
            if (xDifference * xDifference + zDifference * zDifference <= 0.01f)
            {
                matches.Add(kind);
            }
        }

        if (matches.Count != 1 || !candidates.Contains(matches.Single()))
        {
            return false;
        }

        category = matches.Single();
        return true;
    }

    /// <summary>
    /// Parses the world id, a kind in the range 0 to 9, and the x and z coordinates; any other
    /// shape returns false.
    /// </summary>
    private static bool TryParseEntry(string entry, out long id, out int kind, out float x, out float z)
    {
        id = 0L;
        kind = -1;
        x = 0f;
        z = 0f;
        string[] part = entry.Split(';');
        return part.Length == 4
            && long.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
            && int.TryParse(part[1], out kind)
            && float.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && float.TryParse(part[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
            && kind >= 0 && kind <= 9;
    }

    private static bool LegacyType(int type)
    {
        // Pin type 3 and every type from 18 upward are treated as legacy types.
        return type >= 18 || type == 3;
    }

    /// <summary>
    /// Names is cached for each Minimap instance and rebuilt from the current rules only when the
    /// instance changes.
    /// </summary>
    private static void BuildNames(Members m)
    {
        if (Current.NamesMap == Minimap.instance)
        {
            return;
        }

        Current.NamesMap = Minimap.instance;
        Current.Names = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        foreach (PinRule rule in m.Rules())
        {
            BuildRuleNames(rule, Current.Names);
        }
    }

    /// <summary>
    /// Adds the rule's name token and the name generated for each of its prefabs, skipping empty
    /// names. Location rules pass a null prefab to NameFor; other rules add a name only when
    /// ZNetScene resolves the prefab.
    /// </summary>
    private static void BuildRuleNames(PinRule rule, Dictionary<string, HashSet<int>> names)
    {
        void add(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            if (!names.TryGetValue(name, out HashSet<int> categories))
            {
                names[name] = categories = new HashSet<int>();
            }

            categories.Add(rule.Category);
        }

        // Portals remain absolute (10); BetterMap model slots are 0 to 9.
        if (rule.Category < 0 || rule.Category > 9)
        {
            return;
        }

        add(rule.Token);
        if (rule.Prefabs == null)
        {
            return;
        }

        foreach (string prefabName in rule.Prefabs)
        {
            GameObject prefab = rule.Location ? null : ZNetScene.instance.GetPrefab(prefabName);
            if (prefab != null || rule.Location)
            {
                add(rule.NameFor(prefab));
            }
        }
    }
}
