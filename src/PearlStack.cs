/*
 * PearlStack sits on a pearl item and tracks how many throws it has left. The master (or a
 * singleplayer game) sets the count once, loading it from a per-instance save table outside the
 * shop and arena. Other clients receive the count through CountRPC, ThrownRPC and serialization,
 * and accept it only from the master. When the local holder holds Grab, Update sends a throw
 * request to the master. RequestThrowRPC checks the request, spawns the projectile, spends a
 * charge, saves it and broadcasts the new count. At zero, ConsumeEmpty removes the item from the
 * save and destroys it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ZALDEDEX.EnderPearl;

/// <summary>Sixteen throwing charges per item, kept with the run.</summary>
public sealed class PearlStack : MonoBehaviour, IPunObservable
{
    /// <summary>
    /// shownCount starts at -1, which no clamped count can equal, so the first RefreshPresentation
    /// always draws the icon.
    /// </summary>
    int count = PearlRules.StackSize, shownCount = -1;
    PhotonView view; PhysGrabObject phys; ItemAttributes attrs; ItemEquippable equipment;
    Texture2D countTexture; Sprite countIcon;
    /// <summary>
    /// initialized blocks throwing until a count has been set. spent makes ConsumeEmpty run only
    /// once and stops Update.
    /// </summary>
    bool initialized, spent;
    /// <summary>
    /// localNext throttles local requests. statusUntil is the time when the rejection message stops
    /// showing.
    /// </summary>
    float localNext, statusUntil;
    string status="";
    internal int Remaining=>count;
    void Awake() {
        view=GetComponent<PhotonView>(); phys=GetComponent<PhysGrabObject>(); attrs=GetComponent<ItemAttributes>(); equipment=GetComponent<ItemEquippable>();
        // Each pickup gets its own count icon, while the shared base never needs asset rewriting.
        countTexture=Instantiate(PearlVisual.Icon.texture);
        // The sprite covers the whole 32x32 copy, so PearlCountIcon can redraw the digits without
        // changing the shared Icon.
        countIcon=Sprite.Create(countTexture,new(0,0,32,32),new(0.5f,0.5f),32); attrs.icon=countIcon;
        if(equipment) equipment.ItemIcon=attrs.icon;
        RefreshPresentation();
    }
    /// <summary>
    /// The name is rewritten on every call. The texture is redrawn only when the count differs from
    /// the last drawn value.
    /// </summary>
    void RefreshPresentation() {
        GameAccess.ItemName(attrs)=GameAccess.CachedItemName(attrs)=PearlCountLabel.Name(count);
        if(shownCount==count) return; shownCount=count;
        PearlCountIcon.Update(countTexture,count);
    }
    /// <summary>
    /// The texture and sprite made in Awake belong to this item and are not freed with the
    /// GameObject, so they are destroyed here.
    /// </summary>
    void OnDestroy() { if(countIcon) Destroy(countIcon); if(countTexture) Destroy(countTexture); }
    Dictionary<string,int> Counts()=>PearlSaveState.Counts(GameAccess.Stats(StatsManager.instance));
    /// <summary>
    /// Shop items are trials: they can be thrown but never spend a charge.
    /// </summary>
    bool IsShopTrial=>SemiFunc.RunIsShop()&&GameAccess.ShopItem(attrs);
    /// <summary>
    /// Counts in the shop and arena are never saved, so those pearls always start full.
    /// </summary>
    static bool UsesSavedCount=>!SemiFunc.RunIsShop()&&!SemiFunc.RunIsArena();
    void SaveCount() {
        if(!UsesSavedCount||!StatsManager.instance) return;
        string name=GameAccess.InstanceName(attrs);
        if(!string.IsNullOrEmpty(name)) Counts()[name]=count;
    }
    void Update() {
        if(spent) return;
        // This runs once, on the master, after the item has an instance name or is a shop trial. A
        // saved value is clamped into range; with a stack of 16, a saved 20 becomes 16 and a saved
        // -3 becomes 0.
        if(!initialized&&SemiFunc.IsMasterClientOrSingleplayer()&&(IsShopTrial||!string.IsNullOrEmpty(GameAccess.InstanceName(attrs)))) {
            count=PearlRules.StackSize;
            if(UsesSavedCount) {
                Dictionary<string,int> counts=Counts(); string name=GameAccess.InstanceName(attrs);
                if(counts.TryGetValue(name,out int saved)) count=Mathf.Clamp(saved,0,PearlRules.StackSize);
            }
            // Other clients get the count right away. A saved count of 0 removes the item at once.
            initialized=true; RefreshPresentation(); SyncCount(); if(count==0) { ConsumeEmpty(); return; }
        }
        // Only the local holder, with input allowed, can send a request.
        if(!initialized||count<=0||!phys||!GameAccess.HeldLocal(phys)||!PlayerAvatar.instance||!CanInput()) return;
        // Holding Grab sends at most one request every 0.15 s. The PearlUser gate adds its own
        // delay on top.
        if(Time.time<localNext||!SemiFunc.InputHold(InputKey.Grab)) return;
        PlayerAvatar avatar=PlayerAvatar.instance;
        PearlUser user=avatar.GetComponent<PearlUser>()??avatar.gameObject.AddComponent<PearlUser>();
        // The local gate is checked before sending, so a request the master's gate would refuse is
        // not sent.
        if(!user.Gate.CanThrow(Time.time)) return;
        Transform aim=avatar.localCamera.GetOverrideTransform(); Rigidbody body=GameAccess.Body(PlayerController.instance);
        localNext=Time.time+0.15f;
        // In singleplayer the method is called directly, so info keeps its default value.
        if(SemiFunc.IsMultiplayer()) view.RPC(nameof(RequestThrowRPC),RpcTarget.MasterClient,avatar.photonView.ViewID,aim.position,aim.forward,body.linearVelocity,GameAccess.Grounded(avatar));
        else RequestThrowRPC(avatar.photonView.ViewID,aim.position,aim.forward,body.linearVelocity,GameAccess.Grounded(avatar));
    }
    /// <summary>
    /// Input counts only in the Main game state, with a live player whose input is not disabled,
    /// outside menu levels other than the lobby menu, and with chat inactive.
    /// </summary>
    static bool CanInput() {
        if(!GameDirector.instance||GameDirector.instance.currentState!=GameDirector.gameState.Main) return false;
        if(!PlayerController.instance||GameAccess.InputDisabled(PlayerController.instance)>0||!GameAccess.Alive(PlayerAvatar.instance)) return false;
        if(SemiFunc.MenuLevel()&&!SemiFunc.RunIsLobbyMenu()) return false;
        return !GameDirector.instance.DisableInput&&(!ChatManager.instance||ChatManager.instance.StateIsInactive());
    }
    /// <summary>Only the master spends charges.</summary>
    [PunRPC]
    public void RequestThrowRPC(int playerId, Vector3 eye, Vector3 aim, Vector3 movement, bool grounded, PhotonMessageInfo info=default) {
        if(!SemiFunc.IsMasterClientOrSingleplayer()||!initialized||spent||count<=0||!PearlContent.Ready) return;
        PlayerAvatar player=GameAccess.Player(playerId);
        if(player==null||!GameAccess.Alive(player)) return;
        // The sender must own the avatar named by playerId, so a client cannot throw as another
        // player.
        if(SemiFunc.IsMultiplayer()&&(info.Sender==null||player.photonView.OwnerActorNr!=info.Sender.ActorNumber)) return;
        // aim must be close to unit length (squared length 0.9 to 1.1), movement must be at most
        // 100 units per second, and eye must be within 3 m of the player's camera.
        if(!GameAccess.Finite(eye)||!GameAccess.Finite(aim)||!GameAccess.Finite(movement)||aim.sqrMagnitude<0.9f||aim.sqrMagnitude>1.1f||movement.sqrMagnitude>10000f) return;
        if(Vector3.Distance(eye,player.localCamera.transform.position)>3f) return;
        // An equipped item cannot throw; the requester must also be one of its grabbers.
        if(equipment&&equipment.IsEquipped()) return;
        if(!GameAccess.Grabbers(phys).Any(g=>g&&g.playerAvatar==player)) return;
        PearlUser user=player.GetComponent<PearlUser>()??player.gameObject.AddComponent<PearlUser>();
        if(!user.Gate.CanThrow(Time.time)) return;
        // Each player's token is set by PearlRuntime.Tick. If any player's token differs, only the
        // requester is told.
        if(SemiFunc.IsMultiplayer()&&PhotonNetwork.PlayerList.Any(p=>!Equals(p.CustomProperties["ZALDEDEX.EnderPearl"],EnderPearlPlugin.BuildToken))) {
            Reject(player,"Every player needs the same EnderPearl 5.0.0 build."); return;
        }
        Vector3 origin=eye-Vector3.up*0.1f;
        // Launch works out the starting velocity from aim, movement and grounding, using Unity's
        // random source.
        DVec initial=PearlRules.Launch(GameAccess.D(aim),GameAccess.D(movement),grounded,()=>UnityEngine.Random.value);
        try {
            PrefabRef prefab=PearlContent.Projectile;
            // In multiplayer, playerId and the velocity components go along as instantiation data.
            // Initialize is also called directly on the master's copy.
            GameObject clone=SemiFunc.IsMultiplayer()?PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath,origin,Quaternion.identity,0,new object[]{playerId,initial.X,initial.Y,initial.Z}):
                Instantiate(prefab.Prefab,origin,Quaternion.identity);
            clone.GetComponent<PearlProjectile>().Initialize(playerId,initial);
        } catch(Exception caught) {
            EnderPearlPlugin.Log.LogError("Pearl spawn failed; no item consumed: "+caught);
            return;
        }
        // The gate is committed only after a spawn succeeds. ThrownRPC also reaches the master,
        // which applies the same count again. ConsumeEmpty comes last, so the RPC is sent before
        // the object is destroyed.
        user.Gate.Commit(Time.time);
        // Shop trials never use up a charge.
        if(!IsShopTrial) count--;
        RefreshPresentation();
        SaveCount();
        if(SemiFunc.IsMultiplayer()) view.RPC(nameof(ThrownRPC),RpcTarget.All,playerId,count,origin);
        else ThrownRPC(playerId,count,origin);
        if(count==0) ConsumeEmpty();
    }
    void Reject(PlayerAvatar player,string message) {
        // The message goes only to the requesting player's client.
        if(SemiFunc.IsMultiplayer()) view.RPC(nameof(RejectRPC),player.photonView.Owner,message);
        else RejectRPC(message);
    }
    [PunRPC]
    public void RejectRPC(string message,PhotonMessageInfo info=default) {
        if(!SemiFunc.MasterOnlyRPC(info)) return;
        status=message; statusUntil=Time.time+3f;
    }
    [PunRPC]
    public void ThrownRPC(int playerId,int remaining,Vector3 origin,PhotonMessageInfo info=default) {
        if(!SemiFunc.MasterOnlyRPC(info)) return;
        // Clients take the count, mark the item initialized and save their own copy.
        count=Mathf.Clamp(remaining,0,PearlRules.StackSize); initialized=true; RefreshPresentation(); SaveCount();
        PlayerAvatar player=GameAccess.Player(playerId);
        if(player!=null) {
            PearlUser user=player.GetComponent<PearlUser>()??player.gameObject.AddComponent<PearlUser>();
            // The master already committed; avoid starting a second delay.
            if(!SemiFunc.IsMasterClientOrSingleplayer()) user.Gate.Commit(Time.time);
        }
        PearlVisual.Sound(origin,false);
    }
    /// <summary>
    /// Only other clients are sent the count; the master already has it.
    /// </summary>
    void SyncCount() { if(SemiFunc.IsMultiplayer()) view.RPC(nameof(CountRPC),RpcTarget.Others,count); }
    [PunRPC]
    public void CountRPC(int remaining,PhotonMessageInfo info=default) {
        if(SemiFunc.MasterOnlyRPC(info)) { count=Mathf.Clamp(remaining,0,PearlRules.StackSize); initialized=true; RefreshPresentation(); }
    }
    void ConsumeEmpty() {
        if(spent) return; spent=true;
        // The loop walks a copied array, not the live grabber collection, while each grabber is
        // forced to release.
        foreach(PhysGrabber grabber in GameAccess.Grabbers(phys).ToArray()) if(grabber) grabber.OverrideGrabRelease(view.ViewID,0.1f);
        string name=GameAccess.InstanceName(attrs);
        // ItemRemove also triggers PearlSaveCleanup, which removes the same count entry.
        if(UsesSavedCount&&!string.IsNullOrEmpty(name)) { StatsManager.instance.ItemRemove(name); Counts().Remove(name); }
        if(SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(gameObject); else Destroy(gameObject);
    }
    public void OnPhotonSerializeView(PhotonStream stream,PhotonMessageInfo info) {
        // Both values are always read before the sender check, so the stream stays in step even
        // when non-master data is ignored.
        if(stream.IsWriting) { stream.SendNext(count); stream.SendNext(initialized); return; }
        int incoming=(int)stream.ReceiveNext(); bool incomingInitialized=(bool)stream.ReceiveNext();
        if(info.Sender!=PhotonNetwork.MasterClient) return;
        count=Mathf.Clamp(incoming,0,PearlRules.StackSize); initialized=incomingInitialized;
        if(initialized) RefreshPresentation(); if(incomingInitialized) SaveCount();
    }
    void OnGUI() {
        if(!initialized||spent||!phys||!GameAccess.HeldLocal(phys)||!CanInput()) return;
        // The rejection message shows for 3 s in a 480-pixel box, centred, 105 pixels above the
        // bottom of the screen.
        if(Time.time<statusUntil) GUI.Box(new((Screen.width-480)/2f,Screen.height-105,480,30),status);
    }
}
