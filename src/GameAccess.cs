/*
 * Reads and writes private game state through cached Harmony field references, and uses that
 * access to teleport a player, carry a held pearl stack along, test pearl flight for hits, and
 * register the pearl shop item and projectile. GameAccess.Move is the main path. It may crouch the
 * player first. It then shifts the avatar, its visuals and its tumble body by one offset, and for
 * the local owner also the controller, camera and fall tracking. Finally it re-aims the grab beam
 * at any carried stack and applies damage. PearlCollision checks one projectile step against the
 * world, ignoring the thrower until the pearl has left them. PearlContent clones a grenade item
 * into hidden templates and registers them through REPOLib, and small helpers redraw the count
 * icon, force a crouch, place grab transforms and keep the item name showing the count.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZALDEDEX.EnderPearl;

internal static class GameAccess
{
    /// <summary>
    /// Each FieldRef returns the private field by reference, so calls such as
    /// ClientPosition(p)=position below write straight into the game object's field.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Local=AccessTools.FieldRefAccess<PlayerAvatar,bool>("isLocal");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled=AccessTools.FieldRefAccess<PlayerAvatar,bool>("isDisabled");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead=AccessTools.FieldRefAccess<PlayerAvatar,bool>("deadSet");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Grounded=AccessTools.FieldRefAccess<PlayerAvatar,bool>("isGrounded");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, Vector3> Velocity=AccessTools.FieldRefAccess<PlayerAvatar,Vector3>("rbVelocityRaw");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, Vector3> ClientPosition=AccessTools.FieldRefAccess<PlayerAvatar,Vector3>("clientPosition");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, Vector3> ClientCurrent=AccessTools.FieldRefAccess<PlayerAvatar,Vector3>("clientPositionCurrent");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Riding=AccessTools.FieldRefAccess<PlayerAvatar,bool>("clientPhysRiding");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> Tumble=AccessTools.FieldRefAccess<PlayerAvatar,PlayerTumble>("tumble");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, float> ResetTimer=AccessTools.FieldRefAccess<PlayerAvatar,float>("fallDamageResetTimer");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> ResetState=AccessTools.FieldRefAccess<PlayerAvatar,bool>("fallDamageResetState");
    internal static readonly AccessTools.FieldRef<PhysGrabObject, bool> HeldLocal=AccessTools.FieldRefAccess<PhysGrabObject,bool>("heldByLocalPlayer");
    internal static readonly AccessTools.FieldRef<PhysGrabObject, List<PhysGrabber>> Grabbers=AccessTools.FieldRefAccess<PhysGrabObject,List<PhysGrabber>>("playerGrabbing");
    internal static readonly AccessTools.FieldRef<ItemAttributes, string> InstanceName=AccessTools.FieldRefAccess<ItemAttributes,string>("instanceName");
    internal static readonly AccessTools.FieldRef<ItemAttributes, bool> ShopItem=AccessTools.FieldRefAccess<ItemAttributes,bool>("shopItem");
    internal static readonly AccessTools.FieldRef<StatsManager, SortedDictionary<string, Dictionary<string,int>>> Stats=
        AccessTools.FieldRefAccess<StatsManager,SortedDictionary<string,Dictionary<string,int>>>("dictionaryOfDictionaries");
    internal static readonly AccessTools.FieldRef<PlayerController, Rigidbody> Body=AccessTools.FieldRefAccess<PlayerController,Rigidbody>("rb");
    internal static readonly AccessTools.FieldRef<PlayerController, float> InputDisabled=AccessTools.FieldRefAccess<PlayerController,float>("InputDisableTimer");
    internal static readonly AccessTools.FieldRef<PlayerController, Vector3> PreviousPosition=AccessTools.FieldRefAccess<PlayerController,Vector3>("positionPrevious");
    internal static readonly AccessTools.FieldRef<PlayerCollisionController, float> FallY=AccessTools.FieldRefAccess<PlayerCollisionController,float>("fallLastY");
    internal static readonly AccessTools.FieldRef<PlayerAvatarVisuals, Vector3> VisualPosition=AccessTools.FieldRefAccess<PlayerAvatarVisuals,Vector3>("visualPosition");
    internal static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> HeldObject=AccessTools.FieldRefAccess<PhysGrabber,PhysGrabObject>("grabbedPhysGrabObject");
    internal static readonly AccessTools.FieldRef<PhysGrabber, float> PullerDistance=AccessTools.FieldRefAccess<PhysGrabber,float>("pullerDistance");
    internal static readonly AccessTools.FieldRef<ItemAttributes, string> ItemName=AccessTools.FieldRefAccess<ItemAttributes,string>("itemName");
    internal static readonly AccessTools.FieldRef<ItemAttributes, string> CachedItemName=AccessTools.FieldRefAccess<ItemAttributes,string>("cachedItemName");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Crouching=AccessTools.FieldRefAccess<PlayerAvatar,bool>("isCrouching");

    /// <summary>
    /// The Unity bool check on p is false for null and for destroyed avatars. A living player must
    /// also be active in the hierarchy and be neither disabled nor dead.
    /// </summary>
    internal static bool Alive(PlayerAvatar p)=>p&&p.gameObject.activeInHierarchy&&!Disabled(p)&&!Dead(p);

    /// <summary>
    /// Reading three of the static fields forces the class's static initializers to run, so an
    /// exception from building any field reference surfaces at this call rather than at first use.
    /// </summary>
    internal static void Validate()
    {
        _=Local;
        _=Stats;
        _=Body;
    }

    /// <summary>
    /// True only when none of the three components is NaN or infinite.
    /// </summary>
    internal static bool Finite(Vector3 p)=>!float.IsNaN(p.x)&&!float.IsInfinity(p.x)&&!float.IsNaN(p.y)&&!float.IsInfinity(p.y)&&!float.IsNaN(p.z)&&!float.IsInfinity(p.z);
    internal static DVec D(Vector3 p)=>new DVec(p.x,p.y,p.z);
    /// <summary>
    /// Narrows each double to float, so precision beyond float range is lost on the way back.
    /// </summary>
    internal static Vector3 V(DVec p)=>new Vector3((float)p.X,(float)p.Y,(float)p.Z);

    /// <summary>
    /// In multiplayer the id is a Photon view id and the result is null when no view is found. In
    /// singleplayer the id is ignored and the single local avatar is returned.
    /// </summary>
    internal static PlayerAvatar Player(int id)=>SemiFunc.IsMultiplayer()?PhotonView.Find(id)?.GetComponent<PlayerAvatar>():PlayerAvatar.instance;

    /// <summary>
    /// carryId 0 means nothing is carried. Otherwise it names the pearl stack's view id, and that
    /// id is only compared in multiplayer. Forces on the grabber are paused for 0.3 s whether the
    /// object is kept or dropped.
    /// </summary>
    private static void CarryPearls(PlayerAvatar p,int carryId,Vector3 carryPosition)
    {
        PhysGrabber grabber=p.physGrabber;
        PhysGrabObject held=grabber?HeldObject(grabber):null;
        if(!held||!grabber)return;
        PhotonView view=held.GetComponent<PhotonView>();
        bool carry=held.GetComponent<PearlStack>()&&carryId!=0&&(!SemiFunc.IsMultiplayer()||view.ViewID==carryId);
        grabber.OverridePhysGrabForcesDisable(.3f);
        // A held object that is not the named stack is dropped. The host releases it by view id, a
        // non-host releases it only if this avatar is local, and a remote avatar on a client only
        // has its forces paused.
        if(!carry)
        {
            if(SemiFunc.IsMasterClientOrSingleplayer())grabber.OverrideGrabRelease(view.ViewID,.3f);
            else if(Local(p))grabber.ReleaseObject(-1,.3f);
            return;
        }
        // Only the host makes other players let go of the carried stack. It loops over an array
        // copy of the grabber list, so the loop does not depend on the list staying unchanged
        // during releases.
        if(SemiFunc.IsMasterClientOrSingleplayer())foreach(PhysGrabber other in Grabbers(held).ToArray())if(other&&other!=grabber)other.OverrideGrabRelease(view.ViewID,.3f);
        if(SemiFunc.IsMasterClientOrSingleplayer())held.Teleport(carryPosition,held.transform.rotation);
        // Every peer also writes the transform and rigidbody position directly, so the stack shows
        // at carryPosition locally at once. Velocities are cleared only on non-kinematic bodies.
        held.transform.position=carryPosition;
        if(held.rb)
        {
            held.rb.position=carryPosition;
            if(!held.rb.isKinematic){held.rb.linearVelocity=Vector3.zero;held.rb.angularVelocity=Vector3.zero;}
        }
    }

    /// <summary>
    /// Uses the same guard as CarryPearls, then points the puller and plane at eye+forward*range
    /// and the grab point at the current contact on the object.
    /// </summary>
    private static void FinishCarry(PlayerAvatar p,int carryId,Vector3 eye,Vector3 forward)
    {
        PhysGrabber g=p.physGrabber;
        PhysGrabObject o=g?HeldObject(g):null;
        if(!g||!o||!o.GetComponent<PearlStack>()||carryId==0||(SemiFunc.IsMultiplayer()&&o.GetComponent<PhotonView>().ViewID!=carryId))return;
        // The upper bound is never below minDistanceFromPlayer, so Clamp always gets a valid
        // range. For example, min 1, grabRange 4, maxDistanceFromPlayer 3 and puller distance 5
        // give a bound of max(1,min(4,3))=3 and a range of 3.
        float range=Mathf.Clamp(PullerDistance(g),g.minDistanceFromPlayer,Mathf.Max(g.minDistanceFromPlayer,Mathf.Min(g.grabRange,g.maxDistanceFromPlayer)));
        Vector3 target=eye+forward*range;
        // The contact is the stored local grab position taken into world space. Without a grabbed
        // transform it falls back to the object's origin.
        Vector3 contact=g.grabbedObjectTransform?g.grabbedObjectTransform.TransformPoint(g.localGrabPosition):o.transform.position;
        PearlGrabPose.Reset(g.physGrabPointPlane,g.physGrabPointPuller,g.physGrabPoint,target,contact);
        g.physGrabPointPosition=contact;
        g.physGrabPointPullerPosition=target;
        if(g.physGrabBeamComponent)g.physGrabBeamComponent.physGrabPointPullerSmoothPosition=target;
    }

    // The host teleports the tumble body; only the local owner moves its controller, camera and fall state.
    internal static void Move(PlayerAvatar p,Vector3 position,int token,Vector3 normal,int carryId,Vector3 carryPosition,bool crouch)
    {
        if(crouch)PearlCrouch.Apply(p);
        // Every secondary position is moved by this offset. A move from (0,0,0) to (3,1,0) sends a
        // tumble body at (0.2,0.5,0) to (3.2,1.5,0).
        Vector3 shift=position-p.transform.position;
        // The world camera position is read before anything moves and is put back plus shift near
        // the end.
        Vector3 oldWorld=CameraPosition.instance?CameraPosition.instance.transform.position:Vector3.zero;
        Transform camera=p.localCamera.GetOverrideTransform();
        // The eye is taken to the destination now, because FinishCarry aims from it after the
        // camera transforms have been changed.
        Vector3 eye=camera.position+shift;
        Vector3 forward=camera.forward;
        // The component is added on first use. The RPC cache refresh that follows lets Photon
        // dispatch RPCs to a PearlUser added at runtime.
        PearlUser mover=p.GetComponent<PearlUser>()??p.gameObject.AddComponent<PearlUser>();
        p.photonView.RefreshRpcMonoBehaviourCache();
        mover.BeginMove(position,token,crouch);
        CarryPearls(p,carryId,carryPosition);
        p.transform.position=position;
        ClientPosition(p)=position;
        ClientCurrent(p)=position;
        Riding(p)=false;
        ResetTimer(p)=.1f;
        ResetState(p)=true;
        if(p.playerAvatarVisuals)
        {
            p.playerAvatarVisuals.transform.position=position;
            VisualPosition(p.playerAvatarVisuals)=position;
        }
        // Room membership is rechecked at the new spot, and the local camera is told a teleport
        // happened.
        if(p.RoomVolumeCheck)p.RoomVolumeCheck.CheckSet();
        if(p.localCamera)p.localCamera.Teleported();

        PlayerTumble tumble=Tumble(p);
        if(tumble)
        {
            PhysGrabObject body=tumble.GetComponent<PhysGrabObject>();
            // Only the host or singleplayer teleports the tumble body. Its velocity is then
            // replaced by PearlPlacement.ArrivalVelocity from the old velocity and the surface
            // normal.
            if(body&&SemiFunc.IsMasterClientOrSingleplayer())
            {
                Rigidbody rb=tumble.GetComponent<Rigidbody>();
                Vector3 old=rb?rb.linearVelocity:Vector3.zero;
                body.Teleport(tumble.transform.position+shift,tumble.transform.rotation);
                if(rb&&!rb.isKinematic)rb.linearVelocity=PearlPlacement.ArrivalVelocity(old,normal);
            }
        }

        // Remote avatars stop after re-aiming any carried stack. The controller, world camera and
        // fall state below belong only to the local player.
        if(!Local(p)){FinishCarry(p,carryId,eye,forward);return;}
        PlayerController c=PlayerController.instance;
        Rigidbody r=Body(c);
        // Velocity is captured before the position writes, so ArrivalVelocity works from the
        // pre-jump motion.
        Vector3 velocity=r.linearVelocity;
        c.transform.position=position;
        r.position=position;
        if(!r.isKinematic)r.linearVelocity=PearlPlacement.ArrivalVelocity(velocity,normal);
        // Setting positionPrevious to the destination makes the previous and current positions
        // agree after the jump.
        PreviousPosition(c)=position;
        if(c.CollisionGrounded)c.CollisionGrounded.physRiding=false;
        if(c.CollisionController)
        {
            // Grounding is cleared and held off for 0.1 s after arrival.
            c.CollisionController.Grounded=false;
            c.CollisionController.GroundedDisableTimer=.1f;
        }
        if(p.playerTransform)p.playerTransform.position=position;
        // Shifting by the same offset keeps the world camera's distance from the player unchanged.
        // CameraAim then skips smoothing for 0.1 s.
        if(CameraPosition.instance)CameraPosition.instance.transform.position=oldWorld+shift;
        if(CameraAim.Instance)CameraAim.Instance.OverrideNoSmooth(.1f);
        if(c.CollisionController)
        {
            c.CollisionController.ResetFalling();
            // After ResetFalling, fallLastY is set to the arrival height plus the controller's
            // vertical offset.
            FallY(c.CollisionController)=position.y+c.CollisionController.Offset.y;
        }
        PhysGrabObject grabbed=p.physGrabber?HeldObject(p.physGrabber):null;
        // Any held object that is not a pearl stack is dropped here. A stack stays held so
        // FinishCarry can re-seat the beam on it.
        if(p.physGrabber&&(!grabbed||!grabbed.GetComponent<PearlStack>()))p.physGrabber.ReleaseObject(-1,.1f);
        FinishCarry(p,carryId,eye,forward);
        mover.LocalMoveComplete();
        // The health cost is applied last, and only on the local player's path.
        p.playerHealth.Hurt(PearlRules.Damage,false);
    }
}

internal static class PearlCollision
{
    /// <summary>
    /// Tries several routes from a collider to its player in order: a direct avatar, a controller,
    /// a PlayerCollision, a collision controller's follow target, and finally a tumble body matched
    /// against every listed player. Returns null when none match.
    /// </summary>
    internal static PlayerAvatar Avatar(Collider c)
    {
        PlayerAvatar direct=c.GetComponentInParent<PlayerAvatar>();
        if(direct)return direct;
        PlayerController controller=c.GetComponentInParent<PlayerController>();
        if(controller)return controller.playerAvatarScript;
        PlayerCollision collision=c.GetComponentInParent<PlayerCollision>();
        if(collision&&collision.Player)return collision.Player.playerAvatarScript;
        PlayerCollisionController collisionController=c.GetComponentInParent<PlayerCollisionController>();
        if(collisionController&&collisionController.FollowTarget)
        {
            controller=collisionController.FollowTarget.GetComponentInParent<PlayerController>();
            if(controller)return controller.playerAvatarScript;
        }
        PlayerTumble tumble=c.GetComponentInParent<PlayerTumble>();
        if(tumble)foreach(PlayerAvatar p in SemiFunc.PlayerGetList())if(p&&GameAccess.Tumble(p)==tumble)return p;
        return null;
    }

    internal static bool HasLeftOwner(Vector3 origin,Vector3 delta,PlayerAvatar owner)
    {
        // The box spans the whole step plus 2.25 on each axis. For delta (4,0,0) its size is
        // (6.25,2.25,2.25), reaching 1.125 past each end.
        Bounds b=new Bounds(origin+delta*.5f,new Vector3(Mathf.Abs(delta.x)+2.25f,Mathf.Abs(delta.y)+2.25f,Mathf.Abs(delta.z)+2.25f));
        // Returns true only when no overlapping collider maps to the owner.
        foreach(Collider c in Physics.OverlapBox(b.center,b.extents,Quaternion.identity,-1,QueryTriggerInteraction.Ignore))if(Avatar(c)==owner)return false;
        return true;
    }

    /// <summary>
    /// True when the collider belongs to a pearl stack that the owner is grabbing, so a thrown
    /// pearl passes through the stack in the thrower's hands.
    /// </summary>
    private static bool HeldPearl(Collider c,PlayerAvatar owner)
    {
        PearlStack p=c.GetComponentInParent<PearlStack>();
        if(!p)return false;
        PhysGrabObject o=p.GetComponent<PhysGrabObject>();
        return o&&GameAccess.Grabbers(o).Any(g=>g&&g.playerAvatar==owner);
    }

    /// <summary>
    /// Returns the nearest hit from two sources, the raycast hits and the padded overlap test. With
    /// no hit, impact stays at origin and normal points back along the step.
    /// </summary>
    internal static bool Cast(Vector3 origin,Vector3 delta,PlayerAvatar owner,bool leftOwner,out Vector3 impact,out Vector3 normal,out Collider hitCollider)
    {
        impact=origin;
        normal=-delta.normalized;
        hitCollider=null;
        float distance=delta.magnitude;
        // A near-zero step returns no hit and avoids dividing by the tiny distance.
        if(distance<1e-7f)return false;
        float best=float.PositiveInfinity;
        Ray ray=new Ray(origin,delta/distance);
        // Ignore the owner's own colliders until the pearl has left them.
        foreach(RaycastHit h in Physics.RaycastAll(ray,distance,-1,QueryTriggerInteraction.Ignore))
        {
            if(HeldPearl(h.collider,owner))continue;
            if(!leftOwner&&Avatar(h.collider)==owner)continue;
            if(h.distance<best)
            {
                best=h.distance;
                impact=h.point;
                normal=h.normal;
                hitCollider=h.collider;
            }
        }
        // Players and enemies are hit through padded bounds; other colliders only when the origin lies inside them.
        Bounds swept=new Bounds(origin+delta*.5f,new Vector3(Mathf.Abs(delta.x)+1f,Mathf.Abs(delta.y)+1f,Mathf.Abs(delta.z)+1f));
        // The box spans the step plus 0.5 on each side, so colliders just off the line are still
        // considered.
        foreach(Collider c in Physics.OverlapBox(swept.center,swept.extents,Quaternion.identity,-1,QueryTriggerInteraction.Ignore))
        {
            PlayerAvatar playerOwner=Avatar(c);
            if(HeldPearl(c,owner))continue;
            if(!leftOwner&&playerOwner==owner)continue;
            if(!playerOwner&&!c.GetComponentInParent<EnemyRigidbody>()&&!c.GetComponentInParent<EnemyHealth>())
            {
                // A collider enclosing the origin sets best to 0. Later candidates need a strictly
                // smaller distance, so nothing can replace it.
                if(PearlPlacement.ContainsPoint(c,origin)){best=0;impact=origin;normal=-ray.direction;hitCollider=c;}
                continue;
            }
            Bounds bounds=c.bounds;
            // Expand(.6f) grows the size by 0.6, which adds 0.3 on each side of a player or enemy
            // collider.
            bounds.Expand(.6f);
            float entry;
            // An origin already inside the padded bounds counts as an entry at 0. Entries beyond
            // this step's length are skipped.
            if(bounds.Contains(origin))entry=0f;
            else if(!bounds.IntersectRay(ray,out entry))continue;
            if(entry<=distance&&entry<best)
            {
                best=entry;
                impact=ray.GetPoint(entry);
                normal=-ray.direction;
                hitCollider=c;
            }
        }
        return !float.IsPositiveInfinity(best);
    }
}

/// <summary>
/// Item and Projectile are set by Build. Ready marks success, and failed stops any retry after an
/// exception.
/// </summary>
internal static class PearlContent
{
    internal static Item Item;
    internal static PrefabRef Projectile;
    internal static bool Ready;
    private static bool failed;

    internal static void TryRegister()
    {
        // Returns quietly while StatsManager is missing or when no grenade source exists, so a
        // later call can still succeed.
        if(Ready||failed||!StatsManager.instance)return;
        // The source is the first item in dictionary order whose prefab carries
        // ItemGrenadeExplosive.
        Item source=StatsManager.instance.itemDictionary.Values.FirstOrDefault(i=>i&&i.prefab!=null&&i.prefab.Prefab&&i.prefab.Prefab.GetComponent<ItemGrenadeExplosive>());
        if(!source)return;
        try{Build(source);Ready=true;EnderPearlPlugin.Log.LogInfo("Ender Pearls registered: shop item, 16 charges, 20 Hz projectiles.");}
        catch(Exception e){failed=true;EnderPearlPlugin.Log.LogError("Ender Pearl registration failed: "+e);}
    }

    // The source grenade supplies network and pickup setup; its grenade behaviours, renderers, sounds and effects are stripped.
    private static void Build(Item source)
    {
        // Objects placed under an inactive holder are inactive in the hierarchy, so the templates
        // do not run as live objects. DontDestroyOnLoad keeps them across scene loads.
        GameObject holder=new GameObject("EnderPearl templates");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        GameObject itemRoot=UnityEngine.Object.Instantiate(source.prefab.Prefab,holder.transform);
        itemRoot.name="ZALDEDEX Ender Pearl";
        // DestroyImmediate removes these behaviours at once, whereas Destroy would defer removal
        // past this setup.
        foreach(MonoBehaviour b in itemRoot.GetComponentsInChildren<MonoBehaviour>(true))
            if(b is ItemGrenade or ItemGrenadeExplosive or ItemToggle or ParticleScriptExplosion)UnityEngine.Object.DestroyImmediate(b);
        foreach(Renderer r in itemRoot.GetComponentsInChildren<Renderer>(true))
            r.enabled=false;
        foreach(AudioSource a in itemRoot.GetComponentsInChildren<AudioSource>(true))a.enabled=false;
        foreach(ParticleSystem p in itemRoot.GetComponentsInChildren<ParticleSystem>(true))p.gameObject.SetActive(false);
        // The new sphere collider takes the layer of the first solid collider, or the root layer
        // if there is none. After that, every solid collider of the source is disabled.
        Collider bodyCollider=itemRoot.GetComponentsInChildren<Collider>(true).FirstOrDefault(c=>!c.isTrigger);
        int bodyLayer=bodyCollider?bodyCollider.gameObject.layer:itemRoot.layer;
        foreach(Collider c in itemRoot.GetComponentsInChildren<Collider>(true))if(!c.isTrigger)c.enabled=false;
        GameObject collider=new GameObject("Pearl collider"){layer=bodyLayer,tag="Phys Grab Object"};
        collider.transform.SetParent(itemRoot.transform,false);
        collider.AddComponent<SphereCollider>().radius=.16f;
        collider.AddComponent<PhysGrabObjectCollider>();

        ItemAttributes attrs=itemRoot.GetComponent<ItemAttributes>();
        // The Item is a copy of the source, so the grenade's own entry keeps its settings. Value
        // gets a fresh instance with a 5000 to 7000 range.
        Item=UnityEngine.Object.Instantiate(source);
        Item.name="Item ZALDEDEX Ender Pearl";
        Item.itemName="Ender Pearls";
        Item.itemNameLocalized=null;
        Item.description="Throw to teleport. 16 pearls. Team limit: 2 stacks. Try in the shop without consuming pearls. One-second cooldown. Teleporting costs 5 health.";
        Item.maxAmount=2;
        Item.maxAmountInShop=2;
        Item.maxPurchase=false;
        Item.disabled=false;
        Item.value=ScriptableObject.CreateInstance<Value>();
        Item.value.valueMin=5000;
        Item.value.valueMax=7000;
        attrs.item=Item;
        attrs.icon=PearlVisual.Icon;
        ItemEquippable equippable=itemRoot.GetComponent<ItemEquippable>();
        if(equippable)equippable.ItemIcon=PearlVisual.Icon;
        PearlVisual.AddPearl(itemRoot.transform,.32f);
        PearlStack stack=itemRoot.AddComponent<PearlStack>();
        PhotonView itemView=itemRoot.GetComponent<PhotonView>();
        // Destroyed behaviours leave empty entries in the observed list. These are removed, and
        // the stack is added so Photon serializes it.
        itemView.ObservedComponents.RemoveAll(c=>!c);
        itemView.ObservedComponents.Add(stack);
        itemView.RefreshRpcMonoBehaviourCache();
        // activeSelf is set so copies made from the template start active, while the inactive
        // holder keeps the template itself dormant.
        itemRoot.SetActive(true);
        // Registration runs inside PearlSaveState.PreserveItemValues with the game's stats
        // dictionary and the item name. A null prefab throws, and TryRegister then latches failed.
        Item.prefab=PearlSaveState.PreserveItemValues(GameAccess.Stats(StatsManager.instance),Item.name,
            ()=>REPOLib.Modules.Items.RegisterItem(attrs))??throw new InvalidOperationException("REPOLib rejected pearl item");

        GameObject projectileRoot=new GameObject("ZALDEDEX Ender Pearl Projectile");
        projectileRoot.transform.SetParent(holder.transform);
        PhotonView view=projectileRoot.AddComponent<PhotonView>();
        PearlProjectile projectile=projectileRoot.AddComponent<PearlProjectile>();
        // The projectile's view observes only PearlProjectile and sends updates unreliably when
        // they change.
        view.ObservedComponents=new List<Component>{projectile};
        view.Synchronization=ViewSynchronization.UnreliableOnChange;
        PearlVisual.AddPearl(projectileRoot.transform,.25f);
        Projectile=REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab("ZALDEDEX.EnderPearl.Projectile",projectileRoot)??
            throw new InvalidOperationException("REPOLib rejected pearl projectile");
    }
}

// Draws the remaining pearl count over the pearl icon.
internal static class PearlCountIcon
{
    /// <summary>
    /// Starts from the base icon's pixels and overlays the count mask. Mask value 2 paints white,
    /// any other nonzero value paints near-black, and 0 keeps the icon pixel. The target texture
    /// must match the icon's pixel count, and Apply uploads the result.
    /// </summary>
    internal static void Update(Texture2D texture,int count)
    {
        Color32[] pixels=PearlVisual.Icon.texture.GetPixels32();
        byte[] label=PearlCountLabel.Mask(count);
        for(int i=0;i<pixels.Length;i++)
            if(label[i]!=0)pixels[i]=label[i]==2?new Color32(255,255,255,255):new Color32(12,12,12,255);
        texture.SetPixels32(pixels);
        texture.Apply();
    }
}

// Puts the player into a crouch at once; the local player's crouch camera is snapped into place.
internal static class PearlCrouch
{
    internal static void Apply(PlayerAvatar player)
    {
        player.SetState(true,false,true,false,false);
        PlayerAvatarCollision local=player.GetComponent<PlayerAvatarCollision>();
        if(local)local.SetCrouch();
        if(!GameAccess.Local(player))return;
        PlayerController.instance.SetCrawl();
        CameraCrouchPosition crouch=CameraCrouchPosition.instance;
        // Blend is 0 while a camera override is active and 1 otherwise. The crouch offset is the
        // curve at that blend times Position, so a curve value of 1 with Position 0.8 gives height
        // 0.8.
        float blend=player.localCamera.GetOverrideActive()?0f:1f;
        crouch.transform.localPosition=new Vector3(0f,crouch.AnimationCurve.Evaluate(blend)*crouch.Position,0f);
        // With no override active, the local camera is also snapped to the CameraNoise pose.
        if(blend>0f&&CameraNoise.Instance)player.localCamera.transform.SetPositionAndRotation(CameraNoise.Instance.transform.position,CameraNoise.Instance.transform.rotation);
    }
}

// Moves the grab plane, puller and point to the new target and contact positions.
internal static class PearlGrabPose
{
    /// <summary>
    /// Each transform is optional. The plane and puller both go to target, and the point goes to
    /// contact.
    /// </summary>
    internal static void Reset(Transform plane,Transform puller,Transform point,Vector3 target,Vector3 contact)
    {
        if(plane)plane.position=target;
        if(puller)puller.position=target;
        if(point)point.position=contact;
    }
}

// Keeps the shown item name carrying the remaining pearl count after localizations refresh.
[HarmonyPatch(typeof(ItemAttributes),"RefreshLocalizations")]
internal static class PearlItemName
{
    /// <summary>
    /// Runs after the game's own refresh, so the cached name it writes, built from stack.Remaining,
    /// replaces the localized one. Items without a PearlStack are left alone.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(ItemAttributes __instance)
    {
        PearlStack stack=__instance.GetComponent<PearlStack>();
        if(stack)GameAccess.CachedItemName(__instance)=PearlCountLabel.Name(stack.Remaining);
    }
}
