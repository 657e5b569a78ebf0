using System.IO;
using System.Linq;
using Xunit;
using static SlingshotSpecialAmmo.Tests.StandInGame;

namespace SlingshotSpecialAmmo.Tests;

/// <summary>One test a job, played in the stand-in game as a person plays it.</summary>
public class JobTests
{
    /// <summary>
    /// The figures are 0.8 times the first texel asserted in the backpack test: 0.8 × 0.878 ≈
    /// 0.703, 0.8 × 0.314 ≈ 0.251 and 0.8 × 0.188 ≈ 0.151, while alpha stays 1.
    /// </summary>
    private const string Tinted = "RGBA(0.703, 0.251, 0.151, 1.000)"; // the rock's grey times the explosive pebble's colour
    /// <summary>
    /// A renderer showing this grey has had its kind's colour taken away, or never got one.
    /// </summary>
    private const string Plain = "RGBA(0.800, 0.800, 0.800, 1.000)";

    [Fact]
    public void Load_MovesOldSettingsAndStartsTheWatcher()
    {
        // The text uses the old layout: the sections Crafting, Layout and Message, and the keys
        // Name, Seconds and LogImpacts, which loading must rewrite into the current sections
        // checked below.
        var game = new StandInGame("[Crafting]\nRocksPerCraft = 3\n\n[Debug]\nLogImpacts = true\n\n[Layout]\nResultOffset = 0.1, 0, 0\n\n" +
            "[Message]\nSeconds = 7\n\n[Explosive]\nName = Boom pebble\nPluralName = Boom pebbles\nDescription = Goes boom.\n");
        var printed = game.Play();
        var settings = File.ReadAllText(game.SettingsFile);

        Assert.Contains("[Info   :SlingshotSpecialAmmo] SlingshotSpecialAmmo 0.1.32 loaded", printed);
        Assert.Contains("World setup waits: no world loaded", printed);
        // Every current section must be written, including ones the old text never had, such as
        // Electric or Performance.
        foreach (var section in new[] { "General", "Explosive", "Electric", "Fire", "Light", "Sticky", "Gold", "Poison", "Backpack", "Texts", "Performance", "Debug" })
            Assert.Contains($"[{section}]", settings);
        // The values must survive under their new key names; these checks read the whole file, so
        // they do not pin down which section each key lands in.
        foreach (var moved in new[] { "RocksPerCraft = 3", "ResultOffset = 0.1, 0, 0", "MessageSeconds = 7", "FullLogging = true",
                     "ExplosiveName = Boom pebble", "ExplosivePluralName = Boom pebbles", "ExplosiveDescription = Goes boom." })
            Assert.Contains(moved, settings);
        // The leading newline keeps "\nName = " and "\nSeconds = " from matching the renamed
        // ExplosiveName and MessageSeconds lines, so only the bare old keys count.
        foreach (var gone in new[] { "[Crafting]", "[Layout]", "[Message]", "\nName = ", "LogImpacts", "\nSeconds = " })
            Assert.DoesNotContain(gone, settings);
    }

    [Fact]
    public void Items_HaveTheGamesLanguageOrTheSetNameAndLoadInTheSlingshot()
    {
        // 459 is the item these tests equip before loading ammo, so giving Gold that id makes it
        // clash; Electric's name is set while the game runs in German.
        var printed = Run("[Texts]\nElectricName = Zap stone\n\n[Gold]\nItemId = 459\n",
            "lang de", "world", "open", "give 47603 1", "give 47602 1", "give 47606 1", "give 459 1", "equip 459", "wait 1", "ammo 47603");

        Assert.Contains("Item id 459 is already used (another mod?): Gold pebbles are off. Change [Gold] ItemId.", printed);
        // With German selected, the fire pebble shows the game's German text, while the name set
        // in [Texts] wins over the language for the electric pebble.
        Assert.Contains("Received 1 Feuerkiesel (47603)", printed);
        Assert.Contains("Received 1 Zap stone (47602)", printed);
        // Gold is switched off by the clash, so giving its id is refused with the command's usage
        // text.
        Assert.Contains("Usage", After(printed, "give 47606 1"));
        Assert.Contains("Slingshot loaded with Feuerkiesel", printed);
    }

    [Fact]
    public void WorldSetup_WaitsForTheBackpackThenPlacesThePebblesInEachWorld()
    {
        const string pile = "look SlingshotSpecialAmmo.SlingshotPebbleExplosive";
        // The first look comes before open, so the pile cannot be placed yet; the second comes
        // after going to the title, entering a new world and opening again.
        var printed = Run(null, "world", pile, "open", "give 417 1", "mat 417 1", "title", "world", "open", pile);

        Assert.Contains("Small rock places not found (backpack=False, crafting mat result=True)", printed);
        Assert.Contains("Nothing named", After(printed, pile));
        Assert.Contains("On the crafting mat: 1 Time bomb", printed);
        // Index 1 reads the second look, the one made in the second world.
        Assert.Contains("SlingshotSpecialAmmo.SlingshotPebbleExplosive at (0.77, 0.00, 0.88)", After(printed, pile, 1));
    }

    [Fact]
    public void Crafting_MakesPebblesBulkPebblesAndSmallRocks()
    {
        // The given stock is used up exactly: five 476, one 420 and one 419 for the single recipe;
        // one 393, three 420 and one 419 for the bulk recipe; and a last 393 on its own for the
        // small rocks.
        var printed = Run(null, "world", "open", "give 476 5", "give 420 4", "give 419 2", "give 393 2",
            "mat 476 5", "mat 420 1", "mat 419 1", "craft", "mat 393 1", "mat 420 3", "mat 419 1", "craft", "mat 393 1", "craft");

        // One craft turns five small rocks into five pebbles, while the bulk recipe and the stone
        // recipe each give 21.
        Assert.Contains("Crafted 5 Explosive pebble (47601) by SlingshotPebbleExplosiveRecipe", printed);
        Assert.Contains("Crafted 21 Explosive pebble (47601) by SlingshotPebbleExplosiveBulkRecipe", printed);
        Assert.Contains("Crafted 21 Small rock (476) by SlingshotSmallRocksFromStoneRecipe", printed);
    }

    [Fact]
    public void Backpack_ShowsCarriedPilesInTheKindsColoursAndCountsOnHover()
    {
        var printed = Run(null, "world", "open", "give 47601 3", "give 47606 2", "wait 0.6",
            "look SlingshotSpecialAmmo.SlingshotPebbleExplosive", "look SlingshotSpecialAmmo.SlingshotPebbleElectric", "hover 47601");

        // The pile's renderer keeps the plain grey as its colour and lists seven texels, as many
        // as there are kinds.
        Assert.Contains($"renderer SmallRock0: colour {Plain}, texels RGBA(0.878, 0.314, 0.188, 1.000) RGBA(0.314, 0.659, 1.000, 1.000) " +
            "RGBA(1.000, 0.565, 0.125, 1.000) RGBA(1.000, 0.941, 0.502, 1.000) RGBA(0.439, 0.816, 0.251, 1.000) RGBA(1.000, 0.784, 0.196, 1.000) " +
            "RGBA(0.627, 0.251, 0.878, 1.000)", After(printed, "look SlingshotSpecialAmmo.SlingshotPebbleExplosive"));
        // No electric pebble is carried, so that pile's renderer is hidden.
        Assert.Contains("renderer SmallRock0 (hidden)", After(printed, "look SlingshotSpecialAmmo.SlingshotPebbleElectric"));
        // The count adds the kinds carried: 3 explosive plus 2 gold gives amount 5.
        Assert.Contains("Hover panel: Special pebbles | Explosive pebbles: 3; Gold pebbles: 2 | amount 5", printed);
    }

    [Fact]
    public void HandAndSlingshot_TakeTheKindsColourAndGiveItBack()
    {
        var printed = Run(null, "world", "open", "give 459 1", "give 47601 3", "give 476 2", "equip 47601", "wait 0.6", "look SmallRockHeld",
            "equip 476", "wait 0.6", "look SmallRockHeld", "equip 459", "wait 1", "ammo 47601", "look Ammo", "ammo 476", "look Ammo");

        // The held rock is tinted while 47601 is equipped, and index 1, read after equipping plain
        // rocks, is back to grey.
        Assert.Contains(Tinted, After(printed, "look SmallRockHeld"));
        Assert.Contains(Plain, After(printed, "look SmallRockHeld", 1));
        Assert.Contains("Message (3 s): Explosive pebbles: 3", printed);
        // Split yields one more piece than there are matches, so subtracting one counts the tinted
        // renderers: two in the first look at the ammo.
        Assert.Equal(2, After(printed, "look Ammo").Split(Tinted).Length - 1);
        Assert.DoesNotContain(Tinted, After(printed, "look Ammo", 1));
    }

    [Fact]
    public void Shot_KeepsItsColourInFlightAndGivesItBackWhenTakenBack()
    {
        var printed = Run(null, Armed("give 47601 2", "ammo 47601", "shoot ground", "look SmallRockProjectile", "wait 1", "look SmallRockProjectile"));

        Assert.Contains($"renderer SmallRockProjectile: colour {Tinted}", After(printed, "look SmallRockProjectile"));
        // The second look, a second after the shot, must find no tint, because the game has taken
        // the shot back by then.
        Assert.DoesNotContain(Tinted, After(printed, "look SmallRockProjectile", 1));
    }

    [Fact]
    public void Explosive_BlowsASmallQuietGrenadeAfterItsFuse()
    {
        // With a one-second fuse, only the hit has happened after 0.6 s, and the blast falls into
        // the following wait.
        var printed = Run("[Explosive]\nFuseSeconds = 1\n", Armed("give 47601 1", "ammo 47601", "shoot enemy", "wait 0.6", "wait 1"));

        Assert.Contains("Enemy hit by Explosive pebble: 10 damage", After(printed, "wait 0.6"));
        Assert.DoesNotContain("Explosion", After(printed, "wait 0.6"));
        // Index 1 is used because the run already holds a wait 1 ahead of these steps, and index 0
        // would pick that one.
        var blast = After(printed, "wait 1", 1);
        Assert.Contains("Explosion at (0.00, 1.00, 9.90): radius 1.66 m, damage 66, camera shake False, look ExplosionFx x0.35", blast);
        Assert.Contains("Sound event:/explosions/grenade at (0.00, 1.00, 9.90), volume 0.35", blast);
        Assert.Contains("Enemy hit by the explosion: 66 damage", blast);
    }

    [Fact]
    public void Sticky_ExplodesWhereItSitsWhenTheFuseRunsOut()
    {
        // The enemy is moved to z 20 after the pebble sticks, and the blast is reported at z 20.00
        // rather than where the pebble hit, so the pebble moved with the enemy.
        var printed = Run(null, Armed("give 47605 1", "ammo 47605", "shoot enemy", "wait 0.6", "enemy 0 0 20", "wait 3.5"));

        Assert.DoesNotContain("Explosion", After(printed, "wait 0.6"));
        Assert.Contains("Explosion at (0.00, 1.00, 20.00): radius 2.5 m, damage 150", After(printed, "wait 3.5"));
        Assert.Contains("Enemy hit by the explosion: 150 damage", After(printed, "wait 3.5"));
    }

    [Fact]
    public void Light_LiesLitWithTheSetLightForTheSetTime()
    {
        var printed = Run("[Light]\nLightRange = 10\nLightColor = #00FF00\nLightSeconds = 2\n",
            Armed("give 47604 1", "ammo 47604", "shoot ground", "wait 0.5", "look SlingshotSpecialAmmo.LightPebbleImpact(Clone)", "wait 2", "objects"));

        var look = After(printed, "look SlingshotSpecialAmmo.LightPebbleImpact(Clone)");
        Assert.Contains("renderer FlareModel (hidden)", look);
        // The pebble model keeps the light kind's own colour times the grey, 0.8 × (1.000, 0.941,
        // 0.502) from the backpack texels, while the green that was set goes only to the light.
        Assert.Contains("renderer SlingshotSpecialAmmo.Pebble: colour RGBA(0.800, 0.753, 0.402, 1.000)", look);
        Assert.Contains("light FlareLight: range 10 m, colour RGBA(0.000, 1.000, 0.000, 1.000)", look);
        // After the two seconds that were set, the impact object no longer appears in the objects
        // list.
        Assert.DoesNotContain("LightPebbleImpact", After(printed, "objects"));
    }

    [Fact]
    public void Fire_BurnsWhereItLandsAndBurnsTheEnemyItHits()
    {
        var printed = Run("[Fire]\nFlameSeconds = 2\nSound = event:/fire test\n",
            Armed("give 47603 2", "ammo 47603", "shoot ground", "wait 0.5", "shoot enemy", "wait 0.6", "objects", "wait 2.5", "objects"));

        Assert.Contains("Explosion at (0.00, 0.10, 5.00): radius 3 m", After(printed, "wait 0.5"));
        Assert.Contains("Sound event:/fire test at (0.00, 0.10, 5.00), volume 1", After(printed, "wait 0.5"));
        Assert.Contains("Enemy hit by Fire pebble: 10 damage, status effects Burning, OnFire", printed);
        var burning = After(printed, "objects");
        // Flames last two seconds here, so they show in this first list and are gone by the one
        // after wait 2.5.
        Assert.Contains("SlingshotSpecialAmmo.Flames(Clone) at (0.00, 0.10, 5.00)", burning);
        Assert.Contains("FireArrowImpactFx(Clone)(Clone) at (0.00, 1.00, 9.90)", burning);
        // Only the ground shot leaves flames, while the enemy hit shows as a fire-arrow effect, so
        // exactly one line names Flames.
        Assert.Single(burning.Split('\n'), line => line.Contains("Flames"));
        Assert.DoesNotContain("Flames", After(printed, "objects", 1));
    }

    [Theory]
    [InlineData(47602, "Enemy hit by Electric pebble: 2 damage, status effects Stunned")]
    [InlineData(47606, "Enemy hit by Gold pebble: 45 damage, health")]
    [InlineData(47607, "Enemy hit by Poison pebble: 10 damage, status effects Poisoned")]
    public void ElectricGoldPoison_HitWithTheirGameItemsStrengthAndEffects(int pebble, string hit)
    {
        Assert.Contains(hit, Run(null, Armed($"give {pebble} 1", $"ammo {pebble}", "shoot enemy", "wait 1")));
    }

    [Fact]
    public void KindSwitchedOff_HasNoAmmoPlaceRecipeOrEffect()
    {
        // Light is switched off while a LightRange is also set, so these checks show that the
        // setting has no effect: there is no ammo, no pile, no recipe (Flare, 440, is refused on
        // the mat), and the landing is untouched.
        var printed = Run("[Light]\nEnabled = false\nLightRange = 5\n", Armed("give 47604 2", "give 440 1", "ammo 47604",
            "look SlingshotSpecialAmmo.SlingshotPebbleLight", "mat 440 1", "equip 47604", "shoot ground", "wait 0.5", "look SlingshotSpecialAmmo.LightPebbleImpact(Clone)"));

        Assert.Contains("Usage", After(printed, "ammo 47604"));
        Assert.Contains("Nothing named", After(printed, "look SlingshotSpecialAmmo.SlingshotPebbleLight"));
        Assert.Contains("Flare is no crafting material", printed);
        var landed = After(printed, "look SlingshotSpecialAmmo.LightPebbleImpact(Clone)");
        // The range is 18 m, not the 5 that was set, and the flare model stays visible, so the
        // plug-in's light settings were not applied.
        Assert.Contains("light FlareLight: range 18 m", landed);
        Assert.DoesNotContain("FlareModel (hidden)", landed);
    }

    [Fact]
    public void SettingsChangedWhilePlaying_ShowInColoursAndTheNextBlast()
    {
        // The colour changes between waits, so the look must pick it up while playing; blue 1
        // times the grey 0.8 gives 0.800.
        var printed = Run(null, Armed("give 47601 2", "ammo 47601", "wait 0.6", "set Explosive Color #0000FF", "wait 0.7", "look Ammo",
            "set Explosive BlastRadius 1", "shoot enemy", "wait 1"));

        Assert.Contains("renderer Ammo: colour RGBA(0.000, 0.000, 0.800, 1.000)", After(printed, "look Ammo"));
        // The radius of 1 shows in the very next blast, while damage stays 66, as in the explosive
        // test with its radius of 1.66 m.
        Assert.Contains("radius 1 m, damage 66", After(printed, "wait 1", 1));
    }

    [Fact]
    public void FullLogging_TracesEveryStepOnlyWhenOn()
    {
        var printed = Run(null, Armed("give 47602 2", "ammo 47602", "shoot enemy", "wait 1", "set Debug FullLogging true", "shoot enemy", "wait 1.5"));
        // Everything printed before the echoed command, while full logging was still off.
        var off = printed[..printed.IndexOf("> set Debug FullLogging true")];

        // With logging off, the plug-in may print only error lines and the loaded line.
        Assert.All(off.Split('\n').Where(line => line.Contains(":SlingshotSpecialAmmo]")),
            line => Assert.True(line.StartsWith("[Error") || line.EndsWith("SlingshotSpecialAmmo 0.1.32 loaded"), line));
        // The second shot, fired after logging is switched on, must trace the impact and the game
        // taking the projectile back.
        var on = After(printed, "wait 1.5");
        Assert.Contains("Impact: StunGunImpact(Clone) (impact object)", on);
        Assert.Contains("Electric pebble projectile SmallRockProjectile taken back by the game", on);
    }
}
