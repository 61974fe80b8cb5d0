/*
 * On each GameDirector update while Enabled, once per second of unscaled time, this retries
 * content registration. It also publishes the local build token in the player's Photon properties,
 * where PearlStack compares tokens. Failures are logged at most once every 10 s.
 */
using System;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ZALDEDEX.EnderPearl;
internal static class PearlRuntime {
 internal static bool Enabled;
 static float nextCheck, nextError;
 internal static void Tick() {
  if(!Enabled||Time.unscaledTime<nextCheck) return;
  nextCheck=Time.unscaledTime+1f;
  try {
   PearlContent.TryRegister();
   // The property is written only when it differs, so it is not sent again every second.
   if(PhotonNetwork.InRoom&&!Equals(PhotonNetwork.LocalPlayer.CustomProperties["ZALDEDEX.EnderPearl"],EnderPearlPlugin.BuildToken))
    PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{{"ZALDEDEX.EnderPearl",EnderPearlPlugin.BuildToken}});
  } catch(Exception ex) {
   if(Time.unscaledTime<nextError) return;
   nextError=Time.unscaledTime+10f;
   EnderPearlPlugin.Log.LogError("EnderPearl runtime update failed: "+ex);
  }
 }
}
[HarmonyPatch(typeof(GameDirector),"Update")]
internal static class PearlRuntimeUpdate { [HarmonyPostfix] static void Postfix()=>PearlRuntime.Tick(); }
