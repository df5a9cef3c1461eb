// The FromGoldenCombs hives (C, H, K in the sample world's second row) follow the room. The
// example runs in its own process, so this one never loads the FromGoldenCombs assembly.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Runs the example program in a separate dotnet process on the sample world with fromgoldencombs
/// enabled, then checks the three hives in row z = 2 of each column in the report it prints. Shade
/// hives expect roomness -1, 12°C and the shadehouse line. Greenhouse hives expect roomness 1, 28°C
/// and the greenhouse line. Open-field hives expect roomness 0, 20°C and no info lines.
/// </summary>
public class FromGoldenCombsTests
{
    [Fact]
    public void HivesTakeTheRoomnessBonusAndLineOfTheirRoom()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string arg in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "example.dll"), Path.Combine(AppContext.BaseDirectory, "sample.world"),
            "--data", Worlds.DataDir(), "--mods", "fromgoldencombs" })
            start.ArgumentList.Add(arg);
        using Process example = Process.Start(start);
        // Reads all of the redirected output before waiting for exit, so a full pipe cannot block
        // the child process.
        string report = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        Assert.Equal(0, example.ExitCode);
        for (int i = 0; i < 3; i++)
        {
            // "CHK"[i] picks the hive label for position i, so i = 1 expects H at x 2 and at x 9.
            Assert.Equal(new[] { $"{"CHK"[i]} at {1 + i}, 1, 2: exits 0, skylight 0, shade roofs 8, non-skylight 0, cooling walls 0; roomness -1; temperature 12°C",
                "  Shadehouse temperature bonus: -8°C" }, BlockEntityTests.Entry(report, 1 + i, 2));
            Assert.Equal(new[] { $"{"CHK"[i]} at {8 + i}, 1, 2: exits 0, skylight 8, shade roofs 0, non-skylight 0, cooling walls 0; roomness 1; temperature 28°C",
                "  Greenhouse temperature bonus: +8°C" }, BlockEntityTests.Entry(report, 8 + i, 2));
            Assert.EndsWith("roomness 0; temperature 20°C", Assert.Single(BlockEntityTests.Entry(report, 14 + i, 2)));
        }
        // An in-process report without the mod has no entries in row z = 2.
        Assert.DoesNotContain(", 1, 2:", Worlds.Report(Worlds.Sample));
    }
}
