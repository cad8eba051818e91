/*
 * Keeps scrap from Spawner out of the level's scrap total. Mark records an item and sets
 * scrapPersistedThroughRounds, and EquipPatch sets hasBeenHeld on tracked items as they are
 * equipped. When General Improvements has a postfix on the scrap-value sync, TotalPatch subtracts
 * the value of tracked scrap still out of the ship and elevator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CrewExpendable;

internal static class Uncounted
{
    const string GeneralImprovements = "ShaosilGaming.GeneralImprovements";

    static readonly HashSet<GrabbableObject> items = new HashSet<GrabbableObject>();

    public static void Mark(GrabbableObject g)
    {
        if (g == null) return;
        // Destroyed items compare equal to null in Unity and are pruned on each Mark.
        items.RemoveWhere(i => i == null);
        items.Add(g);
        g.scrapPersistedThroughRounds = true;
    }

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.EquipItem))]
    internal static class EquipPatch
    {
        static void Prefix(GrabbableObject __instance)
        {
            if (items.Contains(__instance)) __instance.hasBeenHeld = true;
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc))]
    internal static class TotalPatch
    {
        [HarmonyPriority(Priority.Last), HarmonyAfter(GeneralImprovements)]
        static void Postfix(RoundManager __instance, MethodBase __originalMethod)
        {
            var info = Harmony.GetPatchInfo(__originalMethod);
            // Only bend the total when that mod has its own postfix here.
            if (info == null || !info.Postfixes.Any(p => p.owner == GeneralImprovements)) return;
            int left = items.Where(i => i != null && i.itemProperties != null
                && i.itemProperties.isScrap && i.itemProperties.minValue > 0
                && !i.isInShipRoom && !i.isInElevator).Sum(i => i.scrapValue);
            // The total is clamped at 0: 500 with 120 tracked left gives 380.
            __instance.totalScrapValueInLevel = System.Math.Max(0,
                __instance.totalScrapValueInLevel - left);
        }
    }
}
