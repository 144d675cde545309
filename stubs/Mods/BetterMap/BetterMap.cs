// Stand-in for BetterMap (xtav1m.BetterMap): its settings and patches on the game's map (explore
// radius, restore after a map load, logout, trader icons), its map helpers, the vehicle pins that
// follow ships and carts, the creature and zoom state it keeps per session.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BetterMap.Scripts.Pins;
using HarmonyLib;
using UnityEngine;

namespace BetterMap
{
    [BepInPlugin("xtav1m.BetterMap", "BetterMap", "1.4.2")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> autoPinPortals;
        public static ConfigEntry<float> autoPinMergeDistance;
        public static ConfigEntry<bool> revealTraders;
        public static ConfigEntry<float> exploreRadius;
        private readonly Harmony harmony = new("xtav1m.BetterMap");

        private void Awake()
        {
            autoPinPortals = Config.Bind("Pins", "Auto-pin portals", true, "Pins each portal in range.");
            autoPinMergeDistance = Config.Bind("Pins", "Merge distance", 5f, "Automatic pins closer than this are one pin.");
            revealTraders = Config.Bind("Pins", "Reveal traders", true, "Shows trader camps on the map.");
            exploreRadius = Config.Bind("Map", "Explore radius", 150f, "Radius explored around the player.");
            Patch(typeof(Minimap), "UpdateExplore", typeof(Scripts.Map.MapPatches), nameof(Scripts.Map.MapPatches.Minimap_UpdateExplore_Prefix), true);
            Patch(typeof(Minimap), nameof(Minimap.SetMapData), typeof(Scripts.Map.MapPatches), nameof(Scripts.Map.MapPatches.Minimap_SetMapData_Postfix), false);
            Patch(typeof(Game), nameof(Game.Logout), typeof(Scripts.Vehicles.VehiclePatches), nameof(Scripts.Vehicles.VehiclePatches.Game_Logout_Postfix), false);
            Patch(typeof(ZoneSystem), nameof(ZoneSystem.GetLocationIcons), typeof(NamedPinPatches), nameof(NamedPinPatches.ZoneSystem_GetLocationIcons_Postfix), false);
        }

        private void Patch(System.Type type, string name, System.Type patches, string patch, bool prefix)
        {
            HarmonyMethod hook = new(patches, patch);
            harmony.Patch(AccessTools.Method(type, name), prefix ? hook : null, prefix ? null : hook);
        }

        private void OnDestroy() => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BetterMap.Scripts
{
    /// <summary>The map's own pin list and icon visibility flags.</summary>
    public static class MapPins
    {
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Minimap, bool[]> visible = AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");
        public static List<Minimap.PinData> Of(Minimap map) => pins(map);
        public static ref bool[] Visible(Minimap map) => ref visible(map);
    }

    /// <summary>One icon per category, made once; the boss altar keeps the game's boss icon.</summary>
    public static class Icons
    {
        private static readonly Dictionary<PinCategory, Sprite> _sprites = new();

        public static Sprite For(PinCategory category)
        {
            if (category == PinCategory.BossAltar) return null;
            if (!_sprites.TryGetValue(category, out Sprite sprite)) _sprites[category] = sprite = new Sprite { name = "mapicon_" + category };
            return sprite;
        }
    }
}

namespace BetterMap.Scripts.Map
{
    public static class MapPatches
    {
        /// <summary>Explores with BetterMap's radius setting.</summary>
        public static void Minimap_UpdateExplore_Prefix(Minimap __instance) => __instance.m_exploreRadius = Plugin.exploreRadius.Value;

        /// <summary>After a map load, gives the loaded pins their categories' slots and the stored filters.</summary>
        public static void Minimap_SetMapData_Postfix()
        {
            AutoPins.Restore();
            if (Minimap.instance != null) PinFilters.Refresh(Minimap.instance);
        }
    }

    /// <summary>Death pins shown with BetterMap's marker; rebuilt when invalid.</summary>
    public static class DeathMarkers
    {
        private static bool _valid;
        public static void Invalidate() => _valid = false;
    }

    /// <summary>The large and small map's zoom, ready once set up for the current map.</summary>
    public static class MapZoom
    {
        public sealed class Zoom
        {
            public bool Ready;
            public float Level = 1f;
        }

        public static Zoom Large = new(), Small = new();
        private static bool _input;
    }
}

namespace BetterMap.Scripts.Creatures
{
    /// <summary>Pins that follow tamed creatures, refreshed on an interval.</summary>
    public static class CreatureTracker
    {
        private static readonly Dictionary<Character, Minimap.PinData> _characters = new();
        private static readonly List<Character> _leaving = new();
        private static float _nextRefresh;

        /// <summary>Removes every creature pin.</summary>
        public static void Clear()
        {
            foreach (Minimap.PinData pin in _characters.Values) Minimap.instance?.RemovePin(pin);
            _characters.Clear();
            _leaving.Clear();
        }
    }

    public static class CreatureStars
    {
        private static bool _gaveUp;
    }
}

namespace BetterMap.Scripts.Vehicles
{
    public static class VehiclePatches
    {
        /// <summary>On logout, drops the vehicle pins and the remembered vehicles.</summary>
        public static void Game_Logout_Postfix()
        {
            VehicleTracker.Clear();
            VehicleMemory.Forget();
        }
    }

    /// <summary>The vehicles found in the loaded world, and the scan that finds them.</summary>
    public static class VehicleIndex
    {
        private static readonly List<Transform> _found = new();
        private static readonly Dictionary<Transform, int> _records = new();
        private static readonly List<Transform> _pending = new();
        private static readonly HashSet<Transform> _matched = new();
        private static int _kindIndex, _sectorIndex;
        private static bool _scanning;
        private static float _scannedAt = float.NegativeInfinity;

        public static IReadOnlyList<Transform> Found => _found;

        /// <summary>Adds a vehicle seen in the world.</summary>
        public static void Index(Transform vehicle)
        {
            if (_matched.Add(vehicle)) _found.Add(vehicle);
        }
    }

    /// <summary>The vehicle prefabs BetterMap pins, by name and by hash.</summary>
    public static class VehicleKinds
    {
        private static List<string> _all;
        private static Dictionary<int, string> _byHash;
    }

    /// <summary>The vehicle position messages, registered once per session.</summary>
    public static class VehicleRpc
    {
        private static bool _registered;
        public static void Reset() => _registered = false;
    }

    /// <summary>Last known vehicle places, kept in the character's custom data.</summary>
    public static class VehicleMemory
    {
        private const string Key = "BetterMap.vehicles";
        private static readonly Dictionary<string, Vector3> _known = new();

        public static void Load()
        {
            if (Player.m_localPlayer == null || !Player.m_localPlayer.m_customData.TryGetValue(Key, out string data)) return;
            foreach (string[] entry in data.Split('|').Select(e => e.Split(';')).Where(e => e.Length == 3))
                _known[entry[0]] = new Vector3(float.Parse(entry[1], System.Globalization.CultureInfo.InvariantCulture), 0f, float.Parse(entry[2], System.Globalization.CultureInfo.InvariantCulture));
        }

        public static void Forget() => _known.Clear();
    }

    /// <summary>A pin for each indexed vehicle, following its place and heading.</summary>
    public static class VehicleTracker
    {
        public sealed class Tracked
        {
            public readonly Transform Body;
            public readonly Minimap.PinData Pin;
            public float Heading;
            public Tracked(Transform body, Minimap.PinData pin)
            {
                Body = body;
                Pin = pin;
            }
        }

        private static readonly Dictionary<Transform, Tracked> _tracked = new();
        private static readonly HashSet<Transform> _gone = new();
        private static bool _named;

        public static IEnumerable<Tracked> All => _tracked.Values;

        /// <summary>Pins newly indexed vehicles, puts pins of vehicles found again in place, and drops pins of vanished ones.</summary>
        public static void Reconcile()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            foreach (Transform body in VehicleIndex.Found)
            {
                if (_tracked.TryGetValue(body, out Tracked known))
                {
                    known.Pin.m_pos = body.position;
                    known.Heading = Yaw(body);
                    continue;
                }
                Tracked tracked = new(body, map.AddPin(body.position, PinLegend.VehicleType, body.name, false, false));
                tracked.Heading = Yaw(body);
                _tracked[body] = tracked;
            }
            foreach (Transform body in _tracked.Keys.Where(b => b == null).ToArray())
            {
                map.RemovePin(_tracked[body].Pin);
                _tracked.Remove(body);
                _gone.Add(body);
            }
        }

        /// <summary>Moves and turns each vehicle pin to its vehicle.</summary>
        public static void UpdatePositions()
        {
            foreach (Tracked tracked in _tracked.Values)
            {
                tracked.Pin.m_pos = tracked.Body.position;
                tracked.Heading = Yaw(tracked.Body);
            }
        }

        /// <summary>Removes every vehicle pin.</summary>
        public static void Clear()
        {
            foreach (Tracked tracked in _tracked.Values) Minimap.instance?.RemovePin(tracked.Pin);
            _tracked.Clear();
            _gone.Clear();
        }

        private static float Yaw(Transform body)
        {
            Quaternion q = body.rotation;
            return System.MathF.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y)) * 57.29578f;
        }
    }
}
