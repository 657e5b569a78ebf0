/*
 * Holds the built-in names, plurals, descriptions and backpack title of the special pebbles in
 * four languages, keyed by language code and Kind. Get and BackpackTitle return the configured
 * text when it is not null or blank. Otherwise they pass the game's language through Lang, which
 * always yields a code from Languages, and index the tables with it. SelfCheck walks every
 * built-in language, every kind in Kinds.All and every part, and throws on a gap, so those lookups
 * cannot fail later in play for lack of a text. CountLine only formats one hover line from a
 * plural and an amount.
 */
using System;
using System.Collections.Generic;

namespace SlingshotSpecialAmmo.Logic
{
    /// <summary>The names and descriptions of the special pebbles, in the game's language unless set in the settings.</summary>
    public static class Texts
    {
        /// <summary>Which text of a kind: the order of each row in the tables below.</summary>
        public enum Part { Name, Plural, Description }

        // The languages with built-in texts; any other falls back to English.
        private static readonly string[] Languages = { "en", "de", "fr", "es" };

        /// <summary>
        /// Keyed by the same codes as Languages. BackpackTitle indexes this dictionary directly
        /// with the result of Lang, so a language listed there without a title here would throw
        /// KeyNotFoundException. SelfCheck reports that at load instead.
        /// </summary>
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            ["en"] = "Special pebbles",
            ["de"] = "Spezialkiesel",
            ["fr"] = "Cailloux spéciaux",
            ["es"] = "Guijarros especiales",
        };

        // Per language and kind: name, plural, description.
        private static readonly Dictionary<string, Dictionary<Kind, string[]>> Table = new Dictionary<string, Dictionary<Kind, string[]>>
        {
            ["en"] = new Dictionary<Kind, string[]>
            {
                [Kind.Explosive] = new[] { "Explosive pebble", "Explosive pebbles", "Sets off a small explosion where it lands." },
                [Kind.Electric] = new[] { "Electric pebble", "Electric pebbles", "Stuns what it hits, with weak damage." },
                [Kind.Fire] = new[] { "Fire pebble", "Fire pebbles", "Sets fire where it lands." },
                [Kind.Light] = new[] { "Glowing pebble", "Glowing pebbles", "Glows where it lands, like a flare." },
                [Kind.Sticky] = new[] { "Sticky bomb pebble", "Sticky bomb pebbles", "Sticks where it lands and explodes a few seconds later." },
                [Kind.Gold] = new[] { "Gold pebble", "Gold pebbles", "Hits as hard as a 3D printed arrow." },
                [Kind.Poison] = new[] { "Poison pebble", "Poison pebbles", "Poisons what it hits, like a poison arrow." },
            },
            ["de"] = new Dictionary<Kind, string[]>
            {
                [Kind.Explosive] = new[] { "Explosiver Kiesel", "Explosive Kiesel", "Löst eine kleine Explosion aus, wo er landet." },
                [Kind.Electric] = new[] { "Elektrischer Kiesel", "Elektrische Kiesel", "Betäubt, was er trifft, mit schwachem Schaden." },
                [Kind.Fire] = new[] { "Feuerkiesel", "Feuerkiesel", "Entfacht ein Feuer, wo er landet." },
                [Kind.Light] = new[] { "Leuchtkiesel", "Leuchtkiesel", "Leuchtet, wo er landet, wie eine Leuchtfackel." },
                [Kind.Sticky] = new[] { "Haftbombenkiesel", "Haftbombenkiesel", "Haftet, wo er landet, und explodiert nach ein paar Sekunden." },
                [Kind.Gold] = new[] { "Goldkiesel", "Goldkiesel", "Trifft so hart wie ein 3D-gedruckter Pfeil." },
                [Kind.Poison] = new[] { "Giftkiesel", "Giftkiesel", "Vergiftet, was er trifft, wie ein Giftpfeil." },
            },
            ["fr"] = new Dictionary<Kind, string[]>
            {
                [Kind.Explosive] = new[] { "Caillou explosif", "Cailloux explosifs", "Provoque une petite explosion là où il tombe." },
                [Kind.Electric] = new[] { "Caillou électrique", "Cailloux électriques", "Étourdit ce qu'il touche, avec de faibles dégâts." },
                [Kind.Fire] = new[] { "Caillou de feu", "Cailloux de feu", "Met le feu là où il tombe." },
                [Kind.Light] = new[] { "Caillou lumineux", "Cailloux lumineux", "Brille là où il tombe, comme une fusée éclairante." },
                [Kind.Sticky] = new[] { "Caillou bombe collante", "Cailloux bombes collantes", "Colle là où il tombe et explose quelques secondes plus tard." },
                [Kind.Gold] = new[] { "Caillou en or", "Cailloux en or", "Frappe aussi fort qu'une flèche imprimée en 3D." },
                [Kind.Poison] = new[] { "Caillou empoisonné", "Cailloux empoisonnés", "Empoisonne ce qu'il touche, comme une flèche empoisonnée." },
            },
            ["es"] = new Dictionary<Kind, string[]>
            {
                [Kind.Explosive] = new[] { "Guijarro explosivo", "Guijarros explosivos", "Provoca una pequeña explosión donde cae." },
                [Kind.Electric] = new[] { "Guijarro eléctrico", "Guijarros eléctricos", "Aturde a lo que golpea, con poco daño." },
                [Kind.Fire] = new[] { "Guijarro de fuego", "Guijarros de fuego", "Prende fuego donde cae." },
                [Kind.Light] = new[] { "Guijarro luminoso", "Guijarros luminosos", "Brilla donde cae, como una bengala." },
                [Kind.Sticky] = new[] { "Guijarro bomba adhesiva", "Guijarros bomba adhesiva", "Se pega donde cae y explota a los pocos segundos." },
                [Kind.Gold] = new[] { "Guijarro de oro", "Guijarros de oro", "Golpea tan fuerte como una flecha impresa en 3D." },
                [Kind.Poison] = new[] { "Guijarro venenoso", "Guijarros venenosos", "Envenena a lo que golpea, como una flecha envenenada." },
            },
        };

        /// <summary>The configured text if set, else the built-in one in the language.</summary>
        public static string Get(string language, Kind kind, Part part, string configured) =>
            string.IsNullOrWhiteSpace(configured) ? Table[Lang(language)][kind][(int)part] : configured;

        /// <summary>The title shown when the special pebble in the backpack is hovered: configured if set, else built-in.</summary>
        public static string BackpackTitle(string language, string configured) =>
            string.IsNullOrWhiteSpace(configured) ? Titles[Lang(language)] : configured;

        /// <summary>One hover line: how many pebbles of a kind are in the backpack.</summary>
        public static string CountLine(string plural, int amount) => $"{plural}: {amount}";

        /// <summary>Throws when a table lacks a text, so a gap shows at load, not as a missing name in play.</summary>
        public static void SelfCheck()
        {
            // Only the codes in Languages are checked, since Lang never returns any other code. A
            // table entry under a code missing from that array would never be read.
            foreach (var lang in Languages)
            {
                // The title is checked before the kinds, so a language lacking both reports the
                // missing title first.
                if (!Titles.TryGetValue(lang, out var title) || string.IsNullOrWhiteSpace(title))
                    throw new InvalidOperationException($"Built-in texts: no backpack title in '{lang}'.");
                // For each kind, i runs from 0 to 2, the same (int)part index Get uses, covering
                // Name, Plural and Description. A missing language, a missing kind, a row shorter
                // than three or a blank text all throw. The message names the Part, so i = 1 on
                // Kind.Fire gives "no Plural of Fire".
                foreach (var kind in Kinds.All)
                    for (int i = 0; i <= (int)Part.Description; i++)
                        if (!Table.TryGetValue(lang, out var rows) || !rows.TryGetValue(kind, out var row)
                            || row.Length <= i || string.IsNullOrWhiteSpace(row[i]))
                            throw new InvalidOperationException($"Built-in texts: no {(Part)i} of {kind} in '{lang}'.");
            }
        }

        // "de-DE", "de_AT" and "DE" all mean German; null or unknown means English.
        private static string Lang(string code)
        {
            // Split always returns at least one element, so [0] is safe even for an empty string.
            // Null becomes "" here, which then matches no language. A region or script suffix is
            // dropped, so "pt-BR" becomes "pt", which then falls back below.
            var lang = (code ?? "").Split('-', '_')[0].ToLowerInvariant();
            // Array.IndexOf gives -1 for a code not in Languages, so the result is always a key
            // that the tables were built and checked for.
            return Array.IndexOf(Languages, lang) >= 0 ? lang : "en";
        }
    }
}
