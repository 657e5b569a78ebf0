/*
 * Turns the plug-in's text settings into values: "#RRGGBB" colours into 0..1 channels,
 * comma-separated triples into floats, and "id:count" lists into pairs, all read with the
 * invariant culture. Each Try method first sets its outs to zeros or an empty list, then returns
 * false on bad text instead of throwing. SelfCheck runs every built-in default from Kinds through
 * these same readers. It throws on the first one that fails, so it belongs at load, before any
 * setting is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SlingshotSpecialAmmo.Logic
{
    /// <summary>Reads the text settings: colours, vectors and ingredient lists.</summary>
    public static class Parse
    {
        /// <summary>Reads "#RRGGBB" into 0..1 channels; alpha is always 1.</summary>
        public static bool TryColor(string text, out float r, out float g, out float b, out float a)
        {
            // Outs must be set before any return, so a failed read leaves all four at 0, alpha
            // included.
            r = g = b = a = 0;
            var t = text?.Trim();
            // The length of 7 allows "#" plus six digits after trimming. Hex parsing accepts no
            // sign or prefix, so "#ff8000" passes and "#-12345" fails.
            if (t == null || t.Length != 7 || t[0] != '#'
                || !int.TryParse(t.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb))
                return false;
            // Worked example: "#FF8000" gives rgb 0xFF8000. Shifting by 16 and masking gives 255,
            // so r = 1. Shifting by 8 gives 0x80 = 128, so g ≈ 0.502. The low byte is 0, so b = 0.
            r = ((rgb >> 16) & 0xFF) / 255f;
            g = ((rgb >> 8) & 0xFF) / 255f;
            b = (rgb & 0xFF) / 255f;
            a = 1;
            return true;
        }

        /// <summary>Reads "x, y, z".</summary>
        public static bool TryVector(string text, out float x, out float y, out float z)
        {
            x = y = z = 0;
            // Exactly three parts are needed, so "1,2" and "1,2,3,4" fail. Spaces around each
            // number are allowed by NumberStyles.Float. The outs keep the parts read before a bad
            // one: "1, 2, x" leaves x = 1, y = 2, z = 0.
            var parts = text?.Split(',');
            // Invariant culture, so "0.5" means the same on a German system.
            return parts != null && parts.Length == 3
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
        }

        /// <summary>Reads "id:count, id:count, ..."; on failure, problem says which part is wrong.</summary>
        public static bool TryIngredients(string text, out List<(int Id, int Count)> list, out string problem)
        {
            // The list is handed back even on failure, holding the pairs read before the bad part.
            list = new List<(int Id, int Count)>();
            problem = null;
            // Null, empty or white-space text fails, so at least one pair is required.
            if (string.IsNullOrWhiteSpace(text)) { problem = "no ingredient given"; return false; }
            foreach (var raw in text.Split(','))
            {
                var part = raw.Trim();
                // A trailing comma makes an empty part that fails here: "476:2," stops on ''.
                // Repeated ids are kept as separate pairs.
                var pair = part.Split(':');
                if (pair.Length != 2
                    || !int.TryParse(pair[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                    || !int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                { problem = $"'{part}' is not 'item id:count'"; return false; }
                // Zero and negative counts are refused. Ids have no range check, so a negative id
                // passes.
                if (count < 1) { problem = $"'{part}' has a count below 1"; return false; }
                list.Add((id, count));
            }
            return true;
        }

        /// <summary>Throws when a built-in default does not read, so a typo in Kinds shows at load, not in play.</summary>
        public static void SelfCheck()
        {
            // The parsed values are discarded; only whether each text reads matters here.
            Check(TryVector(Kinds.DefaultBackpackSpot, out _, out _, out _), "DefaultBackpackSpot", "Backpack", Kinds.DefaultBackpackSpot);
            foreach (var k in Kinds.All)
            {
                Check(TryColor(Kinds.DefaultColor(k), out _, out _, out _, out _), "DefaultColor", k.ToString(), Kinds.DefaultColor(k));
                Check(TryIngredients(Kinds.DefaultIngredients(k), out _, out _), "DefaultIngredients", k.ToString(), Kinds.DefaultIngredients(k));
                Check(TryIngredients(Kinds.DefaultBulkIngredients(k), out _, out _), "DefaultBulkIngredients", k.ToString(), Kinds.DefaultBulkIngredients(k));
                Check(TryVector(Kinds.DefaultMatSpot(k), out _, out _, out _), "DefaultMatSpot", k.ToString(), Kinds.DefaultMatSpot(k));
                Check(TryVector(Kinds.DefaultMatTurn(k), out _, out _, out _), "DefaultMatTurn", k.ToString(), Kinds.DefaultMatTurn(k));
            }
        }

        /// <summary>Names the default that did not read.</summary>
        private static void Check(bool ok, string which, string kind, string text)
        {
            // For a bad colour the message reads "[<kind>] Built-in DefaultColor '<text>' does not
            // read."
            if (!ok) throw new InvalidOperationException($"[{kind}] Built-in {which} '{text}' does not read.");
        }
    }
}
