// Runs the host (example/Program.cs) on small worlds, as the example does, for the tests.
using System;
using System.IO;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Worlds
{
    public static readonly string Sample = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.world"));

    /// <summary>A 3x3 floor, walls two high round a 1x1 inner cell holding B, under one roof layer.</summary>
    public static string Room(char wall, char roof, bool gap = false) =>
        $"temperature 20\nlayer\n###\n###\n###\nlayer\n{wall}{wall}{wall}\n{wall}B{wall}\n{wall}{(gap ? '.' : wall)}{wall}\n" +
        $"layer\n{wall}{wall}{wall}\n{wall}.{wall}\n{wall}{wall}{wall}\nlayer\n{roof}{roof}{roof}\n{roof}{roof}{roof}\n{roof}{roof}{roof}\n";

    /// <summary>A data folder, holding the config file when one is given.</summary>
    public static string DataDir(string config = null)
    {
        string dir = Directory.CreateTempSubdirectory("shadehouse-test").FullName;
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            File.WriteAllText(Path.Combine(dir, "ModConfig", "ShadehouseConfig.json"), config);
        }
        return dir;
    }

    public static Host Start(string world, string config = null) => new Host(world, DataDir(config), Array.Empty<string>());

    /// <summary>The report after a player joins and one tick, as the example prints it.</summary>
    public static string Report(string world, string config = null)
    {
        using Host host = Start(world, config);
        host.JoinPlayer();
        host.Tick();
        return host.Report();
    }

    public static Room RoomAt(Host host, int x, int y, int z) =>
        host.Capi.ModLoader.GetModSystem<RoomRegistry>().GetRoomForPosition(new BlockPos(x, y, z));

    /// <summary>What the logger writes to the console while action runs.</summary>
    public static string Console(Action action)
    {
        TextWriter console = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        try { action(); }
        finally { System.Console.SetOut(console); }
        return log.ToString();
    }
}
