// The replaced room search classes rooms by their roofs; leaves that give shade
// close a room.
using Shadehouse;
using Vintagestory.GameContent;
using Xunit;

/// <summary>
/// Checks how RoomExtended classes rooms. Test rooms are built with 'S' or 'G' roofs, with or
/// without a wall gap, and other rooms are made directly from counts; each is compared against
/// GetRoomness. It also checks that leaves close a room only when configured to give shade, and
/// that the bonus text follows the configured bonus for each roomness.
/// </summary>
public class RoomTests
{
    [Theory]
    [InlineData('S', false, -1)]
    [InlineData('G', false, 1)]
    [InlineData('S', true, 0)]
    public void RoofAndWallsClassTheRoom(char roof, bool gap, int roomness)
    {
        using Host host = Worlds.Start(Worlds.Room('#', roof, gap));
        var room = Assert.IsType<RoomExtended>(Worlds.RoomAt(host, 1, 1, 1));
        Assert.Equal(roomness, room.GetRoomness());
        Assert.Equal(gap, room.ExitCount > 0);
        // Counts are checked only for closed rooms: an S roof gives one shade roof and no
        // skylight, and a G roof gives the opposite.
        if (!gap)
            Assert.Equal(roof == 'S' ? (1, 0) : (0, 1), (room.shadeRoofCount, room.SkylightCount));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LeavesCloseARoomOnlyWhenTheyGiveShade(bool leavesGiveShade)
    {
        // Walls and roof are leaves ('L'), with one more stone layer added on top.
        string underStone = Worlds.Room('L', 'L') + "layer\n###\n###\n###\n";
        using Host host = Worlds.Start(underStone, $"{{\"LeavesGiveShade\": {(leavesGiveShade ? "true" : "false")}}}");
        Room room = Worlds.RoomAt(host, 1, 1, 1);
        Assert.Equal(!leavesGiveShade, room.ExitCount > 0);
        Assert.Equal(leavesGiveShade, room.CoolingWallCount > 0);
    }

    /// <summary>
    /// The rows trace the rules. With no exits, 6 skylight, 3 non-skylight and 4 shade roofs give
    /// -1; 10, 2 and 3 give 1; 6, 3 and 3 give 0. One exit gives 0 even with 9 shade roofs.
    /// </summary>
    [Theory]
    [InlineData(6, 3, 4, 0, -1)]
    [InlineData(10, 2, 3, 0, 1)]
    [InlineData(6, 3, 3, 0, 0)]
    [InlineData(10, 0, 9, 1, 0)]
    public void RoomnessRules(int skylight, int nonSkylight, int shadeRoofs, int exits, int roomness)
    {
        var room = new RoomExtended { SkylightCount = skylight, NonSkylightCount = nonSkylight, shadeRoofCount = shadeRoofs, ExitCount = exits };
        Assert.Equal(roomness, room.GetRoomness());
    }

    [Fact]
    public void BonusTextFollowsTheSignAndAZeroBonusHasNone()
    {
        using Host host = Worlds.Start(Worlds.Sample, "{\"greenhouseBonus\": 0, \"shadehouseBonus\": -4}");
        // With shadehouseBonus -4 and greenhouseBonus 0, roomness -3 gives the -4 shadehouse line.
        // Roomness 1 (greenhouse, bonus 0) and roomness 0 both give null.
        Assert.Equal("Shadehouse temperature bonus: -4°C", RoomExtended.GetTempBonusString(-3));
        Assert.Null(RoomExtended.GetTempBonusString(1));
        Assert.Null(RoomExtended.GetTempBonusString(0));
    }
}
