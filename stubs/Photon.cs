// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon). One process is
// one client: offline until JoinRoom puts it in a room with other players, one of them master.
// RPCs run at once on this client when their target includes it; other clients are not simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a missing key reads as null.</summary>
    public class Hashtable : System.Collections.Hashtable { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public bool SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet)
        {
            // Entries are copied at once, null values included, while PUN drops a key whose value
            // is null and, in a room, updates the table only when the server confirms.
            foreach (System.Collections.DictionaryEntry entry in propertiesToSet) CustomProperties[entry.Key] = entry.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }

    public interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }
    public interface IPunInstantiateMagicCallback { void OnPhotonInstantiate(PhotonMessageInfo info); }

    public readonly struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly double SentServerTime;
        public PhotonMessageInfo(Player sender, double sentServerTime) { Sender = sender; SentServerTime = sentServerTime; }
    }

    /// <summary>A queue: the writer's values, handed over with ToArray, are what the reader receives.</summary>
    public sealed class PhotonStream
    {
        readonly Queue<object> values;
        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;
        public PhotonStream(bool write, object[] incomingData = null)
        {
            IsWriting = write;
            values = new Queue<object>(incomingData ?? Array.Empty<object>());
        }
        public void SendNext(object obj) => values.Enqueue(obj);
        public object ReceiveNext() => values.Dequeue();
        public object[] ToArray() => values.ToArray();
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun { }

    public sealed class PhotonView : MonoBehaviour
    {
        static int lastViewId;
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        [NonSerialized] int viewId, ownerActorNr;
        public List<Component> ObservedComponents = new List<Component>();
        public ViewSynchronization Synchronization;
        [NonSerialized] public object[] InstantiationData;

        public int ViewID
        {
            get
            {
                // An ID is handed out on the first read and the view is registered for Find, while
                // in PUN a view added at run time keeps ID 0 until one is allocated.
                if (viewId == 0) views[viewId = ++lastViewId] = this;
                return viewId;
            }
        }
        /// <summary>This client owns its own objects until ownership is handed to another player.</summary>
        public Player Owner => ownerActorNr == 0 ? PhotonNetwork.LocalPlayer : PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == ownerActorNr);
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;
        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;
        public void TransferOwnership(Player newOwner) => ownerActorNr = newOwner.ActorNumber;
        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var view) && view ? view : null;
        /// <summary>The stand-in looks the [PunRPC] methods up at each call, so there is no cache to refresh.</summary>
        public void RefreshRpcMonoBehaviourCache() { }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.All || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient) Deliver(methodName, parameters);
        }
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == PhotonNetwork.LocalPlayer) Deliver(methodName, parameters);
        }
        void Deliver(string methodName, object[] parameters)
        {
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.Time);
            // Only the first component with the method is called, while PUN calls it on every
            // component of the object that has it and logs an error instead of throwing when none
            // does.
            foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>())
            {
                MethodInfo method = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)));
                if (method == null) continue;
                object[] args = method.GetParameters().Length == parameters.Length + 1 ? parameters.Append(info).ToArray() : parameters;
                method.Invoke(behaviour, args);
                return;
            }
            throw new MissingMethodException("No [PunRPC] method " + methodName + " on " + gameObject.name);
        }
    }

    public static class PhotonNetwork
    {
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static Player[] room;
        static Player master;

        public static Player LocalPlayer { get; private set; } = new Player(1);
        public static bool InRoom => room != null;
        public static bool IsMasterClient => !InRoom || master == LocalPlayer;
        public static Player MasterClient => InRoom ? master : null;
        public static Player[] PlayerList => room ?? new[] { LocalPlayer };
        public static double Time => UnityEngine.Time.time;

        /// <summary>Joins a room of the given size as actor 1; masterActor names the master.</summary>
        public static void JoinRoom(int players, int masterActor)
        {
            LocalPlayer = new Player(1);
            room = Enumerable.Range(1, players).Select(n => n == 1 ? LocalPlayer : new Player(n)).ToArray();
            master = room.First(p => p.ActorNumber == masterActor);
        }
        public static void LeaveRoom()
        {
            room = null;
            master = null;
            LocalPlayer = new Player(1);
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // Whether this client is master is not checked, and the prefab comes from the
            // registered table, while PUN lets only the master client create room objects.
            if (!prefabs.TryGetValue(prefabName, out var prefab)) throw new ArgumentException("No network prefab " + prefabName);
            GameObject clone = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView view = clone.GetComponent<PhotonView>();
            view.InstantiationData = data;
            var info = new PhotonMessageInfo(LocalPlayer, Time);
            foreach (var callback in clone.GetComponents<IPunInstantiateMagicCallback>()) callback.OnPhotonInstantiate(info);
            return clone;
        }
        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
    }
}
