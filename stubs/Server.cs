// Stand-in of the game's server: players with their groups, chat lines to their clients, and the host's blocks and entities.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        GroupManager Groups { get; }

        void SendMessage(IPlayer player, int groupId, string message, EnumChatType chatType);
    }

    public class ServerAPI : CoreAPI, ICoreServerAPI
    {
        readonly Type[] modTypes;
        public List<Player> Players = new();
        public List<BlockPos> Blocks = new();
        public List<Entity> Entities = new();

        public GroupManager Groups { get; }

        public ServerAPI(string dataPath, params Type[] modTypes) : base("server", dataPath, null)
        {
            this.modTypes = modTypes;
            Groups = new GroupManager(Players);
            LoadMods(modTypes);
        }

        protected override void StartSide(ModSystem mod) => mod.StartServerSide(this);

        public ClientAPI Join(string playerUid, string playerName, params string[] groupNames)
        {
            var player = new Player(playerUid, playerName, groupNames.Select(name => new PlayerGroupMembership { GroupName = name }).ToArray());
            Players.Add(player);
            player.Client = new ClientAPI(this, player, modTypes);
            return player.Client;
        }

        /// <summary>
        /// Ignores groupId and chatType and only appends the message to that player's client chat
        /// lines.
        /// </summary>
        public void SendMessage(IPlayer player, int groupId, string message, EnumChatType chatType)
        {
            ((Player)player).Client.ChatLines.Add(message);
            Console.WriteLine($"[{player.PlayerName}] chat: {message}");
        }

        public override void Dispose()
        {
            Players.ForEach(player => player.Client.Dispose());
            base.Dispose();
        }
    }

    public interface IServerPlayer : IPlayer
    {
    }

    public class Player(string playerUid, string playerName, PlayerGroupMembership[] groups) : IServerPlayer
    {
        public ClientAPI Client = null!;

        public string PlayerUID => playerUid;

        public string PlayerName => playerName;

        public PlayerGroupMembership[] Groups => groups;

        public EntityPlayer Entity { get; } = new EntityPlayer();
    }

    public class GroupManager(List<Player> players)
    {
        /// <summary>
        /// Builds a new group from the players' membership names on every call, so an unknown name
        /// gives an empty group here, not null as in the game.
        /// </summary>
        public PlayerGroup GetPlayerGroupByName(string name) => new PlayerGroup { OnlinePlayers = players.Where(player => player.Groups.Any(group => group.GroupName == name)).ToList<IPlayer>() };
    }

    public class PlayerGroup
    {
        public List<IPlayer> OnlinePlayers = new();
    }

    public delegate void NetworkClientMessageHandler<T>(IPlayer fromPlayer, T packet);

    public interface IServerNetworkChannel
    {
        void SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);

        void SendPacket<T>(T message, params IServerPlayer[] players);

        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }
}
