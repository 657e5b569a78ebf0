using HarmonyLib;
using SlingshotSpecialAmmo.Logic;
using System;

namespace SlingshotSpecialAmmo;

// Right when the game's bomb goes off. If the pebble it came from was one of ours, tunes the
// blast before the game gets it.
[HarmonyPatch(typeof(Bomb), nameof(Bomb.Explode))]
internal static class BombHook
{
    /// <summary>
    /// Runs before the game's Explode so the pebble kind is already known when the blast object is
    /// enabled during it.
    /// </summary>
    private static void Prefix(Bomb __instance)
    {
        // Remove makes each bomb count once; a bomb not in OurBombs gives null, leaving its blast
        // untouched.
        Effects.InOurBomb = Effects.OurBombs.Remove(__instance.Pointer, out Kind k) ? k : null;
    }

    /// <summary>
    /// Cleared afterwards so a blast enabled outside this bomb's Explode is never tuned.
    /// </summary>
    private static void Postfix() => Effects.InOurBomb = null;
}

[HarmonyPatch(typeof(Explode), nameof(Explode.OnEnable))]
internal static class ExplodeHook
{
    private static void Prefix(Explode __instance)
    {
        if (Effects.InOurBomb is not Kind kind)
        {
            return;
        }

        try
        {
            Effects.Tune(__instance, kind);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Explosive pebble tuning failed: {e}");
        }
    }
}
