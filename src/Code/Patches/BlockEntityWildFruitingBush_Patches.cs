/*
 * Replaces the wild fruiting bush's block info: it runs every behaviour's GetBlockInfo, then
 * appends the shadehouse or greenhouse line for the stored roomness, and skips the original
 * method.
 */
using HarmonyLib;
using System.Reflection.Emit;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Server;
using Vintagestory.API.Client;

namespace Shadehouse.Code.Patches
{
    [HarmonyPatchCategory("ShadehouseBase")]
    [HarmonyPatch(typeof(BlockEntityWildFruitingBush))]
    public static class BlockEntityWildFruitingBush_Patches
    {
        [HarmonyPatch("GetBlockInfo")]
        static bool Prefix(IPlayer forPlayer, StringBuilder dsc, BlockEntityWildFruitingBush __instance,
            int ___roomness)
        {

            // execute all code up until Useless Instructions
            foreach (BlockEntityBehavior behavior in __instance.Behaviors)
                behavior.GetBlockInfo(forPlayer, dsc);
            RoomExtended.GetTempBonusString(___roomness, dsc);
            // Returning false means the original method's own text is never added.
            return false;
        }
    }
}
