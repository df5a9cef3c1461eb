/*
 * The host's part: plays the game for the Shadehouse mod as the game does in single player. It
 * starts the game's systems and the mod on a server side and a client side, builds the world from
 * a world file (see README.md), lets a player join, runs one tick of every block entity and prints
 * each one's room, roomness, temperature and block info; then it unloads the mod.
 * Usage: WORLD [--data DIR] [--mods fromgoldencombs]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shadehouse;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

public static class Program
{
    /// <summary>
    /// Returns 2 with a usage line when no world file is given; otherwise args[0] is the world file
    /// and the options after it are read as name and value pairs.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: WORLD [--data DIR] [--mods fromgoldencombs]");
            return 2;
        }
        string dataDir = Path.Combine(Path.GetTempPath(), "shadehouse-example");
        var mods = new List<string>();
        // Stepping by two from index 1 reads each option with its value; i + 1 < args.Length drops
        // a trailing option that has no value, and an unknown name is skipped together with its
        // value. Repeated --mods values accumulate.
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--data")
                dataDir = args[i + 1];
            else if (args[i] == "--mods")
                mods.AddRange(args[i + 1].Split(','));
        }
        // The using disposes the mods on return. Report reads the temperatures and roomness that
        // Tick sets, so Tick must come first.
        using var host = new Host(File.ReadAllText(args[0]), dataDir, mods);
        host.JoinPlayer();
        host.Tick();
        Console.Write(host.Report());
        return 0;
    }
}

public sealed class Host : IDisposable
{
    static readonly string Dir = AppContext.BaseDirectory;
    /// <summary>
    /// Each entry is the world-file letter at index 0 and the type name from index 2, e.g. "K
    /// BELangstrothStack" gives 'K' and "BELangstrothStack".
    /// </summary>
    static readonly string[] FgcTypes = { "C BECeramicBroodPot", "H BEFGCBeehive", "K BELangstrothStack" };

    public readonly World World = new World();
    public readonly ServerCoreAPI Sapi;
    public readonly ClientCoreAPI Capi;
    public readonly List<ShadehouseModSystem> Mods = new();
    public readonly List<(char Letter, BlockEntity Entity)> Entities = new();

    /// <summary>
    /// A face holds heat, and so bounds a room, when its block's retention is above 0;
    /// LightAbsorption dims the sunlight of every cell below it in the same column. Leaves hold no
    /// heat unless a patched behaviour says otherwise.
    /// </summary>
    readonly Dictionary<char, Block> blocks = new()
    {
        ['#'] = new Block { Id = 1, Code = "wall", HeatRetention = 1, LightAbsorption = 99 },
        ['G'] = new Block { Id = 2, Code = "glass", HeatRetention = 1 },
        ['S'] = new Block { Id = 3, Code = "shadecloth", HeatRetention = 1, LightAbsorption = 1, Attributes = new JsonObject(new JObject { ["shade"] = true }) },
        ['L'] = new Block { Id = 4, Code = "leaves", LightAbsorption = 2 },
    };
    /// <summary>
    /// The one block shared by every entity cell; its retention is 0, so the room search passes
    /// through entity cells.
    /// </summary>
    readonly Block entityBlock = new Block { Id = 5, Code = "blockentity" };
    /// <summary>
    /// Each placement calls its factory, so every cell gets its own entity instance.
    /// </summary>
    readonly Dictionary<char, Func<BlockEntity>> entityTypes = new()
    {
        ['B'] = () => new BlockEntityBeehive(),
        ['F'] = () => new BlockEntitySoilNutrition(),
        ['T'] = () => WithBehavior(new BlockEntityFruitTreePart(), be => new FruitTreeRootBH(be)),
        ['W'] = () => WithBehavior(new BlockEntityWildFruitingBush(), be => new BEBehaviorFruiting(be)),
    };

    /// <summary>
    /// The behaviour is built from the entity it is added to, so its Blockentity points back at
    /// that entity.
    /// </summary>
    static BlockEntity WithBehavior(BlockEntity be, Func<BlockEntity, BlockEntityBehavior> behavior)
    {
        be.Behaviors.Add(behavior(be));
        return be;
    }

    public Host(string worldText, string dataDir, IEnumerable<string> mods)
    {
        // "shadehouse" is always enabled; the loader keeps the ids in a set, so a duplicate does
        // no harm.
        var enabled = mods.Append("shadehouse").ToList();
        if (enabled.Contains("fromgoldencombs"))
        {
            // Adds the hive letters to entityTypes; Build has not run yet, so these letters place
            // entities instead of being logged as left out.
            Assembly fgc = Assembly.Load("FromGoldenCombs");
            foreach (string type in FgcTypes)
                entityTypes[type[0]] = () => (BlockEntity)Activator.CreateInstance(fgc.GetType("FromGoldenCombs.BlockEntities." + type[2..]));
        }
        // RoomRegistry comes before ModSystemFarming because the farming system looks up the
        // registry when it starts.
        var loader = new ModLoader(enabled, new RoomRegistry(), new ModSystemFarming());
        Sapi = new ServerCoreAPI(World, loader, dataDir);
        Capi = new ClientCoreAPI(World, loader, dataDir);
        // Both sides share one World and one loader, so systems started with the server API serve
        // client-side lookups too.
        foreach (ModSystem system in loader.Systems)
            system.Start(Sapi);

        Lang.Load("shadehouse", Path.Combine(Dir, "assets/shadehouse/lang/en.json"));
        var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(Dir, "modinfo.json")));
        // Each side gets its own mod instance; both go into Mods so that Dispose reaches both.
        foreach (ICoreAPI api in new ICoreAPI[] { Sapi, Capi })
        {
            var mod = new ShadehouseModSystem { Mod = new Mod { Info = info } };
            Mods.Add(mod);
            mod.Start(api);
        }

        // BlockBehaviorClasses is indexed by name and throws KeyNotFoundException for an
        // unregistered name, so patches are applied only after the mod systems have started with
        // Sapi.
        ApplyPatches(Path.Combine(Dir, "assets/shadehouse/patches/leaves.json"));
        // Initialize uses Pos, for example to compute the cell above, so entities are built first.
        Build(worldText);
        // Block info is a client-side view, so the block entities get the client side's API.
        foreach (var (_, be) in Entities)
            be.Initialize(Capi);
    }

    /// <summary>Adds the behaviours that the mod's patch file asks for to the block types it names.</summary>
    void ApplyPatches(string file)
    {
        // A patch whose condition disagrees with the world config is skipped; an unset key reads
        // as false, so "isValue": "false" passes on an empty config.
        foreach (JToken patch in JArray.Parse(File.ReadAllText(file)))
        {
            JToken condition = patch["condition"];
            if (condition != null && World.Config.GetBool((string)condition["when"]) != bool.Parse((string)condition["isValue"]))
                continue;
            // The patched file's name picks the block code, e.g. "blocktypes/leaves.json" gives
            // "leaves"; with no matching block the patch does nothing.
            string code = Path.GetFileNameWithoutExtension((string)patch["file"]);
            foreach (Block block in blocks.Values.Where(b => b.Code == code))
                block.BlockBehaviors.Add((BlockBehavior)Activator.CreateInstance(Sapi.BlockBehaviorClasses[(string)patch["value"]["name"]], block));
        }
    }

    void Build(string worldText)
    {
        // y starts at -1 so the first "layer" line makes it 0; rows placed before any layer line
        // sit at y -1, which IsValidPos treats as outside the world.
        int y = -1, z = 0;
        foreach (string line in worldText.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0))
        {
            // "temperature " is 12 characters, so line[12..] is the number, parsed with the
            // invariant culture, e.g. "12.5".
            if (line.StartsWith("temperature "))
                World.Temperature = float.Parse(line[12..], CultureInfo.InvariantCulture);
            else if (line.Trim() == "layer")
                (y, z) = (y + 1, 0);
            else
            {
                // Each character is one column x of the row z in the current layer.
                for (int x = 0; x < line.Length; x++)
                    Place(line[x], x, y, z);
                z++;
            }
        }
    }

    /// <summary>
    /// The lookup order is plain block, entity, hive letter without its mod (logged and left as
    /// air), '.' for air; any other character throws.
    /// </summary>
    void Place(char letter, int x, int y, int z)
    {
        if (blocks.TryGetValue(letter, out Block block))
            World.Blocks[(x, y, z)] = block;
        else if (entityTypes.TryGetValue(letter, out var create))
        {
            World.Blocks[(x, y, z)] = entityBlock;
            BlockEntity be = create();
            be.Pos = new BlockPos(x, y, z);
            Entities.Add((letter, be));
        }
        else if (FgcTypes.Any(t => t[0] == letter))
            Sapi.Logger.Notification($"{letter} at {x}, {y}, {z} left out: it needs --mods fromgoldencombs");
        else if (letter != '.')
            throw new FormatException($"Unknown block '{letter}' in the world file");
    }

    /// <summary>A player joins: the server sends every growing block entity to that player.</summary>
    public void JoinPlayer()
    {
        // Only the growth entities (farmland and wild bushes) are sent; no player object exists
        // here, so null is passed.
        foreach (var be in Entities.Select(e => e.Entity).OfType<BlockEntityFastForwardGrowth>())
            be.SendFullUpdateToClient(Sapi, null);
    }

    public void Tick()
    {
        // dt is 1, so each growth entity catches up one hour.
        foreach (var (_, be) in Entities)
            be.OnTick(1);
    }

    public string Report()
    {
        var report = new StringBuilder();
        // The registry searches anew on every call, so rooms reflect the world as it is now.
        RoomRegistry registry = Capi.ModLoader.GetModSystem<RoomRegistry>();
        foreach (var (letter, be) in Entities)
        {
            Room room = registry.GetRoomForPosition(be.Pos);
            // The shade-roof count appears only when the room is a RoomExtended; otherwise the
            // interpolated null prints as nothing.
            report.AppendLine($"{letter} at {be.Pos}: exits {room.ExitCount}, skylight {room.SkylightCount}, " +
                $"shade roofs {(room as RoomExtended)?.shadeRoofCount}, non-skylight {room.NonSkylightCount}, " +
                $"cooling walls {room.CoolingWallCount}; roomness {Roomness(be)}; temperature {be.Temperature}°C");
            var info = new StringBuilder();
            be.GetBlockInfo(null, info);
            // Empty lines are dropped and each kept line is indented by two spaces under its
            // entity.
            foreach (string line in info.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                report.AppendLine("  " + line);
        }
        return report.ToString();
    }

    /// <summary>The roomness a block entity keeps, under the name its type gives it; "-" if none.</summary>
    static object Roomness(BlockEntity be)
    {
        // NonPublic finds the hives' private _roomness; the game's entities expose a public
        // roomness. A fruit tree part has neither, so it shows "-".
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        return (be.GetType().GetField("roomness", flags) ?? be.GetType().GetField("_roomness", flags))?.GetValue(be) ?? "-";
    }

    public void Dispose()
    {
        // Disposes both mod instances, the server side's first.
        foreach (ShadehouseModSystem mod in Mods)
            mod.Dispose();
    }
}
