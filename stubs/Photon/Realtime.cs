// Stand-in for Photon Realtime: players, event options and the callback interfaces PhotonNetwork raises.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>A player in the room; the master of a loopback room is actor 1, the client actor 2.</summary>
    public class Player
    {
        public int ActorNumber { get; internal set; }

        internal Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }
    }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    /// <summary>Receives the events other processes raise (dispatched on the main thread).</summary>
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    /// <summary>A friend's online state, as the matchmaking callbacks name it.</summary>
    public class FriendInfo { }

    /// <summary>Room callbacks; the loopback room raises only the one for leaving it.</summary>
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
}
