/*
 * Runs one thrown pearl over the network. The master client, or a single player, advances it in
 * fixed ticks with PearlRules.Step and casts each tick for a hit; on a hit it resolves landing and
 * carry and sends ImpactRPC to everyone. Other clients only draw positions interpolated by
 * PearlFlightRender from the state the master streams. Once ended the pearl is hidden and the
 * master destroys it half a second later. Two Harmony postfixes pass incoming avatar state to
 * PearlUser guards.
 */
using System;using System.Linq;using System.Reflection;using Photon.Pun;using UnityEngine;using REPOLib.Modules;
namespace ZALDEDEX.EnderPearl
{
 [HarmonyLib.HarmonyPatch(typeof(PlayerAvatar),"OnPhotonSerializeView")]
 internal static class PearlPoseGuard
 {
  [HarmonyLib.HarmonyPostfix]
  static void Postfix(PlayerAvatar __instance,PhotonStream stream,PhotonMessageInfo info)
  {if(stream.IsReading)__instance.GetComponent<PearlUser>()?.Guard(__instance,info);}
 }
 [HarmonyLib.HarmonyPatch(typeof(PlayerAvatarCollision),"OnPhotonSerializeView")]
 internal static class PearlCrouchPoseGuard
 {
  [HarmonyLib.HarmonyPostfix]
  static void Postfix(PlayerAvatarCollision __instance,PhotonStream stream,PhotonMessageInfo info)
  {if(stream.IsReading&&__instance.PlayerAvatar)__instance.PlayerAvatar.GetComponent<PearlUser>()?.GuardCollision(__instance,info);}
 }
 /// <summary>The one synchronised object per pearl.</summary>
 public sealed class PearlProjectile : MonoBehaviourPunCallbacks, IPunObservable, IPunInstantiateMagicCallback
 {
  readonly PearlClock clock=new PearlClock();readonly PearlFlightRender render=new PearlFlightRender();
  /// <summary>
  /// Ended stops simulation; impactApplied makes a repeated ImpactRPC a no-op.
  /// </summary>
  DVec position,velocity;int owner;bool initialized,ended,leftOwner,impactApplied;float destroyAt;
  double lastStateTime=double.NegativeInfinity;DVec previousPosition;
  /// <summary>
  /// Only data shaped as owner id plus three velocity doubles initializes; anything else leaves the
  /// pearl inert.
  /// </summary>
  public void OnPhotonInstantiate(PhotonMessageInfo info){object[] d=photonView.InstantiationData;if(d!=null&&d.Length==4&&d[0] is int o&&d[1] is double x&&d[2] is double y&&d[3] is double z)Initialize(o,new DVec(x,y,z),info.SentServerTime);}
  public void Initialize(int ownerId,DVec initialVelocity,double? createdAt=null)
  {if(initialized)return;owner=ownerId;position=GameAccess.D(transform.position);velocity=initialVelocity;initialized=true;previousPosition=position;render.Seed(position,createdAt??PhotonNetwork.Time);
   // Reparents under the level's item parent while keeping the world pose.
   if(LevelGenerator.Instance&&LevelGenerator.Instance.ItemParent)transform.SetParent(LevelGenerator.Instance.ItemParent.transform,true);}
  void Update()
  {
   if(!initialized)return;
   if(ended){if(SemiFunc.IsMasterClientOrSingleplayer()&&Time.time>=destroyAt)Remove();return;}
   if(!SemiFunc.IsMasterClientOrSingleplayer())
   {
    // Non-master clients display the sample for the current network time and never simulate.
    transform.position=GameAccess.V(render.Sample(PhotonNetwork.Time));
    return;
   }
   // The pearl is removed when its owner is gone or dead.
   var p=GameAccess.Player(owner);if(p==null||!GameAccess.Alive(p)){Remove();return;}
   // Advance returns how many whole ticks this frame covers; the loop stops early once an impact
   // ends the pearl.
   int steps=clock.Advance(Time.deltaTime);
   for(int step=0;step<steps&&!ended;step++)
   {
    Vector3 start=GameAccess.V(position),oldV=GameAccess.V(velocity);
    // Once the pearl has left its owner the flag stays set.
    if(!leftOwner)leftOwner=PearlCollision.HasLeftOwner(start,oldV,p);
    if(PearlCollision.Cast(start,oldV,p,leftOwner,out Vector3 contact,out Vector3 normal,out Collider target))
    {
     bool landing=PearlLanding.TryResolve(p,start,contact,normal,out Vector3 destination,out bool crouch,out Bounds arrivalBody);
     int carriedView=0;Vector3 carriedPosition=Vector3.zero;
     if(landing)PearlLanding.PlanCarry(p,destination,arrivalBody,out carriedView,out carriedPosition);
     if(SemiFunc.IsMultiplayer())photonView.RPC("ImpactRPC",RpcTarget.All,destination,owner,normal,landing,carriedView,carriedPosition,contact,crouch);
     else ImpactRPC(destination,owner,normal,landing,carriedView,carriedPosition,contact,crouch);break;
    }
    // The pre-step position is kept so the frame can be drawn between the last two ticks.
    previousPosition=position;
    PearlRules.Step(ref position,ref velocity);
    // Falling below -256 or turning non-finite removes the pearl.
    if(position.Y<-256||!position.Finite){Remove();return;}
   }
   if(!ended)transform.position=GameAccess.V(PearlFlightRender.Between(previousPosition,position,clock.Fraction));
  }
  [PunRPC]
  public void ImpactRPC(Vector3 destination,int playerId,Vector3 normal,bool canLand,int carryId,Vector3 carryPosition,Vector3 impact,bool crouch,PhotonMessageInfo info=default)
  {
   // Drops calls that MasterOnlyRPC rejects, repeats, other owners and any non-finite vector.
   if(!SemiFunc.MasterOnlyRPC(info)||impactApplied||playerId!=owner||!GameAccess.Finite(destination)||!GameAccess.Finite(normal)||
    !GameAccess.Finite(carryPosition)||!GameAccess.Finite(impact))return;
   impactApplied=true;ended=true;destroyAt=Time.time+.5f;
   foreach(var r in GetComponentsInChildren<Renderer>())r.enabled=false;transform.position=impact;
   var p=GameAccess.Player(owner);
   if(!canLand)
   {
    PearlVisual.Burst(impact);
    // Only the owner's own client gets the blocked-landing feedback.
    if(p!=null&&GameAccess.Local(p))
    {
     var user=p.GetComponent<PearlUser>();
     if(user!=null)user.ShowBlockedLanding();
    }
    return;
   }
   if(p==null||!GameAccess.Alive(p))return;
   GameAccess.Move(p,destination,photonView.ViewID,normal,carryId,carryPosition,crouch);
   PearlVisual.Burst(destination);PearlVisual.Sound(destination,true);
  }
  void Remove(){if(SemiFunc.IsMultiplayer())PhotonNetwork.Destroy(gameObject);else Destroy(gameObject);}
  public void OnPhotonSerializeView(PhotonStream stream,PhotonMessageInfo info)
  {
   // The reader takes these in the same order: seven doubles, two bools, then the owner id.
   if(stream.IsWriting)
   {stream.SendNext(new[]{position.X,position.Y,position.Z,velocity.X,velocity.Y,velocity.Z,clock.Fraction});stream.SendNext(leftOwner);stream.SendNext(ended);stream.SendNext(owner);}
   else
   {double[] v=(double[])stream.ReceiveNext();bool hasLeftOwner=(bool)stream.ReceiveNext(),finished=(bool)stream.ReceiveNext();int player=(int)stream.ReceiveNext();
    // Stale or out-of-order packets and packets not from the master are dropped.
    if(v.Length!=7||info.Sender!=PhotonNetwork.MasterClient||info.SentServerTime<=lastStateTime)return;
     DVec nextPosition=new DVec(v[0],v[1],v[2]),nextVelocity=new DVec(v[3],v[4],v[5]);
     if(!nextPosition.Finite||!nextVelocity.Finite||double.IsNaN(v[6])||v[6]<0||v[6]>1)return;
     lastStateTime=info.SentServerTime;
     // The state is timed back by the unspent tick fraction: with fraction 0.5 it is stamped half
     // a tick before sending.
     render.Push(nextPosition,info.SentServerTime-v[6]*PearlRules.TickSeconds,info.SentServerTime,PhotonNetwork.Time);
     previousPosition=position;
     position=nextPosition;velocity=nextVelocity;leftOwner=hasLeftOwner;owner=player;initialized=true;
    // A finished flag hides the pearl here; destruction is left to the master.
    if(finished&&!ended){ended=true;destroyAt=Time.time+.5f;foreach(var r in GetComponentsInChildren<Renderer>())r.enabled=false;}
   }
  }
 }
}
