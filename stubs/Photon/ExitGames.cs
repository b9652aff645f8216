// Stand-in for Photon's ExitGames.Client.Photon types the mod touches: EventData, SendOptions.
namespace ExitGames.Client.Photon
{
    /// <summary>An event as the receiver sees it: its code, its content and the sender's actor number.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    /// <summary>How an event is sent; the loopback relay is TCP, so every event arrives, in order.</summary>
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}
