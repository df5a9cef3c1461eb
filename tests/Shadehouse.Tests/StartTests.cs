// Start loads the config, sets the world config key, registers ShadeLeaves when enabled and
// patches once; Dispose removes the patches.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Shadehouse;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Xunit;

/// <summary>
/// Checks mod start-up in a hosted world. The config is read from ModConfig/ShadehouseConfig.json,
/// or the defaults are used and written when the file is missing. Its LeavesGiveShade flag sets the
/// world config key and decides whether ShadeLeaves is registered on server and client. Other tests
/// count the Harmony patches owned by shadehouse, start another mod system to confirm nothing
/// changes, check that Dispose removes the patches and the room replacement, and check that
/// enabling fromgoldencombs without its assembly makes Start throw.
/// </summary>
public class StartTests
{
    [Theory]
    [InlineData(null, false, -8, 8, false)]
    [InlineData("{\"LeavesGiveShade\": true, \"greenhouseBonus\": 3, \"shadehouseBonus\": -4}", true, -4, 3, false)]
    [InlineData("not json", false, -8, 8, true)]
    public void ConfigIsUsedOrDefaultsAreTaken(string file, bool leaves, int shadehouse, int greenhouse, bool error)
    {
        string data = Worlds.DataDir(file);
        string path = Path.Combine(data, "ModConfig", "ShadehouseConfig.json");
        Host host = null;
        // host is assigned inside the lambda so that the console output of its construction,
        // including any config load error, is captured.
        string log = Worlds.Console(() => host = new Host(Worlds.Sample, data, Array.Empty<string>()));
        using (host)
        {
            var config = ShadehouseModSystem.ShadehouseConfig;
            Assert.Equal((leaves, shadehouse, greenhouse), (config.LeavesGiveShade, config.shadehouseBonus, config.greenhouseBonus));
            Assert.Equal(error, log.Contains("[Error] Failed to load ShadehouseConfig.json; using defaults."));
            // A missing file is created with the default values, while a given file is left as it
            // was, even when it is invalid JSON.
            Assert.Equal(file ?? "{\n  \"LeavesGiveShade\": false,\n  \"shadehouseBonus\": -8,\n  \"greenhouseBonus\": 8\n}", File.ReadAllText(path));
            Assert.Equal(leaves, host.World.Config.GetBool("Shadehouse_LeavesGiveShade"));
            Assert.Equal(leaves, host.Sapi.BlockBehaviorClasses.ContainsKey("ShadeLeaves"));
            Assert.Equal(leaves, host.Capi.BlockBehaviorClasses.ContainsKey("ShadeLeaves"));
        }
    }

    [Fact]
    public void BothSidesPatchAsOneAndDisposeUnpatches()
    {
        Host host = Worlds.Start(Worlds.Sample);
        host.JoinPlayer();
        host.Tick();
        string report = host.Report();
        // Counts methods patched under owner id shadehouse after a join and a tick. Eleven are
        // expected even though both the server and client sides started.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("shadehouse")).ToList();
        Assert.Equal(11, patched.Count);

        // Another side starting in the same process changes nothing.
        var third = new ShadehouseModSystem { Mod = host.Mods[0].Mod };
        third.Start(host.Sapi);
        Assert.Equal(report, host.Report());
        // The shade fruit tree's foliage line is followed by its bonus line and then the next
        // entry, whose header starts with W.
        Assert.Contains("  Foliage: Plain\n  Shadehouse temperature bonus: -8°C\nW", report);

        host.Dispose();
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("shadehouse"));
        // After Dispose, the client's room registry no longer returns a RoomExtended.
        Assert.IsNotType<RoomExtended>(Worlds.RoomAt(host, 1, 1, 1));
    }

    [Fact]
    public void FromGoldenCombsEnabledWithoutItsAssemblyFails()
    {
        // This process never loads FromGoldenCombs, so enabling it in the loader leaves the
        // assembly missing.
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "FromGoldenCombs");
        var world = new World();
        var loader = new ModLoader(new[] { "shadehouse", "fromgoldencombs" });
        var mod = new ShadehouseModSystem { Mod = new Mod { Info = new ModInfo { ModID = "shadehouse" } } };
        try
        {
            // Record.Exception returns null when Start does not throw, and error?.ToString() then
            // passes null, which makes the Contains check fail.
            Exception error = Record.Exception(() => mod.Start(new ServerCoreAPI(world, loader, Worlds.DataDir())));
            Assert.Contains("FGC mod is loaded but could not find FromGoldenCombs Assembly", error?.ToString());
        }
        finally
        {
            // Dispose runs even when Start threw, so this mod system's patches are removed before
            // later tests run.
            mod.Dispose();
        }
    }
}
