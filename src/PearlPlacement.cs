/*
 * Finds collision-free positions with Unity physics queries. WorldBounds sizes primitive colliders
 * as axis-aligned boxes under any matrix. TryPlayer tests a grid of box positions stepping out
 * along the surface normal and down from above the contact, pushes overlapping ones clear by
 * penetration, and accepts the first that an unblocked line joins to the approach point.
 * TryCarriedSphere sweeps a sphere the same way. One hidden trigger box, the probe, is shared and
 * resized by every clearance adjustment.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
namespace ZALDEDEX.EnderPearl
{
 internal static class PearlPlacement
 {
  internal const float Skin = .04f; static BoxCollider probe;
  internal static Bounds WorldBounds(Collider collider) => WorldBounds(collider, collider.transform.localToWorldMatrix);
  /// <summary>
  /// Composes collider-to-world, undoes the resized transform, then reapplies it with the new scale
  /// in its parent's space, giving the collider as if resized had that scale.
  /// </summary>
  internal static Bounds WorldBoundsAtScale(Collider collider, Transform resized, Vector3 scale)=>WorldBounds(collider,(resized.parent?resized.parent.localToWorldMatrix:Matrix4x4.identity)*Matrix4x4.TRS(resized.localPosition,resized.localRotation,scale)*resized.worldToLocalMatrix*collider.transform.localToWorldMatrix);
  static Bounds WorldBounds(Collider collider,Matrix4x4 matrix)
  {
   if(collider is CapsuleCollider cap)
   {
    Vector3[] axes={matrix.MultiplyVector(Vector3.right),matrix.MultiplyVector(Vector3.up),matrix.MultiplyVector(Vector3.forward)};
    // The radius takes the larger of the two cross-axis scales; the half-length never drops below
    // that radius because a capsule is never shorter than its diameter.
    int d=cap.direction; float side=cap.radius*Mathf.Max(axes[(d+1)%3].magnitude,axes[(d+2)%3].magnitude);
    float outer=Mathf.Max(cap.height*axes[d].magnitude*.5f,side);
    // Radius 0.3, height 2, identity matrix, direction 1 give side 0.3, outer 1 and extents (0.3,
    // 1, 0.3).
    Vector3 extents=Vector3.one*side+Abs(axes[d].normalized)*(outer-side);
    return new Bounds(matrix.MultiplyPoint3x4(cap.center),extents*2);
   }
   if(collider is SphereCollider sphere)
   {
    float scale=Mathf.Max(matrix.MultiplyVector(Vector3.right).magnitude,Mathf.Max(matrix.MultiplyVector(Vector3.up).magnitude,matrix.MultiplyVector(Vector3.forward).magnitude));
    return new Bounds(matrix.MultiplyPoint3x4(sphere.center),Vector3.one*sphere.radius*scale*2);
   }
   if(collider is BoxCollider box)
   {
    var x=matrix.MultiplyVector(Vector3.right*box.size.x*.5f);var y=matrix.MultiplyVector(Vector3.up*box.size.y*.5f);var z=matrix.MultiplyVector(Vector3.forward*box.size.z*.5f);
    // Summing the absolute half-axes gives the tightest axis-aligned box around a rotated box.
    return new Bounds(matrix.MultiplyPoint3x4(box.center),2*(Abs(x)+Abs(y)+Abs(z)));
   }
   // Other shapes fall back to their current world bounds and ignore the matrix.
   return collider.bounds;
  }
  internal static bool TryPlayerStance(Bounds standing,Bounds crouched,bool alreadyCrouching,Vector3 oldRoot,
   Vector3 approach,Vector3 contact,Vector3 normal,Func<Collider,bool> ignore,out Vector3 root,out bool crouch)
  {
   crouch=alreadyCrouching;
   // The standing body is tried only for a player who is not crouching; a crouching player is only
   // placed crouched.
   if(!alreadyCrouching&&TryPlayer(standing,oldRoot,approach,contact,normal,ignore,out root))return true;
   if(TryPlayer(crouched,oldRoot,approach,contact,normal,ignore,out root)){crouch=true;return true;}
   root=oldRoot;crouch=false;return false;
  }
  internal static bool ContainsPoint(Collider c,Vector3 point)
  {
   // Only these shapes are tested; a point inside is its own closest point, so a near-zero gap
   // means contained.
   if(!(c is BoxCollider||c is SphereCollider||c is CapsuleCollider||(c is MeshCollider m&&m.convex)))return false;
   return (c.ClosestPoint(point)-point).sqrMagnitude<1e-10f;
  }
  static BoxCollider Probe(Vector3 extents){if(!probe){var go=new GameObject("EnderPearl clearance probe");go.hideFlags=HideFlags.HideAndDontSave;probe=go.AddComponent<BoxCollider>();probe.isTrigger=true;go.layer=2;go.transform.position=new Vector3(0,-10000,0);if(Application.isPlaying)UnityEngine.Object.DontDestroyOnLoad(go);}
   // The probe sits on layer 2 far below the level; each call resizes it to the box plus Skin.
   probe.size=extents*2+Vector3.one*Skin;return probe;}
  static Vector3 Abs(Vector3 v)=>new Vector3(Mathf.Abs(v.x),Mathf.Abs(v.y),Mathf.Abs(v.z));
  static bool ClearBox(Vector3 center,Vector3 extents,Func<Collider,bool> ignore)
  {
   // The box grows 0.02 on every side, so a collider merely touching the body also blocks.
   foreach(var c in Physics.OverlapBox(center,extents+Vector3.one*.02f,Quaternion.identity,~0,QueryTriggerInteraction.Ignore))
    if(!ignore(c))return false;
   return true;
  }
  // A ray starting inside a collider does not report it. Test both
  // directions so a touching player/object remains invalid.
  static bool Connected(Vector3 from,Vector3 to,Func<Collider,bool> ignore)
  {
   Vector3 delta=to-from;
   // Endpoints under 1 mm apart count as connected without a cast.
   if(delta.magnitude<.001f)return true;
   foreach(var hit in Physics.RaycastAll(from,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore))if(!ignore(hit.collider))return false;
   foreach(var hit in Physics.RaycastAll(to,-delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore))if(!ignore(hit.collider))return false;
   return true;
  }
  static bool AdjustToClearance(ref Vector3 candidate,Vector3 extents,Vector3 contact,Vector3 normal,float support,
   Func<Collider,bool> ignore)
  {
   Vector3 start=candidate;BoxCollider cast=Probe(extents);
   // Up to 12 passes, each pushing the candidate out of every overlapping collider found.
   for(int pass=0;pass<12;pass++)
   {
    bool moved=false;
    foreach(var other in Physics.OverlapBox(candidate,extents+Vector3.one*.02f,Quaternion.identity,~0,QueryTriggerInteraction.Ignore))
    {
     if(ignore(other))continue;
     if(!Physics.ComputePenetration(cast,candidate,Quaternion.identity,other,other.transform.position,other.transform.rotation,out Vector3 direction,out float depth))continue;
     candidate+=direction*(depth+.002f);
     // After each push the candidate is lifted back so its centre stays at least support plus Skin
     // off the surface plane.
     candidate+=normal*Mathf.Max(0,support+Skin-Vector3.Dot(candidate-contact,normal));
     moved=true;
    }
    // A candidate that drifts farther than the larger of 1 m and the body height is rejected.
    if(Vector3.Distance(candidate,start)>Mathf.Max(1,extents.y*2))return false;
    if(ClearBox(candidate,extents,ignore))return true;
    // Still blocked but with nothing to push out of (only the wider overlap touches), so further
    // passes cannot help.
    if(!moved)return false;
   }
   return false;
  }
  internal static bool TryPlayer(Bounds body,Vector3 oldRoot,Vector3 approach,Vector3 contact,Vector3 normal,Func<Collider,bool> ignore,out Vector3 root)
  {
   root=oldRoot;if(body.size.x<.01f||body.size.y<.01f||body.size.z<.01f||normal.sqrMagnitude<.5f)return false;normal.Normalize();
   Vector3 extents=body.extents,offset=body.center-oldRoot;
   Vector3 top=contact+Vector3.up*extents.y;
   // Support is the box's half-depth along the normal: for normal up and extents (0.3, 1, 0.3) it
   // is 1.
   float support=Vector3.Dot(Abs(normal),extents);
   top+=normal*Mathf.Max(0,support+Skin-Vector3.Dot(top-contact,normal));
   // Rows are 0.2 m apart; a 1.8 m tall body gives 9 steps, rows 0 to 9.
   int vertical=Mathf.CeilToInt(body.size.y/.2f);
   for(int depth=0;depth<=5;depth++)for(int y=0;y<=vertical;y++)
   {
    Vector3 candidate=top+normal*(depth*.2f)-Vector3.up*(y*.2f);
    // Skips rows that would sink the box below the surface plane.
    if(Vector3.Dot(candidate-contact,normal)<support+.02f)continue;
    if(!ClearBox(candidate,extents,ignore)&&!AdjustToClearance(ref candidate,extents,contact,normal,support,ignore))continue;
    // The root keeps the body's offset from the old root, so the box centre lands exactly on the
    // candidate.
    if(Connected(approach,candidate,ignore)){root=candidate-offset;return true;}
   }
   return false;
  }
  internal static bool TryCarriedSphere(Vector3 anchor,Vector3 desired,float radius,Func<Collider,bool> ignore,out Vector3 position)
  {
   // Fails at once if the sphere at the anchor is blocked.
   position=anchor;foreach(var blocking in Physics.OverlapSphere(anchor,radius+Skin,~0,QueryTriggerInteraction.Ignore))if(!ignore(blocking))return false;
   // The sweep is capped at 1.5 m; the sphere stops Skin short of the first blocking hit.
   Vector3 delta=desired-anchor;float distance=Mathf.Min(delta.magnitude,1.5f);
   if(distance>.001f)
   {
    Vector3 dir=delta.normalized;float clear=distance;
    foreach(var hit in Physics.SphereCastAll(anchor,radius+Skin,dir,distance,~0,QueryTriggerInteraction.Ignore))
     if(!ignore(hit.collider))clear=Mathf.Min(clear,Mathf.Max(0,hit.distance-Skin));
    position=anchor+dir*clear;
   }
   // The final spot must be clear with a 0.02 m margin and reachable in a straight line from the
   // anchor.
   foreach(var blocking in Physics.OverlapSphere(position,radius+.02f,~0,QueryTriggerInteraction.Ignore))if(!ignore(blocking))return false;
   return Connected(anchor,position,ignore);
  }
  internal static Vector3 ArrivalVelocity(Vector3 velocity,Vector3 normal)
  {float n=Vector3.Dot(velocity,normal);return n<0?velocity-normal*n:velocity;}
 }
}
