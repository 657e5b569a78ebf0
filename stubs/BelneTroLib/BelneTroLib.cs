// Replacement for the plug-in library BelneTroLib, which its maker ships apart: what the plug-in calls,
// done on the game's own objects.
using System.Collections.Generic;
using Sons.Crafting;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Items.Inventory;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace BelneTroLib
{
    public static class GameItems
    {
        /// <summary>A copy of the template item under the id and name, added to the item database; null when the id is taken.</summary>
        public static ItemData Add(string owner, int id, ItemData template, string name)
        {
            if (ItemDatabaseManager.ItemById(id) != null) return null;
            var item = Object.Instantiate(template);
            (item._id, item._name, item.name) = (id, name, name);
            ItemDatabaseManager._instance._itemDataList.Add(item);
            return item;
        }

        /// <summary>The game's selected language code.</summary>
        public static string Language => LocalizationSettings.SelectedLocale?.Identifier.Code;

        /// <summary>Puts the item's texts into the game's text table "Items"; false while that table is not loaded.</summary>
        public static bool SetTexts(ItemData item, string name, string plural, string description)
        {
            var table = LocalizationSettings.StringDatabase.GetTable("Items");
            if (table == null) return false;
            table.AddEntry(item.TextKey("Name"), name);
            table.AddEntry(item.TextKey("Plural"), plural);
            table.AddEntry(item.TextKey("Description"), description);
            return true;
        }
    }

    public static class Recipes
    {
        /// <summary>A recipe parts -> resultCount x resultId; one of the same name is replaced. First puts it ahead
        /// of the game's own recipes, else behind them.</summary>
        public static void Add(string owner, CraftingSystem crafting, string recipeName, int resultId, int resultCount, List<(int Id, int Count)> parts, bool first)
        {
            var recipes = crafting._recipes;
            for (var i = recipes.Count - 1; i >= 0; i--)
                if (recipes[i]._name == recipeName) recipes.RemoveAt(i);
            var recipe = new CraftingRecipe { _name = recipeName, _resultItemId = resultId, _resultCount = resultCount };
            foreach (var (id, count) in parts) recipe._ingredients.Add(new CraftingIngredient { _itemId = id, _count = count });
            if (first) recipes.Insert(0, recipe);
            else recipes.Add(recipe);
        }

        /// <summary>The item may lie on the crafting mat as an ingredient.</summary>
        public static void MarkAsMaterial(string owner, int itemId)
        {
            var item = ItemDatabaseManager.ItemById(itemId);
            if (item != null) item._isCraftingMaterial = true;
        }
    }

    public static class Backpack
    {
        /// <summary>The backpack's piles lose those named with the prefix (copies of an earlier world) and get the
        /// given piles beside the rock's place, so the game refreshes them like its own.</summary>
        public static void JoinLists(string owner, PlayerInventory inventory, InventoryLayoutItemGroup rockPlace, List<InventoryLayoutItemGroup> piles, string prefix)
        {
            var groups = inventory._itemGroups;
            for (var i = groups.Count - 1; i >= 0; i--)
                if (groups[i] == null || groups[i].name.StartsWith(prefix)) groups.RemoveAt(i);
            var at = groups.IndexOf(rockPlace) + 1;
            foreach (var pile in piles) groups.Insert(at++, pile);
        }
    }
}
