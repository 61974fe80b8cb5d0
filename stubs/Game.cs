// Stand-in for the game's own classes (global namespace): the players, grabbing, items, stats,
// cameras and SemiFunc. The private fields that the plug-in binds by name keep the game's names
// and types; the methods it patches are called where the game calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Grab }

public class PlayerAvatar : MonoBehaviour, IPunObservable
{
    public static PlayerAvatar instance;
    bool isLocal, isDisabled, deadSet, isGrounded = true, clientPhysRiding, fallDamageResetState, isCrouching;
    Vector3 rbVelocityRaw, clientPosition, clientPositionCurrent;
    PlayerTumble tumble;
    float fallDamageResetTimer;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public RoomVolumeCheck RoomVolumeCheck;
    public Transform playerTransform;

    internal PlayerTumble Tumble { set => tumble = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        isLocal = photonView.IsMine;
        if (isLocal) instance = this;
        clientPosition = clientPositionCurrent = transform.position;
    }

    public void SetState(bool crouching, bool sprinting, bool crawling, bool sliding, bool moving) => isCrouching = crouching;

    /// <summary>A remote avatar takes the position its owner sends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) { stream.SendNext(transform.position); return; }
        clientPosition = clientPositionCurrent = (Vector3)stream.ReceiveNext();
        transform.position = clientPosition;
    }
}

public class PlayerAvatarCollision : MonoBehaviour, IPunObservable
{
    public PlayerAvatar PlayerAvatar;
    public Collider Collider;
    public Transform CollisionTransform;
    public bool crouching;

    public void SetCrouch() => Crouch(true);
    void Crouch(bool value)
    {
        crouching = value;
        PlayerCollision shape = PlayerController.instance.PlayerCollision;
        CollisionTransform.localScale = (value ? shape.CrouchCollision : shape.StandCollision).localScale;
    }

    /// <summary>A remote avatar's collision takes the crouch its owner sends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) stream.SendNext(crouching);
        else Crouch((bool)stream.ReceiveNext());
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    Rigidbody rb;
    float InputDisableTimer;
    Vector3 positionPrevious;
    public CapsuleCollider col;
    public PlayerCollision PlayerCollision;
    public CollisionGrounded CollisionGrounded;
    public PlayerCollisionController CollisionController;
    public PlayerAvatar playerAvatarScript;
    public bool Crouching, Crawling;

    void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
    }

    public void SetCrawl()
    {
        Crouching = Crawling = true;
        PlayerCollision.transform.localScale = PlayerCollision.CrouchCollision.localScale;
    }
}

public class PlayerCollision : MonoBehaviour
{
    public PlayerController Player;
    public Transform StandCollision, CrouchCollision;
}

public class PlayerCollisionController : MonoBehaviour
{
    float fallLastY;
    public bool Grounded = true, Falling;
    public float GroundedDisableTimer;
    public Vector3 Offset;
    public Transform FollowTarget;
    public void ResetFalling() => Falling = false;
}

public class CollisionGrounded : MonoBehaviour { public bool physRiding; }
public class PlayerAvatarVisuals : MonoBehaviour { Vector3 visualPosition; }
public class PlayerTumble : MonoBehaviour { }
public class EnemyRigidbody : MonoBehaviour { }
public class EnemyHealth : MonoBehaviour { }

/// <summary>The level has a single room, so there is nothing to recheck.</summary>
public class RoomVolumeCheck : MonoBehaviour { public void CheckSet() { } }

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public void Hurt(int damage, bool savingGrace) => health = Math.Max(0, health - damage);
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform overrideTransform;
    public bool teleported;
    public Transform GetOverrideTransform() => overrideTransform ? overrideTransform : transform;
    public bool GetOverrideActive() => overrideTransform;
    public void Teleported() => teleported = true;
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    void Awake() => instance = this;
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public float noSmoothTimer;
    void Awake() => Instance = this;
    public void OverrideNoSmooth(float time) => noSmoothTimer = time;
}

public class CameraNoise : MonoBehaviour
{
    public static CameraNoise Instance;
    void Awake() => Instance = this;
}

public class CameraCrouchPosition : MonoBehaviour
{
    public static CameraCrouchPosition instance;
    public AnimationCurve AnimationCurve;
    public float Position;
    void Awake() => instance = this;
}

public class PhysGrabBeam : MonoBehaviour { public Vector3 physGrabPointPullerSmoothPosition; }
public class PhysGrabObjectCollider : MonoBehaviour { }

public class PhysGrabObject : MonoBehaviour
{
    bool heldByLocalPlayer;
    List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Rigidbody rb;

    void Awake() => rb = GetComponent<Rigidbody>();

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb) rb.position = position;
    }

    internal void SetGrabbed(PhysGrabber grabber, bool grabbed)
    {
        if (grabbed) playerGrabbing.Add(grabber);
        else playerGrabbing.Remove(grabber);
        heldByLocalPlayer = playerGrabbing.Any(g => g && g.playerAvatar && g.playerAvatar == PlayerAvatar.instance);
    }
}

public class PhysGrabber : MonoBehaviour
{
    PhysGrabObject grabbedPhysGrabObject;
    float pullerDistance = 1.5f;
    public PlayerAvatar playerAvatar;
    public float minDistanceFromPlayer = 1f, maxDistanceFromPlayer = 2.5f, grabRange = 4f, forcesDisabledTimer;
    public Transform grabbedObjectTransform, physGrabPointPlane, physGrabPointPuller, physGrabPoint;
    public Vector3 localGrabPosition, physGrabPointPosition, physGrabPointPullerPosition;
    public PhysGrabBeam physGrabBeamComponent;

    /// <summary>Grabs an object, as the player does with the grab key.</summary>
    public void Grab(PhysGrabObject target)
    {
        ReleaseObject(-1, 0f);
        grabbedPhysGrabObject = target;
        grabbedObjectTransform = target.transform;
        target.SetGrabbed(this, true);
    }

    public void ReleaseObject(int photonViewID, float disableTimer)
    {
        PhysGrabObject held = grabbedPhysGrabObject;
        grabbedPhysGrabObject = null;
        grabbedObjectTransform = null;
        if (held) held.SetGrabbed(this, false);
    }

    public void OverrideGrabRelease(int photonViewID, float time)
    {
        if (grabbedPhysGrabObject && grabbedPhysGrabObject.GetComponent<PhotonView>().ViewID == photonViewID) ReleaseObject(photonViewID, time);
    }

    public void OverridePhysGrabForcesDisable(float time) => forcesDisabledTimer = time;
}

public class Value : ScriptableObject { public float valueMin, valueMax; }

public class PrefabRef
{
    public GameObject Prefab;
    public string ResourcePath;
}

public class Item : ScriptableObject
{
    public string itemName, itemNameLocalized, description;
    public int maxAmount, maxAmountInShop;
    public bool maxPurchase, disabled;
    public Value value;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
    string instanceName, itemName, cachedItemName;
    bool shopItem;

    /// <summary>The item's name as the game shows it.</summary>
    public string ShownName => cachedItemName;

    internal void Spawned(string instance, bool inShop)
    {
        instanceName = instance;
        shopItem = inShop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLocalizations() => cachedItemName = item ? item.itemNameLocalized ?? item.itemName : itemName;
}

public class ItemEquippable : MonoBehaviour
{
    public Sprite ItemIcon;
    public bool isEquipped;
    public bool IsEquipped() => isEquipped;
}

public class ItemGrenade : MonoBehaviour { }
public class ItemGrenadeExplosive : MonoBehaviour { }
public class ItemToggle : MonoBehaviour { }
public class ParticleScriptExplosion : MonoBehaviour { }

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new SortedDictionary<string, Dictionary<string, int>>();
    internal SortedDictionary<string, Dictionary<string, int>> Rows => dictionaryOfDictionaries;

    void Awake() => instance = this;

    /// <summary>Sets up the run's stats rows, keeping what a loaded save holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        foreach (string row in new[] { "item", "itemsPurchased", "itemsPurchasedTotal" })
            if (!dictionaryOfDictionaries.ContainsKey(row)) dictionaryOfDictionaries[row] = new Dictionary<string, int>();
    }

    /// <summary>Drops a removed item's entries from the saved item rows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemRemove(string instanceName)
    {
        foreach (var row in dictionaryOfDictionaries.Where(r => r.Key.StartsWith("item"))) row.Value.Remove(instanceName);
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public bool DisableInput;
    void Awake() => instance = this;
    /// <summary>The director's per-frame work: the stand-in has no states to step through.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public GameObject ItemParent;
    void Awake() => Instance = this;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    void Awake() => instance = this;
    public bool StateIsInactive() => !chatActive;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient;
    public static bool RunIsShop() => Level.Kind == LevelKind.Shop;
    public static bool RunIsArena() => Level.Kind == LevelKind.Arena;
    public static bool MenuLevel() => Level.Kind == LevelKind.Menu || Level.Kind == LevelKind.LobbyMenu;
    public static bool RunIsLobbyMenu() => Level.Kind == LevelKind.LobbyMenu;
    public static bool InputHold(InputKey key) => Level.Held.Contains(key);
    public static List<PlayerAvatar> PlayerGetList() => Engine.FindAll<PlayerAvatar>().Where(p => p).ToList();
}
