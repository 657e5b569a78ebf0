/*
 * Sets up the mod when BepInEx loads it. It binds every setting: the general ones first, then one
 * section per pebble kind, then the settings of each effect, then the per-kind texts. It checks
 * three whole-number settings, and carries values entered under older setting names over to the
 * current ones. Only after that does it start counting setting changes, apply the Harmony patches
 * and create the hidden, persistent object that runs Watcher every frame. Logger must be set
 * first, because Refuse writes through it during binding.
 */
using System.Collections.Generic;
using BelneTro.SotfCommon;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SlingshotSpecialAmmo.Logic;
using UnityEngine;

namespace SlingshotSpecialAmmo
{
    /// <summary>
    /// The version here and the Version constant below are separate literals, so a new release
    /// changes both.
    /// </summary>
    [BepInPlugin("galteno.sotf.slingshotspecialammo", "SlingshotSpecialAmmo", "0.1.32")]
    [BepInDependency("galteno.sotf.azneanlib")]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Written into the load message at the end of Load.
        /// </summary>
        internal const string Version = "0.1.32";
        /// <summary>
        /// Null until Load assigns it; Watcher and the Refuse checks log through it.
        /// </summary>
        internal static ManualLogSource Logger;

        /// <summary>
        /// All these entries are null until Load binds them, so any reader must run after Load.
        /// </summary>
        internal static ConfigEntry<int> RocksPerCraft, PebblesPerStone, SmallRocksPerStone, FuseSeconds, StickyFuseSeconds;
        /// <summary>
        /// None of these float settings goes through Refuse: their advised ranges live only in the
        /// descriptions and are not enforced here.
        /// </summary>
        internal static ConfigEntry<float> ExplosionDamage, ExplosionDamageScale, ExplosionRadius, ExplosionEffectScale,
            ExplosionVolume, ElectricDamageScale, FlameSeconds, StickyRadius, StickyDamageScale, GoldDamageScale,
            MessageSeconds, LookupSeconds, TintSeconds, LightRange, LightSeconds;
        internal static ConfigEntry<string> ResultOffset, ResultSpacing, FireSound, BackpackSpot, BackpackTitle, LightColor,
            LightMatSpot, LightMatTurn, StickyMatSpot, StickyMatTurn;
        internal static ConfigEntry<bool> FullLogging, ExplosionShake;

        // Refuses a value out of the advised range: logs it, puts back the default.
        private static void Refuse(ConfigEntry<int> e, System.Func<int, bool> breaks, string why)
        {
            // A local function, so each call reads e.Value afresh: the same test serves for the
            // value loaded from the file and for every later edit.
            void Check()
            {
                // Example: RocksPerCraft = 0 makes n < 1 true, so a warning is logged and the
                // value is set back to 5; a value of 3 returns here untouched.
                if (!breaks(e.Value)) { return; }
                Plugin.Logger.LogWarning($"[{e.Definition.Section}] {e.Definition.Key} = {e.Value} refused ({why}); back to {e.DefaultValue}.");
                // DefaultValue is a boxed object, hence the cast. Assigning a different value
                // raises SettingChanged, which runs Check once more; the default passes its own
                // test, so this goes no further.
                e.Value = (int)e.DefaultValue;
            }
            Check();
            // Registered after the first check, so later edits are checked too; the sender and
            // event arguments are ignored.
            e.SettingChanged += (_, _) => Check();
        }

        // One setting set per kind.
        internal class KindSettings
        {
            /// <summary>
            /// False stops crafting and loading of the kind, but the item stays registered, so
            /// saved pebbles survive.
            /// </summary>
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<int> ItemId;
            /// <summary>
            /// Name, Plural and Description stay null until the second loop in Load binds them in
            /// the Texts section.
            /// </summary>
            internal ConfigEntry<string> Ingredients, BulkIngredients, Color, Name, Plural, Description;
        }
        /// <summary>
        /// Keyed by kind and filled for each entry of Logic.Kinds.All. It shares its name with the
        /// static class, which is why that class is written Logic.Kinds inside Plugin.
        /// </summary>
        internal static readonly Dictionary<Kind, KindSettings> Kinds = new Dictionary<Kind, KindSettings>();

        // Bumped on any setting change, to make the running mod look at its settings again.
        internal static int SettingsVersion = 1;

        /// <summary>
        /// Called once by BepInEx; every static entry above is set here.
        /// </summary>
        public override void Load()
        {
            Logger = base.Log;
            Parse.SelfCheck();
            Texts.SelfCheck();

            // The last ConfigDescription argument passes "RestartGame" as a tag on the entry.
            RocksPerCraft = Config.Bind("General", "RocksPerCraft", 5,
                new ConfigDescription("Small rocks used by one craft, and special pebbles made by it (applies on next game start). Advised: 1 to 50.", null, "RestartGame"));
            // Called straight after binding, so a bad value from the file is replaced before
            // anything reads it. Only the lower bound is enforced; 50 is only advised.
            Refuse(RocksPerCraft, n => n < 1, "a recipe needs at least one rock and makes at least one pebble");
            PebblesPerStone = Config.Bind("General", "PebblesPerStone", 21, new ConfigDescription("Special pebbles made by one bulk recipe: a stone instead of the small rocks, with the kind's BulkIngredients (applies on next game start). Advised: 1 to 50.", null, "RestartGame"));
            Refuse(PebblesPerStone, n => n < 1, "a recipe makes at least one pebble");
            SmallRocksPerStone = Config.Bind("General", "SmallRocksPerStone", 21, new ConfigDescription("Small rocks made from one stone on the crafting mat (the game has no such recipe). 0 = no such recipe (applies on next game start). Advised: 0 to 50.", null, "RestartGame"));
            // Unlike the two above, zero is allowed here, since 0 means no stone-to-rocks recipe;
            // only negatives are refused.
            Refuse(SmallRocksPerStone, n => n < 0, "a recipe cannot make fewer than zero rocks");
            // Kept as text in 'x, y, z' form; this overload takes a plain string description and
            // no tags.
            ResultOffset = Config.Bind("General", "ResultOffset", "0, 0, 0",
                "Where crafted special pebbles appear on the crafting mat, from the place where the game shows a crafted small rock, as 'x, y, z' in metres (applies on next game load).");
            ResultSpacing = Config.Bind("General", "ResultSpacing", "0.04, 0, 0",
                "Gap between two crafted special pebbles on the crafting mat, as 'x, y, z' in metres (applies on next game load).");
            // Each kind gets its own section, named after the enum value. For example, Explosive
            // gets Ingredients "420:1, 419:1" and BulkIngredients "420:3, 419:1", and its ItemId
            // defaults to 47601 plus the kind's number.
            foreach (var kind in Logic.Kinds.All)
            {
                var section = kind.ToString();
                // The entry is created here with five of its eight fields; the text fields are
                // added in the second loop.
                Kinds[kind] = new KindSettings
                {
                    Enabled = Config.Bind(section, "Enabled", true, "True = " + section + " pebbles can be crafted and loaded in the slingshot. The item itself always stays known to the game, so pebbles in your saves are never lost."),
                    ItemId = Config.Bind(section, "ItemId", Logic.Kinds.DefaultItemId(kind), "Item id given to this new item (applies on next game start). Change it only if another mod uses the same id: pebbles saved under the old id disappear."),
                    Ingredients = Config.Bind(section, "Ingredients", Logic.Kinds.DefaultIngredients(kind), "What is crafted with the small rocks, as 'item id:count' pairs separated by commas (applies on next game start)."),
                    BulkIngredients = Config.Bind(section, "BulkIngredients", Logic.Kinds.DefaultBulkIngredients(kind), new ConfigDescription("Bulk recipe: what is crafted with one stone to make PebblesPerStone pebbles, as 'item id:count' pairs separated by commas. Default: three times Ingredients, except duct tape, wire and cloth. Empty = no bulk recipe (applies on next game start).", null, "RestartGame")),
                    Color = Config.Bind(section, "Color", Logic.Kinds.DefaultColor(kind), "Colour of these pebbles everywhere: in hand, in the slingshot, in flight, in the backpack and on the crafting mat, as #RRGGBB; it tints the game's own rock. Applies within TintSeconds."),
                };
            }
            // One spot shared by all kinds, defaulting to "0.77, 0, 0.88".
            BackpackSpot = Config.Bind("Backpack", "Spot", Logic.Kinds.DefaultBackpackSpot,
                "Where the special pebble lies in the backpack (one pebble in the colours of every kind; hover it to see how many of each you have), as 'x, y, z' in metres in the backpack's own space; y lifts it. Default: the small gap right of the small rocks (applies on next game load).");
            // 0 is a switch, not zero damage: the description makes it mean grenade damage times
            // DamageScale, so with 0.66 that is two thirds.
            ExplosionDamage = Config.Bind("Explosive", "Damage", 0f, "Explosion damage. 0 = the game's grenade damage times DamageScale. Never above the grenade's own damage. Advised: 0 to 10000.");
            ExplosionDamageScale = Config.Bind("Explosive", "DamageScale", 0.66f, "When Damage is 0: share of the game's grenade damage. Default 0.66: two thirds. Never above the grenade's own damage. Advised: 0.05 to 1.");
            ExplosionRadius = Config.Bind("Explosive", "BlastRadius", 1.66f, "Explosion radius in metres. Default 1.66: a small charge. 0 = the game's full grenade radius, never more. Advised: 0.3 to the grenade's radius.");
            ExplosionEffectScale = Config.Bind("Explosive", "EffectScale", 0.35f, "Size of the explosion's flash, fire and smoke compared to a grenade's (yours; other players see the game's own). Default 0.35. 1 = a grenade's. Advised: 0.1 to 1.");
            ExplosionVolume = Config.Bind("Explosive", "SoundVolume", 0.35f, "Loudness of the explosion compared to a grenade's (your game). Default 0.35. 1 = a grenade's, 0 = silent. Advised: 0 to 1.");
            ExplosionShake = Config.Bind("Explosive", "CameraShake", false, "True = the camera shakes like for a grenade. Default false: a small charge.");
            FuseSeconds = Config.Bind("Explosive", "FuseSeconds", 0, "Seconds between the impact and the explosion. 0 = explodes on impact. Advised: 0 to 10.");
            ElectricDamageScale = Config.Bind("Electric", "DamageScale", 0.2f, "Share of a small rock's damage dealt by an electric pebble; the stun stays whole. Default 0.2: weak. Never above a stun gun shot's damage (applies on next game start). Advised: 0 to 1.");
            FlameSeconds = Config.Bind("Fire", "FlameSeconds", 10f, "How long the flames burn where a fire pebble lands (on the ground, a structure or an enemy), in seconds. Advised: 2 to 60.");
            FireSound = Config.Bind("Fire", "Sound", "event:/SotF Events/player sounds/Weapons/ArrowsUpgraded/ArrowFire_ImpactFlume",
                "Sound of a fire pebble's impact: a sound event of the game (default: a fire arrow hitting). Empty = no sound.");

            StickyFuseSeconds = Config.Bind("Sticky", "FuseSeconds", 3, "Seconds between the moment a sticky bomb pebble sticks and its explosion. Default 3: the game's time bomb delay. Advised: 1 to 30.");
            LightColor = Config.Bind("Light", "LightColor", "", "Colour of the light a glowing pebble gives, as #RRGGBB. Empty = the game's lit flare colour (red).");
            LightRange = Config.Bind("Light", "LightRange", 0f, "How far a glowing pebble's light reaches, in metres. 0 = the game's lit flare (18 m), never more. Advised: 3 to 18.");
            LightSeconds = Config.Bind("Light", "LightSeconds", 0f, "How long a glowing pebble shines where it lands, in seconds. 0 = as long as the game's lit flare (120 s), never longer. Advised: 10 to 120.");
            StickyRadius = Config.Bind("Sticky", "BlastRadius", 2.5f, "Explosion radius in metres. 0 = the game's full time bomb radius, never more. Advised: 0.5 to the time bomb's radius.");
            StickyDamageScale = Config.Bind("Sticky", "DamageScale", 1f, "Share of the game's time bomb damage. Default 1: the time bomb's own, never more. Advised: 0.05 to 1.");
            // Only Light and Sticky get mat settings. Light defaults to "0.322, 0.044, 0.283", and
            // Sticky at 169 sits higher at "0.322, 0.097, 0.283".
            LightMatSpot = Config.Bind("Light", "MatSpot", Logic.Kinds.DefaultMatSpot(Kind.Light), "Where the flare lies when you put it on the crafting mat, as 'x, y, z' in metres in the mat's own space. Default: the C4's spot, lying on the mat (applies on next game start).");
            // "-90, 0, 0" lays the flare flat; Sticky's default at 170 is "0, 0, 0".
            LightMatTurn = Config.Bind("Light", "MatTurn", Logic.Kinds.DefaultMatTurn(Kind.Light), "How the flare is turned on the crafting mat, as 'x, y, z' angles in degrees. Default: lying flat, as in the backpack (applies on next game start).");
            StickyMatSpot = Config.Bind("Sticky", "MatSpot", Logic.Kinds.DefaultMatSpot(Kind.Sticky), "Where the time bomb lies when you put it on the crafting mat, as 'x, y, z' in metres in the mat's own space. Default: the C4's spot, on the mat (applies on next game start).");
            StickyMatTurn = Config.Bind("Sticky", "MatTurn", Logic.Kinds.DefaultMatTurn(Kind.Sticky), "How the time bomb is turned on the crafting mat, as 'x, y, z' angles in degrees. Default: as in the backpack (applies on next game start).");
            GoldDamageScale = Config.Bind("Gold", "DamageScale", 1f, "Share of a 3D printed arrow's damage dealt by a gold pebble. Default 1: the arrow's own, never more (applies on next game start). Advised: 0.1 to 1.");
            // Must follow the first loop, since it fills entries that loop created.
            foreach (var kind in Logic.Kinds.All)
            {
                var section = kind.ToString();
                var k = Kinds[kind];
                // All kinds share one Texts section, so the keys carry the kind as a prefix, for
                // example GoldName, GoldPluralName and GoldDescription.
                k.Name = Config.Bind("Texts", section + "Name", "", "Name of the " + section + " pebble. Empty = automatic, in the game's language.");
                k.Plural = Config.Bind("Texts", section + "PluralName", "", "Name of several " + section + " pebbles. Empty = automatic, in the game's language.");
                k.Description = Config.Bind("Texts", section + "Description", "", "Description of the " + section + " pebble. Empty = automatic, in the game's language.");
            }
            BackpackTitle = Config.Bind("Texts", "BackpackTitle", "", "Title shown when you hover the special pebble in the backpack. Empty = automatic, in the game's language.");
            MessageSeconds = Config.Bind("Texts", "MessageSeconds", 3f, "How long the game's message shows which special pebbles are loaded, in seconds, when you switch ammo on the slingshot. 0 = no message. Advised: 0 to 15.");
            LookupSeconds = Config.Bind("Performance", "LookupSeconds", 0.5f, "While the slingshot in your hand is not ready yet, seconds between two new looks. Advised: 0.1 to 5.");
            TintSeconds = Config.Bind("Performance", "TintSeconds", 0.5f, "Seconds between two checks that newly shown special pebbles (backpack, hand, slingshot, flight) get their colour. Advised: 0.1 to 5.");
            FullLogging = Config.Bind("Debug", "FullLogging", false, "True = the BepInEx log gets every step useful to diagnose a problem (decisions, values read, every projectile impact, failures with their cause). False = only loading, version and errors.");
            // Bound just above, so the logging entry exists before it is handed over.
            ModLog.Init(Logger, FullLogging); // the setting now tells it what to write

            // Settings moved: the values entered under the old names carry over, in place of their defaults.
            var oldFull = FullLogging.Value;
            // The value is read before the move. If FullLogging was already true, it stays true
            // even when the old LogImpacts key brings in false.
            SettingMove.Move(Config, "Debug", "LogImpacts", FullLogging);
            if (oldFull) { FullLogging.Value = true; }
            // Each call names the old section and key, for example Crafting/RocksPerCraft, whose
            // value goes to General/RocksPerCraft.
            SettingMove.Move(Config, "Crafting", "RocksPerCraft", RocksPerCraft);
            SettingMove.Move(Config, "Layout", "ResultOffset", ResultOffset);
            SettingMove.Move(Config, "Message", "Seconds", MessageSeconds);
            foreach (var kind in Logic.Kinds.All)
            {
                var section = kind.ToString();
                // The texts used to sit in each kind's own section as Name, PluralName and
                // Description; they now live under the prefixed keys in Texts.
                SettingMove.Move(Config, section, "Name", Kinds[kind].Name);
                SettingMove.Move(Config, section, "PluralName", Kinds[kind].Plural);
                SettingMove.Move(Config, section, "Description", Kinds[kind].Description);
            }
            // Attached only after all binds and moves, so those do not count. From here on, any
            // entry change raises the number: a refused edit and its reset back to the default
            // count as two.
            Config.SettingChanged += (_, _) => { SettingsVersion++; };

            // Applies every Harmony patch class in this assembly.
            new Harmony("galteno.sotf.slingshotspecialammo").PatchAll();
            // Watcher is a managed MonoBehaviour; it must be registered with the IL2CPP runtime
            // before AddComponent can create it at 208, which is why it has an IntPtr constructor.
            ClassInjector.RegisterTypeInIl2Cpp<Watcher>();
            var watcher = new GameObject("SlingshotSpecialAmmo");
            // Keeps the object when scenes change, so the watcher runs for the whole session.
            GameObject.DontDestroyOnLoad(watcher);
            // Hidden from the hierarchy and never saved with a scene.
            watcher.hideFlags = HideFlags.HideAndDontSave;
            // From now on, Watcher's Update runs every frame.
            watcher.AddComponent<Watcher>();
            // Logged whatever FullLogging says.
            Logger.LogInfo($"SlingshotSpecialAmmo {Version} loaded");
        }
    }
}
