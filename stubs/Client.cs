// Stand-in of the game's client: only what the mod calls; a ray trace against the host's blocks and entities, and render calls kept per frame, not drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        World World { get; }

        Input Input { get; }

        Render Render { get; }

        Events Event { get; }

        Gui Gui { get; }

        Assets Assets { get; }

        ShaderManager Shader { get; }
    }

    public class ClientAPI : CoreAPI, ICoreClientAPI
    {
        public List<string> ChatLines = new();

        public World World { get; }

        public Input Input { get; } = new Input();

        public Render Render { get; }

        public Events Event { get; } = new Events();

        public Gui Gui { get; } = new Gui();

        public Assets Assets { get; }

        public ShaderManager Shader { get; }

        public ClientAPI(ServerAPI server, Player player, Type[] modTypes) : base("client " + player.PlayerName, server.DataPath, server)
        {
            World = new World(server, player);
            Render = new Render(this);
            Shader = new ShaderManager(Render);
            Assets = new Assets(Mods);
            LoadMods(modTypes);
        }

        protected override void StartSide(ModSystem mod) => mod.StartClientSide(this);

        public void RenderFrame(float deltaTime)
        {
            World.ElapsedMilliseconds += (long)(deltaTime * 1000);
            Render.Meshes.Clear();
            Render.Textures.Clear();
            foreach (var stage in new[] { EnumRenderStage.Opaque, EnumRenderStage.Ortho })
            {
                foreach (var renderer in Event.Renderers.Where(r => r.Stage == stage).Select(r => r.Renderer).OrderBy(r => r.RenderOrder).ToList())
                {
                    renderer.OnRenderFrame(deltaTime, stage);
                }
            }
        }
    }

    public class World(ServerAPI server, Player player)
    {
        public long ElapsedMilliseconds;
        public List<string> Sounds = new();

        public Player Player => player;

        public IPlayer? PlayerByUid(string uid) => server.Players.Find(player => player.PlayerUID == uid);

        /// <summary>
        /// Plays nothing: this stub only records and prints the location and ignores the entity,
        /// pitch and caller arguments, while the game plays the sound.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer? dualCallByPlayer, bool randomizePitch, float range)
        {
            Sounds.Add(location.ToString());
            Console.WriteLine($"[{Player.PlayerName}] sound {location} in range {range}");
        }

        /// <summary>
        /// Traces only against the host's unit cubes in Blocks and the collision boxes in Entities,
        /// keeping the nearest hit along the segment, while the game traces against the loaded
        /// world's block shapes.
        /// </summary>
        public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection? blockSelection, ref EntitySelection? entitySelection)
        {
            var nearest = 2.0;
            foreach (var pos in server.Blocks)
            {
                var hit = Hit(fromPos, toPos, pos.ToVec3d(), pos.ToVec3d() + new Vec3d(1, 1, 1));
                if (hit < nearest)
                    (nearest, blockSelection) = (hit, new BlockSelection { Position = pos, HitPosition = fromPos + (toPos - fromPos).Mul(hit) - pos.ToVec3d() });
            }
            foreach (var entity in server.Entities)
            {
                var box = entity.CollisionBox;
                var hit = Hit(fromPos, toPos, entity.Pos.XYZ + new Vec3d(box.X1, box.Y1, box.Z1), entity.Pos.XYZ + new Vec3d(box.X2, box.Y2, box.Z2));
                if (hit < nearest)
                    (nearest, blockSelection, entitySelection) = (hit, null, new EntitySelection { Entity = entity, Position = entity.Pos.XYZ });
            }
        }

        // The fraction of the way from 'from' to 'to' where the segment enters the box, 2 when it misses.
        static double Hit(Vec3d from, Vec3d to, Vec3d min, Vec3d max)
        {
            double enter = 0, exit = 1;
            foreach (var (start, end, low, high) in new[] { (from.X, to.X, min.X, max.X), (from.Y, to.Y, min.Y, max.Y), (from.Z, to.Z, min.Z, max.Z) })
            {
                var t1 = (low - start) / (end - start);
                var t2 = (high - start) / (end - start);
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter <= exit ? enter : 2;
        }
    }

    public class BlockSelection
    {
        public BlockPos Position = null!;
        public Vec3d HitPosition = null!;
    }

    public class EntitySelection
    {
        public Entity Entity = null!;
        public Vec3d Position = null!;
    }

    public enum GlKeys
    {
        V
    }

    public class KeyCombination
    {
    }

    public class Input
    {
        public Dictionary<string, (GlKeys Key, ActionConsumable<KeyCombination>? Handler)> HotKeys = new();

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key) => HotKeys[hotkeyCode] = (key, null);

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => HotKeys[hotkeyCode] = (HotKeys[hotkeyCode].Key, handler);

        public bool Press(GlKeys key) => HotKeys.Values.FirstOrDefault(hotKey => hotKey.Key == key).Handler?.Invoke(new KeyCombination()) ?? false;
    }

    public enum EnumRenderStage
    {
        Opaque,
        Ortho
    }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }

        int RenderRange { get; }

        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public class Events
    {
        public List<(IRenderer Renderer, EnumRenderStage Stage)> Renderers = new();

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Add((renderer, renderStage));
    }

    public class MeshData(params float[] xyz)
    {
        public float[] Xyz = xyz;
        public float[]? Uv;
        public byte[]? Rgba;

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
        {
            var scales = new[] { scaleX, scaleY, scaleZ };
            var origins = new[] { origin.X, origin.Y, origin.Z };
            for (var i = 0; i < Xyz.Length; i++)
            {
                Xyz[i] = origins[i % 3] + (Xyz[i] - origins[i % 3]) * scales[i % 3];
            }
            return this;
        }
    }

    public static class CubeMeshUtil
    {
        public static MeshData GetCube() => new MeshData(Enumerable.Range(0, 8).SelectMany(corner => new float[] { corner & 1, corner >> 1 & 1, corner >> 2 & 1 }).Select(v => v * 2 - 1).ToArray());
    }

    public static class QuadMeshUtil
    {
        public static MeshData GetQuad() => new MeshData(-1, -1, 0, 1, -1, 0, 1, 1, 0, -1, 1, 0);
    }

    public class MeshRef(MeshData data) : IDisposable
    {
        public MeshData Data = data;
        public bool Disposed;

        public void Dispose() => Disposed = true;
    }

    public enum EnumShaderType
    {
        VertexShader,
        FragmentShader
    }

    public class Shader
    {
        public string Code = "";
    }

    public interface IShaderProgram : IDisposable
    {
        Shader VertexShader { get; set; }

        Shader FragmentShader { get; set; }

        bool Disposed { get; }

        bool Compile();

        void Use();

        void Stop();

        void Uniform(string uniformName, Vec4f value);

        void UniformMatrix(string uniformName, float[] matrix);
    }

    public class ShaderProgram(Render render) : IShaderProgram
    {
        public Dictionary<string, object> Uniforms = new();

        public Shader VertexShader { get; set; } = new Shader();

        public Shader FragmentShader { get; set; } = new Shader();

        public bool Disposed { get; private set; }

        /// <summary>
        /// Compiles nothing: this stub only checks that both sources are non-empty, while the game
        /// compiles and links them with OpenGL.
        /// </summary>
        public bool Compile() => VertexShader.Code.Length > 0 && FragmentShader.Code.Length > 0;

        public void Use() => render.CurrentActiveShader = this;

        public void Stop() => render.CurrentActiveShader = null;

        public void Uniform(string uniformName, Vec4f value) => Uniforms[uniformName] = value;

        public void UniformMatrix(string uniformName, float[] matrix) => Uniforms[uniformName] = matrix.Clone();

        public void Dispose() => Disposed = true;
    }

    public class ShaderManager(Render render)
    {
        public Dictionary<string, IShaderProgram> Programs = new();

        public IShaderProgram NewShaderProgram() => new ShaderProgram(render);

        public Shader NewShader(EnumShaderType shaderType) => new Shader();

        public int RegisterMemoryShaderProgram(string name, IShaderProgram program)
        {
            Programs[name] = program;
            return Programs.Count;
        }
    }

    public class Render(ClientAPI capi)
    {
        /// <summary>
        /// Fixed at 1280 by 720 in this stub; the game reports its window's size.
        /// </summary>
        public int FrameWidth = 1280;
        public int FrameHeight = 720;
        public IShaderProgram? CurrentActiveShader;
        public bool DepthTest = true;
        public List<MeshRef> Uploaded = new();
        public List<(MeshRef Mesh, IShaderProgram Shader, float[] ModelMatrix, bool DepthTest)> Meshes = new();
        public List<(LoadedTexture Texture, float X, float Y, float Width, float Height)> Textures = new();

        // 70 degrees vertical field of view, near 0.1, far 10000.
        public double[] PerspectiveProjectionMat => Perspective(1 / Math.Tan(35 * Math.PI / 180), 0.1, 10000);

        double[] Perspective(double f, double near, double far) => new double[] { f * FrameHeight / FrameWidth, 0, 0, 0, 0, f, 0, 0, 0, 0, (far + near) / (near - far), -1, 0, 0, 2 * far * near / (near - far), 0 };

        public double[] PerspectiveViewMat => View(capi.World.Player.Entity.CameraPos);

        public float[] CurrentProjectionMatrix => Array.ConvertAll(PerspectiveProjectionMat, v => (float)v);

        public float[] CameraMatrixOriginf => Array.ConvertAll(View(new Vec3d()), v => (float)v);

        double[] View(Vec3d eye)
        {
            var f = capi.World.Player.Entity.Pos.GetViewVector().Normalize();
            var s = new Vec3f(-f.Z, 0, f.X).Normalize();
            var u = new Vec3f(s.Y * f.Z - s.Z * f.Y, s.Z * f.X - s.X * f.Z, s.X * f.Y - s.Y * f.X);
            return new double[]
            {
                s.X, u.X, -f.X, 0,
                s.Y, u.Y, -f.Y, 0,
                s.Z, u.Z, -f.Z, 0,
                -(s.X * eye.X + s.Y * eye.Y + s.Z * eye.Z), -(u.X * eye.X + u.Y * eye.Y + u.Z * eye.Z), f.X * eye.X + f.Y * eye.Y + f.Z * eye.Z, 1
            };
        }

        public MeshRef UploadMesh(MeshData data)
        {
            var mesh = new MeshRef(data);
            Uploaded.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Draws nothing. It records the mesh with the active program, that program's stored
        /// modelMatrix uniform and the depth-test flag, and it throws when no program is active or
        /// modelMatrix was never set. The game issues an OpenGL draw call instead.
        /// </summary>
        public void RenderMesh(MeshRef mesh)
        {
            var shader = (ShaderProgram)CurrentActiveShader!;
            Meshes.Add((mesh, shader, (float[])shader.Uniforms["modelMatrix"], DepthTest));
        }

        public void GLDisableDepthTest() => DepthTest = false;

        public void GLEnableDepthTest() => DepthTest = true;

        /// <summary>
        /// Treats textureId as an index into the text-texture list and ignores z, while in the game
        /// it names an OpenGL texture.
        /// </summary>
        public void Render2DTexture(int textureId, float posX, float posY, float width, float height, float z) => Textures.Add((capi.Gui.TextTexture.Textures[textureId], posX, posY, width, height));
    }

    public static class MatrixToolsd
    {
        public static Vec3d Project(Vec3d pos, double[] projection, double[] view, int width, int height)
        {
            var clip = Multiply(projection, Multiply(view, new[] { pos.X, pos.Y, pos.Z, 1 }));
            return new Vec3d((clip[0] / clip[3] + 1) / 2 * width, (clip[1] / clip[3] + 1) / 2 * height, clip[3]);
        }

        static double[] Multiply(double[] matrix, double[] vector)
        {
            var result = new double[4];
            for (var row = 0; row < 4; row++)
            {
                for (var column = 0; column < 4; column++)
                {
                    result[row] += matrix[column * 4 + row] * vector[column];
                }
            }
            return result;
        }
    }

    public class CairoFont(double unscaledFontSize, string fontName, double[] color)
    {
        public double UnscaledFontsize = unscaledFontSize;
        public double LineHeightMultiplier = 1;

        public TextExtents GetTextExtents(string text)
        {
            // Each glyph taken as half the font size wide; nothing is rasterized.
            var size = UnscaledFontsize * RuntimeEnv.GUIScale;
            return new TextExtents { Width = size / 2 * text.Length, Height = size * LineHeightMultiplier };
        }
    }

    public class TextBackground
    {
        public int HorPadding;
        public int VerPadding;
        public double[]? FillColor;
    }

    public class LoadedTexture : IDisposable
    {
        public int TextureId;
        public int Width;
        public int Height;
        public string Text = "";
        public bool Disposed;

        public void Dispose() => Disposed = true;
    }

    public class Gui
    {
        public TextTextureUtil TextTexture = new TextTextureUtil();
    }

    public class TextTextureUtil
    {
        public List<LoadedTexture> Textures = new();

        /// <summary>
        /// Rasterizes nothing and ignores the font and background. The texture only keeps the text
        /// and the given size, with its list index as id, while the game draws the text with Cairo.
        /// </summary>
        public LoadedTexture GenTextTexture(string text, CairoFont font, int width, int height, TextBackground? background)
        {
            var texture = new LoadedTexture { TextureId = Textures.Count, Width = width, Height = height, Text = text };
            Textures.Add(texture);
            return texture;
        }
    }

    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkChannel
    {
        void SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);

        void SendPacket<T>(T message);
    }
}
