// Beehives, farmland and crops, fruit trees and wild berry bushes in the sample
// world's shadehouse (x 1-4), greenhouse (x 8-11) and open field (x 14-17).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Text;
using HarmonyLib;
using Shadehouse.Code.Patches;
using Vintagestory.GameContent;
using Xunit;

/// <summary>
/// Checks that block entities report and use the room temperature bonus. Entry cuts the sample
/// world's report into per-entity entries, and the theories compare the shadehouse, greenhouse and
/// open-field columns. Other tests drive a hosted world directly by joining players and ticking a
/// fruit tree. The last two call each patch class's transpiler by reflection with hand-built
/// instruction lists.
/// </summary>
public class BlockEntityTests
{
    /// <summary>The report's header and info lines for the block entity at x, 1, z.</summary>
    public static string[] Entry(string report, int x, int z = 1)
    {
        // Drops every line before the first one containing " at x, 1, z:". If no header matches,
        // lines is empty and Entry returns an empty array. For example, Entry(report, 9) starts at
        // the line holding " at 9, 1, 1:".
        var lines = report.Split('\n').SkipWhile(l => !l.Contains($" at {x}, 1, {z}:")).ToArray();
        // Keeps the header plus the lines after it that are indented by two spaces, stopping at
        // the first unindented line, which is the next entity's header.
        return lines.Take(1).Concat(lines.Skip(1).TakeWhile(l => l.StartsWith("  "))).ToArray();
    }

    /// <summary>
    /// index picks the entity in each column: the shade entity at x 1 + index, the greenhouse one
    /// at 8 + index and the open one at 14 + index. A null ownLine means the entity has no line of
    /// its own, and OfType&lt;string&gt; then drops it from the expected lists.
    /// </summary>
    [Theory]
    [InlineData(0, "-1", null)]
    [InlineData(1, "-1", "  Crop grown: 1 h")]
    [InlineData(2, "-", "  Foliage: Plain")]
    [InlineData(3, "-1", "  Bush grown: 1 h")]
    public void ShadehouseCoolsGreenhouseWarmsOpenFieldLeavesAlone(int index, string shadeRoomness, string ownLine)
    {
        string report = Worlds.Report(Worlds.Sample);
        string[] shade = Entry(report, 1 + index), green = Entry(report, 8 + index), open = Entry(report, 14 + index);
        // Shade entries expect 12°C and greenhouse entries 28°C, on either side of the open
        // field's 20°C, which matches the -8 and +8 bonus lines checked below.
        Assert.EndsWith($"roomness {shadeRoomness}; temperature 12°C", shade[0]);
        Assert.EndsWith("temperature 28°C", green[0]);
        Assert.EndsWith("temperature 20°C", open[0]);
        Assert.Equal(new[] { ownLine, "  Shadehouse temperature bonus: -8°C" }.OfType<string>(), shade.Skip(1));
        Assert.Equal(new[] { ownLine, "  Greenhouse temperature bonus: +8°C" }.OfType<string>(), green.Skip(1));
        Assert.Equal(new[] { ownLine }.OfType<string>(), open.Skip(1));
    }

    [Fact]
    public void AZeroGreenhouseBonusNeitherWarmsNorShows()
    {
        // With greenhouseBonus 0, the greenhouse column x 8-11 reads the same 20°C as the open
        // field, and none of its lines mention Greenhouse.
        string report = Worlds.Report(Worlds.Sample, "{\"greenhouseBonus\": 0}");
        foreach (int x in new[] { 8, 9, 10, 11 })
        {
            Assert.EndsWith("temperature 20°C", Entry(report, x)[0]);
            Assert.DoesNotContain(Entry(report, x), l => l.Contains("Greenhouse"));
        }
    }

    [Fact]
    public void AJoiningPlayerGetsEveryFullUpdateButOnlyAChangedRoomnessMarksDirty()
    {
        using Host host = Worlds.Start(Worlds.Sample);
        // Worlds.Console captures what the logger prints while the player joins. Each count is the
        // number of pieces after splitting on the phrase, minus one.
        string joined = Worlds.Console(host.JoinPlayer);
        Assert.Equal(4, joined.Split("sent to the clients").Length - 1);
        Assert.Contains("BlockEntitySoilNutrition at 2, 1, 1 sent", joined);
        // Every join sends six full updates to the player. Only four "sent to the clients"
        // messages appear on the first join and none on the second, so clients are told only when
        // a roomness changed.
        Assert.Equal(6, joined.Split("full update sent to the player").Length - 1);
        // The soil-nutrition entity at index 1 holds roomness -1 after the join.
        Assert.Equal(-1, ((BlockEntitySoilNutrition)host.Entities[1].Entity).Roomness);
        string again = Worlds.Console(host.JoinPlayer);
        Assert.DoesNotContain("sent to the clients", again);
        Assert.Equal(6, again.Split("full update sent to the player").Length - 1);
    }

    [Fact]
    public void ADeadAndBareTreeShowsNoLineButItsRootIsCooled()
    {
        using Host host = Worlds.Start(Worlds.Sample);
        var tree = (BlockEntityFruitTreePart)host.Entities[2].Entity;
        // Setting DeadAndBare and then ticking once shows that the foliage line replaces the bonus
        // line in the block info. The tick still lowers the tree to 12, which is 8 below the open
        // field's 20°C.
        tree.FoliageState = EnumFoliageState.DeadAndBare;
        tree.OnTick(1);
        var info = new StringBuilder();
        // GetBlockInfo is called with a null player, and the expected text is only the foliage
        // line and a newline.
        tree.GetBlockInfo(null, info);
        Assert.Equal("Foliage: DeadAndBare" + Environment.NewLine, info.ToString());
        Assert.Equal(12, tree.Temperature);
    }

    /// <summary>
    /// Each row names a patch class, one of its transpiler methods, and the helper whose call the
    /// second theory places in the instruction list.
    /// </summary>
    public static TheoryData<Type, string, string> Transpilers => new()
    {
        { typeof(Beehive_Patches), "Transpiler_GetBlockInfo", "CheckTempBonus" },
        { typeof(Beehive_Patches), "Transpiler_TestHarvestable", "GetTempBonus" },
        { typeof(Beehive_Patches), "Transpiler_OnScanForEmptySkep", "CalcRoomness" },
        { typeof(BlockEntityFastForwardGrowth_Patches), "Transpiler_Update", "GetTempBonus" },
        { typeof(BlockEntitySoilNutrition_Patches), "Transpiler_GetBlockInfo", "CheckTempBonus" },
    };

    /// <summary>
    /// Invokes the static transpiler by reflection, passing the instruction list and null as its
    /// second argument. Any exception it throws therefore arrives wrapped in
    /// TargetInvocationException.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpile(Type patches, string transpiler, List<CodeInstruction> instructions) =>
        (IEnumerable<CodeInstruction>)AccessTools.Method(patches, transpiler).Invoke(null, new object[] { instructions, null });

    [Theory]
    [MemberData(nameof(Transpilers))]
    public void ATranspilerWithoutItsAnchorThrows(Type patches, string transpiler, string helper)
    {
        // A list holding only ret lacks the instruction the transpiler searches for, and the inner
        // exception must be InvalidDataContractException.
        var error = Assert.Throws<TargetInvocationException>(() => Transpile(patches, transpiler, new() { new CodeInstruction(OpCodes.Ret) }));
        Assert.IsType<InvalidDataContractException>(error.InnerException);
    }

    [Theory]
    [MemberData(nameof(Transpilers))]
    public void ATranspilerThatFindsItsCallLeavesTheListAsItIs(Type patches, string transpiler, string helper)
    {
        // When a call to the helper is already present, the transpiler is expected to return a
        // sequence equal to the list it was given.
        var instructions = new List<CodeInstruction> { new(OpCodes.Call, AccessTools.Method(patches, helper)), new(OpCodes.Ret) };
        Assert.Equal(instructions, Transpile(patches, transpiler, instructions));
    }
}
