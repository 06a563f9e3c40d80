// Stand-in for XNA's LIVE network sessions (Microsoft.Xna.Framework.Net), which MonoGame lacks.
// Sessions live in this process only: a session that one OnlineDataSyncManager hosts can be found
// and joined by another in the same process, and packets pass between them in memory, in order.
// Nothing goes over a real network. Only the members the game calls are here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType { PlayerMatch }

    public enum SendDataOptions { ReliableInOrder }

    /// <summary>
    /// Eight integer slots that a host sets and a search matches (a null search slot matches all).
    /// </summary>
    public class NetworkSessionProperties
    {
        private readonly int?[] values = new int?[8];

        public int? this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }

        public int Length { get { return (int)BaseStream.Length; } }

        public int Position { get { return (int)BaseStream.Position; } }
    }

    public class NetworkGamer : Gamer
    {
        internal NetworkGamer(string gamertag) : base(gamertag)
        {
        }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        private readonly NetworkSession session;
        private readonly Queue<KeyValuePair<NetworkGamer, byte[]>> inbox = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

        internal LocalNetworkGamer(NetworkSession session, SignedInGamer gamer) : base(gamer.Gamertag)
        {
            this.session = session;
        }

        public bool IsDataAvailable { get { return inbox.Count > 0; } }

        /// <summary>
        /// Hands the written bytes to every other gamer in the session and empties the writer.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            data.Flush();
            MemoryStream stream = (MemoryStream)data.BaseStream;
            byte[] packet = stream.ToArray();
            stream.SetLength(0);
            foreach (NetworkGamer gamer in session.RemoteGamers)
                ((LocalNetworkGamer)gamer).inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(this, packet));
        }

        /// <summary>
        /// Puts the oldest packet into the reader, positioned at its start, and returns its size.
        /// </summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            KeyValuePair<NetworkGamer, byte[]> packet = inbox.Dequeue();
            MemoryStream stream = (MemoryStream)data.BaseStream;
            stream.SetLength(0);
            stream.Write(packet.Value, 0, packet.Value.Length);
            stream.Position = 0;
            sender = packet.Key;
            return packet.Value.Length;
        }
    }

    public class AvailableNetworkSession
    {
        internal readonly NetworkSession Session;
        internal readonly IEnumerable<SignedInGamer> LocalGamers;

        internal AvailableNetworkSession(NetworkSession session, IEnumerable<SignedInGamer> localGamers)
        {
            Session = session;
            LocalGamers = localGamers;
        }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions) : base(sessions) { }

        public void Dispose() { }
    }

    /// <summary>
    /// Each member holds its own NetworkSession; they share the host's list of members. Disposing
    /// the host's session ends it for everyone; disposing another only takes that member out.
    /// </summary>
    public class NetworkSession : IDisposable
    {
        private static readonly List<NetworkSession> hosted = new List<NetworkSession>();

        private readonly List<NetworkSession> members;
        private readonly int maxGamers;
        private readonly NetworkSessionProperties properties;
        private readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        private readonly List<NetworkGamer> remoteGamers = new List<NetworkGamer>();

        private NetworkSession(List<NetworkSession> members, int maxGamers, NetworkSessionProperties properties, IEnumerable<SignedInGamer> gamers)
        {
            this.members = members;
            this.maxGamers = maxGamers;
            this.properties = properties;
            foreach (SignedInGamer gamer in gamers)
                localGamers.Add(new LocalNetworkGamer(this, gamer));
            foreach (NetworkSession member in members)
            {
                member.remoteGamers.AddRange(localGamers);
                remoteGamers.AddRange(member.localGamers);
            }
            members.Add(this);
        }

        public ReadOnlyCollection<LocalNetworkGamer> LocalGamers { get { return localGamers.AsReadOnly(); } }

        public ReadOnlyCollection<NetworkGamer> RemoteGamers { get { return remoteGamers.AsReadOnly(); } }

        public static NetworkSession Create(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            NetworkSession session = new NetworkSession(new List<NetworkSession>(), maxGamers, sessionProperties, localGamers);
            hosted.Add(session);
            return session;
        }

        /// <summary>
        /// Lists the hosted sessions with a free slot whose properties match every set search slot.
        /// </summary>
        public static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, NetworkSessionProperties searchProperties)
        {
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            foreach (NetworkSession session in hosted)
            {
                bool matches = session.localGamers.Count + session.remoteGamers.Count < session.maxGamers;
                for (int i = 0; i < 8; i++)
                    matches &= searchProperties[i] == null || searchProperties[i] == session.properties[i];
                if (matches)
                    found.Add(new AvailableNetworkSession(session, localGamers));
            }
            return new AvailableNetworkSessionCollection(found);
        }

        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            NetworkSession host = availableSession.Session;
            return new NetworkSession(host.members, host.maxGamers, host.properties, availableSession.LocalGamers);
        }

        public void Dispose()
        {
            bool isHost = hosted.Remove(this);
            foreach (NetworkSession member in members)
                if (isHost)
                    member.remoteGamers.Clear();
                else
                    foreach (LocalNetworkGamer gamer in localGamers)
                        member.remoteGamers.Remove(gamer);
            if (isHost)
                members.Clear();
            else
                members.Remove(this);
        }
    }
}
