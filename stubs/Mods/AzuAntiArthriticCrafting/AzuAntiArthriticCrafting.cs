// Stand-in for AAA Crafting (Azumatt.AzuAntiArthriticCrafting): its crafting speed settings, and its
// recipe list paginator, which shows one page of recipe rows, one row per recipe, in a grid.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AzuAntiArthriticCrafting
{
    [BepInPlugin("Azumatt.AzuAntiArthriticCrafting", "AzuAntiArthriticCrafting", "1.3.2")]
    public class AzuAntiArthriticCraftingPlugin : BaseUnityPlugin
    {
        public enum Toggle { On = 1, Off = 0 }

        public static ConfigEntry<Toggle> OverrideCraftingDuration = null!;
        public static ConfigEntry<float> CraftingDuration = null!;
        public static ConfigEntry<Toggle> Paginate = null!;
        public static ConfigEntry<int> RecipesPerPage = null!;
        public static ConfigEntry<int> Columns = null!;
        public static ConfigEntry<Vector2> RowSize = null!;
        /// <summary>The page the recipe list shows, from 0.</summary>
        public static int Page;

        private void Awake()
        {
            OverrideCraftingDuration = Config.Bind("1 - Crafting", "Override Crafting Speed", Toggle.Off, "Use Crafting Speed instead of the game's crafting duration.");
            CraftingDuration = Config.Bind("1 - Crafting", "Crafting Speed", 0.5f, "Seconds a craft takes while Override Crafting Speed is on.");
            Paginate = Config.Bind("2 - Recipe List", "Paginate", Toggle.On, "Show the recipe list one page at a time.");
            RecipesPerPage = Config.Bind("2 - Recipe List", "Recipes Per Page", 8, "Recipe rows on one page.");
            Columns = Config.Bind("2 - Recipe List", "Columns", 2, "Recipe rows side by side.");
            RowSize = Config.Bind("2 - Recipe List", "Row Size", new Vector2(160f, 32f), "Width and height of a recipe row.");
            new Harmony("Azumatt.AzuAntiArthriticCrafting").PatchAll(typeof(AzuAntiArthriticCraftingPlugin).Assembly);
        }
    }
}

namespace AzuAntiArthriticCrafting.Patches
{
    using static AzuAntiArthriticCraftingPlugin;

    public static class PaginatorPatches
    {
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        public static class InventoryGuiUpdateRecipeListPatch
        {
            public const string PageIndicator = "AAA_PageIndicator";

            /// <summary>
            /// Keeps the rows of the shown page, one per recipe (an upgradable item's recipe is listed
            /// once per item), lays them out in a grid from the top, and deactivates the others.
            /// </summary>
            public static void Postfix(InventoryGui __instance, ref List<Recipe> recipes)
            {
                if (Paginate.Value == Toggle.Off) return;
                List<GameObject> rows = __instance.m_recipeList;
                int count = Math.Min(rows.Count, recipes.Count);
                HashSet<string> names = new HashSet<string>();
                List<GameObject> listed = new List<GameObject>();
                for (int r = 0; r < count; r++)
                {
                    Recipe recipe = recipes[r];
                    GameObject candidate = rows[r];
                    if (recipe != null && names.Add(recipe.name)) listed.Add(candidate);
                }
                int total = listed.Count;
                int perPage = Math.Max(1, RecipesPerPage.Value);
                int pages = Math.Max(1, (total + perPage - 1) / perPage);
                int page = Math.Clamp(Page, 0, pages - 1);
                int first = page * perPage;
                int last = Math.Min(total, first + perPage);
                HashSet<GameObject> kept = new HashSet<GameObject>();
                for (int k = first; k < last; k++) kept.Add(listed[k]);
                Page = page;

                int columns = Math.Max(1, Columns.Value);
                Vector2 size = RowSize.Value;
                float width = size.x;
                float height = size.y;
                float gap = height / 8f;
                int lines = (kept.Count + columns - 1) / columns;
                float gridWidth = columns * width + (columns - 1) * gap;
                float gridHeight = lines * height + Math.Max(0, lines - 1) * gap;
                float left = -gridWidth / 2f + width / 2f;
                float top = gridHeight / 2f - height / 2f;
                int slot = 0;
                for (int k = first; k < last; k++)
                {
                    GameObject shown = listed[k];
                    int column = slot % columns;
                    int line = slot / columns;
                    float x = left + column * (width + gap);
                    float y = top - line * (height + gap);
                    Transform placed = shown.transform;
                    placed.localPosition = new Vector3(x, y, 0f);
                    shown.SetActive(true);
                    slot++;
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    GameObject row = rows[i];
                    if (!kept.Contains(row)) row.SetActive(false);
                }

                // The page indicator below the grid: the shown range, with arrows where more pages are.
                Transform root = __instance.m_recipeListRoot;
                if (root != null)
                {
                    Transform indicator = root.Find(PageIndicator);
                    GameObject label = indicator != null ? indicator.gameObject : new GameObject(PageIndicator);
                    Transform placement = label.transform;
                    placement.SetParent(root);
                    Text text = label.GetComponent<Text>() ?? label.AddComponent<Text>();
                    int shownFirst = kept.Count == 0 ? 0 : first + 1;
                    int shownLast = first + kept.Count;
                    bool previous = page > 0;
                    bool next = page < pages - 1;
                    float below = top - lines * (height + gap);
                    placement.localPosition = new Vector3(0f, below, 0f);
                    string range = $"{shownFirst}-{shownLast} / {total}";
                    text.text = (previous ? "< " : "") + range + (next ? " >" : "");
                }
            }
        }
    }
}
