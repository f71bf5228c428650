/*
 * Tests PingMarkersModSystem through the stub game. Each test builds a fresh server and three
 * clients in a new temporary data folder, optionally writing server or client config JSON first.
 * Most tests then either press V on a client, which runs the client's ray trace, the server's
 * relay and the delivery back to group members, or hand pings straight to Bob and render one
 * frame. Afterwards they inspect what the stubs recorded: received packets, meshes with their
 * model matrices, label textures, sounds, chat lines and log lines. Others check the channel,
 * hotkey and renderer registration, shader loading and Remap.
 */
using System;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Weldaria.PingMarkers;
using Xunit;

// Through the stand-in game: a server with the mod loaded, a block 9.5 m ahead of the players, Alice and Bob in group
// "scouts", Carol in none.
public class PingMarkersTests
{
    /// <summary>
    /// A new temporary folder per call keeps configs from leaking between tests. ModConfig is
    /// created first so the given JSON exists before the ServerAPI constructor and each Join start
    /// the mod. Only X and Z are set, so every player stands at (0.5, 0, 0.5) with the camera at y
    /// 1.7.
    /// </summary>
    static ServerAPI Start(string? serverConfig = null, string? clientConfig = null)
    {
        var dataPath = Directory.CreateTempSubdirectory("pingmarkers-test-").FullName;
        Directory.CreateDirectory(Path.Combine(dataPath, "ModConfig"));
        if (serverConfig != null)
            File.WriteAllText(ConfigPath(dataPath, "Server"), serverConfig);
        if (clientConfig != null)
            File.WriteAllText(ConfigPath(dataPath, "Client"), clientConfig);
        var server = new ServerAPI(dataPath, typeof(PingMarkersModSystem));
        server.Blocks.Add(new BlockPos(0, 1, 10));
        server.Join("alice-uid", "Alice", "scouts");
        server.Join("bob-uid", "Bob", "scouts");
        server.Join("carol-uid", "Carol");
        server.Players.ForEach(player => (player.Entity.Pos.X, player.Entity.Pos.Z) = (0.5, 0.5));
        return server;
    }

    static string ConfigPath(string dataPath, string side) => Path.Combine(dataPath, "ModConfig", $"PingMarkersConfig-{side}.json");

    static PingMarkersModSystem Mod(CoreAPI api) => (PingMarkersModSystem)api.Mods.Single();

    /// <summary>
    /// The stub adds every packet that arrives at a side's channel to Received. On a client this
    /// lists the pings delivered to it; on the server it lists those sent up by clients.
    /// </summary>
    static PingData[] Pings(CoreAPI api) => api.Network.GetChannel("pingmarker").Received.Cast<PingData>().ToArray();

    // As the server's relay does: hands Bob a ping.
    static ClientAPI SendToBob(ServerAPI server, params (string PlayerUid, double X, double Y, double Z)[] pings)
    {
        // Each ping goes from the server's channel to Bob alone (Players[1]), skipping the ray
        // trace and the server's handler. The one 20 ms frame afterwards fills Bob's Meshes and
        // Textures, which RenderFrame clears first.
        foreach (var ping in pings)
        {
            server.Network.GetChannel("pingmarker").SendPacket(new PingData { PlayerUID = ping.PlayerUid, Position = new Vec3d(ping.X, ping.Y, ping.Z) }, server.Players[1]);
        }
        server.Players[1].Client.RenderFrame(0.02f);
        return server.Players[1].Client;
    }

    [Fact]
    public void Start_registers_the_channel_the_hotkey_and_the_renderer()
    {
        var server = Start();
        var bob = server.Players[1].Client;
        // Both sides must register PingData, since the stub's Copy throws for a type not
        // registered on the sending channel.
        Assert.Equal(new[] { typeof(PingData) }, server.Network.GetChannel("pingmarker").MessageTypes);
        Assert.Equal(new[] { typeof(PingData) }, bob.Network.GetChannel("pingmarker").MessageTypes);
        Assert.Equal(GlKeys.V, bob.Input.HotKeys["ping"].Key);
        Assert.Equal(new[] { EnumRenderStage.Opaque, EnumRenderStage.Ortho }, bob.Event.Renderers.Select(renderer => renderer.Stage));
    }

    [Fact]
    public void Configs_are_created_with_defaults_or_read_back_and_invalid_ones_leave_the_defaults()
    {
        var server = Start();
        // With no config files present, the defaults are written out: global pings off on the
        // server and a 100 m ping reach on the client.
        Assert.Contains("\"EnableGlobalPings\": false", File.ReadAllText(ConfigPath(server.DataPath, "Server")));
        Assert.Contains("\"MaxPingDistanceMeters\": 100", File.ReadAllText(ConfigPath(server.DataPath, "Client")));

        var changed = Start("{ \"EnableGlobalPings\": true }", "{ \"MaxRenderDistanceMeters\": 50 }");
        Assert.True(Mod(changed).ServerConfig.EnableGlobalPings);
        Assert.Equal(50, Mod(changed.Players[1].Client).ClientConfig.MaxRenderDistanceMeters);

        // Unparsable JSON on either side keeps the defaults, such as the 100 m reach, and logs an
        // error on that side.
        var invalid = Start("not json", "{ \"MaxPingDistanceMeters\": ");
        Assert.Equal(100, Mod(invalid.Players[1].Client).ClientConfig.MaxPingDistanceMeters);
        Assert.Contains(invalid.Logger.Lines, line => line.Contains("Error: Could not load"));
        Assert.Contains(invalid.Players[1].Client.Logger.Lines, line => line.Contains("Error: Could not load"));
    }

    [Fact]
    public void Block_ping_sends_the_hit_point_to_the_senders_group_only()
    {
        var server = Start();
        var alice = server.Players[0].Client;
        Assert.True(alice.Input.Press(GlKeys.V));
        Assert.Equal(new[] { "game:sounds/player/projectilehit" }, alice.World.Sounds);
        // Alice's camera at (0.5, 1.7, 0.5) looks along +Z and first meets the block's face at z
        // 10, inside its y range of 1 to 2, so the hit point is (0.5, 1.7, 10), 9.5 m ahead.
        Assert.All(new[] { alice, server.Players[1].Client }, client => Assert.InRange(Pings(client).Single().Position.DistanceTo(new Vec3d(0.5, 1.7, 10)), 0, 1e-6));
        Assert.Equal("alice-uid", Pings(alice).Single().PlayerUID);
        // Carol shares no group with Alice and gets nothing, while Alice, as a scouts member,
        // receives her own ping back.
        Assert.Empty(Pings(server.Players[2].Client));
    }

    [Fact]
    public void Entity_ping_aims_at_80_percent_of_its_height()
    {
        var server = Start();
        // The entity stands between Alice and the block, and its box starts at z 4.5, so it is hit
        // first. Its position (0.5, 0, 5) plus 80 % of its 2 m height gives the expected (0.5,
        // 1.6, 5).
        server.Entities.Add(new Entity { Pos = new EntityPos { X = 0.5, Z = 5 }, CollisionBox = new Cuboidf(-0.5f, 0, -0.5f, 0.5f, 2, 0.5f) });
        server.Players[0].Client.Input.Press(GlKeys.V);
        Assert.InRange(Pings(server).Single().Position.DistanceTo(new Vec3d(0.5, 1.6, 5)), 0, 1e-6);
    }

    [Fact]
    public void Nothing_within_MaxPingDistanceMeters_sends_and_plays_nothing()
    {
        // A 5 m reach stops short of the block 9.5 m away, so Press returns false.
        var server = Start(clientConfig: "{ \"MaxPingDistanceMeters\": 5 }");
        Assert.False(server.Players[0].Client.Input.Press(GlKeys.V));
        Assert.Empty(server.Players[0].Client.World.Sounds);
        Assert.Empty(Pings(server));
    }

    [Fact]
    public void Server_overwrites_the_PlayerUID_that_the_client_set()
    {
        var server = Start();
        // Alice's client claims to be Bob; the stub passes Alice as fromPlayer to the server's
        // handler.
        server.Players[0].Client.Network.GetChannel("pingmarker").SendPacket(new PingData { PlayerUID = "bob-uid", Position = new Vec3d(1, 2, 3) });
        Assert.Equal("alice-uid", Pings(server.Players[1].Client).Single().PlayerUID);
    }

    [Theory]
    [InlineData("false", "You need to be in a group to send pings.", 0)]
    [InlineData("true", null, 1)]
    public void Sender_in_no_group_is_refused_unless_global_pings_are_enabled(string global, string? chatLine, int received)
    {
        // Carol is in no group. With global pings enabled, her one ping reaches all three players,
        // Carol included.
        var server = Start($"{{ \"EnableGlobalPings\": {global} }}");
        var carol = server.Players[2].Client;
        carol.Input.Press(GlKeys.V);
        Assert.Equal(chatLine, carol.ChatLines.SingleOrDefault());
        Assert.All(server.Players, player => Assert.Equal(received, Pings(player.Client).Length));
    }

    [Fact]
    public void Marker_is_drawn_at_the_ping_less_the_camera_scaled_by_distance()
    {
        var server = Start();
        server.Players[0].Client.Input.Press(GlKeys.V);
        // Bob's camera is at (0.5, 1.7, 0.5). Alice's ping at (0.5, 1.7, 10) is 9.5 m straight
        // ahead, and Carol's at (0.5, 0, 300.5) is 300 m ahead and 1.7 m lower. That gives
        // translations of (0, 0, 9.5) and (0, -1.7, 300).
        var bob = SendToBob(server, ("carol-uid", 0.5, 0, 300.5));
        var (_, shader, near, depthTest) = bob.Render.Meshes[0];
        Assert.Same(bob.Shader.Programs["ping"], shader);
        Assert.False(depthTest);
        Assert.Equal(new[] { 0f, 0f, 9.5f }, near[12..15]);
        // ModelMatrix[0] holds the x scale, which grows with distance: about 1.5 at 9.5 m and
        // about 10 at 300 m.
        Assert.InRange(near[0], 1.3f, 1.6f);
        Assert.Equal(new[] { 0f, -1.7f, 300f }, bob.Render.Meshes[1].ModelMatrix[12..15]);
        Assert.InRange(bob.Render.Meshes[1].ModelMatrix[0], 9.8f, 10.2f);
    }

    [Fact]
    public void Pings_beyond_MaxRenderDistanceMeters_are_not_drawn_and_all_expire_after_10_s()
    {
        // Bob stands 10 m from the first ping and 100 m from the second, so with a 50 m limit only
        // one mesh and one label are drawn.
        var bob = SendToBob(Start(clientConfig: "{ \"MaxRenderDistanceMeters\": 50 }"), ("alice-uid", 0.5, 0, 10.5), ("carol-uid", 0.5, 0, 100.5));
        Assert.Single(bob.Render.Meshes);
        Assert.Single(bob.Render.Textures);
        // An 11 s frame adds 11000 ms to ElapsedMilliseconds, past the 10 s lifetime of both
        // pings.
        bob.RenderFrame(11);
        Assert.Empty(bob.Render.Meshes);
        Assert.Empty(bob.Render.Textures);
        // Moving Bob to 0.5 m from the far ping shows that it has expired rather than merely being
        // out of range.
        bob.World.Player.Entity.Pos.Z = 100;
        bob.RenderFrame(0.02f);
        Assert.Empty(bob.Render.Meshes);
    }

    [Fact]
    public void Second_ping_of_a_player_replaces_the_first()
    {
        var bob = SendToBob(Start(), ("alice-uid", 0.5, 1.7, 10.5), ("alice-uid", 0.5, 1.7, 20.5));
        // The ping's z of 20.5 minus the camera's z of 0.5 gives 20.
        Assert.Equal(20f, bob.Render.Meshes.Single().ModelMatrix[14]);
    }

    [Theory]
    [InlineData("{}", "alice-uid", "Alice (12 m)")]
    [InlineData("{ \"ShowPlayerName\": false, \"DistanceTextDigits\": 5 }", "alice-uid", "12.346 m")]
    [InlineData("{ \"ShowDistance\": false }", "alice-uid", "Alice")]
    [InlineData("{ \"DistanceTextDigits\": 1 }", "ghost-uid", " (12.3 m)")]
    public void Label_follows_the_client_config(string clientConfig, string playerUid, string text)
    {
        // The expected labels round 12.3456 m, the distance from Bob's position (0.5, 0, 0.5). His
        // camera, 1.7 m higher, would give about 12.46 m instead. An unknown UID gives an empty
        // name, hence the leading space in the last case.
        var bob = SendToBob(Start(clientConfig: clientConfig), (playerUid, 0.5, 0, 12.8456));
        Assert.Equal(text, bob.Render.Textures.Single().Texture.Text);
    }

    [Fact]
    public void Label_sits_above_the_point_smaller_with_depth_and_none_behind_the_camera()
    {
        // The first ping lies 2 m ahead on Bob's line of sight. The second, at z -5, is behind the
        // camera and gets no label.
        var bob = SendToBob(Start(), ("alice-uid", 0.5, 1.5, 2.5), ("carol-uid", 0.5, 1.5, -5));
        var (texture, x, y, width, height) = bob.Render.Textures.Single();
        Assert.Equal((0.5f * texture.Width, 0.5f * texture.Height), (width, height));
        // The label is centred horizontally on the 1280 px wide frame, since the ping lies
        // straight ahead at x 0.5.
        Assert.Equal((640 - width / 2, 360 - height), (x, y));
    }

    [Fact]
    public void Disposed_ping_shader_is_loaded_anew_and_Dispose_frees_meshes_and_texture()
    {
        var server = Start();
        var bob = server.Players[1].Client;
        var disposed = bob.Shader.Programs["ping"];
        // After the registered program is disposed, the assertions below expect the next frame to
        // register a new program and draw with it.
        disposed.Dispose();
        SendToBob(server, ("alice-uid", 0.5, 1.7, 10.5));
        Assert.NotSame(disposed, bob.Shader.Programs["ping"]);
        Assert.Same(bob.Shader.Programs["ping"], bob.Render.Meshes.Single().Shader);

        // The stub's server disposes each client, which disposes that client's mods, so Bob's
        // meshes and textures can be checked afterwards.
        server.Dispose();
        Assert.Equal(2, bob.Render.Uploaded.Count);
        Assert.All(bob.Render.Uploaded, mesh => Assert.True(mesh.Disposed));
        Assert.All(bob.Gui.TextTexture.Textures, texture => Assert.True(texture.Disposed));
    }

    [Fact]
    public void ShaderLoader_registers_the_program_and_returns_false_when_it_does_not_compile_and_Remap_is_linear()
    {
        var bob = Start().Players[1].Client;
        IShaderProgram shader = null!;
        Assert.True(ShaderLoader.Load(bob, "ping", ref shader));
        Assert.Same(shader, bob.Shader.Programs["ping"]);

        var shaders = Path.Combine(AppContext.BaseDirectory, "assets", "weldaria.pingmarkers", "shaders");
        // The blank program's vertex source is empty, which the stub's Compile rejects, yet the
        // program is still registered. These files stay in the test output's asset folder, and the
        // copy overwrites one left by an earlier run.
        File.WriteAllText(Path.Combine(shaders, "blank.vert"), "");
        File.Copy(Path.Combine(shaders, "ping.frag"), Path.Combine(shaders, "blank.frag"), true);
        Assert.False(ShaderLoader.Load(bob, "blank", ref shader));
        Assert.Same(shader, bob.Shader.Programs["blank"]);

        // 52.5 is (52.5 - 5) / 95 = 0.5 of the way from 5 to 100, giving 1 + 0.5 * 9 = 5.5. 195 is
        // twice the range in, giving 1 + 2 * 9 = 19, so the result is not clamped to 10.
        Assert.Equal(5.5f, 52.5f.Remap(5, 100, 1, 10));
        Assert.Equal(19f, 195f.Remap(5, 100, 1, 10));
    }
}
