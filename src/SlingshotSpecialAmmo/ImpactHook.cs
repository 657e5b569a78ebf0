using BelneTro.SotfCommon;
using Ballistics;
using HarmonyLib;
using System;
using UnityEngine;

namespace SlingshotSpecialAmmo
{
// When a flying pebble reaches its target. One patch serves every kind; from here on every kind
// is its own.
[HarmonyPatch(typeof(ProjectileImpactObject), nameof(ProjectileImpactObject.Impact))]
internal static class ImpactHook
{
    private static void Prefix(ProjectileImpactObject __instance, SurfaceImpactInfo surfaceImpactInfo)
    {
        try
        {
            // Runs before the game handles the hit; a failure is logged here instead of escaping
            // into the game's Impact call.
            Effects.OnImpact(__instance, surfaceImpactInfo);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Pebble impact failed: {e}");
        }
    }

    // Logs where the game put a stuck pebble, once the impact has been handled.
    private static void Postfix(ProjectileImpactObject __instance)
    {
        // Trace only, with full logging on; sticky pebbles are recognised by the name prefix their
        // objects carry.
        if (!ModLog.Full || __instance == null || !__instance.name.StartsWith("SlingshotSpecialAmmo.Sticky"))
        {
            return;
        }

        Transform parent = __instance.transform.parent;
        ModLog.Trace($"Sticky pebble stuck by the game: parent {(parent != null ? parent.name : "none")}, at {__instance.transform.position}");
    }
}
}
