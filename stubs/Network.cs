// Stand-in of the game's network: channels between the server and its clients, each packet sent through protobuf-net.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public class NetworkAPI(ServerAPI server, ClientAPI? client)
    {
        readonly Dictionary<string, NetworkChannel> channels = new();

        public NetworkChannel RegisterChannel(string channelName) => channels[channelName] = new NetworkChannel(channelName, server, client);

        public NetworkChannel GetChannel(string channelName) => channels[channelName];
    }

    public class NetworkChannel(string name, ServerAPI server, ClientAPI? client) : IClientNetworkChannel, IServerNetworkChannel
    {
        readonly Dictionary<Type, Delegate> handlers = new();
        public List<Type> MessageTypes = new();
        public List<object> Received = new();

        public NetworkChannel RegisterMessageType(Type type)
        {
            MessageTypes.Add(type);
            return this;
        }

        public void SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) => handlers[typeof(T)] = handler;

        public void SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) => handlers[typeof(T)] = handler;

        /// <summary>
        /// Delivery here is immediate and in-process: the packet is round-tripped through protobuf
        /// and the receiving handler runs before SendPacket returns, while the game sends it over
        /// the connection.
        /// </summary>
        public void SendPacket<T>(T message) => server.Network.GetChannel(name).Receive(Copy(message), client!.World.Player);

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            foreach (var player in players.Cast<Player>())
            {
                player.Client.Network.GetChannel(name).Receive(Copy(message), null);
            }
        }

        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers) => SendPacket(message, server.Players.Except(exceptPlayers.Cast<Player>()).ToArray());

        T Copy<T>(T message)
        {
            if (!MessageTypes.Contains(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered on channel {name}");
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            stream.Position = 0;
            return Serializer.Deserialize<T>(stream);
        }

        void Receive<T>(T message, IPlayer? fromPlayer)
        {
            Received.Add(message!);
            if (handlers[typeof(T)] is NetworkClientMessageHandler<T> serverHandler)
                serverHandler(fromPlayer!, message);
            else
                ((NetworkServerMessageHandler<T>)handlers[typeof(T)])(message);
        }
    }
}
