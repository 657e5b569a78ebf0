using BepInEx.Configuration;

namespace SlingshotSpecialAmmo.Logic
{
    /// <summary>What the settings and the game's ids are made of for every kind of special pebble.</summary>
    public static class Kinds
    {
        /// <summary>Where a special pebble lies in the backpack by default: the small gap right of the small rocks.</summary>
        public const string DefaultBackpackSpot = "0.77, 0, 0.88";

        /// <summary>The item id given to a kind: a base id, plus the kind's number.</summary>
        public static int DefaultItemId(Kind k) => 47601 + (int)k;

        /// <summary>The default crafting recipe of a kind: what is crafted with the small rocks.</summary>
        public static string DefaultIngredients(Kind k) => k switch
        {
            Kind.Gold => "502:1",
            Kind.Poison => "400:1",
            Kind.Explosive => "420:1, 419:1",
            Kind.Electric => "527:1, 418:1",
            Kind.Fire => "414:1, 415:1",
            Kind.Sticky => "417:1, 419:1",
            _ => "440:1",
        };

        /// <summary>The default bulk recipe of a kind: one stone instead of the small rocks, three times the first ingredient, the second once.</summary>
        public static string DefaultBulkIngredients(Kind k) => k switch
        {
            Kind.Gold => "502:3",
            Kind.Poison => "400:3",
            Kind.Explosive => "420:3, 419:1",
            Kind.Electric => "527:3, 418:1",
            Kind.Fire => "414:3, 415:1",
            Kind.Sticky => "417:3, 419:1",
            _ => "440:3",
        };

        /// <summary>Where a kind lies on the crafting mat by default: the C4's spot, a little higher for the time bomb.</summary>
        public static string DefaultMatSpot(Kind k) => k == Kind.Sticky ? "0.322, 0.097, 0.283" : "0.322, 0.044, 0.283";

        /// <summary>And how it is turned: lying flat, except the time bomb, which stays as in the backpack.</summary>
        public static string DefaultMatTurn(Kind k) => k == Kind.Sticky ? "0, 0, 0" : "-90, 0, 0";

        /// <summary>The default colour of a kind, as #RRGGBB.</summary>
        public static string DefaultColor(Kind k) => k switch
        {
            Kind.Explosive => "#E05030",
            Kind.Electric => "#50A8FF",
            Kind.Fire => "#FF9020",
            Kind.Sticky => "#70D040",
            Kind.Gold => "#FFC832",
            Kind.Poison => "#A040E0",
            _ => "#FFF080",
        };

        /// <summary>Every kind of special pebble.</summary>
        public static readonly Kind[] All =
        {
            Kind.Explosive, Kind.Electric, Kind.Fire, Kind.Light, Kind.Sticky, Kind.Gold, Kind.Poison,
        };
    }
}
