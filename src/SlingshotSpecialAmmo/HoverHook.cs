using HarmonyLib;
using Sons.Inventory;
using System;

namespace SlingshotSpecialAmmo;

/// <summary>
/// Adds how much of each pebble is left in the backpack to the game's hover panel for an inventory item.
/// </summary>
[HarmonyPatch(typeof(HudGui), nameof(HudGui.ShowInventoryItemInfo))]
internal static class HoverHook
{
    /// <summary>
    /// Set on the first failure and never cleared, so the counts stay off for the rest of the
    /// session.
    /// </summary>
    private static bool _failed;

    private static void Postfix(HudGui __instance, ItemInstance itemInstance, bool isOnCraftMat)
    {
        if (_failed)
        {
            return;
        }

        try
        {
            Items.ShowCounts(__instance, itemInstance, isOnCraftMat);
        }
        catch (Exception e)
        {
            // If this patch breaks, the game's own hover panel stays: say so once and stop trying,
            // instead of failing on every hover.
            _failed = true;
            Plugin.Logger.LogError($"Backpack pebble hover failed, the game's own panel stays: {e}");
        }
    }
}
