/*
 * Stand-in for the rest of the game's API that the Shadehouse mod and the host use: the two sides'
 * APIs, the language lookup, JSON attributes, the world config and the position and facing types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI { }
    public interface IServerPlayer : IPlayer { }

    public class ServerCoreAPI : CoreAPI, ICoreServerAPI
    {
        public ServerCoreAPI(World world, ModLoader modLoader, string dataPath) : base(world, modLoader, dataPath) { }
    }
}

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI { }

    public class ClientCoreAPI : CoreAPI, ICoreClientAPI
    {
        public ClientCoreAPI(World world, ModLoader modLoader, string dataPath) : base(world, modLoader, dataPath) { }
    }
}

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        static readonly Dictionary<string, string> entries = new();

        /// <summary>Loads a mod's language file; its keys are looked up as "domain:key".</summary>
        public static void Load(string domain, string file)
        {
            foreach (var entry in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)))
                entries[domain + ":" + entry.Key] = entry.Value;
        }

        /// <summary>The text for key, formatted with args; a key with no text is its own text.</summary>
        public static string Get(string key, params object[] args) =>
            string.Format(entries.GetValueOrDefault(key, key), args);
    }
}

namespace Vintagestory.API.Datastructures
{
    public class JsonObject
    {
        readonly JToken token;
        public JsonObject(JToken token) { this.token = token; }

        public JsonObject this[string key] => new JsonObject((token as JObject)?[key]);
        public bool AsBool() => token?.Type == JTokenType.Boolean && (bool)token;
    }

    public class TreeAttribute
    {
        readonly Dictionary<string, bool> bools = new();
        public void SetBool(string key, bool value) => bools[key] = value;
        public bool GetBool(string key) => bools.GetValueOrDefault(key);
    }

    public class QueueOfInt
    {
        readonly Queue<int> queue = new();
        public int Count => queue.Count;
        public void Enqueue(int value) => queue.Enqueue(value);
        public int Dequeue() => queue.Dequeue();
    }
}

namespace Vintagestory.API.MathTools
{
    public class BlockPos
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos(int dimension) { this.dimension = dimension; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }

        public BlockPos Set(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
            return this;
        }

        public BlockPos Set(BlockPos pos) => Set(pos.X, pos.Y, pos.Z);
        public BlockPos Copy() => new BlockPos(dimension).Set(this);
        public BlockPos UpCopy() => new BlockPos(dimension).Set(X, Y + 1, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    /// <summary>
    /// The six faces in the order north (-z), east (+x), south (+z), west (-x), up, down.
    /// </summary>
    public class BlockFacing
    {
        public static readonly BlockFacing[] ALLFACES =
        {
            new(0, 0, 0, -1), new(1, 1, 0, 0), new(2, 0, 0, 1), new(3, -1, 0, 0), new(4, 0, 1, 0), new(5, 0, -1, 0)
        };
        static readonly int[] opposites = { 2, 3, 0, 1, 5, 4 };

        public readonly int Index;
        readonly int dx, dy, dz;

        BlockFacing(int index, int dx, int dy, int dz)
        {
            Index = index;
            this.dx = dx;
            this.dy = dy;
            this.dz = dz;
        }

        public BlockFacing Opposite => ALLFACES[opposites[Index]];

        /// <summary>
        /// Moves pos, which stands at the previous face's neighbour of a cell (at the cell itself
        /// for the first face), to this face's neighbour; so a walk through ALLFACES in order
        /// visits every neighbour once.
        /// </summary>
        public void IterateThruFacingOffsets(BlockPos pos)
        {
            BlockFacing previous = Index == 0 ? null : ALLFACES[Index - 1];
            pos.Set(pos.X + dx - (previous?.dx ?? 0), pos.Y + dy - (previous?.dy ?? 0), pos.Z + dz - (previous?.dz ?? 0));
        }
    }

    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2)
        {
            X1 = x1;
            Y1 = y1;
            Z1 = z1;
            X2 = x2;
            Y2 = y2;
            Z2 = z2;
        }
    }
}
