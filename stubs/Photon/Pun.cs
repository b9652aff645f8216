// Stand-in for Photon PUN: PhotonNetwork (room role, events, callback targets, pooled room instantiation over
// the loopback relay) and PhotonView (view ids, Find, RPCs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

    /// <summary>Makes the objects PhotonNetwork instantiates (the game installs its own pool).</summary>
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
    }

    /// <summary>Marks a method that PhotonView.RPC may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    /// <summary>Who runs an RPC; the room keeps buffered ones for a client that joins later.</summary>
    public enum RpcTarget { All, AllBuffered }

    public class PhotonView : MonoBehaviour, ICloneAware
    {
        private static readonly Dictionary<int, PhotonView> Live = new Dictionary<int, PhotonView>();
        private int _viewId;

        public List<Component> ObservedComponents = new List<Component>();
        public ViewSynchronization Synchronization { get; set; } = ViewSynchronization.UnreliableOnChange;

        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId != 0 && Live.TryGetValue(_viewId, out PhotonView old) && ReferenceEquals(old, this)) Live.Remove(_viewId);
                _viewId = value;
                if (value != 0) Live[value] = this;
            }
        }

        /// <summary>The live (not destroyed) view with this id, or null.</summary>
        public static PhotonView Find(int viewID)
        {
            return Live.TryGetValue(viewID, out PhotonView view) && view ? view : null;
        }

        internal static void ForgetAll() => Live.Clear();

        /// <summary>Calls the [PunRPC] method of that name on this object's components: here at once, and in a
        /// room on the other process's copy (the view with the same id) during its frames.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, target, parameters ?? new object[0]);

        internal void Execute(string methodName, object[] parameters)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            bool found = false;
            foreach (MonoBehaviour target in gameObject.GetComponents<MonoBehaviour>())
            {
                MethodInfo method = target.GetType().GetMethod(methodName, Any);
                if (method == null || !method.IsDefined(typeof(PunRPC), true)) continue;
                found = true;
                method.Invoke(target, parameters);
            }
            if (!found) Debug.LogError($"PhotonView {ViewID}: no [PunRPC] method '{methodName}' on '{name}'.");
        }

        // A copy made by Object.Instantiate gets its own id from whoever instantiates it.
        void ICloneAware.OnCloned() => _viewId = 0;
    }

    public static class PhotonNetwork
    {
        private enum Role { None, Master, Client }
        private const byte MsgEvent = 1;
        private const byte MsgInstantiate = 2;
        private const byte MsgRpc = 3;
        private const int MasterActor = 1;
        private const int ClientActor = 2;

        private static readonly List<object> Targets = new List<object>();
        private static readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();
        private static int _lastViewId;
        // Guards the link and the room's instantiation cache, so a joining client gets the cache before any later message.
        private static readonly object Gate = new object();
        private static readonly List<byte[]> RoomCache = new List<byte[]>();
        private static TcpListener _listener;
        private static Link _peer;
        private static Role _role;

        static PhotonNetwork() => EnsurePump();

        public static bool OfflineMode { get; set; } = true;
        public static bool InRoom => _role != Role.None;
        /// <summary>True for the room's master and when there is no room (singleplayer).</summary>
        public static bool IsMasterClient => _role != Role.Client;
        public static Player LocalPlayer { get; } = new Player(MasterActor);
        public static IPunPrefabPool PrefabPool { get; set; }
        /// <summary>While false, what arrives from the other process waits (a game holds it while it loads a level).</summary>
        public static bool IsMessageQueueRunning { get; set; } = true;

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !Targets.Contains(target)) Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        /// <summary>Others: the other process's targets get it during its frames. All: they and this process's
        /// targets (next frame). MasterClient: whichever process is master. Offline, Others reaches no one.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom && !OfflineMode) return false;
            ReceiverGroup receivers = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            byte[] message = Wire.Pack(MsgEvent, new object[] { eventCode, LocalPlayer.ActorNumber, eventContent });
            bool toSelf = receivers == ReceiverGroup.All || (receivers == ReceiverGroup.MasterClient && IsMasterClient);
            bool toPeer = receivers == ReceiverGroup.Others || receivers == ReceiverGroup.All || (receivers == ReceiverGroup.MasterClient && !IsMasterClient);
            if (toPeer) SendToPeer(message, cache: false);
            if (toSelf)
            {
                object copy = Wire.Unpack(message, out _);
                EnsurePump();
                Inbox.Enqueue(() => DeliverEvent((object[])copy));
            }
            return true;
        }

        /// <summary>Instantiates through PrefabPool with a new view id for each PhotonView, owned by the room (master only);
        /// in a room the other process instantiates the same prefab with the same ids.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject can only be called by the master client.");
                return null;
            }
            GameObject go = PoolInstantiate(prefabName, position, rotation);
            if (go == null) return null;
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            int[] ids = new int[views.Length];
            for (int i = 0; i < views.Length; i++) ids[i] = NextViewId();
            SetUp(go, views, ids);
            if (InRoom) SendToPeer(Wire.Pack(MsgInstantiate, new object[] { prefabName, position, rotation, ids }), cache: true);
            return go;
        }

        /// <summary>Sends the call to the other process (kept in the room's cache when buffered), then runs it here.</summary>
        internal static void RPC(PhotonView view, string methodName, RpcTarget target, object[] parameters)
        {
            bool buffered = target == RpcTarget.AllBuffered;
            if (InRoom) SendToPeer(Wire.Pack(MsgRpc, new object[] { view.ViewID, methodName, buffered, parameters }), cache: buffered);
            view.Execute(methodName, parameters);
        }

        /// <summary>Opens a room on 127.0.0.1:port (0 picks a free port) with this process as master (actor 1) and
        /// waits for one client in the background. Returns the port.</summary>
        public static int HostRoom(int port)
        {
            if (InRoom) throw new InvalidOperationException("Already in a room.");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (Gate) _listener = listener;
            EnterRole(Role.Master, MasterActor);
            var thread = new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "Photon loopback listener" };
            thread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Joins the room hosted on 127.0.0.1:port as the client (actor 2), retrying until timeoutMs has
        /// passed (the master may start later). Throws when no room answers.</summary>
        public static void JoinRoom(int port, int timeoutMs = 10000)
        {
            if (InRoom) throw new InvalidOperationException("Already in a room.");
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            TcpClient client;
            while (true)
            {
                client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException)
                {
                    client.Dispose();
                    if (DateTime.UtcNow >= deadline) throw;
                    Thread.Sleep(100);
                }
            }
            var link = new Link(client);
            lock (Gate) _peer = link;
            EnterRole(Role.Client, ClientActor);
            StartReading(link);
        }

        /// <summary>Closes the link (and the listener) and raises OnLeftRoom on this process's targets; back to
        /// offline singleplayer. False when not in a room.</summary>
        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            CloseRoom();
            ForTargets<IMatchmakingCallbacks>(t => t.OnLeftRoom());
            return true;
        }

        /// <summary>A fresh process, for tests: no room, no link, no targets, no pool, no views, nothing queued.</summary>
        public static void Reset()
        {
            CloseRoom();
            Targets.Clear();
            while (Inbox.TryDequeue(out _)) { }
            _lastViewId = 0;
            PhotonView.ForgetAll();
            PrefabPool = null;
            OfflineMode = true;
            IsMessageQueueRunning = true;
            EnsurePump();
        }

        private static void EnsurePump()
        {
            Engine.BeforeUpdate -= Pump;
            Engine.BeforeUpdate += Pump;
        }

        /// <summary>Main thread, every frame: runs what arrived from the other process.</summary>
        private static void Pump()
        {
            while (IsMessageQueueRunning && Inbox.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        private static void EnterRole(Role role, int actor)
        {
            _role = role;
            LocalPlayer.ActorNumber = actor;
            OfflineMode = false;
            EnsurePump();
        }

        private static void CloseRoom()
        {
            lock (Gate)
            {
                _listener?.Stop();
                _listener = null;
                _peer?.Close();
                _peer = null;
                RoomCache.Clear();
            }
            _role = Role.None;
            LocalPlayer.ActorNumber = MasterActor;
            OfflineMode = true;
        }

        private static void ForTargets<T>(Action<T> call)
        {
            foreach (object target in Targets.ToArray())
                if (target is T t) call(t);
        }

        private static void SendToPeer(byte[] message, bool cache)
        {
            lock (Gate)
            {
                if (cache && _role == Role.Master) RoomCache.Add(message);
                _peer?.Send(message);
            }
        }

        private static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                Link link;
                lock (Gate)
                {
                    if (_listener != listener || _peer != null)
                    {
                        client.Close();
                        continue;
                    }
                    link = new Link(client);
                    _peer = link;
                    foreach (byte[] cached in RoomCache) link.Send(cached);
                }
                StartReading(link);
            }
        }

        private static void StartReading(Link link)
        {
            link.StartReading(
                message =>
                {
                    object content = Wire.Unpack(message, out byte kind);
                    Inbox.Enqueue(() => Received(link, kind, (object[])content));
                },
                () => Inbox.Enqueue(() => PeerLost(link)));
        }

        private static void Received(Link link, byte kind, object[] content)
        {
            if (_peer != link) return;
            if (kind == MsgEvent) DeliverEvent(content);
            else if (kind == MsgInstantiate)
            {
                if (_role == Role.Master) lock (Gate) RoomCache.Add(Wire.Pack(MsgInstantiate, content));
                InstantiateRemote((string)content[0], (Vector3)content[1], (Quaternion)content[2], (int[])content[3]);
            }
            else if (kind == MsgRpc)
            {
                if (_role == Role.Master && (bool)content[2]) lock (Gate) RoomCache.Add(Wire.Pack(MsgRpc, content));
                PhotonView view = PhotonView.Find((int)content[0]);
                if (view == null) Debug.LogWarning($"PhotonNetwork: RPC '{content[1]}' for view {content[0]}, which does not exist here.");
                else view.Execute((string)content[1], (object[])content[3]);
            }
        }

        /// <summary>The master keeps its room when the client goes; a client whose master went has no room left.</summary>
        private static void PeerLost(Link link)
        {
            lock (Gate)
            {
                if (_peer != link) return;
                _peer = null;
            }
            link.Close();
            if (_role == Role.Master) return;
            CloseRoom();
            ForTargets<IMatchmakingCallbacks>(t => t.OnLeftRoom());
        }

        private static void DeliverEvent(object[] content)
        {
            var photonEvent = new EventData { Code = (byte)content[0], Sender = (int)content[1], CustomData = content[2] };
            ForTargets<IOnEventCallback>(t => t.OnEvent(photonEvent));
        }

        private static void InstantiateRemote(string prefabName, Vector3 position, Quaternion rotation, int[] ids)
        {
            GameObject go = PoolInstantiate(prefabName, position, rotation);
            if (go == null) return;
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            if (views.Length != ids.Length)
                Debug.LogWarning($"PhotonNetwork: '{prefabName}' has {views.Length} PhotonViews here but {ids.Length} at the sender.");
            SetUp(go, views, ids);
        }

        private static GameObject PoolInstantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (PrefabPool == null)
            {
                Debug.LogError($"PhotonNetwork: no PrefabPool to instantiate '{prefabName}'.");
                return null;
            }
            return PrefabPool.Instantiate(prefabName, position, rotation);
        }

        /// <summary>Gives the views their ids, then activates the object as PUN does with a pooled one.</summary>
        private static void SetUp(GameObject go, PhotonView[] views, int[] ids)
        {
            for (int i = 0; i < views.Length && i < ids.Length; i++) views[i].ViewID = ids[i];
            if (!go.activeSelf) go.SetActive(true);
        }

        /// <summary>Room object ids as PUN hands them out (1, 2, ...), skipping ids in use.</summary>
        private static int NextViewId()
        {
            while (PhotonView.Find(++_lastViewId) != null) { }
            return _lastViewId;
        }
    }
}
