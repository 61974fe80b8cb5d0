/*
 * After StatsManager.ItemRemove removes an item instance, this also drops that instance's saved
 * pearl charge count, if the count table exists.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ZALDEDEX.EnderPearl;
[HarmonyPatch(typeof(StatsManager),nameof(StatsManager.ItemRemove))]
internal static class PearlSaveCleanup {
 [HarmonyPostfix] static void Postfix(StatsManager __instance,string instanceName) { if(GameAccess.Stats(__instance).TryGetValue(PearlSaveState.CountKey,out var counts)) counts.Remove(instanceName); }
}
