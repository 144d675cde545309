// Stand-in for the game's main assembly: the item grid of a player, a chest or a spell book.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;
    public System.Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so items of every world level are counted.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_inventory.Where(i => i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || i.m_dropPrefab?.name == matchPrefabName))
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).FirstOrDefault();

    /// <summary>Creates the named item from ObjectDB and places it, at the position or the first free slot.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool cheated, bool addToFirstFreeSlot)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.Clone();
        if (item == null) return null;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        Vector2i slot = position.x >= 0 && !addToFirstFreeSlot ? position : FreeSlot();
        return slot.x < 0 ? null : AddItem(item, stack, slot.x, slot.y) ? GetItemAt(slot.x, slot.y) : null;
    }

    /// <summary>Places the item itself in the first free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        // This stub never stacks the item onto a matching stack already in the grid, so it takes a
        // free slot or fails, unlike the game, which tops up existing stacks first.
        Vector2i slot = FreeSlot();
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed(true, true);
        return true;
    }

    /// <summary>Adds the amount to the stack at the position, or a copy there, and takes it from the item.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowSwitch = false)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!there.IsSameType(item) || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        item.m_stack -= amount;
        Changed(true, true);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, true);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed(true, true);
        return true;
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    protected void Changed(bool save, bool refresh) => m_onChanged?.Invoke();
}

public partial class ItemDrop
{
    public ItemData m_itemData = new();
}
