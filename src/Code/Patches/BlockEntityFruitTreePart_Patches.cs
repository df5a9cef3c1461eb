/*
 * Adds the shadehouse or greenhouse line to a fruit tree part's block info after the original
 * text, unless the tree is dead and bare. The room is found through the farming mod system's room
 * registry on the client. Extended rooms use their own roomness; other rooms count as a greenhouse
 * (1) only when closed with more skylight than non-skylight blocks.
 */
using HarmonyLib;
using System.Reflection.Emit;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Shadehouse.Code.Patches
{
    [HarmonyPatchCategory("ShadehouseBase")]
    [HarmonyPatch(typeof(BlockEntityFruitTreePart))]
    public static class BlockEntityFruitTreePart_Patches
    {
        [HarmonyPatch("GetBlockInfo")]
        static void Postfix(IPlayer forPlayer, StringBuilder dsc, BlockEntityFruitTreePart __instance,
            EnumFoliageState ___FoliageState,
            Vintagestory.API.Client.ICoreClientAPI ___capi)
        {
            if (___FoliageState == EnumFoliageState.DeadAndBare)
                return;

            // Returns early when the farming system, its registry or a room at this position is
            // missing, so no line is added.
            ModSystemFarming msfarm = ___capi.ModLoader.GetModSystem<ModSystemFarming>(true);
            if (msfarm == null || msfarm.Roomreg == null)
                return;

            var startingRoom = msfarm.Roomreg.GetRoomForPosition(__instance.Pos);
            if (startingRoom == null)
                return;

            int roomness = 0;
            if (startingRoom is RoomExtended roomExt)
                roomness = roomExt.GetRoomness();
            else
            {
                // The vanilla greenhouse rule raises roomness from 0 to 1; ordinary rooms never
                // get -1.
                if (startingRoom.SkylightCount > startingRoom.NonSkylightCount && startingRoom.ExitCount == 0)
                    roomness++;
            }

            RoomExtended.GetTempBonusString(roomness, dsc);

        }
    }
}
