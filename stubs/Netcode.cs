// Stand-in for Unity Netcode's named messages: nothing goes over a network. Sent messages are printed,
// and the host hands in received ones.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    /// <summary>A class, so its bytes outlive the using block that writes them.</summary>
    public class FastBufferWriter : IDisposable
    {
        internal readonly List<byte> bytes = new List<byte>();
        public FastBufferWriter(int size, Allocator allocator) { }
        public void WriteByteSafe(byte value) { bytes.Add(value); }
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        readonly byte[] bytes;
        int pos;
        public FastBufferReader(byte[] bytes) { this.bytes = bytes; }

        public void ReadByteSafe(out byte value)
        {
            if (pos >= bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            value = bytes[pos++];
        }
    }

    public class CustomMessagingManager
    {
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            Console.WriteLine("[net] to " + clientId + ": " + string.Join(" ", messageStream.bytes.Select(b => b.ToString("x2"))));
        }

        /// <summary>A message from a client arrives; the host names no handler, so each registered one gets it.</summary>
        public void Receive(ulong senderClientId, byte[] payload)
        {
            foreach (HandleNamedMessageDelegate h in handlers.Values.ToArray()) h(senderClientId, new FastBufferReader(payload));
        }
    }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton;

        public bool IsListening, IsServer;
        public ulong LocalClientId;
        public List<ulong> ConnectedClientsIds = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager = new CustomMessagingManager();
    }
}
