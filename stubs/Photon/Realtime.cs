// Stand-in for Photon Realtime: players, event options and the callback interfaces PhotonNetwork raises.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>A player in the room; the master of a loopback room is actor 1, the client actor 2.</summary>
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }

        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }
    }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public enum DisconnectCause { None, DisconnectByServerLogic, DisconnectByClientLogic }

    public class FriendInfo
    {
        public string UserId { get; set; }
    }

    public class RegionHandler { }

    /// <summary>Receives the events other processes raise (dispatched on the main thread).</summary>
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }
}
