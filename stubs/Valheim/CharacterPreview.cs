// Stand-in for the game's main assembly: the models that show a character's equipment, and the
// inventory screen's character preview.
using System.Collections.Generic;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    /// <summary>The names of the items drawn on the model.</summary>
    public readonly List<string> m_drawn = new();
}

public partial class Humanoid
{
    /// <summary>Draws the equipped items of the inventory on a model.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.m_drawn.Clear();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped) visEq.m_drawn.Add(item.m_shared.m_name);
    }
}

public partial class InventoryGui
{
    public VisEquipment m_characterPreview;

    /// <summary>Shows the player's equipment on the inventory screen's character model.</summary>
    private void UpdateCharacterPreview(Player player)
    {
        if (m_characterPreview != null) player.SetupVisEquipment(m_characterPreview, false);
    }
}
