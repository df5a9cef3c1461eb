/*
 * Replaces the game's room search with a flood fill that also counts shade from roofs. Starting at
 * the given block, it walks through open cells inside a 29-block cube centred on that block. For
 * every wall face it meets, it adds the face's heat retention. Faces that step past the room's
 * allowed growth count as exits. The first cell reached in each column is classed as sunlit,
 * shade-roofed or unlit. The visited cells are then packed into a bitset over the bounding box and
 * returned as a RoomExtended with all the counts, and the original method never runs.
 */
using HarmonyLib;
using System.Reflection.Emit;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Shadehouse.Code.Patches;

[HarmonyPatchCategory("ShadehouseBase")]
[HarmonyPatch(typeof(RoomRegistry))]
public static class RoomRegistry_Patches
{
    /// <summary>
    /// Prefix on FindRoomForPosition: returning false makes Harmony skip the game's version and use
    /// __result. The triple-underscore parameters are the registry's private fields, so the change
    /// to the iteration counter stays on the instance.
    /// </summary>
    [HarmonyPatch("FindRoomForPosition")]
    private static bool Prefix(BlockPos pos, ChunkRooms otherRooms, ref Room? __result, RoomRegistry __instance, ref int ___iteration, int[]? ___currentVisited, int[]? ___skyLightXZChecked, ICoreAPI ___api)
    {
        // blockAccess is read through Traverse because it is a non-public property of the
        // registry.
        var blockAccess = Traverse.Create(__instance).Property<ICachingBlockAccessor>("blockAccess").Value;
        QueueOfInt queueOfInt = new QueueOfInt();
        // Cells are packed as x<<10 | y<<5 | z, with each coordinate in 0..28 relative to the cube
        // corner, so the start cell 14,14,14 packs to 14798.
        queueOfInt.Enqueue(14 << 10 | 14 << 5 | 14);
        // The visited index is (x*29 + y)*29 + z, which is 12194 for the start cell.
        int index = (14 * 29 + 14) * 29 + 14;
        // Bumping the counter means marks left by earlier calls no longer equal iteration and read
        // as unvisited, so the shared arrays never need clearing.
        int iteration = ++___iteration;
        ___currentVisited[index] = iteration;
        // The wall counts sum retention, with out-of-world faces counted as non-cooling; the sky
        // counts are per column: sunlit, shade-roofed or unlit.
        int coolingWallCount = 0;
        int nonCoolingWallCount = 0;
        int skylightCount = 0;
        int shadeRoofCount = 0;
        int nonSkylightCount = 0;
        int exitcount = 0;
        blockAccess.Begin();
        bool chunksLoaded = true;
        int minX = 14;
        int minY = 14;
        int minZ = 14;
        int maxX = 14;
        int maxY = 14;
        int maxZ = 14;
        int offsetX = pos.X - 14;
        int offsetY = pos.Y - 14;
        int offsetZ = pos.Z - 14;
        // blockPos walks to each neighbour in turn while cellPos keeps the cell being expanded.
        BlockPos blockPos = new(pos.dimension);
        BlockPos cellPos = new(pos.dimension);
        while (queueOfInt.Count > 0)
        {
            int value = queueOfInt.Dequeue();
            int xOffset = value >> 10;
            int yOffset = (value >> 5) & 31;
            int zOffset = value & 31;
            blockPos.Set(offsetX + xOffset, offsetY + yOffset, offsetZ + zOffset);
            cellPos.Set(blockPos);
            // One else branch is enough because min never exceeds max on any axis.
            if (xOffset < minX)
                minX = xOffset;
            else if (xOffset > maxX)
                maxX = xOffset;
            if (yOffset < minY)
                minY = yOffset;
            else if (yOffset > maxY)
                maxY = yOffset;
            if (zOffset < minZ)
                minZ = zOffset;
            else if (zOffset > maxZ)
                maxZ = zOffset;
            Block block = blockAccess.GetBlock(cellPos);
            // Each face is tested first on the cell's own block and then on the neighbour, and any
            // non-zero retention makes that direction a wall the fill never passes.
            foreach (var blockFacing in BlockFacing.ALLFACES)
            {
                blockFacing.IterateThruFacingOffsets(blockPos);
                int retention = block.GetRetention(cellPos, blockFacing, EnumRetentionType.Heat);
                if (block.Id != 0 && retention != 0)
                {
                    switch (retention)
                    {
                        // Negative retention counts as cooling and is added as its absolute value,
                        // so -2 adds 2 to coolingWallCount.
                        case < 0:
                            coolingWallCount -= retention;
                            continue;
                        default:
                            nonCoolingWallCount += retention;
                            continue;
                    }
                }

                // A neighbour outside the valid world counts as one non-cooling wall face.
                if (!blockAccess.IsValidPos(blockPos))
                {
                    nonCoolingWallCount++;
                    continue;
                }

                Block neighbourBlock = blockAccess.GetBlock(blockPos);
                // This stays false once any neighbour lookup hits an unloaded chunk.
                chunksLoaded &= blockAccess.LastChunkLoaded;
                retention = neighbourBlock.GetRetention(blockPos, blockFacing.Opposite, EnumRetentionType.Heat);
                if (retention != 0)
                {
                    switch (retention)
                    {
                        case < 0:
                            coolingWallCount -= retention;
                            continue;
                        default:
                            nonCoolingWallCount += retention;
                            continue;
                    }
                }

                xOffset = blockPos.X - offsetX;
                yOffset = blockPos.Y - offsetY;
                zOffset = blockPos.Z - offsetZ;
                // Face indices run north, east, south, west, up, down. Stepping past the current
                // bounds is an exit when it leaves the cube or when the room already spans 14
                // cells on that axis. For example, moving west to x 13 with minX 14 and a span of
                // 1 just widens the room.
                bool shouldExit = blockFacing.Index switch
                {
                    0 => zOffset < minZ && (zOffset < 0 || (maxZ - minZ + 1 >= 14)),
                    1 => xOffset > maxX && (xOffset > 28 || (maxX - minX + 1 >= 14)),
                    2 => zOffset > maxZ && (zOffset > 28 || (maxZ - minZ + 1 >= 14)),
                    3 => xOffset < minX && (xOffset < 0 || (maxX - minX + 1 >= 14)),
                    4 => yOffset > maxY && (yOffset > 28 || (maxY - minY + 1 >= 14)),
                    5 => yOffset < minY && (yOffset < 0 || (maxY - minY + 1 >= 14)),
                    _ => false
                };
                if (shouldExit)
                {
                    exitcount++;
                    continue;
                }

                // Only open, non-exit neighbours get here, so the index stays inside the 29³
                // array.
                index = ((((xOffset * 29) + yOffset) * 29) + zOffset);
                if (___currentVisited[index] == iteration)
                    continue;
                ___currentVisited[index] = iteration;
                int columnIndex = (xOffset * 29) + zOffset;
                // The sky check runs once per XZ column per call, on the first cell of that column
                // to be reached.
                if (___skyLightXZChecked[columnIndex] < iteration)
                {
                    ___skyLightXZChecked[columnIndex] = iteration;
                    // Near-full sunlight marks the column as open to the sky unless a shade block
                    // lies above it.
                    if (blockAccess.GetLightLevel(blockPos, EnumLightLevelType.OnlySunLight) >= ___api.World.SunBrightness - 1)
                    {
                        bool isShaded = false;
                        var blockPosCopy = blockPos.Copy();

                        // Any block with its shade attribute set within 14 cells, starting at the
                        // lit cell itself, makes the column count as a shade roof instead of a
                        // skylight.
                        for (int i = 0; i < 14; i++) // check a max of 14 block upwards
                        {
                            var attributes = blockAccess.GetBlock(blockPosCopy).GetAttributes(blockAccess, blockPosCopy);
                            if (attributes != null)
                            {
                                isShaded = attributes["shade"].AsBool();
                                if (isShaded) break;
                            }
                            blockPosCopy.Y++;
                        }
                        if (isShaded)
                        {
                            shadeRoofCount++;
                        }
                        else
                        {
                            skylightCount++;
                        }
                    }
                    else
                    {
                        nonSkylightCount++;
                    }
                }

                // Only open, unvisited, non-exit cells are queued, so each cell is expanded once.
                queueOfInt.Enqueue((xOffset << 10) | (yOffset << 5) | zOffset);
            }
        }
        const int cubeSize = 29;
        int sizeX = maxX - minX + 1;
        int sizeY = maxY - minY + 1;
        int sizeZ = maxZ - minZ + 1;
        // The bitset holds one bit per cell of the bounding box, rounded up to whole bytes: a
        // 3×2×4 box has 24 cells and needs 3 bytes.
        byte[] posInRoomFlat = new byte[(sizeX * sizeY * sizeZ + 7) / 8];
        int visitedCount = 0;

        for (int dx = 0; dx < sizeX; dx++)
        {
            for (int dy = 0; dy < sizeY; dy++)
            {
                // This is the visited-array position for this x and y at minZ, and dz then steps
                // along z.
                index = ((((dx + minX) * cubeSize) + dy + minY) * cubeSize) + minZ;
                for (int dz = 0; dz < sizeZ; dz++)
                {
                    if (___currentVisited[index + dz] == iteration)
                    {
                        // The bitset orders cells x fastest, then z, then y, which differs from
                        // the visited-array order.
                        int idx = (dy * sizeZ + dz) * sizeX + dx;
                        posInRoomFlat[idx / 8] |= (byte)(1 << (idx % 8));
                        visitedCount++;
                    }
                }
            }
        }
        // A room is small when every extent is at most 7, or when it has at most 150 cells and one
        // extent of up to 9.
        bool isSmall = sizeX <= 7 && sizeY <= 7 && sizeZ <= 7;
        if (!isSmall)
        {
            if (visitedCount <= 150 && (
                ((sizeX <= 9 && sizeY <= 7 && sizeZ <= 7) || (sizeX <= 7 && sizeY <= 9 && sizeZ <= 7) || (sizeX <= 7 && sizeY <= 7 && sizeZ <= 9))))
            {
                isSmall = true;
            }
        }
        // IsSmallRoom also requires zero exits, and AnyChunkUnloaded is 1 when any neighbour
        // lookup hit an unloaded chunk.
        __result = new RoomExtended()
        {
            CoolingWallCount = coolingWallCount,
            NonCoolingWallCount = nonCoolingWallCount,
            SkylightCount = skylightCount,
            shadeRoofCount = shadeRoofCount,
            NonSkylightCount = nonSkylightCount,
            ExitCount = exitcount,
            AnyChunkUnloaded = (!chunksLoaded) ? 1 : 0,
            Location = new Cuboidi(offsetX + minX, offsetY + minY, offsetZ + minZ, offsetX + maxX, offsetY + maxY, offsetZ + maxZ),
            PosInRoom = posInRoomFlat,
            IsSmallRoom = isSmall && exitcount == 0
        };
        return false;
    }
}
