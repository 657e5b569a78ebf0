using System.Collections.Generic;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using SlingshotSpecialAmmo.Logic;
using UnityEngine;

namespace SlingshotSpecialAmmo;

/// <summary>
/// Paints the slingshot pebbles by their kind. The tint goes on a MaterialPropertyBlock per
/// renderer, never on sharedMaterial, because sharedMaterial outlives the projectile and the next
/// plain rock would inherit the last special's colour.
/// </summary>
internal static class Looks
{
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int LegacyColor = Shader.PropertyToID("_Color");
    private static readonly MaterialPropertyBlock Block = new();

    /// <summary>Fired special pebbles still watched: the object, its kind and when it was shot.</summary>
    private static readonly List<(GameObject Go, Kind Kind, float When)> Shots = new();

    /// <summary>The material's main-map slot, tried in this order.</summary>
    private static readonly string[] TextureNames = { "_BaseColorMap", "_BaseMap", "_MainTex" };

    private static Texture2D _bands;
    /// <summary>The settings version (Plugin.SettingsVersion) _bands was built at, so the next
    /// backpack draw notices a colour change or a kind switched off. -1 forces the first build.</summary>
    private static int _bandsVersion = -1;
    private static bool _texLogged;

    /// <summary>The kind's configured colour; false (logged once) when it does not parse.</summary>
    private static bool TryTint(Kind kind, out Color tint)
    {
        // White means no change under the multiply.
        tint = Color.white;
        string text = Plugin.Kinds[kind].Color.Value;
        if (!Parse.TryColor(text, out float r, out float g, out float b, out float a))
        {
            ModLog.Once($"colour {kind}={text}", $"[{kind}] Color '{text}' is not #RRGGBB: these pebbles keep the plain rock colour.", LogLevel.Warning);
            return false;
        }
        tint = new Color(r, g, b, a);
        return true;
    }

    /// <summary>The material's colour property: _BaseColor, else _Color.</summary>
    private static bool ColorProp(Material m, out int prop)
    {
        // _BaseColor is preferred. When neither property exists this returns false.
        prop = m.HasProperty(BaseColor) ? BaseColor : LegacyColor;
        return m.HasProperty(prop);
    }

    /// <summary>
    /// One texel per enabled kind with a valid colour, in Kinds.All order. Falls back to a single
    /// white texel when there is none. Rebuilt whenever the settings version changes.
    /// </summary>
    private static Texture2D Bands()
    {
        if (_bands != null && _bandsVersion == Plugin.SettingsVersion) return _bands;

        List<Color> slots = new();
        foreach (Kind kind in Kinds.All)
            if (Plugin.Kinds[kind].Enabled.Value && TryTint(kind, out Color tint)) slots.Add(tint);
        // One white texel keeps the texture at least 1 texel wide even when no kind qualifies.
        if (slots.Count == 0) slots.Add(Color.white);

        // The old texture is destroyed explicitly because DontUnloadUnusedAsset keeps it from
        // being unloaded as an unused asset.
        if (_bands != null) Object.Destroy(_bands);
        _bands = new(slots.Count, 1, TextureFormat.RGBA32, false);
        // Point filtering keeps neighbouring kinds from blending. With 3 kinds each band takes a
        // third of the texture's width.
        _bands.filterMode = FilterMode.Point;
        _bands.wrapMode = TextureWrapMode.Repeat;
        _bands.hideFlags = HideFlags.DontUnloadUnusedAsset;
        for (int i = 0; i < slots.Count; i++) _bands.SetPixel(i, 0, slots[i]);
        _bands.Apply();
        _bandsVersion = Plugin.SettingsVersion;
        return _bands;
    }

    /// <summary>
    /// Pebble colour on every renderer, as a property block. kind=null gives back the material's
    /// own colour. The tint is a multiply: colour = material colour x the kind's colour, so white is
    /// the item's own look.
    /// </summary>
    internal static int Paint(GameObject root, Kind? kind)
    {
        if (root == null) return 0;
        Color tint = Color.white;
        if (kind != null && !TryTint(kind.Value, out tint)) kind = null;  // bad colour text (already complained once in the log): fall back to the plain look
        int painted = 0;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            Material mat = renderer.sharedMaterial;
            if (mat == null || !ColorProp(mat, out int prop)) continue;  // no colour property: nothing to tint
            // This fills the shared Block with the renderer's current block first, so its other
            // properties survive and nothing from the previous renderer carries over.
            renderer.GetPropertyBlock(Block);
            // The tint is a multiply: material (0.8, 0.8, 0.8, 1) x kind (1, 0, 0, 1) gives (0.8,
            // 0, 0, 1). Writing the material's own colour in the plain case overwrites an earlier
            // tint.
            Block.SetColor(prop, kind == null ? mat.GetColor(prop) : mat.GetColor(prop) * tint);
            renderer.SetPropertyBlock(Block);
            painted++;
        }
        return painted;
    }

    /// <summary>
    /// The backpack pebble: puts the colour bands on the material's main-map slot of every renderer
    /// and keeps the material's own colour. Returns how many renderers got the bands.
    /// </summary>
    internal static int PaintBackpack(GameObject root)
    {
        if (root == null) return 0;
        Texture2D bands = Bands();
        int painted = 0;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            Material mat = renderer.sharedMaterial;
            if (mat == null) continue;
            int texProp = 0;
            foreach (string name in TextureNames)
            {
                if (!mat.HasProperty(name)) continue;
                texProp = Shader.PropertyToID(name);
                // This flag is shared with the warning below, so whichever of the two messages is
                // logged first silences both.
                if (!_texLogged)
                {
                    _texLogged = true;
                    ModLog.Trace($"Backpack pebble: colour bands on {name} of {mat.name} ({mat.shader?.name})");
                }
                break;
            }
            renderer.GetPropertyBlock(Block);
            if (texProp != 0) Block.SetTexture(texProp, bands);
            // The material's colour is written back so a tint from Paint does not stay on the
            // backpack item.
            if (ColorProp(mat, out int colorProp)) Block.SetColor(colorProp, mat.GetColor(colorProp));
            renderer.SetPropertyBlock(Block);
            // Only renderers that got the bands are counted, though every renderer gets its colour
            // reset.
            if (texProp != 0) painted++;
        }
        if (painted == 0 && !_texLogged)
        {
            _texLogged = true;
            Plugin.Logger.LogWarning($"Backpack pebble: its material has no base texture ({string.Join(", ", TextureNames)}), it keeps the rock's look.");
        }
        return painted;
    }

    /// <summary>
    /// How many renderers a pebble has, how many are shown, and the first shown one's material,
    /// shader, colour (tint or material) and layer. Meant for debug logging.
    /// </summary>
    internal static string Describe(GameObject root)
    {
        if (root == null) return "gone";
        int total = 0, shown = 0;
        string first = "none shown";
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            total++;
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;  // hidden renderers are not counted as shown
            // Only the first shown renderer is described; the later ones are just counted.
            if (shown++ > 0) continue;
            Material mat = renderer.sharedMaterial;
            if (mat == null) { first = $"{renderer.name}: no material"; continue; }
            renderer.GetPropertyBlock(Block);
            string colour = ColorProp(mat, out int prop)
                ? (Block.isEmpty ? $"{mat.GetColor(prop)} (material)" : $"{Block.GetColor(prop)} (tint)")
                : "no colour property";
            first = $"{renderer.name}: material {mat.name}, shader {mat.shader?.name}, colour {colour}, layer {renderer.gameObject.layer}";
        }
        return $"renderers {shown} shown / {total}, first shown {first}";
    }

    /// <summary>
    /// A pebble left the rack: paint it (kind, or give the colour back for null). Special pebbles
    /// are remembered so Tick can repaint them while they fly.
    /// </summary>
    internal static void Shot(GameObject go, Kind? kind)
    {
        if (go == null) return;
        // Entries are matched on the native Pointer rather than the wrapper, so a second wrapper
        // around the same pebble still counts as the same object. A destroyed one compares equal
        // to null here.
        for (int i = Shots.Count - 1; i >= 0; i--)  // a destroyed one, or this same object shot again: stop watching the old entry
            if (Shots[i].Go == null || Shots[i].Go.Pointer == go.Pointer) Shots.RemoveAt(i);
        int renderers = Paint(go, kind);
        // Plain pebbles are not watched; Paint has already given back their colour.
        if (kind != null) Shots.Add((go, kind.Value, Time.time));
        if (ModLog.Full) ModLog.Trace(
            $"Shot: {(kind != null ? kind.ToString() : "plain")} pebble, projectile {go.name}, {renderers} renderer(s) {(kind != null ? "tinted" : "given their own colour")}; {Describe(go)}");
    }

    /// <summary>
    /// Repaint pebbles still in flight. A destroyed one goes off the list; one that went inactive
    /// (taken back by the game) gets its colour given back and is dropped, so the next plain shot
    /// reusing it does not inherit the tint.
    /// </summary>
    internal static void Tick()
    {
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = Shots.Count - 1; i >= 0; i--)
        {
            (GameObject go, Kind kind, float when) = Shots[i];
            if (go == null) { Shots.RemoveAt(i); continue; }  // destroyed: nothing to remember any more
            // Repainted on every tick while it is active, so the tint holds for the whole flight.
            if (go.activeInHierarchy) { Paint(go, kind); continue; }
            // The colour is given back before the entry is dropped, so a pooled pebble reused for
            // a plain shot shows the rock's look.
            Paint(go, null);
            Shots.RemoveAt(i);
            ModLog.Trace($"{kind} pebble projectile {go.name} taken back by the game after {Time.time - when:0.0} s: colour given back");
        }
    }
}
