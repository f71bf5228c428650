/*
 * Carries ping markers between client and server over one network channel that transports
 * PingData. On the client, the V hotkey raycasts from the player's eyes, sends the hit point to
 * the server and plays a sound. The server stamps the sender's UID and relays the packet to the
 * online members of the sender's groups, or broadcasts it when the sender has no group and global
 * pings are enabled. Received pings are timestamped locally, named and handed to PingsRenderer,
 * which copies the client config when it is built, so the config must be loaded first.
 */
using System;
using System.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Weldaria.PingMarkers
{
    public class PingMarkersModSystem : ModSystem
    {
        const string ChannelName = "pingmarker";
        
        ICoreClientAPI capi = null!;
        ICoreServerAPI sapi = null!;
        
        IClientNetworkChannel clientChannel = null!;
        IServerNetworkChannel serverChannel = null!;

        PingsRenderer pingsRenderer = null!;

        public PingMarkersConfigServer ServerConfig = null!;
        public PingMarkersConfigClient ClientConfig = null!;

        public override void Start(ICoreAPI api)
        {
            Print(api, "Ping Markers Mod starting");

            // Both sides register the same channel and message type here, so each side's later
            // GetChannel call finds it.
            api.Network
                .RegisterChannel(ChannelName)
                .RegisterMessageType(typeof(PingData));
        }

        public override void Dispose() 
        {
            // The renderer is null on a dedicated server, where StartClientSide never runs.
            pingsRenderer?.Dispose();
        }

        public void Print(ICoreAPI api, string message)
        {
            api.Logger.Debug($"[Ping Markers] {message}");
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;

            // The config is loaded before the handler is registered, so Server_OnPingReceived can
            // read ServerConfig.
            TryToLoadServerConfig(api);

            serverChannel = api.Network.GetChannel(ChannelName);
            serverChannel.SetMessageHandler<PingData>(Server_OnPingReceived);
        }

        private void TryToLoadServerConfig(ICoreAPI api)
        {
            try
            {
                ServerConfig = api.LoadModConfig<PingMarkersConfigServer>("PingMarkersConfig-Server.json");
                if (ServerConfig == null)
                {
                    ServerConfig = new PingMarkersConfigServer();
                }
                // Storing right after loading writes a default file when none existed and fills in
                // fields missing from an existing file.
                api.StoreModConfig(ServerConfig, "PingMarkersConfig-Server.json");
                Print(api, "Loaded config: PingMarkersConfig-Server.json");
            }
            catch (Exception e)
            {
                Mod.Logger.Error("Could not load $PingMarkersConfig-Server.json config! Loading default settings instead.");
                Mod.Logger.Error(e);

                ServerConfig = new PingMarkersConfigServer();
            }
        }

        /// <summary>
        /// The sender's UID is overwritten with the UID the server knows, so the client cannot set
        /// the name shown on the ping.
        /// </summary>
        private void Server_OnPingReceived(IPlayer fromPlayer, PingData pingData)
        {
            pingData.PlayerUID = fromPlayer.PlayerUID;

            // A player in no group can only broadcast to everyone, and only when EnableGlobalPings
            // is on; otherwise the sender gets a chat notice and nothing is sent.
            if (fromPlayer.Groups?.Length == 0)
            {
                if (ServerConfig.EnableGlobalPings)
                {
                    // Send to everyone when enabled
                    serverChannel.BroadcastPacket(pingData);
                }
                else
                {
                    sapi.SendMessage(fromPlayer, GlobalConstants.GeneralChatGroup, "You need to be in a group to send pings.", EnumChatType.Notification);
                }
            }
            else
            {
                // The packet goes to each online member of each of the sender's groups, looked up
                // by group name. The sender is one of those members, so its own client receives
                // and renders its ping.
                fromPlayer.Groups.Foreach(group =>
                {
                    foreach (var groupPlayer in sapi.Groups.GetPlayerGroupByName(group.GroupName).OnlinePlayers)
                    {
                        serverChannel.SendPacket(pingData, (IServerPlayer)groupPlayer);
                    }
                });
            }
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;

            TryToLoadClientConfig(api);

            clientChannel = api.Network.GetChannel(ChannelName);
            clientChannel.SetMessageHandler<PingData>(Client_OnPingReceived);

            // The hotkey defaults to V and can be rebound under the "ping" code.
            api.Input.RegisterHotKey("ping", "Place location ping", GlKeys.V);
            api.Input.SetHotKeyHandler("ping", OnPingHotkey);

            // The renderer is created last because its constructor reads ClientConfig.
            pingsRenderer = new PingsRenderer(api, this);
        }

        private void TryToLoadClientConfig(ICoreAPI api)
        {
            try
            {
                ClientConfig = api.LoadModConfig<PingMarkersConfigClient>("PingMarkersConfig-Client.json");
                if (ClientConfig == null)
                {
                    ClientConfig = new PingMarkersConfigClient();
                }
                api.StoreModConfig(ClientConfig, "PingMarkersConfig-Client.json");
                Print(api, "Loaded config: PingMarkersConfig-Client.json");
            }
            catch (Exception e)
            {
                Mod.Logger.Error("Could not load $PingMarkersConfig-Client.json config! Loading default settings instead.");
                Mod.Logger.Error(e);

                ClientConfig = new PingMarkersConfigClient();
            }
        }

        private void Client_OnPingReceived(PingData pingData)
        {
            var ping = new Ping(pingData);
            // Expiry is measured from local receipt time, not from when the ping was sent.
            ping.CreationTime = capi.World.ElapsedMilliseconds;
            // The name is null when the UID does not match a player known to this client.
            ping.PlayerName = capi.World.PlayerByUid(pingData.PlayerUID)?.PlayerName;

            pingsRenderer.AddPing(ping);
        }

        private bool OnPingHotkey(KeyCombination keyComb)
        {
            // If nothing is hit within MaxPingDistanceMeters (100 m by default), the handler
            // returns false and sends nothing.
            var pos = RayCast(ClientConfig.MaxPingDistanceMeters);
            if (pos == null)
                return false;

            var pingData = new PingData()
            {
                Position = pos,
            };

            // Only Position is filled in here; the server supplies PlayerUID before relaying.
            clientChannel.SendPacket(pingData);

            capi.World.PlaySoundAt(new AssetLocation("game:sounds/player/projectilehit"), capi.World.Player.Entity, null, randomizePitch: true, 8);
            return true;
        }

        /// <summary>
        /// Returns the world point hit along the view direction, or null if neither a block nor an
        /// entity is hit within the given distance.
        /// </summary>
        private Vec3d RayCast(float distance)
        {
            var fromPos = capi.World.Player.Entity.Pos.XYZ;
            var viewVec = capi.World.Player.Entity.Pos.GetViewVector().Normalize();
            var viewVecd = new Vec3d(viewVec.X, viewVec.Y, viewVec.Z);

            BlockSelection? selectedBlock = null;
            EntitySelection? selectedEntity = null;

            // Approximately the eye position of the player
            var eyeOffset = new Vec3d(0, 1.7, 0);
            var rayStart = fromPos + eyeOffset;
            // The end point is distance metres along the normalized view vector; with the default
            // of 100, the ray is 100 m long.
            var rayEnd = rayStart + viewVecd.Mul(distance);
            capi.World.RayTraceForSelection(rayStart, rayEnd, ref selectedBlock, ref selectedEntity);

            Vec3d? rayPos = null;
            // An entity hit wins over a block hit, and its marker is placed at 80 percent of the
            // collision box height; a box 2.0 tall gives a point 1.6 above the entity's position.
            if (selectedEntity != null)
            {
                rayPos = selectedEntity.Position;
                rayPos.Y += 0.8 * selectedEntity.Entity.CollisionBox.YSize;
            }
            else if (selectedBlock != null)
            {
                // Adding the block's integer position to the hit offset inside the block gives the
                // exact surface point that was struck.
                rayPos = selectedBlock.Position.ToVec3d() + selectedBlock.HitPosition;
            }

            return rayPos;
        }
    }
}
