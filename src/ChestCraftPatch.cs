using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CrossModCompat;

/// <summary>Crafting takes what it lacks from the chests Crafty Boxes finds in range, inside a craft context the observer sees.</summary>
internal static class ChestCraftPatch
{
    internal static readonly PatchGroup Group = new("Chests.Craft", requires: ChestRegistry.Group);

    internal static void Install(Assembly? crafty)
    {
        if (Group.Installed || Group.Absent(crafty, "AzuCraftyBoxes") || Group.OnServer()) return;
        Guard.Build(crafty, ExpectedBuilds.CraftyBoxes);
        Guard.Build(typeof(InventoryGui).Assembly, ExpectedBuilds.ValheimClient);
        MethodInfo craft = Guard.Method(typeof(InventoryGui), "DoCrafting", typeof(void), typeof(Player));
        Group.Prefix(craft, Take);
        Group.Finalizer(craft, End);
    }

    internal static void Verify() => Group.Confirm("crafting takes ingredients from chests in range.");

    /// <summary>
    /// Moves each lacking ingredient from the chests in range into the player's inventory, nearest
    /// chest first, where Crafty Boxes lets it be pulled, before the game checks the requirements.
    /// </summary>
    private static void Take(InventoryGui __instance, Player __0, bool __runOriginal, out Action<Exception>? __state)
    {
        __state = null;
        Recipe recipe = __instance.m_craftRecipe;
        if (!__runOriginal || recipe == null || !Group.Enabled || !ChestRegistry.Group.Active(out var access) || access.ShouldPrevent()) return;
        Inventory own = __0.GetInventory();
        List<CraftyContainer> chests = [.. access.Containers(__0)];
        // A craft that the inventory and the chests in range can't cover together takes nothing from the chests.
        if (recipe.m_resources.Any(requirement => own.CountItems(Name(requirement)) + chests.Sum(chest => Lends(access, chest, requirement)) < requirement.m_amount)) return;
        // A chest without an inventory to hand can only be counted, so the observer cannot measure it.
        __state = CompatEvents.BeginCraft(__0, recipe.name, [own, .. chests.Select(chest => chest.Contents).Where(contents => contents != null)],
            chests.Any(chest => chest.Contents == null));
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            string name = Name(requirement);
            int lacking = requirement.m_amount - own.CountItems(name);
            foreach (CraftyContainer chest in chests)
            {
                if (lacking <= 0) break;
                if (Lends(access, chest, requirement) == 0) continue;
                Inventory contents = chest.Contents;
                int taken = 0;
                foreach (ItemDrop.ItemData stack in contents.GetAllItems().Where(item => item.m_shared.m_name == name).ToList())
                {
                    ItemDrop.ItemData moved = stack.Clone();
                    moved.m_stack = Math.Min(lacking - taken, CraftyAccess.Pullable(stack.m_stack));
                    if (moved.m_stack <= 0) continue;
                    if (!own.AddItem(moved)) break;
                    contents.RemoveItem(stack, moved.m_stack);
                    taken += moved.m_stack;
                }
                if (taken == 0) continue;
                lacking -= taken;
                chest.Save();
                CompatEvents.Emit("IngredientPulled", chest.Vanilla, taken + " " + name);
            }
        }
    }

    private static string Name(Piece.Requirement requirement) => requirement.m_resItem.m_itemData.m_shared.m_name;

    /// <summary>How much of the requirement's item the chest lends: none without an inventory to hand, or where Crafty Boxes does not let it be pulled.</summary>
    private static int Lends(CraftyAccess access, CraftyContainer chest, Piece.Requirement requirement)
    {
        string name = Name(requirement);
        return chest.Contents is not { } contents || chest.Count(name) == 0 || !access.CanPull(chest.Prefab, requirement.m_resItem.name, name) ? 0
            : contents.GetAllItems().Where(item => item.m_shared.m_name == name).Sum(stack => CraftyAccess.Pullable(stack.m_stack));
    }

    /// <summary>Closes the craft context with the craft's exception, or null.</summary>
    private static void End(Exception? __exception, Action<Exception>? __state) => __state?.Invoke(__exception!);
}
