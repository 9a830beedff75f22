// Stand-in for the R2API library (R2API, R2API.Networking, R2API.Utils): plug-in GUIDs, the
// compatibility attribute, and network messages that are really serialized and handed to each
// receiving side in this process.
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace R2API
{
    public static class R2API { public const string PluginGUID = "com.bepis.r2api"; }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject { void Serialize(NetworkWriter writer); void Deserialize(NetworkReader reader); }
    public interface INetMessage : ISerializableObject { void OnReceived(); }

    public static class NetMessageExtensions
    {
        /// <summary>Writes the message, then each receiving side reads a fresh instance and handles it.</summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            var type = message.GetType();
            if (!NetworkingAPI.registered.Contains(type)) throw new InvalidOperationException(type.Name + " is not registered.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var bytes = writer.ToArray();
            NetworkingAPI.Sent.Add(bytes);
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(bytes));
            received.OnReceived();
        }
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        public const string PluginGUID = "com.bepis.r2api.networking";
        internal static readonly HashSet<Type> registered = new HashSet<Type>();
        /// <summary>Every message payload sent, in order.</summary>
        public static readonly List<byte[]> Sent = new List<byte[]>();
        public static bool RegisterMessageType<T>() where T : Interfaces.INetMessage, new() => registered.Add(typeof(T));
    }
}
