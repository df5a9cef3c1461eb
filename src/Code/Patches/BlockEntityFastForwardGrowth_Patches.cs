/*
 * Transpiles the fast-forward growth update so the room's temperature bonus, including shadehouse
 * cooling, is added to the climate used for growth, and removes a rain-map height check from it.
 * The GetRoomness prefix returns the extended roomness for extended rooms and otherwise runs the
 * original. The SendFullUpdateToClient prefix recomputes roomness through that method, then stores
 * it and marks the entity dirty when it changed, before the original sends the full update.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using System;
using System.Runtime.Serialization;
using HarmonyPatcher;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Server;

namespace Shadehouse.Code.Patches
{
    [HarmonyPatchCategory("ShadehouseBase")]
    [HarmonyPatch(typeof(BlockEntityFastForwardGrowth))]
    public class BlockEntityFastForwardGrowth_Patches : HarmonyPatcher.HarmonyPatcher
    {
        [HarmonyPatch("Update")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler_Update(IEnumerable<CodeInstruction> instructions, ILGenerator ilg)
        {
            List<CodeInstruction> instList = new(instructions);
            BlockEntityFastForwardGrowth_Patches patch = new BlockEntityFastForwardGrowth_Patches();
            return patch.Patch_BlockEntityFastForwardGrowth_Update(instList, ilg);
        }

        private List<CodeInstruction> Patch_BlockEntityFastForwardGrowth_Update(List<CodeInstruction> instList, ILGenerator ilg)
        {
            if (FindOperation(instList, OpCodes.Call,
                AccessTools.Method(typeof(BlockEntityFastForwardGrowth_Patches), nameof(GetTempBonus)), out int index, reverse: true) == true)
                return instList; // Already patched

            // The backwards search finds the last roomness read; index-- then moves to the this
            // load before it.
            if (FindOperation(instList, OpCodes.Ldfld, AccessTools.Field(typeof(BlockEntityFastForwardGrowth), "roomness"), out index, reverse: true) == false)
                throw new InvalidDataContractException(ToString() + ": Could not find start index to patch. Aborting");

            index--; // remove label ref

            List<CodeInstruction> newInstList = new();
            // The new sequence calls GetTempBonus(this.roomness, climate), which edits the climate
            // object in place and leaves nothing on the stack.
            TryAddOp_Basic(newInstList, OpCodes.Ldarg_0);
            TryAddOp_Field(newInstList, OpCodes.Ldfld, typeof(BlockEntityFastForwardGrowth), "roomness");

            // use the same climate as the newly inserted method. 
            TryAddOp_Basic(newInstList, OpCodes.Ldloc_S, FindLocalVariable(instList, OpCodes.Stloc_S, typeof(ClimateCondition), reverse: false));

            TryAddOp_Method(newInstList, OpCodes.Call, typeof(BlockEntityFastForwardGrowth_Patches), nameof(GetTempBonus));

            // Move label from 'Ldarg_0' instruction to new list
            newInstList[0].MoveLabelsFrom(instList[index]);

            // Remove old instructions, splice in new ones
            instList.RemoveRange(index, 10);
            // Ten instructions from the this load onward are replaced by the four built above.
            instList.InsertRange(index, newInstList);

            // Runs after the splice and searches the list again, so its offsets are taken from the
            // rewritten list.
            RemoveRainHeightCheck(instList);

            return instList;
        }

        void RemoveRainHeightCheck(List<CodeInstruction> instList)
        {
            // Anchors on the first callvirt of GetRainMapHeightAt(int, int).
            if (FindOperation(instList, OpCodes.Callvirt, AccessTools.Method(typeof(IBlockAccessor), 
                nameof(IBlockAccessor.GetRainMapHeightAt), new Type[] { typeof(int), typeof(int) }), out int index, reverse: false) == false)
                throw new InvalidDataContractException(ToString() + ": Could not find start index to patch. Aborting");
            // remove instructions from
            //   if (civilDawn || chicory.blockAccess.GetRainMapHeightAt(posX, posZ) == posY)
            // to
            //    { int num4 = (int)chicory.GetWet(); ... }
            int startRemoval = index - 7;
            // Removes 18 instructions, from 7 before the call to 10 after it; e.g. a call at 50
            // removes 43 through 60.
            int endRemoval = index + 10;
            instList.RemoveRange(startRemoval, endRemoval - startRemoval + 1);


        }


        /// <summary>
        /// Adds the bonus for the roomness sign directly to the climate; with defaults, a roomness
        /// of -1 turns 20 degrees into 12.
        /// </summary>
        static void GetTempBonus(int roomness, ClimateCondition conds)
        {
            conds.Temperature += RoomExtended.getTemperatureBonus(roomness);
        }

        [HarmonyPatch("GetRoomness")]
        static bool Prefix(ModSystemFarming ___msFarming, BlockPos ___upPos, ref int __result)
        {
            // Defaults to 0. When the room is not extended, or there is no room registry, the
            // original method runs and sets the result itself.
            __result = 0;
            Room roomForPosition = ___msFarming.Roomreg?.GetRoomForPosition(___upPos);
            if (roomForPosition is RoomExtended roomExt)
            {
                __result = roomExt.GetRoomness();
                return false;
            }
            return true;
        }



        [HarmonyPatch("SendFullUpdateToClient")]
        static bool Prefix(ICoreServerAPI sapi, IServerPlayer player, ModSystemFarming ___msFarming,
           BlockEntityFastForwardGrowth __instance, ref int ___roomness, BlockPos ___Pos)
        {
            // this method was not exposed and I can't edit it so I am firing the original method, then checking
            // if it changed and sending an update
            if (getRoomness == null)
                getRoomness = AccessTools.Method(typeof(BlockEntityFastForwardGrowth), "GetRoomness");
            // The reflection call to GetRoomness goes through the prefix above, so an extended
            // room yields its -1, 0 or 1; the MethodInfo is looked up once and kept in the static
            // field.
            int roomnessNow = (int)getRoomness.Invoke(__instance, null);
            // Only a changed value is stored and marked dirty; e.g. a stored 1 and a recomputed -1
            // sets -1 and calls MarkDirty.
            if (___roomness != roomnessNow)
            {
                ___roomness = roomnessNow;
                __instance.MarkDirty();
            }

            // The original method then sends the full update to the player.
            return true;
        }


        static MethodInfo getRoomness;
        static PropertyInfo getRainHeightOffset;
    }
}
