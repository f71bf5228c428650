// The host's part: a stand-in server and three clients load the mod; Alice and Carol press V; Bob's client renders frames.
using System;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Weldaria.PingMarkers;

var dataPath = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("pingmarkers-").FullName;
Console.WriteLine($"Data folder: {dataPath}");
var server = new ServerAPI(dataPath, typeof(PingMarkersModSystem));
server.Blocks.Add(new BlockPos(0, 1, 10));
var alice = server.Join("alice-uid", "Alice", "scouts");
var bob = server.Join("bob-uid", "Bob", "scouts");
var carol = server.Join("carol-uid", "Carol");
// All look along +Z; Alice and Carol at the block 9.5 m ahead, Bob 3 m beside them.
server.Players.ForEach(player => (player.Entity.Pos.X, player.Entity.Pos.Z) = (player == bob.World.Player ? 3.5 : 0.5, 0.5));

Console.WriteLine($"Alice presses V: {alice.Input.Press(GlKeys.V)}");
foreach (var client in new[] { alice, bob, carol })
{
    foreach (PingData ping in client.Network.GetChannel("pingmarker").Received)
    {
        Console.WriteLine($"{client.World.Player.PlayerName} receives a ping of {ping.PlayerUID} at ({ping.Position.X}, {ping.Position.Y}, {ping.Position.Z})");
    }
}
Console.WriteLine($"Carol presses V: {carol.Input.Press(GlKeys.V)}");

foreach (var seconds in new[] { 0.02f, 11f })
{
    bob.RenderFrame(seconds);
    Console.WriteLine($"Bob's frame after {seconds} s:");
    foreach (var (_, _, model, _) in bob.Render.Meshes)
    {
        Console.WriteLine($"  marker at ({model[12]:0.##}, {model[13]:0.##}, {model[14]:0.##}) from the camera, scale {model[0]:0.##}");
    }
    foreach (var (texture, x, y, width, height) in bob.Render.Textures)
    {
        Console.WriteLine($"  label \"{texture.Text}\" at ({x:0}, {y:0}), {width:0} x {height:0} px");
    }
}
server.Dispose();
