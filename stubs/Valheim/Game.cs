// Stand-in for the game's main assembly (assembly_valheim): the game classes the plug-in and the
// other mods' stand-ins touch, with the members they use. Classes are partial so that each area's
// file adds its own members.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
}
public partial class Humanoid : Character
{
    protected readonly Inventory m_inventory = new("Inventory", 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_ammoItem;
    public Inventory GetInventory() => m_inventory;
    /// <summary>The item in the right hand, or with empty hands the unarmed weapon's item.</summary>
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedItem;
    private readonly ItemDrop.ItemData m_unarmedItem = new();
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    /// <summary>Equips the item as the ammo, the only kind the callers here equip.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        // This stub puts any item in the ammo slot and leaves the other slots unchanged, whatever
        // the item's type, unlike the game, which equips an item by its type.
        m_ammoItem = item;
        return true;
    }
}
public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new();
    public readonly Dictionary<Skills.SkillType, float> m_skillFactors = new();
    public float GetSkillFactor(Skills.SkillType skill) => m_skillFactors.TryGetValue(skill, out float factor) ? factor : 0f;
    /// <summary>True unless a text field, the map, a radial menu or the text viewer has the input.</summary>
    private bool TakeInput() => !(TextInput.IsVisible() || Minimap.IsOpen() || Hud.InRadial() || TextViewer.instance != null && TextViewer.instance.IsVisible());
}
public partial class PlayerProfile
{
    public readonly Dictionary<string, byte[]> m_mapData = new();
    public void SavePlayerData(Player player)
    {
        // This stub only stores the map data, and under one fixed key, unlike the game, which also
        // saves the player's inventory, skills and other state.
        if (Minimap.instance != null) m_mapData["map"] = Minimap.instance.GetMapData();
    }
}
public partial class ItemDrop : MonoBehaviour
{
    public partial class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;
        public GameObject m_lastProjectile;
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_variant == other.m_variant;
        public partial class SharedData
        {
            public string m_name = "";
            public Attack m_attack = new();
            public ItemType m_itemType;
            public string m_ammoType = "";
            public int m_maxStackSize = 1;
        }
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AttachAtgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }
    }
}
public partial class Attack
{
    public float m_attackEitr;
}
public partial class Container : MonoBehaviour
{
    public ZNetView m_nview;
    public Inventory m_inventory = new("Container", 5, 2);
    public Inventory GetInventory() => m_inventory;
}
public partial class Piece : MonoBehaviour
{
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public EffectList m_placeEffect = new();
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}
public partial class EffectList
{
    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}
public partial class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}
public partial class WorldGenerator { }
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public long m_worldUID;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
}
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
}
public static class StringExtensionMethods
{
    /// <summary>The game's stable string hash, the same on every run and machine.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < text.Length; i += 2)
            {
                a = ((a << 5) + a) ^ text[i];
                if (i == text.Length - 1) break;
                b = ((b << 5) + b) ^ text[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}
public partial class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<int, bool> m_bools = new();
    public void SetBool(int hash, bool value) => m_bools[hash] = value;
}
public partial class ObjectDB : MonoBehaviour
{
    private static ObjectDB current;
    public static ObjectDB instance { get => current; set => current = value; }
    public readonly List<GameObject> m_items = new();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
}
public partial class Game : MonoBehaviour
{
    public static Game instance;
    private bool m_shuttingDown;
    public PlayerProfile m_profile = new();
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        // Here logging out only saves the profile and changeToStartScene is ignored, unlike the
        // game, which also leaves the world.
        if (save && Player.m_localPlayer != null) m_profile.SavePlayerData(Player.m_localPlayer);
    }
    private void Shutdown(bool save = true)
    {
        m_shuttingDown = true;
        Logout(save, false);
    }
}
public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_radialOpen;
    public static bool InRadial() => instance != null && instance.m_radialOpen;
    public string m_crosshairText = "";
    private void UpdateCrosshair(Player player, float bowDrawPercentage) => m_crosshairText = player.GetCurrentWeapon()?.m_shared.m_name ?? "";
}
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    public static bool IsVisible() => instance != null && instance.m_visible;
}
public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    public bool IsVisible() => m_visible;
}
public partial class Fireplace : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();
}
public partial class ButtonSfx : MonoBehaviour { }
public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride = 110, All = 999 }
}
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

namespace Splatform
{
    public readonly struct PlatformUserID
    {
        private readonly string id;
        public PlatformUserID(string id) => this.id = id;
        public override string ToString() => id ?? "";
    }
}
