/*
 * Replaces the fruit tree root's greenhouse bonus so extended rooms can also give the negative
 * shadehouse bonus; the original method is always skipped.
 */
using HarmonyLib;
using System.Reflection.Emit;
using Vintagestory.GameContent;
using Shadehouse.Code.ModConfig;

namespace Shadehouse.Code.Patches
{
    [HarmonyPatchCategory("ShadehouseBase")]
    [HarmonyPatch(typeof(FruitTreeRootBH))]
    public static class FruitTreeRootBH_Patches
    {
        [HarmonyPatch("getGreenhouseTempBonus")]
        static bool Prefix(ref float __result, 
            Vintagestory.API.Common.BlockEntity ___Blockentity,
            RoomRegistry ___roomreg,
            Vintagestory.API.Common.ICoreAPI ___Api)
        {
            // A null room registry, or no room at this position, leads past both checks to a bonus
            // of 0.
            Room startingRoom = ___roomreg?.GetRoomForPosition(___Blockentity.Pos);
            if (startingRoom is RoomExtended roomExt)
            {
                // This can be the configured greenhouse or shadehouse bonus, or 0 for a room with
                // exits.
                __result = roomExt.getTemperatureBonus();
                return false; // skip original method
            }
            // Is greenhouse? +8 C heatstrike temp bonus
            if (startingRoom != null && startingRoom.SkylightCount > startingRoom.NonSkylightCount && startingRoom.ExitCount == 0)
            {
                // Non-extended rooms can only warm, using the configured greenhouse value.
                __result = ShadehouseModSystem.ShadehouseConfig.greenhouseBonus;
                return false; // skip original method
            }
            __result = 0f;
            return false;
        }
    }
}
