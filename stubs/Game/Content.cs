// The stand-in game's content: the items from start-up, and what a world holds. Only what the plug-in looks
// up, with the game's values where the plug-in's setting texts name them (the flare's 18 m and 120 s, the
// time bomb's 3 s).
using System;
using System.Linq;
using Ballistics;
using Bolt;
using Endnight.Rendering;
using Sons.Ai.Vail;
using Sons.Crafting;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Weapon;
using TheForest.Items.Inventory;
using TheForest.Items.UI;
using TheForest.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using static Sons.Items.Core.ArrowUpgradeItemData;
using Object = UnityEngine.Object;

internal static class Content
{
    /// <summary>The crafting materials of the plug-in's default recipes that lie on the mat from the start.</summary>
    private static readonly int[] Materials = { 476, 393, 502, 400, 420, 419, 527, 418, 414, 415 };
    private static StringTable _texts;
    private static Material _rock;
    private static GameObject _arrowFx;

    private static GameObject Node(string name, Transform parent = null, bool active = true)
    {
        var go = new GameObject(name);
        go.SetActive(active);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    private static T With<T>(GameObject go, Action<T> set = null) where T : Component
    {
        var component = go.AddComponent<T>();
        set?.Invoke(component);
        return component;
    }

    private static Material Material(string name, Color color)
    {
        var material = new Material(Shader.Find("Lit")) { name = name };
        material.SetColor("_BaseColor", color);
        var map = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name + "Map" };
        map.SetPixel(0, 0, Color.white);
        material.SetTexture("_BaseColorMap", map);
        return material;
    }

    private static GameObject Model(string name, Material material, Transform parent = null)
    {
        var go = Node(name, parent);
        With<MeshRenderer>(go, r => r.sharedMaterial = material);
        return go;
    }

    private static ProjectileImpactObject Impact(string name, float lifeTime, bool stick = false) =>
        With<ProjectileImpactObject>(Node(name), i => (i.lifeTime, i._stickToTarget) = (lifeTime, stick));

    private static AmmoProperties Ammo(string name, float damage, float speed, ImpactObject impact, GameObject projectile, float explosionDamage = 0f, params StatusEffect[] effects)
    {
        var ammo = new AmmoProperties { name = name, _projectilePrefab = projectile };
        ammo.ProjectileInfo = new ProjectileInfo(damage, speed, 0.05f, 0.03f, 0.4f, -1, impact, 0f) { _explosionDamage = explosionDamage };
        foreach (var effect in effects) ammo.ProjectileInfo._statusEffects.Add(effect);
        return ammo;
    }

    private static StatusEffect Effect(string name) => new() { name = name };

    private static UpgradeData Upgrade(ArrowUpgradeItemData.Type type, StatusEffect effect)
    {
        var upgrade = new UpgradeData { Type = type };
        upgrade.StatusEffects.Add(effect);
        return upgrade;
    }

    private static ItemData Item(int id, string key, string text, AmmoProperties ammo = null, GameObject held = null, bool material = true)
    {
        var item = new ItemData { name = key, _id = id, _name = key, _ammoProperties = ammo, _heldPrefab = held, _isCraftingMaterial = material };
        ItemDatabaseManager._instance._itemDataList.Add(item);
        _texts.AddEntry(item.TextKey("Name"), text);
        return item;
    }

    /// <summary>The item database and the text table "Items", with the items the plug-in uses.</summary>
    internal static void StartUp()
    {
        var database = Node("ItemDatabase");
        Object.DontDestroyOnLoad(database);
        ItemDatabaseManager._instance = With<ItemDatabaseManager>(database);
        LocalizationSettings.StringDatabase.AddTable(_texts = new StringTable { name = "Items" });

        EngineLoop.MakingAssets = true;
        _rock = Material("SmallRock", new Color(0.8f, 0.8f, 0.8f));
        var pickup = Impact("SmallRockPickup", 60f);
        Model("Renderable", _rock, pickup.transform);
        var slingshot = Node("SlingshotHeld");
        With<RangedWeapon>(slingshot);
        Model("Frame", Material("Wood", new Color(0.5f, 0.35f, 0.2f)), slingshot.transform);
        Model("Ammo", _rock, slingshot.transform).transform.localPosition = new Vector3(-0.02f, 0.1f, 0f);
        Model("Ammo", _rock, slingshot.transform).transform.localPosition = new Vector3(0.02f, 0.1f, 0f);
        var upgrades = new ArrowUpgradeItemData();
        upgrades.UpgradeDataList.Add(Upgrade(ArrowUpgradeItemData.Type.Poison, Effect("Poisoned")));
        upgrades.UpgradeDataList.Add(Upgrade(ArrowUpgradeItemData.Type.Fire, Effect("Burning")));

        Item(476, "SmallRock", "Small rock", Ammo("SmallRockAmmo", 10f, 25f, pickup, Model("SmallRockProjectile", _rock)), Model("SmallRockHeld", _rock));
        Item(459, "Slingshot", "Slingshot", held: slingshot, material: false)._compatibleAmmo.Add(new ItemData.CompatibleAmmoIdsForList { _itemId = 476 });
        Item(369, "StunGunAmmo", "Stun gun ammo", Ammo("StunGunAmmo", 30f, 40f, Impact("StunGunImpact", 5f), null, 0f, Effect("Stunned")), material: false);
        Item(507, "Arrow", "Arrow", material: false)._arrowUpgradeItemData = upgrades;
        Item(618, "PrintedArrow", "3D printed arrow", Ammo("PrintedArrowAmmo", 45f, 60f, null, null), material: false);
        foreach (var id in Materials.Skip(1)) Item(id, id == 393 ? "Stone" : $"Ingredient{id}", id == 393 ? "Stone" : $"Ingredient {id}");
        Item(417, "TimeBomb", "Time bomb", held: Model("TimeBombHeld", Material("TimeBomb", new Color(0.2f, 0.2f, 0.2f))), material: false);
        Item(440, "Flare", "Flare", material: false);
        EngineLoop.MakingAssets = false;
    }

    private static GameObject Explosion(Transform parent, float radius, AmmoProperties ammo, string sound, GameObject land, GameObject water)
    {
        var go = Node("Explosion", parent, active: false);
        With<Explode>(go, e => (e._radius, e._ammoProperties, e._landExplosionFx, e._waterExplosionFx) = (radius, ammo, land, water));
        With<FMOD_StudioEventEmitter>(go, s => s._eventPath = sound);
        With<ParticleSystem>(Node("Smoke", go.transform));
        return go;
    }

    /// <summary>The assets loaded with the first world: the lit ammo, the networked bombs, the fire arrow's effect.</summary>
    private static void LoadWorldAssets()
    {
        EngineLoop.MakingAssets = true;
        var land = Node("ExplosionFx");
        With<ParticleSystem>(land);
        With<Light>(Node("Flash", land.transform), l => (l.range, l.color) = (12f, new Color(1f, 0.6f, 0.2f)));
        var water = Node("WaterExplosionFx");
        With<ParticleSystem>(water);

        var timeBombAmmo = Ammo("TimeBombAmmoProperties", 0f, 15f, null, Model("TimeBombProjectile", _rock), 150f);
        var timeBomb = Impact("TimeBombImpact", 10f, stick: true);
        With<ProjectileNetworkProxy>(timeBomb.gameObject);
        With<BoltEntity>(timeBomb.gameObject);
        Model("Renderable", _rock, timeBomb.transform);
        var timeBombBlast = Explosion(timeBomb.transform, 5f, timeBombAmmo, "event:/explosions/time bomb", land, water);
        With<Bomb>(timeBomb.gameObject, b => b._explosion = timeBombBlast);
        timeBombAmmo.ProjectileInfo.impactObject = timeBomb;
        ItemDatabaseManager.ItemById(417)._ammoProperties = timeBombAmmo;

        var flareModel = Model("FlareModel", Material("Flare", new Color(0.9f, 0.1f, 0.1f)));
        With<Light>(Node("FlareLight", flareModel.transform), l => (l.range, l.intensity, l.color) = (18f, 2f, new Color(1f, 0.15f, 0.1f)));
        var flare = Impact("FlareImpact", 120f);
        With<ProjectileNetworkProxy>(flare.gameObject);
        With<BoltEntity>(flare.gameObject);
        With<AssetReferenceRenderable>(Node("Renderable", flare.transform), r => r._prefab = flareModel);
        Ammo("FlareLitProperties", 0f, 15f, flare, null);
        var molotovAmmo = Ammo("MolotovAmmoLitProperties", 0f, 15f, null, null, 30f, Effect("OnFire"));

        foreach (var (id, name, radius, ammo, sound) in new[]
        {
            (BoltPrefabs.GrenadePrimed, "GrenadePrimed", 6f, Ammo("GrenadeAmmoProperties", 0f, 15f, null, null, 100f), "event:/explosions/grenade"),
            (BoltPrefabs.TimeBombPrimed, "TimeBombPrimed", 5f, timeBombAmmo, "event:/explosions/time bomb"),
            (BoltPrefabs.MolotovAmmoPrimed, "MolotovAmmoPrimed", 3f, molotovAmmo, "event:/explosions/molotov"),
        })
        {
            var root = Node(name);
            With<BoltEntity>(root);
            var blast = Explosion(root.transform, radius, ammo, sound, land, water);
            With<Bomb>(root, b => b._explosion = blast);
            PrefabDatabase.Prefabs[id] = root;
        }
        var fire = PrefabDatabase.Find(BoltPrefabs.MolotovAmmoPrimed).transform.Find("Explosion");
        With<ParticleSystem>(Node("RisingFlamesA", fire));
        With<ParticleSystem>(Node("RisingFlamesA (1)", fire));
        With<Light>(Node("FireLight (1)", fire), l => (l.range, l.color) = (8f, new Color(1f, 0.5f, 0.1f)));

        _arrowFx = Node("FireArrowImpactFx");
        With<ParticleSystem>(_arrowFx);
        With<FMOD_StudioEventEmitter>(_arrowFx, s => s._eventPath = "event:/arrows/fire impact");
        EngineLoop.MakingAssets = false;
    }

    /// <summary>A place for an item with its slots, each with the item's model.</summary>
    internal static TGroup Place<TGroup, TSlot>(Transform parent, int id, int slots, Vector3 at) where TGroup : LayoutItemGroup where TSlot : InventoryLayoutItem
    {
        var item = ItemDatabaseManager.ItemById(id);
        var group = With<TGroup>(Node(item._name + "Place", parent), g => (g._itemId, g._itemData) = (id, item));
        group.transform.localPosition = at;
        for (var i = 0; i < slots; i++)
        {
            var slot = Model(item._name + i, _rock, group.transform);
            slot.transform.localPosition = new Vector3(0.04f * i, 0f, 0f);
            With<ItemRenderable>(slot, r => r._itemId = id);
            With<ItemLocatorTag>(slot, t => (t._itemId, t._name) = (id, item._name));
            group._layoutItems.Add(With<TSlot>(slot));
        }
        return group;
    }

    /// <summary>A new world: the player, the crafting mat with the game's recipe, the HUD, the sound system, a loaded
    /// fire arrow, an enemy 10 m ahead, the ground and a wall.</summary>
    internal static World LoadWorld()
    {
        if (_arrowFx == null) LoadWorldAssets();
        var world = new World();
        var player = Node("Player");
        world.Inventory = With<PlayerInventory>(player);
        world.RightHand = Node("RightHand", player.transform).transform;
        world.Backpack = Node("Backpack", player.transform).transform;

        var mat = Node("CraftingMat");
        var crafting = world.Crafting = With<CraftingSystem>(mat);
        crafting._ingredientLayoutGroups = Node("IngredientLayoutGroups", mat.transform).transform;
        var unused = Node("UnusedIngredientLayoutGroups", mat.transform, active: false).transform;
        crafting._craftingResultLayoutGroups = Node("CraftingResultLayoutGroups", mat.transform).transform;
        foreach (var id in Materials)
            crafting._ingredientLayoutItemGroups.Add(Place<IngredientLayoutItemGroup, InventoryLayoutItem>(crafting._ingredientLayoutGroups, id, 1, Vector3.zero));
        foreach (var id in new[] { 417, 440 }) Place<IngredientLayoutItemGroup, InventoryLayoutItem>(unused, id, 1, Vector3.zero);
        crafting._craftingResultLayoutItemGroups.Add(Place<CraftingResultLayoutItemGroup, CraftingResultLayoutItem>(crafting._craftingResultLayoutGroups, 476, 1, Vector3.zero));
        var recipe = new CraftingRecipe { _name = "TimeBombRecipe", _resultItemId = 417, _resultCount = 1 };
        recipe._ingredients.Add(new CraftingIngredient { _itemId = 420, _count = 1 });
        recipe._ingredients.Add(new CraftingIngredient { _itemId = 419, _count = 1 });
        crafting._recipes.Add(recipe);

        var hud = With<HudGui>(Node("Hud"));
        TextMeshProUGUI Label(string name) => With<TextMeshProUGUI>(Node(name, hud.transform));
        hud._inventoryItemInfoView = new InventoryItemInfoView { _title = Label("Title"), _description = Label("Description"), _amountText = new ItemAmountText { _label = Label("Amount") } };
        With<FMOD_StudioSystem>(Node("FMOD"));
        With<FireArrowController>(Node("FireArrow"), f => f._fxObject = _arrowFx);
        var enemy = Node("Enemy");
        enemy.transform.position = new Vector3(0f, 0f, 10f);
        With<VailActor>(enemy);
        world.Enemy = With<Collider>(enemy);
        world.Ground = With<Collider>(Node("Ground"));
        world.Wall = With<Collider>(Node("Wall"));
        world.Wall.transform.position = new Vector3(0f, 0f, 8f);
        LocalPlayer.Inventory = world.Inventory;
        return world;
    }
}

/// <summary>The scene of one world, and what the player does in it.</summary>
internal class World
{
    internal PlayerInventory Inventory;
    internal CraftingSystem Crafting;
    internal Transform RightHand, Backpack;
    internal Collider Enemy, Ground, Wall;
    private bool _laidOut;

    /// <summary>The backpack's layout is built the first time it opens.</summary>
    internal void Open()
    {
        if (!_laidOut)
        {
            _laidOut = true;
            var pile = Content.Place<InventoryLayoutItemGroup, InventoryLayoutItem>(Backpack, 476, 6, new Vector3(0.5f, 0f, 0.8f));
            pile._inventory = Inventory;
            Inventory._itemGroups.Add(pile);
        }
        LocalPlayer.IsInInventory = true;
        CraftingSystem.Instance = Crafting;
        Inventory.Change(476, 0);
    }

    /// <summary>Puts an item in the right hand, with its model; null empties the hand.</summary>
    internal void Equip(ItemData item)
    {
        var old = Inventory.RightHandItem?._heldObject;
        if (old != null) Object.Destroy(old);
        Inventory.RightHandItem = null;
        if (item == null) return;
        var model = Object.Instantiate(item._heldPrefab, RightHand);
        model.name = item._heldPrefab.name;
        Inventory.RightHandItem = new TheForest.Items.HeldItem { _itemID = item._id, _heldObject = model };
    }

    /// <summary>Throws the item in hand: a projectile of its own, not pooled.</summary>
    internal string Throw(ItemData item, Target target)
    {
        if (Inventory.AmountOf(item._id, true, false) < 1) return $"No {item.Text("Name")} left";
        Inventory.Change(item._id, -1);
        Flight.Launch(Object.Instantiate(item.Ammo._projectilePrefab, (Transform)null), item, null, target, false);
        return $"Threw {item.Text("Name")} at {target.Collider.name}";
    }

    internal static void Unload()
    {
        EngineLoop.UnloadScene();
        LocalPlayer.Inventory = null;
        LocalPlayer.IsInInventory = false;
        CraftingSystem.Instance = null;
    }
}
