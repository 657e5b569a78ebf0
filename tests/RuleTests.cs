using System.IO;
using SlingshotSpecialAmmo.Logic;
using Xunit;
using static SlingshotSpecialAmmo.Tests.StandInGame;

namespace SlingshotSpecialAmmo.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Parse_ReadsColoursVectorsAndIngredientsAndNamesWhatDoesNot()
    {
        // Surrounding spaces are accepted, and each hex pair becomes a 0..1 channel: e0 = 224
        // gives 224/255, and alpha is always 1.
        Assert.True(Parse.TryColor(" #e05030 ", out var r, out var g, out var b, out var a));
        Assert.Equal((224 / 255f, 80 / 255f, 48 / 255f, 1f), (r, g, b, a));
        // These are refused: no '#', only five digits, non-hex digits, empty, and null.
        foreach (var bad in new[] { "E05030", "#E0503", "#GG0000", "", null })
            Assert.False(Parse.TryColor(bad, out _, out _, out _, out _));

        // A vector needs exactly three comma-separated numbers, so two parts or a non-number part
        // fails.
        Assert.True(Parse.TryVector("0.77, -1, 0.88", out var x, out var y, out var z));
        Assert.Equal((0.77f, -1f, 0.88f), (x, y, z));
        Assert.False(Parse.TryVector("1, 2", out _, out _, out _));
        Assert.False(Parse.TryVector("1, x, 2", out _, out _, out _));

        // Ingredients are comma-separated 'id:count' pairs, kept in the order given.
        Assert.True(Parse.TryIngredients("420:1, 419:2", out var list, out _));
        Assert.Equal(new[] { (420, 1), (419, 2) }, list);
        // On failure the problem text quotes the bad piece, reports a zero count as "below 1", and
        // is never empty, even for blank input.
        Assert.False(Parse.TryIngredients("420:1, 419-2", out _, out var problem));
        Assert.Contains("'419-2'", problem);
        Assert.False(Parse.TryIngredients("420:0", out _, out problem));
        Assert.Contains("below 1", problem);
        Assert.False(Parse.TryIngredients("  ", out _, out problem));
        Assert.False(string.IsNullOrEmpty(problem));
    }

    [Fact]
    public void Texts_TakeTheSetTextElseTheLanguageElseEnglish()
    {
        // A non-blank set text wins. A blank or empty one falls back to the language ("de-DE"
        // gives German), and an unknown language falls back to English.
        Assert.Equal("Boom", Texts.Get("de", Kind.Explosive, Texts.Part.Name, "Boom"));
        Assert.Equal("Feuerkiesel", Texts.Get("de-DE", Kind.Fire, Texts.Part.Name, " "));
        Assert.Equal("Caillou explosif", Texts.Get("fr", Kind.Explosive, Texts.Part.Name, ""));
        Assert.Equal("Guijarros de oro", Texts.Get("es", Kind.Gold, Texts.Part.Plural, null));
        Assert.Equal("Poison pebbles", Texts.Get("xx", Kind.Poison, Texts.Part.Plural, null));
        Assert.Equal("Special pebbles", Texts.BackpackTitle(null, ""));
        Assert.Equal("Mine", Texts.BackpackTitle("de", "Mine"));
        Assert.Equal("Gold pebbles: 4", Texts.CountLine("Gold pebbles", 4));
    }

    [Fact]
    public void BadCounts_AreRefusedEvenWhenMovedFromTheirOldPlace()
    {
        // Counts of 0 and -1 are refused. RocksPerCraft is placed under [Crafting] but is still
        // reported as [General].
        var game = new StandInGame("[General]\nPebblesPerStone = 0\nSmallRocksPerStone = -1\n\n[Crafting]\nRocksPerCraft = 0\n");
        var printed = game.Play("set General SmallRocksPerStone 0");
        var settings = File.ReadAllText(game.SettingsFile);

        Assert.Contains("[General] PebblesPerStone = 0 refused (a recipe makes at least one pebble); back to 21.", printed);
        Assert.Contains("[General] SmallRocksPerStone = -1 refused", printed);
        Assert.Contains("[General] RocksPerCraft = 0 refused", printed);
        // Only checks that a line naming the new value follows the set command.
        Assert.Contains("[General] SmallRocksPerStone = 0", After(printed, "set General SmallRocksPerStone 0"));
        // The settings file is written back with the defaults in place of the refused values.
        Assert.Contains("RocksPerCraft = 5", settings);
        Assert.Contains("PebblesPerStone = 21", settings);
    }

    [Fact]
    public void Strengths_AreCappedAtTheGamesOwnItems()
    {
        // Every strength here is set far above the caps, so each printed value shows its cap:
        // Electric at scale 5 deals 30, Gold at scale 3 deals 45, and the light gets range 18 and
        // a life time of 120 s.
        var printed = Run("[Debug]\nFullLogging = true\n\n[Explosive]\nDamage = 500\nBlastRadius = 50\n\n[Sticky]\nBlastRadius = 50\nDamageScale = 2\n\n" +
            "[Electric]\nDamageScale = 5\n\n[Gold]\nDamageScale = 3\n\n[Light]\nLightRange = 50\nLightSeconds = 500\n",
            Armed("give 47601 1", "give 47605 1", "give 47602 1", "give 47606 1", "give 47604 1",
                "ammo 47601", "shoot enemy", "wait 1", "ammo 47605", "shoot enemy", "wait 4", "ammo 47602", "shoot enemy", "wait 1.1",
                "ammo 47606", "shoot enemy", "wait 1.2", "ammo 47604", "shoot ground", "wait 1.3"));

        Assert.Contains("radius 6 m, damage 100", After(printed, "wait 1", 1));
        // Sticky is capped at radius 5 m and damage 150, the same figures as the game's own item
        // 417 below.
        Assert.Contains("radius 5 m, damage 150", After(printed, "wait 4"));
        Assert.Contains("Enemy hit by Electric pebble: 30 damage", printed);
        Assert.Contains("Enemy hit by Gold pebble: 45 damage", printed);
        Assert.Contains("FlareLight range 18 m (game's 18)", printed);
        Assert.Contains("life time 120 s", After(printed, "wait 1.3"));
    }

    [Fact]
    public void GamesOwnBomb_IsLeftAlone()
    {
        // Shrinking both radii to 1 must not change the explosion of the game's own item 417.
        var printed = Run("[Sticky]\nBlastRadius = 1\n\n[Explosive]\nBlastRadius = 1\n",
            "world", "give 417 1", "equip 417", "shoot enemy", "wait 4");

        Assert.Contains("Explosion at (0.00, 1.00, 10.00): radius 5 m, damage 150, camera shake True, look ExplosionFx x1", printed);
        Assert.Contains("Sound event:/explosions/time bomb at (0.00, 1.00, 10.00), volume 1", printed);
    }

    [Fact]
    public void BadSettingTexts_AreReportedAndLeaveTheRest()
    {
        // Each bad value is named along with the one feature it turns off, and the other settings
        // still load.
        var printed = Run("[Gold]\nItemId = 459\n\n[Fire]\nIngredients = 414-1\n\n[Electric]\nBulkIngredients = 527:0\n\n[Poison]\nColor = purple\n\n" +
            "[Backpack]\nSpot = a, b\n", "world", "open", "give 47607 1", "give 476 5", "give 414 1", "give 415 1", "wait 0.6",
            "look SlingshotSpecialAmmo.SlingshotPebblePoison", "mat 476 5", "mat 414 1", "mat 415 1", "craft");

        Assert.Contains("Item id 459 is already used (another mod?): Gold pebbles are off.", printed);
        Assert.Contains("[Fire] Ingredients: '414-1' is not 'item id:count'. Fire pebbles cannot be crafted.", printed);
        Assert.Contains("[Electric] BulkIngredients: '527:0' has a count below 1. No bulk recipe for Electric pebbles.", printed);
        Assert.Contains("[Poison] Color 'purple' is not #RRGGBB: these pebbles keep the plain rock colour.", printed);
        Assert.Contains("[Backpack] Spot 'a, b' is not 'x, y, z': using 0, 0, 0.", printed);
        var pile = After(printed, "look SlingshotSpecialAmmo.SlingshotPebblePoison");
        Assert.Contains("SlingshotSpecialAmmo.SlingshotPebblePoison at (0.00, 0.00, 0.00)", pile);
        // The poison pile is checked for the absence of this colour after its Color text was
        // refused.
        Assert.DoesNotContain("RGBA(0.627, 0.251, 0.878, 1.000)", pile);
        // The craft with these materials matches no recipe.
        Assert.Contains("makes no recipe", After(printed, "craft"));
    }
}
