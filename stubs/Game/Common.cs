/*
 * Stand-in for the game's API (namespace Vintagestory.API.Common): mod systems, the API handed to
 * them, the world with its blocks and block entities. Only what the Shadehouse mod and the host
 * call, doing the work plainly: configs are JSON files under DATA/ModConfig, the world keeps its
 * blocks by position and works out sunlight, the rain map and the climate from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class ModSystem
    {
        /// <summary>Set by the loader from the mod's modinfo.json.</summary>
        public Mod Mod { get; set; }
        public virtual void Start(ICoreAPI api) { }
        public virtual void Dispose() { }
    }

    public class Mod { public ModInfo Info; }

    public class ModInfo { public string ModID; }

    public interface ICoreAPI
    {
        World World { get; }
        Logger Logger { get; }
        ModLoader ModLoader { get; }
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T config, string filename);
        void RegisterBlockBehaviorClass(string name, Type type);
    }

    /// <summary>One side's API; in single player both sides share the world and the mod loader.</summary>
    public abstract class CoreAPI : ICoreAPI
    {
        readonly string dataPath;
        public World World { get; }
        public Logger Logger { get; } = new Logger();
        public ModLoader ModLoader { get; }
        public readonly Dictionary<string, Type> BlockBehaviorClasses = new();

        protected CoreAPI(World world, ModLoader modLoader, string dataPath)
        {
            World = world;
            ModLoader = modLoader;
            this.dataPath = dataPath;
        }

        string ConfigPath(string filename) => Path.Combine(dataPath, "ModConfig", filename);

        /// <summary>The default value when the file is missing; throws when it is not JSON.</summary>
        public T LoadModConfig<T>(string filename)
        {
            string path = ConfigPath(filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T config, string filename)
        {
            string path = ConfigPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        public void RegisterBlockBehaviorClass(string name, Type type) => BlockBehaviorClasses[name] = type;
    }

    /// <summary>Writes to the console.</summary>
    public class Logger
    {
        public void Error(string message) => Console.WriteLine("[Error] " + message);
        public void Notification(string message) => Console.WriteLine("[Notification] " + message);
    }

    public class ModLoader
    {
        readonly HashSet<string> enabledModIds;
        public readonly List<ModSystem> Systems;

        public ModLoader(IEnumerable<string> enabledModIds, params ModSystem[] systems)
        {
            this.enabledModIds = new HashSet<string>(enabledModIds);
            Systems = systems.ToList();
        }

        public bool IsModEnabled(string modId) => enabledModIds.Contains(modId);

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
        {
            return (T)Systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
        }
    }

    public class ClimateCondition { public float Temperature; }

    public enum EnumHandling { PassThrough, PreventDefault }
    public enum EnumRetentionType { Heat }
    public enum EnumLightLevelType { OnlySunLight }

    public interface IPlayer { }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        bool IsValidPos(BlockPos pos);
        int GetLightLevel(BlockPos pos, EnumLightLevelType type);
        int GetRainMapHeightAt(int x, int z);
        ClimateCondition GetClimateAt(BlockPos pos);
    }

    public interface ICachingBlockAccessor : IBlockAccessor
    {
        bool LastChunkLoaded { get; }
        void Begin();
    }

    /// <summary>
    /// The world: blocks by position (air where none is set), one outdoor temperature, world
    /// config. Positions below y 0 are outside it; it has no chunks, so every chunk is loaded.
    /// </summary>
    public class World : ICachingBlockAccessor
    {
        static readonly Block Air = new Block { Code = "air" };
        public readonly Dictionary<(int X, int Y, int Z), Block> Blocks = new();
        public readonly TreeAttribute Config = new TreeAttribute();
        public int SunBrightness = 24;
        public float Temperature;

        public ICachingBlockAccessor BlockAccessor => this;
        public bool LastChunkLoaded => true;
        public void Begin() { }

        public Block GetBlock(BlockPos pos) => Blocks.GetValueOrDefault((pos.X, pos.Y, pos.Z), Air);
        public bool IsValidPos(BlockPos pos) => pos.Y >= 0;

        IEnumerable<KeyValuePair<(int X, int Y, int Z), Block>> Column(int x, int z) =>
            Blocks.Where(b => b.Key.X == x && b.Key.Z == z);

        /// <summary>The sun's brightness less the light absorption of every block above pos.</summary>
        public int GetLightLevel(BlockPos pos, EnumLightLevelType type) =>
            Math.Max(0, SunBrightness - Column(pos.X, pos.Z).Where(b => b.Key.Y > pos.Y).Sum(b => b.Value.LightAbsorption));

        /// <summary>The height of the topmost block in the column; every block stops rain.</summary>
        public int GetRainMapHeightAt(int x, int z) => Column(x, z).Select(b => b.Key.Y).DefaultIfEmpty(0).Max();

        public ClimateCondition GetClimateAt(BlockPos pos) => new ClimateCondition { Temperature = Temperature };
    }

    public class Block
    {
        public int Id;
        public string Code;
        public int HeatRetention;
        public int LightAbsorption;
        public JsonObject Attributes;
        public readonly List<BlockBehavior> BlockBehaviors = new();

        /// <summary>A behaviour that answers PreventDefault decides; else the block's own value.</summary>
        public int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type)
        {
            foreach (BlockBehavior behavior in BlockBehaviors)
            {
                EnumHandling handled = EnumHandling.PassThrough;
                int retention = behavior.GetRetention(pos, facing, type, ref handled);
                if (handled == EnumHandling.PreventDefault)
                    return retention;
            }
            return HeatRetention;
        }

        public JsonObject GetAttributes(IBlockAccessor blockAccessor, BlockPos pos) => Attributes;
    }

    public abstract class BlockBehavior
    {
        public Block block;
        protected BlockBehavior(Block block) { this.block = block; }

        public virtual int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type, ref EnumHandling handled) => 0;
    }

    public class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public readonly List<BlockEntityBehavior> Behaviors = new();
        /// <summary>The temperature that the last tick used, for the host to show.</summary>
        public float Temperature;

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            foreach (BlockEntityBehavior behavior in Behaviors)
                behavior.Initialize(api);
        }

        public virtual void OnTick(float dt)
        {
            foreach (BlockEntityBehavior behavior in Behaviors)
                behavior.OnTick(dt);
        }

        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (BlockEntityBehavior behavior in Behaviors)
                behavior.GetBlockInfo(forPlayer, dsc);
        }

        /// <summary>Sends the block entity to the clients; here that is a log line.</summary>
        public void MarkDirty() => Api.Logger.Notification($"{GetType().Name} at {Pos} sent to the clients");
    }

    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public ICoreAPI Api;
        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }

        public virtual void Initialize(ICoreAPI api) { Api = api; }
        public virtual void OnTick(float dt) { }
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
    }
}
