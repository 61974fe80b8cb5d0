// Stand-in for the game's level: the host's one call that loads a level the way the game sets one
// up (stats with a grenade item, director, cameras, the local player and a room of box colliders),
// spawning items as the game does for a bought item, and the keys and aim the host holds.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public enum LevelKind { Normal, Shop, Arena, Menu, LobbyMenu }

public static class Level
{
    public static LevelKind Kind { get; private set; }
    public static readonly HashSet<InputKey> Held = new HashSet<InputKey>();
    /// <summary>Points to aim at from the start: the far wall, the floor of the crawl space, the closed cell.</summary>
    public static readonly Vector3 FarWall = new Vector3(0f, 1.2f, 6f), CrawlSpace = new Vector3(-8f, .5f, 5.5f), Cell = new Vector3(-7.6f, .94f, 5.5f);
    public const float EyeHeight = 1.6f;
    static int spawned;

    /// <summary>Loads a level of the given kind with the local player at the origin; a save's rows are loaded first.</summary>
    public static void Start(LevelKind kind = LevelKind.Normal, Dictionary<string, Dictionary<string, int>> save = null)
    {
        Engine.LoadLevel();
        PhotonNetwork.LeaveRoom();
        Held.Clear();
        Kind = kind;
        if (!StatsManager.instance) CreateStats();
        if (save != null) foreach (var row in save) StatsManager.instance.Rows[row.Key] = new Dictionary<string, int>(row.Value);
        new GameObject("Game Director").AddComponent<GameDirector>();
        new GameObject("Level Generator").AddComponent<LevelGenerator>().ItemParent = new GameObject("Level Items");
        CreateCameras();
        CreatePlayer(Vector3.zero, null);
        Box("Floor", new Vector3(-3f, -.5f, 4.5f), new Vector3(18f, 1f, 15f));
        Box("Far wall", new Vector3(0f, 2f, 6.5f), new Vector3(6f, 4f, 1f));
        Box("Crawl space ceiling", new Vector3(-7.25f, 2.3f, 6f), new Vector3(7.5f, 2f, 8f));
        // The closed cell inside the crawl space: 1.5 x 0.4 x 0.5 inside, entered through a 0.2 x 0.2 hole in its front wall.
        Box("Cell base", new Vector3(-6.85f, .3f, 5.5f), new Vector3(1.7f, .6f, .7f));
        Box("Cell roof", new Vector3(-6.85f, 1.05f, 5.5f), new Vector3(1.7f, .1f, .7f));
        Box("Cell back", new Vector3(-7.65f, .8f, 5.5f), new Vector3(.1f, .4f, .7f));
        Box("Cell side", new Vector3(-6.85f, .8f, 5.2f), new Vector3(1.7f, .4f, .1f));
        Box("Cell side", new Vector3(-6.85f, .8f, 5.8f), new Vector3(1.7f, .4f, .1f));
        Box("Cell front", new Vector3(-6.05f, .65f, 5.5f), new Vector3(.1f, .1f, .5f));
        Box("Cell front", new Vector3(-6.05f, .95f, 5.5f), new Vector3(.1f, .1f, .5f));
        Box("Cell front", new Vector3(-6.05f, .8f, 5.325f), new Vector3(.1f, .2f, .15f));
        Box("Cell front", new Vector3(-6.05f, .8f, 5.675f), new Vector3(.1f, .2f, .15f));
        StatsManager.instance.RunStartStats();
    }

    /// <summary>Spawns an item as the game does for a bought one: the registered prefab, with an instance name.</summary>
    public static GameObject SpawnItem(Item item, Vector3 position)
    {
        string instance = item.name + "/" + ++spawned;
        GameObject go = SemiFunc.IsMultiplayer() ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, Quaternion.identity)
            : Object.Instantiate(item.prefab.Prefab, position, Quaternion.identity);
        go.GetComponent<ItemAttributes>().Spawned(instance, Kind == LevelKind.Shop);
        if (Kind == LevelKind.Normal) StatsManager.instance.Rows["item"][instance] = 1;
        return go;
    }

    /// <summary>Turns the local player's view toward a point.</summary>
    public static void Aim(Vector3 target)
    {
        CameraAim.Instance.transform.rotation = Quaternion.LookRotation(target - PlayerAvatar.instance.localCamera.transform.position);
    }

    /// <summary>Adds a player: the local one (owner null, with controller, tumble body and cameras) or another player's avatar.</summary>
    public static PlayerAvatar CreatePlayer(Vector3 position, Player owner)
    {
        var go = new GameObject(owner == null ? "Player Avatar" : "Player Avatar " + owner.ActorNumber);
        go.SetActive(false);
        go.transform.position = position;
        var view = go.AddComponent<PhotonView>();
        if (owner != null) view.TransferOwnership(owner);
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        avatar.playerAvatarVisuals = Child("Visuals", go.transform, Vector3.zero).AddComponent<PlayerAvatarVisuals>();
        avatar.RoomVolumeCheck = Child("Room Volume Check", go.transform, Vector3.zero).AddComponent<RoomVolumeCheck>();
        avatar.playerTransform = Child("Player Transform", go.transform, Vector3.zero).transform;
        var collision = go.AddComponent<PlayerAvatarCollision>();
        collision.PlayerAvatar = avatar;
        collision.CollisionTransform = Child("Collision", go.transform, Vector3.zero).transform;
        collision.Collider = Capsule(collision.CollisionTransform.gameObject);
        if (owner == null)
        {
            avatar.localCamera = CameraNoise.Instance.GetComponentsInChildren<PlayerLocalCamera>(true)[0];
            var tumble = new GameObject("Player Tumble");
            tumble.transform.position = position;
            tumble.AddComponent<Rigidbody>();
            tumble.AddComponent<PhysGrabObject>();
            avatar.Tumble = tumble.AddComponent<PlayerTumble>();
            CreateController(position, avatar);
        }
        else avatar.localCamera = Child("Camera", go.transform, Vector3.up * EyeHeight).AddComponent<PlayerLocalCamera>();
        go.SetActive(true);
        return avatar;
    }

    static void CreateController(Vector3 position, PlayerAvatar avatar)
    {
        var go = new GameObject("Player Controller");
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<Rigidbody>().position = position;
        var controller = go.AddComponent<PlayerController>();
        controller.playerAvatarScript = avatar;
        controller.PlayerCollision = Child("Collision", go.transform, Vector3.zero).AddComponent<PlayerCollision>();
        controller.PlayerCollision.Player = controller;
        controller.PlayerCollision.StandCollision = Child("Stand Collision", go.transform, Vector3.zero).transform;
        controller.PlayerCollision.CrouchCollision = Child("Crouch Collision", go.transform, Vector3.zero).transform;
        controller.PlayerCollision.CrouchCollision.localScale = new Vector3(1f, .5f, 1f);
        controller.col = Capsule(Child("Capsule", controller.PlayerCollision.transform, Vector3.zero));
        controller.CollisionController = Child("Collision Controller", go.transform, Vector3.zero).AddComponent<PlayerCollisionController>();
        controller.CollisionController.FollowTarget = go.transform;
        controller.CollisionGrounded = Child("Collision Grounded", go.transform, Vector3.zero).AddComponent<CollisionGrounded>();
        go.SetActive(true);
    }

    static void CreateCameras()
    {
        var position = new GameObject("Camera Position");
        position.transform.position = Vector3.up * EyeHeight;
        position.AddComponent<CameraPosition>();
        var crouch = Child("Camera Crouch", position.transform, Vector3.zero).AddComponent<CameraCrouchPosition>();
        crouch.AnimationCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        crouch.Position = -.7f;
        var aim = Child("Camera Aim", crouch.transform, Vector3.zero).AddComponent<CameraAim>();
        var noise = Child("Camera Noise", aim.transform, Vector3.zero).AddComponent<CameraNoise>();
        Child("Local Camera", noise.transform, Vector3.zero).AddComponent<PlayerLocalCamera>();
    }

    static void CreateStats()
    {
        var holder = new GameObject("Game items");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var stats = new GameObject("Stats Manager").AddComponent<StatsManager>();
        Object.DontDestroyOnLoad(stats.gameObject);
        var grenade = Child("Item Grenade Explosive", holder.transform, Vector3.zero);
        var view = grenade.AddComponent<PhotonView>();
        var attributes = grenade.AddComponent<ItemAttributes>();
        grenade.AddComponent<Rigidbody>();
        var phys = grenade.AddComponent<PhysGrabObject>();
        grenade.AddComponent<ItemEquippable>();
        view.ObservedComponents.Add(phys);
        view.ObservedComponents.Add(grenade.AddComponent<ItemGrenade>());
        grenade.AddComponent<ItemGrenadeExplosive>();
        grenade.AddComponent<ItemToggle>();
        grenade.AddComponent<ParticleScriptExplosion>();
        grenade.AddComponent<BoxCollider>().size = Vector3.one * .2f;
        grenade.AddComponent<MeshRenderer>();
        grenade.AddComponent<AudioSource>();
        Child("Explosion Particles", grenade.transform, Vector3.zero).AddComponent<ParticleSystem>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "Item Grenade Explosive";
        item.itemName = "Grenade";
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = 800f;
        item.value.valueMax = 1200f;
        item.prefab = REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab("Items/" + item.name, grenade);
        attributes.item = item;
        stats.itemDictionary[item.name] = item;
    }

    static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static CapsuleCollider Capsule(GameObject go)
    {
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = .3f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, .9f, 0f);
        return capsule;
    }

    static void Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }
}
