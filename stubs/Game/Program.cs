// The stand-in game's start: loads the plug-ins from BepInEx/plugins under the game's folder (the first
// argument, else the program's own folder) as BepInEx does, then runs the frame loop on typed commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Ballistics;
using BepInEx.Unity.IL2CPP;
using Sons.Items.Core;
using Sons.Weapon;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Object = UnityEngine.Object;

internal static class Program
{
    private const string Help = "world, title, wait <seconds>, give <id> <count>, open, close, equip <id>, ammo <id>, shoot <ground|enemy|wall>, " +
        "enemy <x> <y> <z>, hover <id>, mat <id> <count>, craft, set <section> <key> <value>, lang <code>, look <name>, objects, quit";
    private static readonly string[] InWorld = { "give", "open", "close", "equip", "ammo", "shoot", "enemy", "hover", "mat", "craft" };
    private static World _world;

    /// <summary>
    /// Unlike a real game, whose engine advances frames on its own clock, this loop steps the
    /// engine once after start-up and once after each command, quit, blank and '#' lines aside, so
    /// game time passes only as commands arrive or through 'wait'.
    /// </summary>
    private static void Main(string[] args)
    {
        IL2CPPChainloader.LoadPlugins(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        Content.StartUp();
        EngineLoop.Step();
        Console.WriteLine($"Game started. Commands: {Help}");
        for (string line; (line = Console.ReadLine()) != null;)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            if (words[0] == "quit") break;
            Console.WriteLine(Run(words, line) ?? "");
            EngineLoop.Step();
        }
    }

    private static bool Int(string text, out int value) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    private static bool Float(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>Carries out one command and says what the game shows; a wrong one says why and changes nothing.</summary>
    private static string Run(string[] words, string line)
    {
        string Arg(int i) => i < words.Length ? words[i] : "";
        switch (words[0])
        {
            case "world":
                if (_world != null) World.Unload();
                _world = Content.LoadWorld();
                return "World loaded";
            case "title":
                if (_world == null) return "Already on the title screen";
                World.Unload();
                _world = null;
                return "Title screen";
            case "wait":
                if (!Float(Arg(1), out var seconds) || seconds < 0) return "Usage: wait <seconds>";
                // The frame that follows every command is the last of these.
                for (var i = 1; i < Math.Round(seconds / EngineLoop.FrameSeconds); i++) EngineLoop.Step();
                return $"Waited {seconds} s";
            case "set": return Set(Arg(1), Arg(2), string.Join(' ', words.Skip(3)));
            case "lang":
                if (Arg(1) == "") return "Usage: lang <code>";
                LocalizationSettings.SelectedLocale = Locale.CreateLocale(Arg(1));
                return $"Language {Arg(1)}";
            case "look": return Look(line.Trim().Substring(4).Trim());
            case "objects":
                return string.Join("\n", Resources.FindObjectsOfTypeAll<GameObject>()
                    .Where(g => g.scene.IsValid() && g.transform.parent == null && g.hideFlags != HideFlags.HideAndDontSave)
                    .Select(g => $"{g.name}{(g.activeSelf ? "" : " (inactive)")} at {g.transform.position}"));
        }
        if (!InWorld.Contains(words[0])) return $"Unknown command '{words[0]}'. Commands: {Help}";
        if (_world == null) return "No world loaded: type 'world' first";
        var inventory = _world.Inventory;
        ItemData Item(int i) => Int(Arg(i), out var id) ? ItemDatabaseManager.ItemById(id) : null;
        var held = inventory.RightHandItem == null ? null : ItemDatabaseManager.ItemById(inventory.RightHandItem._itemID);
        switch (words[0])
        {
            case "give":
                if (Item(1) is not ItemData given || !Int(Arg(2), out var count) || count < 1) return "Usage: give <item id> <count of at least 1>";
                inventory.Change(given._id, count);
                return $"Received {count} {given.Text("Name")} ({given._id})";
            case "open":
                _world.Open();
                return "Backpack opened";
            case "close":
                LocalPlayer.IsInInventory = false;
                return "Backpack closed";
            case "equip":
                if (Arg(1) == "0")
                {
                    _world.Equip(null);
                    return "Hand empty";
                }
                if (Item(1) is not ItemData item || inventory.AmountOf(item._id, true, false) < 1) return "Usage: equip <id of an item you carry>, 0 to empty the hand";
                if (item._heldPrefab == null) return $"{item.Text("Name")} cannot be held";
                _world.Equip(item);
                return $"In hand: {item.Text("Name")}";
            case "ammo":
                if (held?._id != 459) return "Take the slingshot in hand first";
                if (Item(1) is not ItemData ammo || !held._compatibleAmmo.Any(c => c._itemId == ammo._id) || inventory.AmountOf(ammo._id, true, false) < 1)
                    return "Usage: ammo <id of slingshot ammo you carry>";
                inventory.RightHandItem._heldObject.GetComponentInChildren<RangedWeapon>(true).AmmoItemId = ammo._id;
                return $"Slingshot loaded with {ammo.Text("Name")}";
            case "shoot":
                var target = Arg(1) switch
                {
                    "ground" => new Target(_world.Ground, new Vector3(0f, 0f, 5f), Vector3.up),
                    "wall" => new Target(_world.Wall, new Vector3(0f, 1f, 8f), new Vector3(0f, 0f, -1f)),
                    "enemy" => new Target(_world.Enemy, _world.Enemy.transform.position + Vector3.up, new Vector3(0f, 0f, -1f)),
                    _ => (Target?)null,
                };
                if (target == null) return "Usage: shoot <ground|enemy|wall>";
                if (held?._id == 459) return inventory.RightHandItem._heldObject.GetComponentInChildren<RangedWeapon>(true).Shoot(target.Value);
                return held?.Ammo != null ? _world.Throw(held, target.Value) : "Nothing in hand to shoot or throw";
            case "enemy":
                if (!Float(Arg(1), out var x) || !Float(Arg(2), out var y) || !Float(Arg(3), out var z)) return "Usage: enemy <x> <y> <z>";
                _world.Enemy.transform.position = new Vector3(x, y, z);
                return $"Enemy at {_world.Enemy.transform.position}";
            case "hover":
                if (!LocalPlayer.IsInInventory) return "Open the backpack first";
                if (Item(1) is not ItemData hovered || inventory.GetItemInstanceOfType(hovered._id) is not { } instance) return "Usage: hover <id of an item you carry>";
                HudGui.Instance.ShowInventoryItemInfo(instance, false);
                var view = HudGui.Instance._inventoryItemInfoView;
                return $"Hover panel: {view._title.text} | {view._description.text.Replace("\n", "; ")} | amount {view._amountText._label.text}";
            case "mat":
                if (!LocalPlayer.IsInInventory) return "Open the backpack first";
                if (Item(1) is not ItemData laid || !Int(Arg(2), out var onMat) || onMat < 1) return "Usage: mat <item id> <count of at least 1>";
                return _world.Crafting.Lay(inventory, laid, onMat);
            default: // craft
                if (!LocalPlayer.IsInInventory) return "Open the backpack first";
                return _world.Crafting.Craft(inventory);
        }
    }

    private static string Set(string section, string key, string value)
    {
        foreach (var plugin in IL2CPPChainloader.Plugins)
        {
            try
            {
                var entry = plugin.Config[section, key];
                entry.SetSerializedValue(value);
                return $"[{section}] {key} = {entry.GetSerializedValue()}";
            }
            catch (System.Collections.Generic.KeyNotFoundException) { }
        }
        return $"No setting [{section}] {key}";
    }

    /// <summary>Each renderer's colour and texture texels and each light's range and colour, of every object so named.</summary>
    private static string Look(string name)
    {
        var found = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.scene.IsValid() && g.name == name).ToList();
        if (found.Count == 0) return $"Nothing named '{name}'";
        int color = Shader.PropertyToID("_BaseColor"), map = Shader.PropertyToID("_BaseColorMap");
        var text = "";
        foreach (var go in found)
        {
            text += $"{go.name}{(go.activeInHierarchy ? "" : " (hidden)")} at {go.transform.position}:";
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                var material = renderer.sharedMaterial;
                var tint = block.HasColor(color) ? block.GetColor(color) : material.GetColor(color);
                var texture = (block.HasTexture(map) ? block.GetTexture(map) : material.GetTexture(map)) as Texture2D;
                var texels = texture == null ? "none" : string.Join(" ", Enumerable.Range(0, texture.width).Select(i => texture.GetPixel(i, 0)));
                var shown = renderer.enabled && renderer.gameObject.activeInHierarchy;
                text += $"\n  renderer {renderer.name}{(shown ? "" : " (hidden)")}: colour {tint}, texels {texels}";
            }
            foreach (var light in go.GetComponentsInChildren<Light>(true))
                text += $"\n  light {light.name}: range {light.range:0.##} m, colour {light.color}";
            text += "\n";
        }
        return text.TrimEnd();
    }
}
