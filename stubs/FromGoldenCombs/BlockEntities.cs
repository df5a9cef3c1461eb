/*
 * Stand-in for the FromGoldenCombs mod's three hives. Each keeps its own roomness by the game's
 * plain greenhouse rule (a closed room with more skylight than not: 1), is warmed 5 °C by it, and
 * shows the line "Greenhouse: +5°C"; its GetBlockInfo has that line from the roomness load to the
 * AppendLine call and the pop after it, where the Shadehouse mod's transpiler cuts.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace FromGoldenCombs.BlockEntities
{
    static class Hive
    {
        public static Room RoomAt(BlockEntity be) => be.Api.ModLoader.GetModSystem<RoomRegistry>().GetRoomForPosition(be.Pos);
        public static float OutdoorTemperature(BlockEntity be) => be.Api.World.BlockAccessor.GetClimateAt(be.Pos).Temperature;
    }

    public class BECeramicBroodPot : BlockEntity
    {
        int _roomness;

        public override void OnTick(float dt)
        {
            _roomness = CalculateRoomness(Hive.RoomAt(this));
            Temperature = Hive.OutdoorTemperature(this) + GetGreenhouseBonus();
        }

        public int CalculateRoomness(Room room) => Room.GreenhouseRoomness(room);
        public float GetGreenhouseBonus() => _roomness > 0 ? 5 : 0;

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            if (_roomness > 0)
                dsc.AppendLine(Lang.Get("Greenhouse: +5°C"));
        }
    }

    public class BEFGCBeehive : BlockEntity
    {
        int _roomness;

        public override void OnTick(float dt)
        {
            _roomness = CalculateRoomness(Hive.RoomAt(this));
            Temperature = Hive.OutdoorTemperature(this) + GetGreenhouseBonus();
        }

        public int CalculateRoomness(Room room) => Room.GreenhouseRoomness(room);
        public float GetGreenhouseBonus() => _roomness > 0 ? 5 : 0;

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            if (_roomness > 0)
                dsc.AppendLine(Lang.Get("Greenhouse: +5°C"));
        }
    }

    public class BELangstrothStack : BlockEntity
    {
        int _roomness;

        public override void OnTick(float dt)
        {
            _roomness = CalculateRoomness(Hive.RoomAt(this));
            Temperature = Hive.OutdoorTemperature(this) + GetGreenhouseBonus();
        }

        public int CalculateRoomness(Room room) => Room.GreenhouseRoomness(room);
        public float GetGreenhouseBonus() => _roomness > 0 ? 5 : 0;

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            if (_roomness > 0)
                dsc.AppendLine(Lang.Get("Greenhouse: +5°C"));
        }
    }
}
