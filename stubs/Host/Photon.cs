// Stand-in for Photon PUN and Photon Realtime (the game's networking): a network state that a
// run sets, a registry of PhotonViews, RPCs run here for All and kept in an outbox for Others,
// players with custom properties. No server: nothing leaves this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }

    public class PhotonPeer
    {
        public int DisconnectTimeout { get; set; } = 10000;
        public int SentCountAllowance { get; set; } = 7;
    }

}

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, Authenticating, Authenticated, JoinedLobby, DisconnectingFromMasterServer, ConnectingToGameServer, ConnectedToGameServer, Joining, Joined, Leaving, DisconnectingFromGameServer, ConnectingToMasterServer, Disconnecting, Disconnected, ConnectedToMasterServer, ConnectingToNameServer, ConnectedToNameServer, DisconnectingFromNameServer, ConnectWithFallbackProtocol }
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }
    public enum DisconnectCause { None, ExceptionOnConnect, Exception, ServerTimeout, ClientTimeout, DisconnectByServerLogic, DisconnectByServerReasonUnknown, DisconnectByClientLogic, DisconnectByDisconnectMessage }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingPeer : PhotonPeer { }

    public static class ErrorCode
    {
        public const short GameFull = 32765;
        public const short GameClosed = 32764;
        public const short GameDoesNotExist = 32758;
    }

    public class WebFlags { }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public Room CurrentRoom { get; set; }
        public Player LocalPlayer { get; set; }
        /// <summary>
        /// Setting State here raises no StateChanged. Only ChangeState raises it, and it does so
        /// even for an unchanged state, whereas Photon Realtime's State setter raises it itself and
        /// skips an unchanged value.
        /// </summary>
        public ClientState State { get; set; } = ClientState.PeerCreated;
        /// <summary>
        /// This is true whenever a room is set, in any state, whereas Photon Realtime also needs
        /// the state to be Joined.
        /// </summary>
        public bool InRoom => CurrentRoom != null;
        public bool IsConnected => State != ClientState.PeerCreated && State != ClientState.Disconnected;
        public string UserId { get; set; }
        public DisconnectCause DisconnectedCause { get; set; }
        public event Action<ClientState, ClientState> StateChanged;
        public void ChangeState(ClientState state)
        {
            var previous = State;
            State = state;
            StateChanged?.Invoke(previous, state);
        }
    }

    public class Player
    {
        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public Hashtable CustomProperties { get; private set; } = new Hashtable();
        public Room RoomReference { get; set; }
        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;

        public Player(string nickName, int actorNumber, bool isLocal)
        {
            NickName = nickName; ActorNumber = actorNumber; IsLocal = isLocal;
        }

        // Sent to the room; our own copy takes the values at once, as PUN does.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null) return false;
            Photon.Pun.PhotonNetwork.Sent.Add(new Photon.Pun.PhotonNetwork.Message("SetProperties", this, propertiesToSet));
            InternalCacheProperties(propertiesToSet);
            return true;
        }

        // Merges properties that arrive from the server (or were set here) into the local copy.
        public void InternalCacheProperties(Hashtable properties)
        {
            if (properties == null) return;
            // Keys of any type are merged here, whereas Photon Realtime merges only string keys.
            foreach (var pair in properties)
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public string Name { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public Room(string name) { Name = name; }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out var p) ? p : null;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            Photon.Pun.PhotonNetwork.Sent.Add(new Photon.Pun.PhotonNetwork.Message("SetRoomProperties", this, propertiesToSet));
            // A key set to null is kept with a null value here, whereas Photon removes it.
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }

        public void AddPlayer(Player p)
        {
            p.RoomReference = this;
            Players[p.ActorNumber] = p;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        private readonly int _timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player; _timeInt = timestamp; photonView = view;
        }
    }

    public static class PhotonNetwork
    {
        /// <summary>What this machine sent to others: RPCs, events, joins and property changes.</summary>
        public record Message(string Kind, object Target, object Data);
        public static List<Message> Sent { get; } = new List<Message>();

        public static LoadBalancingClient NetworkingClient { get; private set; } = new LoadBalancingClient();
        public static bool OfflineMode { get; set; }
        public static bool IsConnected => OfflineMode || NetworkingClient.IsConnected;
        public static bool IsConnectedAndReady => IsConnected && NetworkClientState is ClientState.Joined or ClientState.JoinedLobby or ClientState.ConnectedToMasterServer;
        public static ClientState NetworkClientState => NetworkingClient.State;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static bool InRoom => CurrentRoom != null && NetworkClientState == ClientState.Joined;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static bool IsMasterClient => OfflineMode || (LocalPlayer != null && LocalPlayer.IsMasterClient);
        public static Player[] PlayerList => CurrentRoom?.Players.Values.OrderBy(p => p.ActorNumber).ToArray() ?? new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        /// <summary>
        /// This is local time since startup in milliseconds, not the server-synchronized clock that
        /// PUN returns.
        /// </summary>
        public static int ServerTimestamp => (int)(Time.realtimeSinceStartup * 1000);

        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            if (NetworkClientState != ClientState.ConnectedToMasterServer && NetworkClientState != ClientState.JoinedLobby) return false;
            Sent.Add(new Message("JoinRoom", roomName, expectedUsers));
            // The join never completes here: the state stays Joining, with no room and no
            // callback, whereas PUN moves on to Joined when the server answers.
            NetworkingClient.ChangeState(ClientState.Joining);
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            // The options are ignored and the event never reaches this machine, whereas Photon
            // also delivers it to the sender when Receivers is All.
            Sent.Add(new Message("Event", eventCode, eventContent));
            return true;
        }

        public static void Destroy(GameObject target)
        {
            Sent.Add(new Message("Destroy", target.name, null));
            UnityEngine.Object.Destroy(target);
        }

        /// <summary>Sets up a room on this machine: the local player (actor 1 unless given) and others.</summary>
        public static Room JoinTestRoom(bool isMaster, params int[] otherActors)
        {
            var room = new Room("room");
            var local = new Player("local", 1, true) { UserId = "user1" };
            room.AddPlayer(local);
            foreach (var a in otherActors) room.AddPlayer(new Player("player" + a, a, false) { UserId = "user" + a });
            room.MasterClientId = isMaster ? 1 : otherActors.DefaultIfEmpty(2).First();
            NetworkingClient.LocalPlayer = local;
            NetworkingClient.CurrentRoom = room;
            NetworkingClient.ChangeState(ClientState.Joined);
            return room;
        }

        /// <summary>Back to a fresh, disconnected client.</summary>
        public static void Reset()
        {
            NetworkingClient = new LoadBalancingClient();
            OfflineMode = false;
            Sent.Clear();
            PhotonView.Views.Clear();
        }
    }

    public class PhotonView : MonoBehaviour
    {
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int _nextId = 1000;
        private int _viewId;

        public int ViewID
        {
            get => _viewId;
            set { if (_viewId != 0) Views.Remove(_viewId); _viewId = value; if (value != 0) Views[value] = this; }
        }
        public int OwnerActorNr { get; set; }
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer?.ActorNumber || (OwnerActorNr == 0 && PhotonNetwork.IsMasterClient);

        /// <summary>
        /// A view without an id gets the next number from 1001 up, whereas PUN takes ids from the
        /// scene or allocates them when it instantiates.
        /// </summary>
        private void Awake() { if (_viewId == 0) ViewID = ++_nextId; }
        private void OnDestroy() { if (Views.TryGetValue(_viewId, out var v) && v == this) Views.Remove(_viewId); }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var v) && v != null ? v : null;

        // All (and MasterClient when we are it) runs the method on this machine; Others goes out only.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Sent.Add(new PhotonNetwork.Message("RPC:" + target, this, new object[] { methodName, parameters }));
            // The ViaServer targets run here at once, whereas in PUN the sender runs them only
            // when they come back from the server.
            bool here = target is RpcTarget.All or RpcTarget.AllBuffered or RpcTarget.AllViaServer or RpcTarget.AllBufferedViaServer
                        || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (!here) return;
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, this);
            Execute(methodName, parameters ?? new object[0], info);
        }

        /// <summary>Runs an RPC that arrived on this view, as PUN does for a message from the network.</summary>
        public void Execute(string methodName, object[] parameters, PhotonMessageInfo info)
        {
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                // Any method with this name and argument count is taken, with no PunRPC attribute
                // or type check as PUN makes.
                var m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(mi => mi.Name == methodName && Fits(mi, parameters));
                if (m == null) continue;
                var args = m.GetParameters().Length == parameters.Length ? parameters : parameters.Append(info).ToArray();
                try { m.Invoke(c, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                // Only the first matching component runs, whereas PUN calls every component of the
                // object that has the method.
                return;
            }
            Debug.LogError($"PhotonView with ID {ViewID} has no method \"{methodName}\" that takes {parameters.Length} argument(s)");
        }

        private static bool Fits(MethodInfo m, object[] args)
        {
            var ps = m.GetParameters();
            int n = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo) ? ps.Length - 1 : ps.Length;
            return n == args.Length;
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
    }
}

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static bool IsValid { get; set; }
        public static SteamId SteamId { get; set; }
        public static string Name { get; set; } = "";
    }
}
