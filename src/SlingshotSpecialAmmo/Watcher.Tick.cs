using System;
using BelneTro.SotfCommon;
using SlingshotSpecialAmmo.Logic;
using Sons.Weapon;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using Texts = SlingshotSpecialAmmo.Logic.Texts;

namespace SlingshotSpecialAmmo
{
    // The frame's work: the items, the world setup, the hand, the slingshot and its shots, and the colours.
    public partial class Watcher
    {
        private void Tick()
        {
            // Until the game's item database is there, there is nothing to register and nothing to set up.
            if (!Items.TryRegister()) { Wait("the game's item database is not loaded yet"); return; }

            var inventory = LocalPlayer.Inventory;
            if (inventory == null)
            {
                // Title screen: the next world is a new one, and the hand of this one is gone.
                _world = _held = IntPtr.Zero;
                Wait("no world loaded");
                return;
            }

            var inInventory = LocalPlayer.IsInInventory;
            var opened = inInventory && !_wasInInventory;
            _wasInInventory = inInventory;
            if (inventory.Pointer != _world || (_pending && opened))
            {
                _world = inventory.Pointer;
                var crafting = FindCrafting(_world, opened);
                // A setup that cannot be done yet stays pending until the next backpack opening.
                _pending = crafting == null || !Items.BuildWorld(inventory, crafting);
                Wait(crafting == null ? "no crafting mat yet, retried when the backpack opens"
                    : _pending ? "the small rock's places are not there yet, retried when the backpack opens" : null);
            }

            var item = inventory.RightHandItem;
            var held = item?._heldObject;
            var heldPointer = held != null ? held.Pointer : IntPtr.Zero;
            if (heldPointer != _held)
            {
                _held = heldPointer;
                HandChanged(inventory, held);
            }
            if (held != null && item._itemID == Items.Slingshot) FollowSlingshot(inventory, held);

            if (Time.time < _nextTint) { return; }
            _nextTint = Time.time + Plugin.TintSeconds.Value;
            Items.PaintPlaces();
            Items.SyncPiles(inventory);
            Looks.Tick();
            // Painted again, so a colour changed in the settings shows in hand and in the slingshot.
            if (_handPebble != null) { Looks.Paint(_handPebble, _handKind); }
            if (_pouchKind.HasValue)
            {
                foreach (var pouch in _pouch) { Looks.Paint(pouch, _pouchKind); }
            }
        }

        // The slingshot in hand: its ammo switches, which tint the holders, and its shots, which are tinted by the ammo they left with.
        private void FollowSlingshot(PlayerInventory inventory, GameObject held)
        {
            if (_weapon == null)
            {
                // The game readies the weapon a little after it is taken in hand; it is looked for again until then.
                if (Time.time < _nextLookup) { return; }
                _nextLookup = Time.time + Plugin.LookupSeconds.Value;
                var weapon = held.GetComponentInChildren<RangedWeapon>(true);
                if (weapon == null || !weapon.IsReady)
                {
                    ModLog.Trace($"Slingshot in hand not ready yet ({(weapon == null ? "no weapon part" : "weapon not ready")}): looked for again in {Plugin.LookupSeconds.Value} s");
                    return;
                }
                _weapon = weapon;
                // Zero counts the loaded ammo as a switch, so this slingshot's holders get its colour; an earlier shot is not a new one.
                _lastAmmo = 0;
                _ammoLastFrame = weapon.AmmoItemId;
                _lastShot = weapon.LastProjectile != null ? weapon.LastProjectile.Pointer : IntPtr.Zero;
                ModLog.Trace($"Slingshot ready: {_pouch.Count} ammo holder(s), ammo {weapon.AmmoItemId}");
            }

            var ammo = _weapon.AmmoItemId;
            if (ammo != _lastAmmo)
            {
                _lastAmmo = ammo;
                PaintPouch();
                var seconds = Plugin.MessageSeconds.Value;
                if (KindOf(ammo) is Kind kind && seconds > 0f && HudGui.Instance != null)
                {
                    HudGui.Instance.ShowMessage(Texts.CountLine(Items.Plural(kind), inventory.AmountOf(ammo, true, false)), seconds);
                }
            }

            var shot = _weapon.LastProjectile;
            if (shot != null && shot.Pointer != _lastShot)
            {
                _lastShot = shot.Pointer;
                _lastShotId = shot.GetInstanceID();
                // The ammo of the frame before: the game may switch the ammo in the frame that fires the last pebble.
                ModLog.Trace($"Slingshot shot {_lastShotId} fired with ammo {_ammoLastFrame}");
                Looks.Shot(shot, KindOf(_ammoLastFrame));
            }
            _ammoLastFrame = ammo;
        }
    }
}
