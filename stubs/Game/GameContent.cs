/*
 * Stand-in for the game content that the Shadehouse mod patches: the room registry and its rooms,
 * the farming system, beehives, farmland (soil nutrition) and wild berry bushes (fast-forward
 * growth), fruit tree parts and their root behaviour. Each is a plain game with its own greenhouse
 * rule: a closed room with more skylight than not has roomness 1, which warms by 5 °C and shows
 * the line "Greenhouse: +5°C". The methods the mod's transpilers cut are written in the shape
 * those transpilers expect: the instruction counts, anchors and locals named beside each.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    public class Room
    {
        public int ExitCount, SkylightCount, NonSkylightCount, CoolingWallCount, NonCoolingWallCount, AnyChunkUnloaded;
        public bool IsSmallRoom;
        public Cuboidi Location;
        public byte[] PosInRoom;

        /// <summary>The game's greenhouse rule: 1 for a closed room with more skylight than not, else 0.</summary>
        public static int GreenhouseRoomness(Room room) =>
            room != null && room.SkylightCount > room.NonSkylightCount && room.ExitCount == 0 ? 1 : 0;
    }

    public class ChunkRooms { }

    public class RoomRegistry : ModSystem
    {
        ICoreAPI api;
        int iteration;
        int[] currentVisited = new int[29 * 29 * 29];
        int[] skyLightXZChecked = new int[29 * 29];
        ICachingBlockAccessor blockAccess { get; set; }

        public override void Start(ICoreAPI api)
        {
            this.api = api;
            blockAccess = api.World.BlockAccessor;
        }

        /// <summary>Rooms are not cached: every call searches anew.</summary>
        public Room GetRoomForPosition(BlockPos pos) => FindRoomForPosition(pos, null);

        /// <summary>
        /// The game's own search: a flood fill through the cells whose faces hold no heat, up to
        /// 14 cells from pos on each axis; a step beyond is an exit, and each cell counts as
        /// skylight when the sun reaches it nearly undimmed.
        /// </summary>
        Room FindRoomForPosition(BlockPos pos, ChunkRooms otherRooms)
        {
            Room room = new Room();
            var visited = new HashSet<(int, int, int)> { (pos.X, pos.Y, pos.Z) };
            var queue = new Queue<BlockPos>();
            queue.Enqueue(pos.Copy());
            while (queue.Count > 0)
            {
                BlockPos cell = queue.Dequeue();
                if (blockAccess.GetLightLevel(cell, EnumLightLevelType.OnlySunLight) >= api.World.SunBrightness - 1)
                    room.SkylightCount++;
                else
                    room.NonSkylightCount++;
                BlockPos next = cell.Copy();
                foreach (BlockFacing facing in BlockFacing.ALLFACES)
                {
                    facing.IterateThruFacingOffsets(next);
                    int retention = blockAccess.IsValidPos(next) ? blockAccess.GetBlock(next).GetRetention(next, facing.Opposite, EnumRetentionType.Heat) : 1;
                    if (retention > 0)
                        room.NonCoolingWallCount += retention;
                    else if (retention < 0)
                        room.CoolingWallCount -= retention;
                    else if (Math.Abs(next.X - pos.X) > 14 || Math.Abs(next.Y - pos.Y) > 14 || Math.Abs(next.Z - pos.Z) > 14)
                        room.ExitCount++;
                    else if (visited.Add((next.X, next.Y, next.Z)))
                        queue.Enqueue(next.Copy());
                }
            }
            return room;
        }
    }

    public class ModSystemFarming : ModSystem
    {
        public RoomRegistry Roomreg;

        public override void Start(ICoreAPI api) { Roomreg = api.ModLoader.GetModSystem<RoomRegistry>(); }
    }

    public class BlockEntityBeehive : BlockEntity
    {
        public float roomness;
        RoomRegistry roomreg;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            roomreg = api.ModLoader.GetModSystem<RoomRegistry>();
        }

        public override void OnTick(float dt)
        {
            OnScanForEmptySkep(dt);
            TestHarvestable(dt);
        }

        /// <summary>The room is local 0; the roomness store is the 16 instructions up to stfld.</summary>
        void OnScanForEmptySkep(float dt)
        {
            Room room = roomreg?.GetRoomForPosition(Pos);
            roomness = (float)(room != null && room.SkylightCount > room.NonSkylightCount && room.ExitCount == 0 ? 1 : 0);
        }

        /// <summary>The temperature is local 1; the greenhouse bonus is 8 instructions.</summary>
        void TestHarvestable(float dt)
        {
            ClimateCondition conds = Api.World.BlockAccessor.GetClimateAt(Pos);
            if (conds == null)
                return;
            float temperature = conds.Temperature;
            if (roomness > 0)
                temperature += 5;
            Temperature = temperature;
        }

        /// <summary>The greenhouse line is 11 instructions from the roomness load.</summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            if (roomness > 0)
                dsc.Append(Lang.Get("Greenhouse: +5°C")).AppendLine();
        }
    }

    public class BlockEntityFastForwardGrowth : BlockEntity
    {
        public int roomness;
        /// <summary>Hours grown.</summary>
        public float Growth;
        ModSystemFarming msFarming;
        BlockPos upPos;

        public int Roomness => roomness;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            msFarming = api.ModLoader.GetModSystem<ModSystemFarming>();
            upPos = Pos.UpCopy();
        }

        public override void OnTick(float dt)
        {
            roomness = GetRoomness();
            Update(dt);
            base.OnTick(dt);
        }

        /// <summary>
        /// Catches up dt hours. The climate is local 4 (loaded with ldloc.s); the greenhouse bonus
        /// is 10 instructions from the roomness load; the rain-map check runs from 7 instructions
        /// before its call to 10 after it, and skips the hour for a plant that rain cannot reach.
        /// </summary>
        void Update(float dt)
        {
            IBlockAccessor blockAccessor = Api.World.BlockAccessor;
            int hours = Math.Max(1, (int)dt);
            float temperatureSum = 0;
            for (int hour = 0; hour < hours; hour++)
            {
                ClimateCondition conds = blockAccessor.GetClimateAt(upPos);
                if (roomness > 0)
                    conds.Temperature += 5;
                temperatureSum += conds.Temperature;
                if (blockAccessor.GetRainMapHeightAt(upPos.X, upPos.Z) != Pos.Y)
                {
                    Api.Logger.Notification("A roofed-over plant gets no rain and does not grow");
                    continue;
                }
                Growth++;
            }
            Temperature = temperatureSum / hours;
        }

        int GetRoomness() => Room.GreenhouseRoomness(msFarming.Roomreg?.GetRoomForPosition(upPos));

        /// <summary>Called when a player joins: sends this entity's full state to that player.</summary>
        public void SendFullUpdateToClient(ICoreServerAPI sapi, IServerPlayer player) =>
            Api.Logger.Notification($"{GetType().Name} at {Pos}: full update sent to the player");
    }

    /// <summary>Farmland; its crop grows in the cell above.</summary>
    public class BlockEntitySoilNutrition : BlockEntityFastForwardGrowth
    {
        /// <summary>The greenhouse line is the last 10 instructions from the roomness load.</summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine(Lang.Get("Crop grown: {0} h", Growth));
            if (roomness > 0)
                dsc.AppendLine(Lang.Get("Greenhouse: +5°C"));
        }
    }

    public class BlockEntityWildFruitingBush : BlockEntityFastForwardGrowth
    {
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            if (roomness > 0)
                dsc.AppendLine(Lang.Get("Greenhouse: +5°C"));
        }
    }

    /// <summary>A wild bush's fruiting: its block info tells how long the bush has grown.</summary>
    public class BEBehaviorFruiting : BlockEntityBehavior
    {
        public BEBehaviorFruiting(BlockEntity blockentity) : base(blockentity) { }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) =>
            dsc.AppendLine(Lang.Get("Bush grown: {0} h", ((BlockEntityFastForwardGrowth)Blockentity).Growth));
    }

    public enum EnumFoliageState { Plain, DeadAndBare }

    public class BlockEntityFruitTreePart : BlockEntity
    {
        public EnumFoliageState FoliageState;
        ICoreClientAPI capi;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            capi = api as ICoreClientAPI;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            dsc.AppendLine(Lang.Get("Foliage: {0}", FoliageState));
        }
    }

    /// <summary>The root of a fruit tree: its tick sets the part's temperature.</summary>
    public class FruitTreeRootBH : BlockEntityBehavior
    {
        RoomRegistry roomreg;

        public FruitTreeRootBH(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            roomreg = api.ModLoader.GetModSystem<RoomRegistry>();
        }

        public override void OnTick(float dt) =>
            Blockentity.Temperature = Api.World.BlockAccessor.GetClimateAt(Blockentity.Pos).Temperature + getGreenhouseTempBonus();

        float getGreenhouseTempBonus() => 5 * Room.GreenhouseRoomness(roomreg?.GetRoomForPosition(Blockentity.Pos));
    }
}
