/*
 * Attaches pearl behavior to game events through Harmony postfixes: after run stats start (and
 * after REPOLib's own postfix) it ensures the count store exists and registers the pearl content,
 * and each player avatar gets exactly one PearlUser component.
 */
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ZALDEDEX.EnderPearl
{
    [HarmonyPatch(typeof(StatsManager), "RunStartStats")]
    static class RegisterPearls
    {
        [HarmonyPostfix, HarmonyAfter("REPOLib"), HarmonyPriority(Priority.Last)]
        static void Postfix(StatsManager __instance)
        {
            PearlSaveState.Counts(GameAccess.Stats(__instance));
            PearlContent.TryRegister();
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
    static class AttachPearlUser
    {
        [HarmonyPostfix]
        static void Postfix(PlayerAvatar __instance)
        {
            if (!__instance.GetComponent<PearlUser>()) __instance.gameObject.AddComponent<PearlUser>();
        }
    }
}
