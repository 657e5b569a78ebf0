// Stand-in for the game's items, inventory, backpack places, crafting mat and HUD, as the plug-in names them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Items;
using TheForest.Items.Inventory;
using TheForest.Items.UI;
using TheForest.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Ballistics;
using Sons.Gameplay;

namespace Sons.Items.Core
{
    public class ItemData : ScriptableObject
    {
        public int _id;
        public string _name;
        public AmmoProperties _ammoProperties;
        public AmmoProperties Ammo => _ammoProperties;
        public Il2CppSystem.Collections.Generic.List<CompatibleAmmoIdsForList> _compatibleAmmo = new();
        public ArrowUpgradeItemData _arrowUpgradeItemData;
        public bool _isCraftingMaterial;
        public GameObject _heldPrefab;

        /// <summary>The key of one of the item's texts in the text table "Items".</summary>
        public string TextKey(string part) => $"{_name}.{part}";
        internal string Text(string part) => LocalizationSettings.StringDatabase.GetTable("Items")?.GetEntry(TextKey(part))?.Value ?? "";

        public class CompatibleAmmoIdsForList : Il2CppObjectBase
        {
            public int _itemId;
        }
    }

    public class ArrowUpgradeItemData : Il2CppObjectBase
    {
        public enum Type { Poison, Fire }

        public Il2CppSystem.Collections.Generic.List<UpgradeData> UpgradeDataList = new();

        public class UpgradeData : Il2CppObjectBase
        {
            public Type Type;
            public Il2CppSystem.Collections.Generic.List<StatusEffect> StatusEffects = new();
        }
    }

    public class ItemDatabaseManager : MonoBehaviour
    {
        public static ItemDatabaseManager _instance;
        public Il2CppSystem.Collections.Generic.List<ItemData> _itemDataList = new();

        public static ItemData ItemById(int id)
        {
            if (_instance == null) return null;
            foreach (var item in _instance._itemDataList) if (item._id == id) return item;
            return null;
        }
    }
}

namespace TheForest.Items
{
    /// <summary>What a hand holds: the item and its model in the hand.</summary>
    public class HeldItem : Il2CppObjectBase
    {
        public int _itemID;
        public GameObject _heldObject;
    }
}

namespace TheForest.Utils
{
    public static class LocalPlayer
    {
        /// <summary>The player's inventory; null on the title screen.</summary>
        public static PlayerInventory Inventory { get; internal set; }
        /// <summary>True while the backpack is open.</summary>
        public static bool IsInInventory { get; internal set; }
    }
}

namespace TheForest.Items.Inventory
{
    public class PlayerInventory : MonoBehaviour
    {
        private readonly Dictionary<int, int> _amounts = new();
        /// <summary>The backpack's piles, refreshed whenever what is carried changes.</summary>
        public Il2CppSystem.Collections.Generic.List<InventoryLayoutItemGroup> _itemGroups = new();
        public HeldItem RightHandItem { get; internal set; }

        /// <summary>How many are carried; without the one in hand unless includeEquipped.</summary>
        public int AmountOf(int itemId, bool includeEquipped, bool allowInactive)
        {
            var amount = _amounts.GetValueOrDefault(itemId);
            return includeEquipped || amount == 0 || RightHandItem?._itemID != itemId ? amount : amount - 1;
        }

        public ItemInstance GetItemInstanceOfType(int itemId) =>
            AmountOf(itemId, true, false) > 0 ? new ItemInstance(ItemDatabaseManager.ItemById(itemId)) : null;

        internal void Change(int itemId, int by)
        {
            _amounts[itemId] = AmountOf(itemId, true, false) + by;
            foreach (var group in _itemGroups) if (group != null) group.RefreshItems();
        }
    }
}

namespace Sons.Inventory
{
    public class ItemInstance : Il2CppObjectBase
    {
        public ItemInstance(ItemData data) => Data = data;
        public ItemData Data { get; }
    }

    /// <summary>One slot of a place: shows one item.</summary>
    public class InventoryLayoutItem : MonoBehaviour { }

    public class ItemLocatorTag : MonoBehaviour
    {
        public int _itemId;
        public string _name;
    }

    /// <summary>A place for one item, in the backpack or on the crafting mat, with its slots.</summary>
    public class LayoutItemGroup : MonoBehaviour
    {
        public int _itemId;
        public ItemData _itemData;
        public Il2CppSystem.Collections.Generic.List<InventoryLayoutItem> _layoutItems = new();

        public int GetActiveVisualCount()
        {
            var shown = 0;
            foreach (var slot in _layoutItems) if (slot != null && slot.gameObject.activeSelf) shown++;
            return shown;
        }

        /// <summary>Shows the first slots, as many as given (within the slots there are).</summary>
        protected void Show(int count)
        {
            for (var i = 0; i < _layoutItems.Count; i++) _layoutItems[i].gameObject.SetActive(i < count);
        }
    }

    public class InventoryLayoutItemGroup : LayoutItemGroup
    {
        public bool _startDisabled = true;
        public PlayerInventory _inventory;

        /// <summary>The pile shows what is carried, one slot per item.</summary>
        public void RefreshItems() => Show(_inventory == null ? 0 : _inventory.AmountOf(_itemId, false, false));
        public bool TryAddItem(ItemInstance item, int itemId, int count) => TryShow(GetActiveVisualCount() + count);
        public bool TryRemoveItem(ItemInstance item, int itemId, int count) => TryShow(GetActiveVisualCount() - count);

        private bool TryShow(int count)
        {
            if (count < 0 || count > _layoutItems.Count) return false;
            Show(count);
            return true;
        }
    }

    public class IngredientLayoutItemGroup : LayoutItemGroup { }
}

namespace TheForest.Items.UI
{
    public class ItemRenderable : MonoBehaviour
    {
        public int _itemId;
    }

    public class ItemAmountText : Il2CppObjectBase
    {
        public int _displayedAmount;
        public TextMeshProUGUI _label;
    }

    public class InventoryItemInfoView : Il2CppObjectBase
    {
        public TextMeshProUGUI _title, _description;
        public ItemAmountText _amountText;
    }
}

namespace Sons.Crafting
{
    public class CraftingIngredient : Il2CppObjectBase
    {
        public int _itemId, _count;
    }

    public class CraftingRecipe : Il2CppObjectBase
    {
        public string _name;
        public int _resultItemId, _resultCount;
        public Il2CppSystem.Collections.Generic.List<CraftingIngredient> _ingredients = new();
    }

    public class CraftingResultLayoutItem : InventoryLayoutItem { }
    public class CraftingResultLayoutItemGroup : LayoutItemGroup { }

    public class CraftingSystem : MonoBehaviour
    {
        /// <summary>Set once the backpack has opened in a world.</summary>
        public static CraftingSystem Instance { get; internal set; }
        public Transform _ingredientLayoutGroups, _craftingResultLayoutGroups;
        public Il2CppSystem.Collections.Generic.List<IngredientLayoutItemGroup> _ingredientLayoutItemGroups = new();
        public Il2CppSystem.Collections.Generic.List<CraftingResultLayoutItemGroup> _craftingResultLayoutItemGroups = new();
        public Il2CppSystem.Collections.Generic.List<CraftingRecipe> _recipes = new();
        private readonly Dictionary<int, int> _onMat = new();

        /// <summary>Lays items from the backpack on the mat: only crafting materials with a place there.</summary>
        internal string Lay(PlayerInventory inventory, ItemData item, int count)
        {
            var name = item.Text("Name");
            if (!item._isCraftingMaterial) return $"{name} is no crafting material";
            var placed = false;
            foreach (var group in _ingredientLayoutItemGroups) placed |= group != null && group._itemId == item._id && group.gameObject.activeInHierarchy;
            if (!placed) return $"The crafting mat has no place for {name}";
            var onMat = _onMat.GetValueOrDefault(item._id) + count;
            if (inventory.AmountOf(item._id, false, false) < onMat) return $"You carry too few {name} for {onMat} on the mat";
            _onMat[item._id] = onMat;
            return $"On the crafting mat: {onMat} {name}";
        }

        /// <summary>Crafts the first recipe whose ingredients all lie on the mat.</summary>
        internal string Craft(PlayerInventory inventory)
        {
            foreach (var recipe in _recipes)
            {
                var all = true;
                foreach (var part in recipe._ingredients) all &= _onMat.GetValueOrDefault(part._itemId) >= part._count;
                if (!all) continue;
                foreach (var part in recipe._ingredients)
                {
                    _onMat[part._itemId] -= part._count;
                    inventory.Change(part._itemId, -part._count);
                }
                inventory.Change(recipe._resultItemId, recipe._resultCount);
                return $"Crafted {recipe._resultCount} {ItemDatabaseManager.ItemById(recipe._resultItemId)?.Text("Name")} ({recipe._resultItemId}) by {recipe._name}";
            }
            return "What lies on the crafting mat makes no recipe";
        }
    }
}

/// <summary>
/// Messages from ShowMessage go only to the console, printing the text and the seconds rounded to
/// at most two decimals; nothing is drawn on screen or timed, unlike a game HUD, which displays the
/// text in its interface.
/// </summary>
public class HudGui : MonoBehaviour
{
    public static HudGui Instance { get; private set; }
    public InventoryItemInfoView _inventoryItemInfoView;

    private void OnEnable() => Instance = this;

    /// <summary>The hover panel of an item: its name, description and how many are carried.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowInventoryItemInfo(ItemInstance itemInstance, bool isOnCraftMat)
    {
        var view = _inventoryItemInfoView;
        var amount = LocalPlayer.Inventory.AmountOf(itemInstance.Data._id, true, false);
        view._title.text = itemInstance.Data.Text("Name");
        view._description.text = itemInstance.Data.Text("Description");
        view._amountText._displayedAmount = amount;
        view._amountText._label.text = amount.ToString();
    }

    /// <summary>The message shown at the screen's bottom for a while.</summary>
    public void ShowMessage(string text, float seconds) => Console.WriteLine($"Message ({seconds:0.##} s): {text}");
}
