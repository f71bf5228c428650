// Stand-in of the game's common API and its mod loader: only what the mod calls, configs as JSON files in ModConfig/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public abstract class ModSystem
    {
        public Mod Mod { get; set; } = null!;

        public virtual void Start(ICoreAPI api) { }

        public virtual void StartServerSide(ICoreServerAPI api) { }

        public virtual void StartClientSide(ICoreClientAPI api) { }

        public virtual void Dispose() { }
    }

    public class Mod
    {
        public Logger Logger = null!;
    }

    public class Logger(string side)
    {
        public List<string> Lines = new();

        public void Debug(string message) => Log("Debug", message);

        public void Error(string message) => Log("Error", message);

        public void Error(Exception e) => Log("Error", e.ToString());

        void Log(string level, string message)
        {
            var line = $"[{side}] {level}: {message}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public interface ICoreAPI
    {
        Logger Logger { get; }

        NetworkAPI Network { get; }

        T LoadModConfig<T>(string filename);

        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    public abstract class CoreAPI(string side, string dataPath, ServerAPI? server) : ICoreAPI, IDisposable
    {
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        NetworkAPI? network;

        public readonly string DataPath = dataPath;
        public List<ModSystem> Mods = new();

        public Logger Logger { get; } = new Logger(side);

        public NetworkAPI Network => network ??= new NetworkAPI(server ?? (ServerAPI)this, this as ClientAPI);

        string ModConfigPath => Path.Combine(DataPath, "ModConfig");

        public T LoadModConfig<T>(string filename)
        {
            var path = Path.Combine(ModConfigPath, filename);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions)! : default!;
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            Directory.CreateDirectory(ModConfigPath);
            File.WriteAllText(Path.Combine(ModConfigPath, filename), JsonSerializer.Serialize(jsonSerializeableData, JsonOptions));
        }

        protected void LoadMods(Type[] modTypes)
        {
            foreach (var type in modTypes)
            {
                var mod = (ModSystem)Activator.CreateInstance(type)!;
                mod.Mod = new Mod { Logger = Logger };
                Mods.Add(mod);
                mod.Start(this);
                StartSide(mod);
            }
        }

        protected abstract void StartSide(ModSystem mod);

        public virtual void Dispose()
        {
            Mods.ForEach(mod => mod.Dispose());
        }
    }

    public interface IPlayer
    {
        string PlayerUID { get; }

        string PlayerName { get; }

        PlayerGroupMembership[] Groups { get; }

        Entities.EntityPlayer Entity { get; }
    }

    public class PlayerGroupMembership
    {
        public string GroupName = "";
    }

    public interface IAsset
    {
        string ToText();
    }

    public class AssetLocation
    {
        public string Domain;
        public string Path;

        /// <summary>
        /// Requires a colon here, so a location without a domain throws, while the game's
        /// AssetLocation places such a path in the game domain.
        /// </summary>
        public AssetLocation(string domainAndPath)
        {
            var parts = domainAndPath.Split(':');
            (Domain, Path) = (parts[0], parts[1]);
        }

        public override string ToString() => Domain + ":" + Path;
    }

    public class Assets(List<ModSystem> mods)
    {
        public IAsset Get(AssetLocation location)
        {
            var path = mods
                .Select(mod => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(mod.GetType().Assembly.Location)!, "assets", location.Domain, location.Path))
                .First(File.Exists);
            return new Asset(File.ReadAllText(path));
        }
    }

    public class Asset(string text) : IAsset
    {
        public string ToText() => text;
    }

    public enum EnumChatType
    {
        Notification
    }

    public delegate bool ActionConsumable<T>(T t);
}

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public EntityPos Pos = new EntityPos();
        public Cuboidf CollisionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
    }

    public class EntityPlayer : Entity
    {
        public Vec3d CameraPos => Pos.XYZ + new Vec3d(0, 1.7, 0);
    }

    public class EntityPos
    {
        public double X, Y, Z;
        public Vec3f View = new Vec3f(0, 0, 1);

        public Vec3d XYZ => new Vec3d(X, Y, Z);

        /// <summary>
        /// Returns a copy of the fixed View field, +Z unless a test changes it; the game computes
        /// the view vector from the entity's pitch and yaw.
        /// </summary>
        public Vec3f GetViewVector() => new Vec3f(View.X, View.Y, View.Z);
    }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
    }

    public static class RuntimeEnv
    {
        /// <summary>
        /// Stays 1 in this stub; the game sets it from the player's GUI scale setting.
        /// </summary>
        public static float GUIScale = 1;
    }
}

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        public static void Fill<T>(this T[] array, T value) => Array.Fill(array, value);

        public static void Foreach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
