// Stand-in for the game's main assembly: the map with its explored grid and pins, saved and loaded
// in the game's map data layout (own map: version 8, a compressed body; shared map: version 3), and
// the zone system's location instances.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public Sprite m_icon;
        public UnityEngine.UI.Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public partial class PinNameData
    {
        public PinNameData(PinData pin) => PinData = pin;
        public PinData PinData { get; }
    }

    public static bool m_open;
    public int m_textureSize = 16;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    private bool[] m_explored;
    private bool[] m_exploredOthers;
    private readonly List<PinData> m_pins = new();
    private bool m_pinUpdateRequired;
    private bool[] m_visibleIconTypes = Enumerable.Repeat(true, 17).ToArray();

    public static bool IsOpen() => m_open;

    public IReadOnlyList<bool> Explored => m_explored ??= new bool[m_textureSize * m_textureSize];

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        PinData pin = new() { m_type = type, m_name = name, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        pin.m_iconElement = new GameObject("pin").AddComponent<UnityEngine.UI.Image>();
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData closest = m_pins.Where(p => p.m_save && (p.m_pos - pos).magnitude < radius).OrderBy(p => (p.m_pos - pos).magnitude).FirstOrDefault();
        if (closest == null) return false;
        RemovePin(closest);
        return true;
    }

    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_iconElement != null) Destroy(pin.m_iconElement.gameObject);
        pin.m_iconElement = null;
    }

    /// <summary>Marks every cell within the explore radius of the player as explored.</summary>
    private void UpdateExplore(float dt, Player player)
    {
        if (player == null) return;
        Explore(player.transform.position, m_exploreRadius);
    }

    public void Explore(Vector3 position, float radius)
    {
        _ = Explored;
        int half = m_textureSize / 2;
        for (int y = 0; y < m_textureSize; y++)
            for (int x = 0; x < m_textureSize; x++)
            {
                float dx = (x - half + 0.5f) * m_pixelSize - position.x, dz = (y - half + 0.5f) * m_pixelSize - position.z;
                if (dx * dx + dz * dz <= radius * radius) m_explored[y * m_textureSize + x] = true;
            }
    }

    public byte[] GetMapData()
    {
        _ = Explored;
        m_exploredOthers ??= new bool[m_textureSize * m_textureSize];
        ZPackage body = new();
        body.Write(m_textureSize);
        foreach (bool cell in m_explored) body.Write(cell);
        foreach (bool cell in m_exploredOthers) body.Write(cell);
        PinData[] saved = m_pins.Where(p => p.m_save).ToArray();
        body.Write(saved.Length);
        foreach (PinData pin in saved)
        {
            body.Write(pin.m_name);
            body.Write(pin.m_pos);
            body.Write((int)pin.m_type);
            body.Write(pin.m_checked);
            body.Write(pin.m_ownerID);
            body.Write(pin.m_author.ToString());
        }
        ZPackage package = new();
        package.Write(8);
        package.WriteCompressed(body);
        return package.GetArray();
    }

    public void SetMapData(byte[] data)
    {
        ZPackage package = new(data);
        int version = package.ReadInt();
        ZPackage body = version >= 7 ? package.ReadCompressedPackage() : package;
        int size = body.ReadInt();
        m_textureSize = size;
        m_explored = new bool[size * size];
        m_exploredOthers = new bool[size * size];
        for (int i = 0; i < m_explored.Length; i++) m_explored[i] = body.ReadBool();
        if (version >= 5) for (int i = 0; i < m_exploredOthers.Length; i++) m_exploredOthers[i] = body.ReadBool();
        foreach (PinData pin in m_pins.Where(p => p.m_save).ToArray()) RemovePin(pin);
        if (version < 2) return;
        int count = body.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = body.ReadString();
            Vector3 pos = body.ReadVector3();
            PinType type = (PinType)body.ReadInt();
            bool isChecked = version >= 3 && body.ReadBool();
            long owner = version >= 6 ? body.ReadLong() : 0L;
            string author = version >= 8 ? body.ReadString() : "";
            AddPin(pos, type, name, true, isChecked, owner, new Splatform.PlatformUserID(author));
        }
    }

    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        _ = Explored;
        List<(long, string, Vector3, int, bool, string)> pins = new();
        bool[] explored = (bool[])m_explored.Clone();
        if (oldMapData != null)
        {
            ReadShared(oldMapData, explored, pins);
            pins.RemoveAll(p => p.Item1 == ZNetView.m_localID);
        }
        ZPackage package = new();
        package.Write(3);
        package.Write(explored.Length);
        foreach (bool cell in explored) package.Write(cell);
        pins.AddRange(m_pins.Where(p => p.m_save && p.m_type != PinType.Death)
            .Select(p => (p.m_ownerID == 0L ? ZNetView.m_localID : p.m_ownerID, p.m_name, p.m_pos, (int)p.m_type, p.m_checked, p.m_author.ToString())));
        package.Write(pins.Count);
        foreach ((long owner, string name, Vector3 pos, int type, bool isChecked, string author) in pins)
        {
            package.Write(owner);
            package.Write(name);
            package.Write(pos);
            package.Write(type);
            package.Write(isChecked);
            package.Write(author);
        }
        return package.GetArray();
    }

    /// <summary>Adds the explored cells and the pins this map lacks; true when anything changed.</summary>
    public bool AddSharedMapData(byte[] dataArray)
    {
        _ = Explored;
        List<(long, string, Vector3, int, bool, string)> pins = new();
        bool[] explored = new bool[m_explored.Length];
        ReadShared(dataArray, explored, pins);
        bool changed = false;
        for (int i = 0; i < explored.Length; i++)
            if (explored[i] && !m_explored[i]) m_explored[i] = changed = true;
        foreach ((long owner, string name, Vector3 pos, int type, bool isChecked, string author) in pins)
        {
            if (owner == ZNetView.m_localID || m_pins.Any(p => p.m_pos == pos && p.m_name == name && (int)p.m_type == type)) continue;
            AddPin(pos, (PinType)type, name, true, isChecked, owner, new Splatform.PlatformUserID(author));
            changed = true;
        }
        return changed;
    }

    private static void ReadShared(byte[] data, bool[] explored, List<(long, string, Vector3, int, bool, string)> pins)
    {
        ZPackage package = new(data);
        int version = package.ReadInt();
        int length = package.ReadInt();
        for (int i = 0; i < length; i++)
        {
            bool cell = package.ReadBool();
            if (i < explored.Length) explored[i] |= cell;
        }
        if (version < 2) return;
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
            pins.Add((package.ReadLong(), package.ReadString(), package.ReadVector3(), package.ReadInt(),
                version >= 3 && package.ReadBool(), version >= 3 ? package.ReadString() : ""));
    }
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new();

    public partial class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public partial class ZoneLocation
    {
        public string m_prefabName;
        public GameObject m_prefab;
    }

    /// <summary>Names the placed locations that show an icon on the map.</summary>
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        // This stub lists every placed location that has a prefab, unlike the game, which lists
        // only locations set to show a map icon.
        foreach (LocationInstance location in m_locationInstances.Values)
            if (location.m_placed && location.m_location?.m_prefab != null) icons[location.m_position] = location.m_location.m_prefab.name;
    }
}
