// Stand-in for the game's main assembly: the crafting screen. A craft of the selected recipe (and
// the item it upgrades, if any) runs for its duration in UpdateRecipe, then DoCrafting makes the
// item or raises the upgraded item's quality; UpdateRecipeList makes one row per listed recipe.
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_craftDuration = 2f;
    private float m_upgraderDuration = 2f;
    private float m_upgraderDurationPerLevel = 1f;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    /// <summary>True at an upgrader station (the Forge of Potential), whose upgrades take longer per level.</summary>
    public bool m_craftUpgrader;
    /// <summary>Seconds into the running craft, or -1 when none runs.</summary>
    public float m_craftTimer = -1f;
    public Transform m_recipeListRoot;
    public readonly List<GameObject> m_recipeList = new();

    /// <summary>Advances the running craft; once its duration has passed, the craft is done.</summary>
    private void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_craftRecipe;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        // The quality level the craft makes: 1 for a new item, one above the upgraded item's.
        int level = upgrade == null ? 1 : upgrade.m_quality + 1;
        if (recipe == null || m_craftTimer < 0f) return;
        float duration = m_craftUpgrader ? m_upgraderDuration + level * m_upgraderDurationPerLevel : m_craftDuration;
        m_craftTimer += dt;
        if (m_craftTimer < duration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    /// <summary>Uses up the recipe's resources, then makes its item in the player's inventory or raises the upgraded item's quality by one.</summary>
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe)) return;
        player.ConsumeResources(m_craftRecipe.m_resources);
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality++;
            return;
        }
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_stack = m_craftRecipe.m_amount;
        item.m_quality = 1;
        item.m_crafterName = player.name;
        player.GetInventory().AddItem(item);
    }

    /// <summary>Replaces the recipe rows with one row per recipe, under the list's root.</summary>
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (GameObject row in m_recipeList) Destroy(row);
        m_recipeList.Clear();
        foreach (Recipe recipe in recipes)
        {
            GameObject row = new GameObject(recipe.name);
            row.transform.SetParent(m_recipeListRoot);
            m_recipeList.Add(row);
        }
    }
}
