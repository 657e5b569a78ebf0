using System;
using System.Collections.Generic;
using System.Linq;
using BelneTro.SotfCommon;
using BelneTroLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using SlingshotSpecialAmmo.Logic;
using Ballistics;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Crafting;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Items.Inventory;
using TheForest.Items.UI;
using TheForest.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using IngredientGroups = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Sons.Inventory.IngredientLayoutItemGroup>;
using GameObject = UnityEngine.GameObject;
using Object = UnityEngine.Object;

namespace SlingshotSpecialAmmo;

/// <summary>
/// Creates the special pebbles by copying the game's small rock (not editing it): their own item ids,
/// their own projectiles, and spots in the backpack and on the crafting mat.
/// </summary>
internal static class Items
{
    /// <summary>The game's items copied: the small rock, the slingshot (its ammo list), the stun gun ammo
    /// (whose status effects and damage the electric pebbles use), and a recipe template.</summary>
    internal const int SmallRock = 476;
    internal const int Slingshot = 459;
    internal const int StunGunAmmo = 369;
    internal const int RecipeTemplate = 455;
    const int Stone = 393;
    /// <summary>
    /// This is the name of the stone-to-small-rocks recipe this mod adds.
    /// </summary>
    const string StoneRecipe = "SlingshotSmallRocksFromStoneRecipe";
    const int PrintedArrow = 618;
    /// <summary>The game parent for the crafting mat ingredient places not in use.</summary>
    const string UnusedIngredientPlaces = "UnusedIngredientLayoutGroups";
    const string CopyPrefix = "SlingshotSpecialAmmo.";
    const string Owner = "SlingshotSpecialAmmo";

    static InventoryLayoutItemGroup _rockPile;   // the backpack's pile for the rock (known at each build)
    static CraftingSystem _crafting;

    static int _rocks;
    static int? _perStone;
    static int? _rocksPerStone;
    static string _hoverTitle;
    static string _hoverLines;
    static string _hoverTotal;
    static long _hoverKey = -1L;

    internal static readonly Dictionary<Kind, ItemData> Data = new();
    internal static readonly Dictionary<int, Kind> ById = new();
    internal static readonly Dictionary<nint, Kind> ByEffectList = new();
    static readonly List<(GameObject, Kind?)> Places = new();
    static readonly List<(InventoryLayoutItemGroup, Kind)> Piles = new();
    static readonly HashSet<Kind> GameImpactDone = new();
    /// <summary>The game's ammo whose impact (or burning) a kind takes over, by the ammo properties' name.</summary>
    static readonly Dictionary<Kind, string> GameAmmo = new()
    {
        [Kind.Fire] = "MolotovAmmoLitProperties",
        [Kind.Light] = "FlareLitProperties",
        [Kind.Sticky] = "TimeBombAmmoProperties",
    };
    static readonly Dictionary<Kind, string> _ingredients = new();
    static readonly Dictionary<Kind, string> _bulk = new();

    /// <summary>Registers the pebble items once the game's item database is there. Returns false while it is not.</summary>
    static bool _registered;
    internal static bool TryRegister()
    {
        if (_registered) return true;
        if (ItemDatabaseManager._instance == null) return false;
        // This is set before the checks, so a missing rock or slingshot is logged once and never
        // retried. Returning true tells the caller to stop polling.
        _registered = true;

        var rock = ItemDatabaseManager.ItemById(SmallRock);
        var slingshot = ItemDatabaseManager.ItemById(Slingshot);
        if (rock == null || slingshot == null || rock.Ammo == null || rock.Ammo.ProjectileInfo is null)
        {
            Plugin.Logger.LogError($"Small rock or slingshot not found in the game's items (rock={rock != null}, ammo={rock?.Ammo != null}, slingshot={slingshot != null}): no special pebbles.");
            return true;
        }

        var stunGun = ItemDatabaseManager.ItemById(StunGunAmmo)?.Ammo?.ProjectileInfo;  // for electric
        ModLog.Trace($"Stun gun ammo: {stunGun?._statusEffects?.Count ?? 0} status effect(s), projectile type {stunGun?._projectileType}");
        var printArrow = ItemDatabaseManager.ItemById(PrintedArrow)?.Ammo?.ProjectileInfo;

        foreach (var kind in Kinds.All)
        {
            var id = Plugin.Kinds[kind].ItemId.Value;
            var it = GameItems.Add(Owner, id, rock, $"SlingshotPebble{kind}");
            if (it == null) { Plugin.Logger.LogError($"Item id {id} is already used (another mod?): {kind} pebbles are off. Change [{kind}] ItemId."); continue; }

            // The ammo asset is copied so the pebble's changes never reach the small rock.
            // DontUnloadUnusedAsset keeps Unity from unloading the copy, since no scene object
            // references it.
            var ammo = Object.Instantiate(rock.Ammo);
            ammo.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ammo.ProjectileInfo = CopyOf(rock.Ammo.ProjectileInfo);

            // The pebbles' own status effect list.
            var effects = new Il2CppSystem.Collections.Generic.List<StatusEffect>();
            if (kind == Kind.Electric && stunGun?._statusEffects is not null)
                foreach (var effect in stunGun._statusEffects) effects.Add(effect);
            // CopyOf shares the small rock's status effect list, so each kind gets a fresh list
            // here. Adding effects to the shared list would hand them to the small rock and to
            // every other pebble.
            ammo.ProjectileInfo._statusEffects = effects;
            if (kind == Kind.Electric && stunGun is not null)
                ModLog.Trace($"Electric: {CopyImpact(stunGun, ammo.ProjectileInfo)} (stun gun)");
            if (kind == Kind.Electric)
            {
                // For example, a rock damage of 10 with a scale of 3 wants 30. With stun gun ammo
                // at 20, the damage becomes 20. Without the stun gun ammo, the full 30 is used.
                float wanted = rock.Ammo.ProjectileInfo.muzzleDamage * Plugin.ElectricDamageScale.Value;
                ammo.ProjectileInfo.muzzleDamage = stunGun is not null ? Mathf.Min(wanted, stunGun.muzzleDamage) : wanted;
                ModLog.Trace($"Electric: damage {ammo.ProjectileInfo.muzzleDamage} (wanted {wanted}, stun gun {stunGun?.muzzleDamage}, small rock {rock.Ammo.ProjectileInfo.muzzleDamage})");
            }
            if (kind == Kind.Gold)
            {
                // The 3D printed arrow's damage; GoldDamageScale (at most 1) scales it.
                if (printArrow is null) Plugin.Logger.LogWarning("Gold pebbles: the game's 3D printed arrow was not found, they hit like a small rock.");
                else ammo.ProjectileInfo.muzzleDamage = printArrow.muzzleDamage * Mathf.Min(Plugin.GoldDamageScale.Value, 1f);
                ModLog.Trace($"Gold: damage {ammo.ProjectileInfo.muzzleDamage} (3D printed arrow {printArrow?.muzzleDamage}, small rock {rock.Ammo.ProjectileInfo.muzzleDamage})");
            }
            if (kind is Kind.Poison or Kind.Fire)
                ModLog.Trace($"{kind}: {AddArrowEffects(kind == Kind.Poison ? ArrowUpgradeItemData.Type.Poison : ArrowUpgradeItemData.Type.Fire, effects)} status effect(s) of the game's {(kind == Kind.Poison ? "poison" : "fire")} arrow");
            it._ammoProperties = ammo;

            Data[kind] = it;
            ById[id] = kind;
            // The key is the native pointer of this kind's own effect list. Each kind gets a new
            // list, and later effects are added to that same list, so the pointer maps a
            // projectile's effect list back to its kind.
            ByEffectList[effects.Pointer] = kind;
            // Disabled kinds are still registered in Data and ById. They are only left out of the
            // slingshot's ammo list.
            if (Plugin.Kinds[kind].Enabled.Value) slingshot._compatibleAmmo.Add(new ItemData.CompatibleAmmoIdsForList
            {
                _itemId = id,
            });
            else ModLog.Trace($"{kind} pebbles are off ([{kind}] Enabled = false): not added to the slingshot's ammo.");
        }
        AddTexts();
        ModLog.Trace($"Registered {Data.Count} special pebble item(s): {string.Join(", ", ById.Keys)}");
        return true;
    }

    /// <summary>Adds the status effects of the first arrow upgrade of the given type and returns how many.</summary>
    static int AddArrowEffects(ArrowUpgradeItemData.Type type, Il2CppSystem.Collections.Generic.List<StatusEffect> into)
    {
        foreach (var itemId in Arrows)
        {
            var list = ItemDatabaseManager.ItemById(itemId)?._arrowUpgradeItemData?.UpgradeDataList;
            if (list is null) continue;
            foreach (var effect in list)
            {
                // Only the first matching upgrade is taken, so its effects are added once and the
                // search ends.
                if (effect is null || effect.Type != type || effect.StatusEffects is null) continue;
                foreach (var status in effect.StatusEffects) into.Add(status);
                return effect.StatusEffects.Count;
            }
        }
        Plugin.Logger.LogWarning($"The game's {type} arrow effects were not found: those pebbles lose that effect.");
        return 0;
    }

    /// <summary>
    /// Takes the game's impact effects (or burning for fire) from its loaded ammo properties, found by name;
    /// ammo not loaded yet is retried at the next call.
    /// </summary>
    static void TryGameImpacts()
    {
        AmmoProperties[]? loaded = null;
        foreach (var (kind, source) in GameAmmo)
        {
            if (GameImpactDone.Contains(kind) || !Data.TryGetValue(kind, out var it)) continue;
            // The lookup of all loaded ammo runs once per call, and only when some kind still
            // needs its impact.
            loaded ??= Resources.FindObjectsOfTypeAll<AmmoProperties>();
            ProjectileInfo? from = null;
            // Without a break, the last ammo with a matching name wins.
            foreach (var ap in loaded) if (ap.name == source) from = ap.ProjectileInfo;
            if (from is null) { ModLog.Trace($"{kind}: the game's {source} is not loaded yet, retried at the next world setup."); continue; }
            // The kind is marked done before its effects are added, so a later world setup never
            // adds the burning effects to the same list a second time.
            GameImpactDone.Add(kind);

            var to = it._ammoProperties.ProjectileInfo;
            if (kind == Kind.Fire)
            {
                // Burning only (lit molotov).
                if (from._statusEffects is not null) foreach (var effect in from._statusEffects) to._statusEffects.Add(effect);
                ModLog.Trace($"Fire: {from._statusEffects?.Count ?? 0} burning effect(s) from the lit molotov; impact kept: {(to.impactObject != null ? to.impactObject.name : "none")} (flames: Fire.cs)");
                continue;
            }
            // The rock's impact object is kept before CopyImpact overwrites it, because
            // PebbleImpact builds the pebble's impact from both objects.
            var rockImpact = to.impactObject;
            ModLog.Trace($"{kind}: {CopyImpact(from, to)} ({source})");
            if (from.impactObject != null) to.impactObject = Effects.PebbleImpact(kind, from.impactObject, rockImpact);
        }
    }

    /// <summary>Copies the impact object fields from one projectile to another.</summary>
    static string CopyImpact(ProjectileInfo from, ProjectileInfo to)
    {
        if (from.impactObject == null) return "no impact object to copy";
        to.impactObject = from.impactObject;
        to.skipImpactObject = from.skipImpactObject;
        to.pooledImpactObject = from.pooledImpactObject;
        to.impactObjectPoolName = from.impactObjectPoolName;
        to.impactObjectKeepRotation = from.impactObjectKeepRotation;
        return "impact object " + from.impactObject.name;
    }

    /// <summary>A new projectile info with the given one's values.</summary>
    internal static ProjectileInfo CopyOf(ProjectileInfo s) => new(s.muzzleDamage, s.maxSpeed, s.weight,
        s.diameter, s.dragCoefficient, s.hitMask, s.impactObject, s.ricochetProbabilityMultiplier)
    {
        skipImpactObject = s.skipImpactObject,
        floatsInLiquid = s.floatsInLiquid,
        ignoreInstigator = s.ignoreInstigator,
        pooledImpactObject = s.pooledImpactObject,
        impactObjectPoolName = s.impactObjectPoolName,
        impactObjectKeepRotation = s.impactObjectKeepRotation,
        precalculatedDrag = s.precalculatedDrag,
        _statusEffects = s._statusEffects,
        _dismember = s._dismember,
        _impactType = s._impactType,
        _projectileType = s._projectileType,
        _meleeType = s._meleeType,
        _explosionType = s._explosionType,
        _explosionDamage = s._explosionDamage,
    };

    /// <summary>
    /// The pebbles' name, plural and description in the player's language; stops at the first failure.
    /// </summary>
    internal static void AddTexts()
    {
        var language = GameItems.Language;
        foreach (var (kind, it) in Data)
        {
            var item = Plugin.Kinds[kind];
            if (!GameItems.SetTexts(it, Texts.Get(language, kind, Texts.Part.Name, item.Name.Value),
                    Texts.Get(language, kind, Texts.Part.Plural, item.Plural.Value),
                    Texts.Get(language, kind, Texts.Part.Description, item.Description.Value)))
            {
                Plugin.Logger.LogWarning("Game text table 'Items' not ready: names may show as keys until the next load.");
                // One failure stops the loop, because the table is not ready for any kind yet.
                return;
            }
        }
    }

    /// <summary>The kind's plural in the selected language.</summary>
    internal static string Plural(Kind kind) => Texts.Get(LocalizationSettings.SelectedLocale?.Identifier.Code, kind,
        Texts.Part.Plural, Plugin.Kinds[kind].Plural.Value);

    /// <summary>
    /// The places for the current pebbles: a backpack pile per pebble and crafting mat results and
    /// ingredient spots, with their recipes. Returns false when the small rock's places are not found yet.
    /// </summary>
    internal static bool BuildWorld(PlayerInventory inventory, CraftingSystem crafting)
    {
        // Drop the piles of an earlier build first.
        foreach (var (group, _) in Piles) if (group != null) Object.Destroy(group.gameObject);
        Places.Clear();
        Piles.Clear();
        // With no registered items there is nothing to place. True stops the retries.
        if (Data.Count == 0) return true;
        AddTexts();
        TryGameImpacts();

        var ingRoot = crafting._ingredientLayoutGroups;                   // the crafting mat spots (ingredient groups)
        var active = ingRoot.GetComponentsInChildren<IngredientLayoutItemGroup>(true);
        var resRoot = crafting._craftingResultLayoutGroups;               // and their results
        var outputs = resRoot.GetComponentsInChildren<CraftingResultLayoutItemGroup>(true);
        // The parent of unused places is optional. Without it, only ingredients already on the mat
        // get a place.
        var unusedParent = ingRoot.parent != null ? ingRoot.parent.Find(UnusedIngredientPlaces) : null;
        var unused = unusedParent == null ? null : unusedParent.GetComponentsInChildren<IngredientLayoutItemGroup>(true);

        var rockPile = LiveRockPile(inventory);                           // the backpack's pile (not the copies)
        if (rockPile != null) ModLog.Trace($"Backpack small rock pile chosen: {PathOf(rockPile.transform)}");
        _rockPile = rockPile;
        _crafting = crafting;
        CraftingResultLayoutItemGroup? rockOut = null;                    // the small rock's crafting mat result
        // The last matching result wins.
        foreach (var output in outputs) if (output._itemId == SmallRock) rockOut = output;
        if (rockPile == null || rockOut == null)
        {
            // This is logged once per inventory. False makes the caller retry the build.
            ModLog.Once($"rock places {inventory.Pointer}", $"Small rock places not found (backpack={rockPile != null}, crafting mat result={rockOut != null}): special pebbles cannot be shown or crafted yet; retried when the inventory opens.", LogLevel.Error);
            return false;
        }

        // Copies from an earlier build are still in the parents: drop them.
        foreach (var parent in new Transform[] { rockPile.transform.parent, rockOut.transform.parent })
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i);
                if (!child.name.StartsWith(CopyPrefix)) continue;
                var older = child.GetComponent<CraftingResultLayoutItemGroup>();
                // The result group list would otherwise keep a destroyed copy.
                if (older != null) crafting._craftingResultLayoutItemGroups.Remove(older);
                Object.Destroy(child.gameObject);
            }

        // Stone into small rocks.
        if (RocksPerStone > 0)
        {
            AddResultSlots(rockOut, RocksPerStone);
            // This is the only recipe added with last: true, which passes false as the final
            // argument of Recipes.Add.
            AddRecipe(StoneRecipe, SmallRock, RocksPerStone, new List<(int, int)> { (Stone, 1) }, crafting, last: true);
        }
        else ModLog.Trace("No stone-to-small-rocks recipe: [General] SmallRocksPerStone is 0.");

        var ingOffset = Offset(Plugin.ResultOffset);    // result copies' offset
        var spot = Offset(Plugin.BackpackSpot);         // where the copies of the backpack pile go
        var holder = new GameObject("SlingshotSpecialAmmo.Holder");
        // Instantiating under an inactive holder means the copies' components do not wake until
        // Wake moves them under their real parent, which happens after their ids and names are
        // set.
        holder.SetActive(false);  // the copies are made inactive here and woken under their real parents
        try
        {
            foreach (var (kind, it) in Data)
            {
                if (!Plugin.Kinds[kind].Enabled.Value) { ModLog.Trace($"{kind} pebbles are off ([{kind}] Enabled = false): no backpack place, no recipe."); continue; }

                // Backpack: a copy of the game's pile with only one slot.
                int id = it._id;
                var pilePlace = Copy(rockPile.gameObject, holder, id, it._name, Vector3.zero, null);
                var pile = pilePlace.GetComponent<InventoryLayoutItemGroup>();
                pile._itemId = id;
                pile._itemData = it;
                pile._startDisabled = false;
                // The copy keeps the game pile's inventory link, and one is set only when the link
                // is missing.
                if (pile._inventory == null) pile._inventory = inventory;
                int kept = KeepOneSlot(pile);
                Wake(pilePlace, rockPile.transform.parent);
                // The pile is moved only after Wake, because the slot's position is read under the
                // real parent.
                string moved = MoveFirstSlotTo(pile, spot);
                Piles.Add((pile, kind));
                ModLog.Trace($"{kind} pebble place created: {PathOf(pilePlace.transform)}, {kept} slot(s) of the game's pile hidden, its pebble at {moved}");

                // Crafting mat result: a copy of the small rock's.
                var outPlace = Copy(rockOut.gameObject, holder, id, it._name, ingOffset, kind);
                var output = outPlace.GetComponent<CraftingResultLayoutItemGroup>();
                output._itemId = id;                                      // the copy inherited the small rock's id
                output._itemData = it;
                // There are enough slots for either recipe. With Rocks 3 and PebblesPerStone 5,
                // the result spot gets 5 slots.
                AddResultSlots(output, Math.Max(Rocks, PebblesPerStone));
                Wake(outPlace, rockOut.transform.parent);
                if (!crafting._craftingResultLayoutItemGroups.Contains(output)) crafting._craftingResultLayoutItemGroups.Add(output);

                if (!Parse.TryIngredients(IngredientsOf(kind), out var recipe, out string problem))
                { Plugin.Logger.LogError($"[{kind}] Ingredients: {problem}. {kind} pebbles cannot be crafted."); }
                else
                {
                    // The configured ingredients never include the rocks. With Rocks 3, the recipe
                    // takes 3 small rocks plus those ingredients and yields 3 pebbles, so the
                    // rocks are turned over one to one.
                    recipe.Insert(0, (SmallRock, Rocks));  // the pebble's own rocks, first in the list
                    foreach (var (ingId, _) in recipe)
                    {
                        EnsureIngredientPlace(kind, ingId, active, unused, ingRoot, holder, crafting);
                        MarkAsMaterial(ingId);
                    }
                    AddRecipe($"SlingshotPebble{kind}Recipe", it._id, Rocks, recipe, crafting);

                    var bulkText = BulkIngredientsOf(kind);
                    if (string.IsNullOrWhiteSpace(bulkText)) ModLog.Trace($"No bulk recipe for {kind} pebbles: [{kind}] BulkIngredients is empty.");
                    else if (!Parse.TryIngredients(bulkText, out var bulk, out problem))
                        Plugin.Logger.LogError($"[{kind}] BulkIngredients: {problem}. No bulk recipe for {kind} pebbles.");
                    else
                    {
                        // The bulk recipe takes 1 stone plus the bulk ingredients and yields
                        // PebblesPerStone pebbles.
                        bulk.Insert(0, (Stone, 1));  // one stone per bulk recipe
                        foreach (var (ingId, _) in bulk)
                        {
                            EnsureIngredientPlace(kind, ingId, active, unused, ingRoot, holder, crafting);
                            MarkAsMaterial(ingId);
                        }
                        AddRecipe($"SlingshotPebble{kind}BulkRecipe", it._id, PebblesPerStone, bulk, crafting);
                    }
                }
            }
        }
        finally { Object.Destroy(holder); }

        JoinBackpackLists(inventory, rockPile);
        ModLog.Trace($"Special pebbles placed in the backpack and on the crafting mat ({Places.Count} place(s)).");
        return true;
    }

    /// <summary>Hides and removes all but a pile's first slot and returns how many.</summary>
    static int KeepOneSlot(InventoryLayoutItemGroup g)
    {
        var list = g._layoutItems;
        if (list is null) return 0;
        int hidden = 0;
        // The loop stops at index 1, so the first slot always stays. The other slots are only
        // deactivated and dropped from the list, not destroyed.
        for (int i = list.Count - 1; i >= 1; i--)
        {
            if (list[i] != null) list[i].gameObject.SetActive(false);
            list.RemoveAt(i);
            hidden++;
        }
        return hidden;
    }

    /// <summary>Moves the pile so its first slot lands on the spot. Returns its place, or a note when there is no slot.</summary>
    static string MoveFirstSlotTo(InventoryLayoutItemGroup g, Vector3 spot)
    {
        var list = g._layoutItems;
        var pileParent = g.transform.parent;
        if (list is null || list.Count == 0 || list[0] == null || pileParent == null) return "nowhere (no slot)";
        var slot = pileParent.InverseTransformPoint(list[0].transform.position);
        // X and z are aligned to the spot, but spot.y is added as a plain lift. For example, a
        // slot at (0.2, 0.1, -0.3) and a spot of (0.5, 0.02, 0) move the pile by (0.3, 0.02, 0.3).
        g.transform.localPosition += new Vector3(spot.x - slot.x, spot.y, spot.z - slot.z);
        return $"{pileParent.InverseTransformPoint(list[0].transform.position)} in the backpack";
    }

    /// <summary>Adds result slots, copies of the first one, until there are count.</summary>
    static void AddResultSlots(CraftingResultLayoutItemGroup r, int count)
    {
        if (r._layoutItems is null || r._layoutItems.Count == 0)
        { Plugin.Logger.LogError("Crafting mat result spot has no slot: crafted pebbles may not show."); return; }
        var template = r._layoutItems[0];
        var offset = Offset(Plugin.ResultSpacing);
        // Counting starts at the existing slot count, so the existing slots stay where they are.
        // One slot, a count of 3 and spacing (0.1, 0, 0) add slots at +0.1 and +0.2.
        for (int i = r._layoutItems.Count; i < count; i++)
        {
            var go = Object.Instantiate(template.gameObject, template.transform.parent);
            go.transform.localPosition = template.transform.localPosition + offset * i;
            r._layoutItems.Add(go.GetComponent<CraftingResultLayoutItem>());
        }
    }

    /// <summary>
    /// Makes sure an ingredient has a spot on the crafting mat: nothing to do when the mat or an earlier
    /// copy already has one, otherwise a copy of the game's unused place for it.
    /// </summary>
    static void EnsureIngredientPlace(Kind kind, int ingId, IngredientGroups? active, IngredientGroups? unused, Transform ingRoot, GameObject holder, CraftingSystem crafting)
    {
        foreach (var g in active)
            if (g != null && g._itemId == ingId) return;  // already on the mat

        // Places holds the ingredient copies made by earlier kinds in this build. This check stops
        // a second copy for an ingredient that two kinds share.
        foreach (var (parked, _) in Places)
            if (parked != null && parked.GetComponent<IngredientLayoutItemGroup>()?._itemId == ingId) return;

        IngredientLayoutItemGroup? source = null;
        if (unused is not null) foreach (var g in unused) if (g != null && g._itemId == ingId) source = g;
        if (source == null)
        {
            Plugin.Logger.LogError($"[{kind}] Ingredients: item {ingId} has no place on the crafting mat, even unused: it cannot be laid there, so {kind} pebbles cannot be crafted. Pick another ingredient.");
            return;
        }

        var go = Copy(source.gameObject, holder, ingId, source.gameObject.name, Vector3.zero, null);

        // Per-kind spot and turn for the copied slots, where the config has them.
        var (spot, turn) = kind switch {
            Kind.Light => (Plugin.LightMatSpot, Plugin.LightMatTurn),
            Kind.Sticky => (Plugin.StickyMatSpot, Plugin.StickyMatTurn),
            _ => (null, null) };
        var items = go.GetComponent<IngredientLayoutItemGroup>()._layoutItems;
        if (spot != null && items is not null)
            foreach (var item in items)
            {
                item.transform.localPosition = Offset(spot);
                item.transform.localRotation = Quaternion.Euler(Offset(turn));
            }
        Wake(go, ingRoot);
        crafting._ingredientLayoutItemGroups.Add(go.GetComponent<IngredientLayoutItemGroup>());
        ModLog.Trace($"Crafting mat place enabled for ingredient {ingId} (the game's own unused place {source.gameObject.name}), {items?.Count ?? 0} slot(s) " + (spot != null && items is not null && items.Count > 0
            ? $"laid at {items[0].transform.localPosition}, turned {items[0].transform.localEulerAngles} ([{kind}] MatSpot/MatTurn), world {items[0].transform.position}"
            : "left where the game put them (mat origin)"));
    }

    static void MarkAsMaterial(int ingId) => Recipes.MarkAsMaterial(Owner, ingId);

    // ---- helpers ----
    /// <summary>The backpack's small rock pile: a scene instance that is not one of ours; one linked to this
    /// inventory wins, then a shown or active one.</summary>
    static InventoryLayoutItemGroup? LiveRockPile(PlayerInventory inventory)
    {
        InventoryLayoutItemGroup? best = null;
        int bestScore = -1;
        foreach (var g in Resources.FindObjectsOfTypeAll<InventoryLayoutItemGroup>())
        {
            if (g == null || g._itemId != SmallRock) continue;
            // An invalid scene marks a prefab or asset rather than a live pile. The prefix
            // excludes this mod's own copies.
            if (!g.gameObject.scene.IsValid() || g.name.StartsWith(CopyPrefix)) continue;
            int shown = g.GetActiveVisualCount();
            var mine = g._inventory != null && g._inventory.Pointer == inventory.Pointer;
            // A pile linked to this inventory scores 2, and being shown or active scores 1 each,
            // for at most 4. The comparison is strict, so on a tie the first pile found stays.
            int score = (mine ? 2 : 0) + (shown > 0 ? 1 : 0) + (g.gameObject.activeInHierarchy ? 1 : 0);
            ModLog.Trace($"Small rock pile candidate: {PathOf(g.transform)}, linked to your inventory {mine}, shown {shown}, active {g.gameObject.activeInHierarchy}, score {score}");
            if (score > bestScore) { best = g; bestScore = score; }
        }
        return best;
    }

    /// <summary>The path from the scene's root to this object, for the log.</summary>
    static string PathOf(Transform t) => t.parent == null ? t.name : $"{PathOf(t.parent)}/{t.name}";

    static Vector3 Offset(ConfigEntry<string> entry)
    {
        string value = entry.Value;
        if (Parse.TryVector(value, out float x, out float y, out float z)) return new Vector3(x, y, z);

        // Each distinct bad value is warned about once and then treated as the origin.
        ModLog.Once($"offset {entry.Definition.Section}/{entry.Definition.Key}={value}", $"[{entry.Definition.Section}] {entry.Definition.Key} '{entry.Value}' is not 'x, y, z': using 0, 0, 0.", LogLevel.Warning);
        return Vector3.zero;
    }

    /// <summary>A copy of a game group's place under the holder, given the pebble's (or ingredient's) id and name.</summary>
    static GameObject Copy(GameObject template, GameObject holder, int id, string itemName, Vector3 offset, Kind? kind)
    {
        var go = Object.Instantiate(template, holder.transform);
        // The prefix is what later builds and LiveRockPile use to tell these copies from the
        // game's objects.
        go.name = CopyPrefix + itemName;
        go.transform.localPosition += offset;
        foreach (var locator in go.GetComponentsInChildren<ItemRenderable>(true))
            locator._itemId = id;
        foreach (var locator in go.GetComponentsInChildren<ItemLocatorTag>(true))
        {
            locator._itemId = id;
            locator._name = itemName;
        }
        // Piles and ingredient copies are stored with a null kind, so PaintPlaces skips them here.
        // Piles are painted through Piles instead.
        Places.Add((go, kind));
        return go;
    }

    /// <summary>Moves the copy under its parent and activates it.</summary>
    static void Wake(GameObject copy, Transform parent)
    {
        // With worldPositionStays false, the local position set under the holder becomes the
        // position relative to the real parent.
        copy.transform.SetParent(parent, false);
        copy.SetActive(true);
    }

    /// <summary>The config values, read once.</summary>
    static int Rocks => _rocks > 0 ? _rocks : _rocks = Plugin.RocksPerCraft.Value;
    static string IngredientsOf(Kind kind) => _ingredients.TryGetValue(kind, out var value) ? value : _ingredients[kind] = Plugin.Kinds[kind].Ingredients.Value;
    static string BulkIngredientsOf(Kind kind) => _bulk.TryGetValue(kind, out var value) ? value : _bulk[kind] = Plugin.Kinds[kind].BulkIngredients.Value ?? "";
    static int PebblesPerStone => _perStone ??= Plugin.PebblesPerStone.Value;
    static int RocksPerStone => _rocksPerStone ??= Plugin.SmallRocksPerStone.Value;

    static void AddRecipe(string recipeName, int resultId, int resultCount, List<(int Id, int Count)> parts, CraftingSystem crafting, bool last = false) =>
        Recipes.Add(Owner, crafting, recipeName, resultId, resultCount, parts, !last);

    /// <summary>Paints the places and backpack piles in their kind's look.</summary>
    internal static void PaintPlaces()
    {
        foreach (var (place, kind) in Places)
            if (place != null && kind.HasValue) Looks.Paint(place, kind);
        foreach (var (pile, _) in Piles)
            if (pile != null) Looks.PaintBackpack(pile.gameObject);
    }

    /// <summary>Shows the carried special pebbles' counts in the hover panel of a backpack pebble.</summary>
    internal static void ShowCounts(HudGui hud, ItemInstance item, bool onMat)
    {
        // Only a hovered special pebble in the backpack shows the counts, never one on the
        // crafting mat.
        if (onMat || item is null) return;
        var data = item.Data;
        if (data == null || !ById.ContainsKey(data._id)) return;
        var inv = LocalPlayer.Inventory;
        var info = hud._inventoryItemInfoView;
        if (inv == null || info is null) return;

        long key = 17L;
        int total = 0;
        foreach (var kind in Kinds.All)
        {
            // The second argument is true here, so the hover counts include equipped pebbles. The
            // piles count without them.
            int amount = Data.TryGetValue(kind, out var it) ? inv.AmountOf(it._id, true, false) : 0;
            total += amount;
            // This is a rolling hash of every kind's count (seed 17, factor 31), and the texts are
            // rebuilt only when it changes. Counts 2 and 0 give (17*31+2)*31+0 = 16399.
            key = key * 31L + amount;
        }
        if (key != _hoverKey)
        {
            var language = LocalizationSettings.SelectedLocale?.Identifier.Code;
            var lines = new List<string>();
            foreach (var kind in Kinds.All)
            {
                if (!Data.TryGetValue(kind, out var it)) continue;
                int amount = inv.AmountOf(it._id, true, false);
                if (amount > 0) lines.Add(Texts.CountLine(Plural(kind), amount));
            }
            _hoverTitle = Texts.BackpackTitle(language, Plugin.BackpackTitle.Value);
            _hoverLines = string.Join("\n", lines);
            _hoverTotal = total.ToString();
            _hoverKey = key;
            ModLog.Trace($"Backpack pebble hovered: {_hoverLines.Replace("\n", ", ")} (total {total})");
        }
        if (info._title != null) info._title.text = _hoverTitle;
        if (info._description != null) info._description.text = _hoverLines;
        var amountText = info._amountText;
        if (amountText != null && amountText._label != null)
        {
            amountText._displayedAmount = total;
            amountText._label.text = _hoverTotal;
        }
    }

    /// <summary>Brings each pebble pile's shown count in line with the amount owned.</summary>
    internal static void SyncPiles(PlayerInventory inv)
    {
        // The game's pile is logged only when its owned or shown count changes.
        if (_rockPile != null && ModLog.Changed(_rockPile.GetInstanceID(), "pile", HashCode.Combine(inv.AmountOf(SmallRock, false, false), _rockPile.GetActiveVisualCount())))
            ModLog.Trace(Describe("Game's small rock pile (for comparison)", _rockPile, SmallRock, inv));
        foreach (var (pile, kind) in Piles)
        {
            if (pile == null) continue;
            try
            {
                int id = pile._itemId;
                // The target is capped at the pile's slot count. KeepOneSlot leaves one slot, so
                // owning 12 pebbles still gives a target of 1.
                int wanted = Math.Min(inv.AmountOf(id, false, false), pile._layoutItems?.Count ?? 0);
                int before = pile.GetActiveVisualCount();
                int shown = before;
                bool refreshed = shown != wanted;
                string done = "already right";
                if (refreshed)
                {
                    // The game's own refresh runs first, and only the difference it leaves is
                    // added or removed by hand.
                    pile.RefreshItems();
                    shown = pile.GetActiveVisualCount();
                    done = $"game refresh {before}->{shown}";
                }
                if (shown < wanted)
                {
                    pile.TryAddItem(inv.GetItemInstanceOfType(id), id, wanted - shown);
                    done += $", added {wanted - shown}";
                }
                else if (shown > wanted)
                {
                    pile.TryRemoveItem(inv.GetItemInstanceOfType(id), id, shown - wanted);
                    done += $", removed {shown - wanted}";
                }
                Looks.PaintBackpack(pile.gameObject);
                if (ModLog.Changed(pile.GetInstanceID(), "pile", HashCode.Combine(inv.AmountOf(id, false, false), pile.GetActiveVisualCount())) || refreshed && ModLog.Full)
                    ModLog.Trace(Describe($"{kind} pile ({done})", pile, id, inv));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"{kind} pile could not be filled: {e}");
            }
        }
    }

    /// <summary>Joins the pebble piles to the backpack's lists beside the small rock's place.</summary>
    static void JoinBackpackLists(PlayerInventory inventory, InventoryLayoutItemGroup rockPlace)
    {
        var list = new List<InventoryLayoutItemGroup>();
        foreach (var (group, _) in Piles) list.Add(group);
        Backpack.JoinLists(Owner, inventory, rockPlace, list, CopyPrefix);
    }

    /// <summary>A pile's state, for the log.</summary>
    static string Describe(string what, InventoryLayoutItemGroup pile, int id, PlayerInventory inv)
    {
        var tr = pile.transform;
        int owned = inv.AmountOf(id, false, false);
        return $"{what}: item {id}, owned {owned} (+{inv.AmountOf(id, true, false) - owned} equipped), shown {pile.GetActiveVisualCount()}/{pile._layoutItems?.Count ?? 0}, " +
               $"active {pile.gameObject.activeInHierarchy}, inventory {pile._inventory != null}, parent {(tr.parent != null ? tr.parent.name : "none")}, " +
               $"position {tr.position} (local {tr.localPosition}, scale {tr.lossyScale}); {Looks.Describe(pile.gameObject)}";
    }

    /// <summary>
    /// The order matters: item 507 is searched before the printed arrow.
    /// </summary>
    static readonly int[] Arrows = { 507, PrintedArrow /* 3D printed arrow */ };
}
