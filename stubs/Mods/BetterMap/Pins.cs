// Stand-in for BetterMap (xtav1m.BetterMap): its pin categories, the rules and records of automatic
// pins, the slots (pin types) it gives each category, the filters, and portal and trader pins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BetterMap.Scripts;
using UnityEngine;

namespace BetterMap.Scripts.Pins
{
    public enum PinCategory { Copper, Tin, Silver, Obsidian, Iron, Flametal, Berries, Mushrooms, Dungeon, BossAltar, Portal }

    /// <summary>Which objects and locations get an automatic pin, and of which category.</summary>
    public static class PinRules
    {
        public sealed class Rule
        {
            public PinCategory Category;
            public string NameToken;
            public string[] Prefabs;
            public bool IsLocation;
        }

        public static List<Rule> All = new()
        {
            new() { Category = PinCategory.Copper, NameToken = "Copper", Prefabs = new[] { "rock4_copper" } },
            new() { Category = PinCategory.Tin, NameToken = "Tin", Prefabs = new[] { "MineRock_Tin" } },
            new() { Category = PinCategory.Silver, NameToken = "Silver", Prefabs = new[] { "silvervein" } },
            new() { Category = PinCategory.BossAltar, NameToken = "Boss altar", Prefabs = new[] { "Eikthyrnir" }, IsLocation = true },
        };
    }

    /// <summary>The label of an automatic pin: a location's name, else its object's name.</summary>
    public static class PinNames
    {
        private static Dictionary<string, PinCategory> _categories;

        public static string For(PinRules.Rule rule, GameObject prefab)
        {
            string name = prefab == null ? rule.NameToken : prefab.name;
            (_categories ??= new())[name] = rule.Category;
            return name;
        }
    }

    /// <summary>
    /// The pin type (slot) each category has on the current map: slots after the game's own types are
    /// handed out in the order categories are first used, so they differ between sessions.
    /// </summary>
    public static class PinLegend
    {
        private const int FirstSlot = 18;
        private static readonly Dictionary<PinCategory, Minimap.PinType> _types = new();
        private static readonly Dictionary<Minimap.PinType, PinCategory> _categories = new();
        private static Minimap _builtInto;
        private static GameObject _panel, _area;
        private static List<GameObject> _extras;

        public static Minimap.PinType CreatureType { get; set; } = Minimap.PinType.Icon3;
        public static Minimap.PinType VehicleType { get; set; } = Minimap.PinType.Icon0;

        /// <summary>The category's slot on this map, taking the next free one the first time.</summary>
        public static Minimap.PinType Allocate(Minimap map, PinCategory category)
        {
            if (_builtInto != map)
            {
                _types.Clear();
                _categories.Clear();
                _builtInto = map;
            }
            if (category == PinCategory.BossAltar) return Minimap.PinType.Boss;
            if (_types.TryGetValue(category, out Minimap.PinType type)) return type;
            ref bool[] visible = ref MapPins.Visible(map);
            int slot = Math.Max(visible.Length, FirstSlot), old = visible.Length;
            Array.Resize(ref visible, slot + 1);
            for (int i = old; i <= slot; i++) visible[i] = true;
            _types[category] = (Minimap.PinType)slot;
            _categories[(Minimap.PinType)slot] = category;
            return (Minimap.PinType)slot;
        }

        public static bool CategoryOf(Minimap.PinType type, out PinCategory category) => _categories.TryGetValue(type, out category);

        public static Minimap.PinType TypeOf(PinCategory category) => category == PinCategory.BossAltar ? Minimap.PinType.Boss : _types[category];

        public static bool HasType(PinCategory category) => _types.ContainsKey(category);
    }

    /// <summary>The places already pinned automatically, per world, kept in the character's custom data
    /// ("world;category;x;z" entries joined by '|'), so a pin the player removed is not placed again.</summary>
    public static class PinRecord
    {
        private const string Key = "BetterMap.pinned";
        private static readonly List<(long World, PinCategory Category, float X, float Z)> _records = new();

        private static long World => ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;

        /// <summary>Adds the local character's records.</summary>
        public static void Load()
        {
            if (Player.m_localPlayer == null || !Player.m_localPlayer.m_customData.TryGetValue(Key, out string data)) return;
            foreach (string[] part in data.Split('|').Select(e => e.Split(';')).Where(p => p.Length == 4))
                _records.Add((long.Parse(part[0], CultureInfo.InvariantCulture), (PinCategory)int.Parse(part[1], CultureInfo.InvariantCulture),
                    float.Parse(part[2], CultureInfo.InvariantCulture), float.Parse(part[3], CultureInfo.InvariantCulture)));
        }

        /// <summary>Writes the records into the local character's custom data.</summary>
        public static void Flush()
        {
            if (Player.m_localPlayer == null) return;
            Player.m_localPlayer.m_customData[Key] = string.Join("|", _records.Select(r => string.Join(";", r.World.ToString(CultureInfo.InvariantCulture),
                ((int)r.Category).ToString(CultureInfo.InvariantCulture), r.X.ToString(CultureInfo.InvariantCulture), r.Z.ToString(CultureInfo.InvariantCulture))));
        }

        public static void Forget() => _records.Clear();

        public static bool Has(PinCategory category, Vector3 position, float within) =>
            _records.Any(r => r.World == World && r.Category == category && (r.X - position.x) * (r.X - position.x) + (r.Z - position.z) * (r.Z - position.z) <= within * within);

        public static void Add(PinCategory category, Vector3 position) => _records.Add((World, category, position.x, position.z));
    }

    /// <summary>Automatic pins for objects matched by a rule and for portals.</summary>
    public static class AutoPins
    {
        private static readonly Dictionary<Vector3, float> _holds = new();
        private static float _nextSweep;
        private static int _proxyHash;
        private static Dictionary<int, PinRules.Rule> _byPrefab, _byLocation, _byComponent;
        private static List<Type> _componentTypes;

        /// <summary>Pins an object a rule matched, once per place.</summary>
        public static void Place(PinRules.Rule rule, ZNetView view, Vector3 position)
        {
            Minimap map = Minimap.instance;
            if (map == null || PinRecord.Has(rule.Category, position, 0.1f)) return;
            GameObject prefab = rule.IsLocation || view == null || ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
            map.AddPin(position, PinLegend.Allocate(map, rule.Category), PinNames.For(rule, prefab), true, false);
            PinRecord.Add(rule.Category, position);
        }

        /// <summary>Pins a portal within range, labelled by its tag, unless a portal pin lies within the merge distance.</summary>
        public static void Portal(ZDO zdo, Vector3 origin, float rangeSqr, float merge)
        {
            Minimap map = Minimap.instance;
            Vector3 position = zdo.GetPosition();
            if (map == null || !Plugin.autoPinPortals.Value || (position - origin).sqrMagnitude > rangeSqr) return;
            if (MapPins.Of(map).Any(p => p.m_type == PortalPins.PinType && (p.m_pos - position).sqrMagnitude <= merge * merge)) return;
            map.AddPin(position, PortalPins.PinType, PortalPins.Label(PortalPins.TagOf(zdo)), true, false);
        }

        /// <summary>Gives loaded pins the slot of the rule whose name they carry.</summary>
        public static void Restore()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            foreach (Minimap.PinData pin in MapPins.Of(map))
            {
                PinRules.Rule rule = PinRules.All.FirstOrDefault(r => r.NameToken == pin.m_name || r.Prefabs.Contains(pin.m_name));
                if (rule != null) pin.m_type = PinLegend.Allocate(map, rule.Category);
            }
        }
    }

    /// <summary>The pin slots the player hid, kept and put back on each new map.</summary>
    public static class PinFilters
    {
        private static readonly HashSet<int> _hidden = new();
        private static Minimap _restoredOnto;

        public static void Store(Minimap map)
        {
            bool[] visible = MapPins.Visible(map);
            _hidden.Clear();
            for (int i = 0; i < visible.Length; i++) if (!visible[i]) _hidden.Add(i);
        }

        public static void Refresh(Minimap map)
        {
            if (_restoredOnto == map) return;
            _restoredOnto = map;
            bool[] visible = MapPins.Visible(map);
            foreach (int slot in _hidden) if (slot < visible.Length) visible[slot] = false;
        }
    }

    /// <summary>Portal pins: their slot, labels from the portal's tag, and removal with the portal.</summary>
    public static class PortalPins
    {
        private static HashSet<int> _prefabs;
        private static bool _typeFound;
        private static Minimap.PinType _type = Minimap.PinType.Icon4;

        public static Minimap.PinType PinType
        {
            get
            {
                if (!_typeFound && Minimap.instance != null)
                {
                    _type = PinLegend.Allocate(Minimap.instance, PinCategory.Portal);
                    _typeFound = true;
                }
                return _type;
            }
        }

        public static string TagOf(ZDO zdo) => zdo.GetString("tag");

        public static string Label(string tag) => string.IsNullOrEmpty(tag) ? "Portal" : "Portal " + tag;

        public static bool IsPortal(int prefab) => (_prefabs ??= new HashSet<int> { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode() }).Contains(prefab);

        /// <summary>Removes the portal pins at a destroyed portal.</summary>
        public static void Destroyed(ZDO zdo)
        {
            Minimap map = Minimap.instance;
            if (map == null || !IsPortal(zdo.GetPrefab())) return;
            Vector3 position = zdo.GetPosition();
            foreach (Minimap.PinData pin in MapPins.Of(map).ToArray())
                if (pin.m_type == PinType && (pin.m_pos - position).sqrMagnitude <= 4f) map.RemovePin(pin);
        }
    }

    /// <summary>Names shown for pins at named places: portals by tag, trader camps by their trader.</summary>
    public static class NamedPins
    {
        public static Dictionary<string, string> Occupants = new() { ["Vendor_BlackForest"] = "Haldor", ["Hildir_camp"] = "Hildir", ["BogWitch_Camp"] = "Bog Witch" };

        /// <summary>Renames the pins at a place whose tag changed.</summary>
        public static void Retag(Vector3 position, string tag)
        {
            if (Minimap.instance == null) return;
            foreach (Minimap.PinData pin in MapPins.Of(Minimap.instance))
                if ((pin.m_pos - position).sqrMagnitude <= 4f) pin.m_name = PortalPins.Label(tag);
        }
    }

    public static class NamedPinPatches
    {
        /// <summary>Adds an icon for every trader camp, placed or not, when traders are revealed.</summary>
        public static void ZoneSystem_GetLocationIcons_Postfix(ZoneSystem __instance, Dictionary<Vector3, string> icons)
        {
            if (!Plugin.revealTraders.Value) return;
            foreach (ZoneSystem.LocationInstance instance in __instance.m_locationInstances.Values)
                if (NamedPins.Occupants.ContainsKey(instance.m_location.m_prefabName)) icons.Add(instance.m_position, instance.m_location.m_prefab.name);
        }
    }
}
