// Stand-in for Facepunch.Steamworks: Steam ids, a peer's identity and a connection whose
// SendMessage records what was sent (SteamHost.Sent) instead of reaching Steam.
using System.Collections.Generic;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public override string ToString() { return Value.ToString(); }
    }

    // The host's side: what every connection was asked to send, in order.
    public static class SteamHost
    {
        public static readonly List<KeyValuePair<uint, byte[]>> Sent = new List<KeyValuePair<uint, byte[]>>();
    }
}

namespace Steamworks.Data
{
    public enum SendType { Unreliable = 0, Reliable = 8 }

    public struct NetIdentity
    {
        public SteamId SteamId;
    }

    public struct Connection
    {
        public uint Id;

        public void SendMessage(byte[] data, SendType sendType)
        {
            SteamHost.Sent.Add(new KeyValuePair<uint, byte[]>(Id, (byte[])data.Clone()));
        }
    }
}
