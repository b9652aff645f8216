// Stand-in for Photon Realtime: players, event options and the callback interfaces PhotonNetwork raises.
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

    /// <summary>Receives the events other processes raise (dispatched on the main thread).</summary>
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    /// <summary>Room callbacks; the loopback room raises only the one for leaving it.</summary>
    public interface IMatchmakingCallbacks
    {
        void OnLeftRoom();
    }
}
