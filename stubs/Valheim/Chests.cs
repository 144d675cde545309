// Stand-in for the game's main assembly: what the chest groups touch. A chest knows whether a user
// holds it and saves its contents to its ZDO; a player checks and uses up a recipe's resources; an
// inventory writes its items and takes items by name across stacks.
using System.Linq;

public partial class Container
{
    private bool m_inUse;
    private void Awake() => m_nview = GetComponent<ZNetView>();
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>Writes the chest's items into its ZDO, where the other users read them.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage package = new();
        m_inventory.Save(package);
        m_nview.GetZDO().Set("items", package.GetArray());
    }
}

public partial class Inventory
{
    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            package.Write(item.m_shared.m_name);
            package.Write(item.m_stack);
            package.Write(item.m_quality);
            package.Write(item.m_gridPos.x);
            package.Write(item.m_gridPos.y);
        }
    }

    /// <summary>Takes the amount of the named item, from as many stacks as it needs.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int taken = UnityEngine.Mathf.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }
}

public partial class Player
{
    public bool HaveRequirements(Recipe recipe) =>
        recipe.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement requirement in requirements)
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
    }
}
