// Stand-in for Unity's networking layer (UnityEngine.Networking): one process plays host and
// clients, so "sending" is serializing to bytes and handing them on in the same process.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>
    /// This is settable here. In Unity's NetworkServer, active is read-only and turns true only
    /// when a server starts.
    /// </summary>
    public static class NetworkServer { public static bool active { get; set; } }
    public static class NetworkClient { public static bool active { get; set; } }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public void Write(NetworkInstanceId id) => w.Write(id.Value);
        public void Write(string s) { w.Write(s != null); if (s != null) w.Write(s); }
        public void Write(bool b) => w.Write(b);
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] data) { r = new BinaryReader(new MemoryStream(data)); }
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
        public string ReadString() => r.ReadBoolean() ? r.ReadString() : null;
        public bool ReadBoolean() => r.ReadBoolean();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        static uint next = 1;
        /// <summary>
        /// Each instance takes the next number from 1 when it is constructed. In Unity, netId comes
        /// from the NetworkIdentity and stays 0 until the object is spawned.
        /// </summary>
        public NetworkInstanceId netId { get; } = new NetworkInstanceId(next++);
    }
}
