/*
 * Works out where a pearl's owner lands and where a pearl stack they hold goes with them.
 * TryResolve builds standing and crouched body boxes from the player's body collider rescaled to
 * the stand and crouch collision scales. It passes them to PearlPlacement.TryPlayerStance with a
 * filter that skips the player's own colliders, stacks they grab and collisions physics already
 * ignores, then moves the chosen box to the new root. PlanCarry is meant to run after a successful
 * TryResolve and takes its root and box to place the held stack.
 */
using System.Linq;using Photon.Pun;using UnityEngine;
namespace ZALDEDEX.EnderPearl
{
 internal static class PearlLanding
 {
  internal static Collider BodyCollider(PlayerAvatar p)
  {
   // For the local player the controller's collider is used; others fall back to the avatar
   // collision component, or null when it is missing.
   if(GameAccess.Local(p)&&PlayerController.instance&&PlayerController.instance.col)return PlayerController.instance.col;
   var collision=p.GetComponent<PlayerAvatarCollision>();return collision?collision.Collider:null;
  }
  internal static bool Ignore(Collider c,PlayerAvatar p)
  {
   // Colliders of the player themself, and any collider under a PearlStack this player grabs,
   // never count as blocking.
   if(PearlCollision.Avatar(c)==p)return true;
   var stack=c.GetComponentInParent<PearlStack>();
   PhysGrabObject obj=stack?stack.GetComponent<PhysGrabObject>():null;
   return obj!=null&&obj&&GameAccess.Grabbers(obj).Any(g=>g&&g.playerAvatar==p);
  }
  // Returns a root for the standing body, or the crouched body when standing
  // does not fit, with the arrival body moved to that root.
  internal static bool TryResolve(PlayerAvatar p,Vector3 approach,Vector3 contact,Vector3 normal,out Vector3 root,
   out bool crouch,out Bounds arrivalBody)
  {
   // Outputs start at the current position, standing, with empty bounds, so a false return still
   // leaves usable values.
   root=p.transform.position;crouch=false;arrivalBody=new Bounds();
   var body=BodyCollider(p);
   var sync=PlayerController.instance?PlayerController.instance.PlayerCollision:null;
   var avatarSync=p.GetComponent<PlayerAvatarCollision>();
   var source=GameAccess.Local(p)?(sync?sync.transform:null):(avatarSync?avatarSync.CollisionTransform:null);
   // Fails when a piece is missing, when the body is not under source (rescaling source would not
   // move it), or when the shape is one WorldBounds cannot size from a matrix.
   if(!body||!sync||!source||!sync.StandCollision||!sync.CrouchCollision||!body.transform.IsChildOf(source)||
    (!(body is CapsuleCollider)&&!(body is BoxCollider)&&!(body is SphereCollider)))return false;
   // Bounds the body would have if source had the stand scale, and below the crouch scale,
   // whatever its current scale is.
   Bounds standing=PearlPlacement.WorldBoundsAtScale(body,source,sync.StandCollision.localScale);
   Bounds squat=PearlPlacement.WorldBoundsAtScale(body,source,sync.CrouchCollision.localScale);
   bool found=PearlPlacement.TryPlayerStance(standing,squat,GameAccess.Crouching(p),root,
    approach,contact,normal,c=>Ignore(c,p)||Physics.GetIgnoreLayerCollision(body.gameObject.layer,c.gameObject.layer)||
    Physics.GetIgnoreCollision(body,c),out root,out crouch);
   arrivalBody=crouch?squat:standing;
   // Moves the box by the root change; a root 2 m above the current position raises the centre by
   // 2 m.
   arrivalBody.center+=root-p.transform.position;
   return found;
  }
  internal static void PlanCarry(PlayerAvatar p,Vector3 root,Bounds arrivalBody,out int viewId,out Vector3 position)
  {
   viewId=0;position=Vector3.zero;
   var held=p.physGrabber?GameAccess.HeldObject(p.physGrabber):null;
   // Only a held object carrying a PearlStack is moved; otherwise viewId stays 0, meaning no
   // carry.
   if(held==null||!held||!held.GetComponent<PearlStack>())return;
   // Preserve the carried PhysGrabObject's current offset from the starting
   // body position.
   Vector3 shift=root-p.transform.position;
   // The held object's target keeps its current offset from the body, swept from the arrival
   // body's centre as a 0.18 m sphere.
   if(!PearlPlacement.TryCarriedSphere(arrivalBody.center,held.transform.position+shift,.18f,c=>Ignore(c,p),out position))
    return;
   // Outside multiplayer the id becomes -1, which keeps it distinct from the 0 of no carry.
   viewId=held.GetComponent<PhotonView>().ViewID;if(!SemiFunc.IsMultiplayer())viewId=-1;
  }
 }
}
