using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Attributes;
using SlingshotSpecialAmmo.Logic;
using Sons.Weapon;
using TheForest.Items;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using Texts = SlingshotSpecialAmmo.Logic.Texts;

namespace SlingshotSpecialAmmo
{
    // Every frame: the effects of the landed pebbles, the world setup, and the looks of the special pebbles in hand and in the slingshot.
    public partial class Watcher : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop creates injected components through this pointer constructor.
        /// </summary>
        public Watcher(IntPtr ptr) : base(ptr) { }

        private nint _world;
        private nint _held;
        private nint _lastShot;
        private bool _pending;
        private bool _wasInInventory;

        // The slingshot in hand, looked up again until it is ready.
        private RangedWeapon _weapon;
        private int _lastAmmo;
        private int _ammoLastFrame;                      // the ammo the frame before

        // The last shot fired.
        private int _lastShotId;

        // The special pebble in hand, and the slingshot's ammo holders.
        private GameObject _handPebble;
        private Kind? _handKind;
        private Kind? _pouchKind;
        private const string PouchName = "Ammo";
        private readonly List<GameObject> _pouch = new List<GameObject>();
        private float _nextLookup;
        private float _nextTint;
        private string _lastWait;

        // Logs why the world setup waits, only when the reason changes.
        private void Wait(string why)
        {
            // The same reason is logged only once in a row, not every frame.
            if (why == _lastWait) { return; }
            _lastWait = why;
            // A null reason logs nothing. It forgets the last reason, so that reason is logged
            // again if it comes back later.
            if (why == null) { return; }
            ModLog.Trace($"World setup waits: {why}");
        }

        // The crafting system to put special pebble recipes in: the game's own, else one in the scene, searched once per world unless the backpack was opened.
        private nint _craftingSearched;
        private Sons.Crafting.CraftingSystem FindCrafting(nint world, bool opened)
        {
            var system = Sons.Crafting.CraftingSystem.Instance;
            // The game's own instance is returned straight away. The scene is searched at most
            // once per world, and again only when the backpack is opened.
            if (system != null || (world == _craftingSearched && !opened)) { return system; }
            // Recorded before the search, so a failed search is not repeated every frame for the
            // same world.
            _craftingSearched = world;
            foreach (var c in Resources.FindObjectsOfTypeAll<Sons.Crafting.CraftingSystem>())
            {
                // FindObjectsOfTypeAll also returns prefabs and assets, which have no valid scene.
                // Only a system in a loaded scene can take recipes.
                if (c.gameObject.scene.IsValid()) { return c; }
            }
            // The key holds the world, so the warning appears once per world.
            ModLog.Once($"no mat {world}", $"No crafting mat found for this world: special pebble recipes wait for the next backpack opening", LogLevel.Warning);
            return null;
        }

        private void Update()
        {
            try
            {
                Effects.Tick();
                Tick();
            }
            catch (Exception e)
            {
                // Whatever one frame fails at, the next still must run.
                Plugin.Logger.LogError($"Watcher failed, special pebbles paused until the next load: {e}");
                // Zero when there is no inventory.
                _world = LocalPlayer.Inventory != null ? LocalPlayer.Inventory.Pointer : IntPtr.Zero;
            }
        }

        private static Kind? KindOf(int itemId)
        {
            if (!Items.ById.TryGetValue(itemId, out var kind)) { return null; }
            return kind;
        }

        // The item in hand changed: the old looks are given back, the special pebble or the slingshot's ammo holders are found again.
        private void HandChanged(PlayerInventory inventory, GameObject held)
        {
            Fire.LookForArrow = true;
            // Looks are given back before the references are dropped. After the clearing below,
            // the old objects can no longer be reached.
            if (_handPebble != null) { Looks.Paint(_handPebble, null); }
            // The holders are repainted only if they were tinted before. Plain holders already
            // have their own colour.
            if (_pouchKind.HasValue)
            {
                foreach (var pouch in _pouch) { Looks.Paint(pouch, null); }
            }
            _handPebble = null;
            _handKind = _pouchKind = null;
            _pouch.Clear();
            _weapon = null;
            // Zero makes the next slingshot lookup happen at once, not after LookupSeconds.
            _nextLookup = 0f;
            var item = inventory.RightHandItem;
            // Nothing in hand: the state cleared above is the whole outcome.
            if (item == null || held == null) { return; }
            _handKind = KindOf(item._itemID);
            if (_handKind.HasValue)
            {
                _handPebble = held;
                var tinted = Looks.Paint(held, _handKind);
                if (ModLog.Full)
                {
                    ModLog.Trace($"{_handKind} pebble in hand: {tinted} renderer(s) tinted; {Looks.Describe(held)}");
                }
            }
            else if (item._itemID == Items.Slingshot)
            {
                // Inactive parts are included, so holders that are hidden right now are also found
                // and tinted later.
                foreach (var part in held.GetComponentsInChildren<Transform>(true))
                {
                    if (part.name == PouchName) { _pouch.Add(part.gameObject); }
                }
            }
        }

        // Tints the slingshot's ammo holders in the colour of the loaded ammo.
        private void PaintPouch()
        {
            var kind = KindOf(_lastAmmo);
            // Plain ammo now and plain ammo before means there is nothing to tint and nothing to
            // give back.
            if (!kind.HasValue && !_pouchKind.HasValue) { return; }
            _pouchKind = kind;
            var tinted = 0;
            // Paint returns the number of renderers it changed, and that sum is logged below.
            foreach (var pouch in _pouch) { tinted += Looks.Paint(pouch, kind); }
            ModLog.Trace($"Slingshot loaded with {kind?.ToString() ?? "plain"} ammo: {tinted} renderer(s) in its {_pouch.Count} ammo holder(s) {(kind.HasValue ? "tinted" : "given their own colour")}");
        }
    }
}
