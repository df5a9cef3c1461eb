/*
 * Three transpilers rewrite the beehive block entity so hives react to shadehouses as well as
 * greenhouses. OnScanForEmptySkep stores a roomness from CalcRoomness, which can be -1 for a
 * shadehouse as well as 1 for a greenhouse. TestHarvestable adds the configured temperature bonus
 * for that roomness, and GetBlockInfo shows the bonus text. Each transpiler builds a new patcher,
 * returns the list unchanged if its helper call is already present, and throws if its anchor on
 * the roomness field is missing. All three rely on fixed instruction counts around that anchor, so
 * they fit only the IL layout they were written against.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using HarmonyPatcher;
using System.Runtime.Serialization;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Shadehouse.Code.Patches
{
    [HarmonyPatchCategory("ShadehouseBase")]
    [HarmonyPatch(typeof(BlockEntityBeehive))]
    public class Beehive_Patches : HarmonyPatcher.HarmonyPatcher
    {
        [HarmonyPatch("GetBlockInfo")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler_GetBlockInfo(IEnumerable<CodeInstruction> instructions, ILGenerator ilg)
        {
            List<CodeInstruction> instList = new(instructions);
            Beehive_Patches patch = new Beehive_Patches();
            return patch.Patch_BlockEntityBeehive_GetBlockInfo(instList, ilg);
        }

        private List<CodeInstruction> Patch_BlockEntityBeehive_GetBlockInfo(List<CodeInstruction> instList, ILGenerator ilg)
        {
            // An existing CheckTempBonus call means the list was already rewritten, so it is
            // returned as is rather than spliced twice.
            if (FindOperation(instList, OpCodes.Call, AccessTools.Method(typeof(Beehive_Patches), nameof(CheckTempBonus)), out int index, reverse: true) == true)
                return instList; // Already patched

            // Searching backwards picks the last roomness load in the method.
            if (FindOperation(instList, OpCodes.Ldfld, AccessTools.Field(typeof(BlockEntityBeehive), "roomness"), out index, reverse: true) == false)
                throw new InvalidDataContractException(ToString() + ": Could not find start index to patch. Aborting");

            // Steps back to the instruction that loads this before the field read; that
            // instruction carries the branch label.
            index--; // remove label ref
            List<CodeInstruction> newInstList = new();
            // The new sequence calls CheckTempBonus(this.roomness, dsc), with dsc taken from
            // argument 2.
            TryAddOp_Basic(newInstList, OpCodes.Ldarg_0);
            TryAddOp_Field(newInstList, OpCodes.Ldfld, typeof(BlockEntityBeehive), "roomness");
            TryAddOp_Basic(newInstList, OpCodes.Ldarg_2);
            TryAddOp_Method(newInstList, OpCodes.Call, typeof(Beehive_Patches), nameof(CheckTempBonus));

            // Move label from 'Ldarg_0' instruction to new list
            newInstList[0].MoveLabelsFrom(instList[index]);

            // Remove old instructions, splice in new ones
            instList.RemoveRange(index, 11);
            instList.InsertRange(index, newInstList);

            return instList;
        }
        /// <summary>
        /// Appends a line only when the roomness gives a nonzero bonus; roomness is truncated to
        /// int, so 1 gives the greenhouse text and -1 the shadehouse text.
        /// </summary>
        public static void CheckTempBonus(float roomness, StringBuilder dsc)
        {
            RoomExtended.GetTempBonusString((int)roomness, dsc);
        }


        [HarmonyPatch("TestHarvestable")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler_TestHarvestable(IEnumerable<CodeInstruction> instructions, ILGenerator ilg)
        {
            List<CodeInstruction> instList = new(instructions);
            Beehive_Patches patch = new Beehive_Patches();
            return patch.Patch_BlockEntityBeehive_TestHarvestable(instList, ilg);
        }

        private List<CodeInstruction> Patch_BlockEntityBeehive_TestHarvestable(List<CodeInstruction> instList, ILGenerator ilg)
        {
            if (FindOperation(instList, OpCodes.Call, AccessTools.Method(typeof(Beehive_Patches), nameof(GetTempBonus)), out int index, reverse: false) == true)
                return instList; // Already patched

            // Searching forwards takes the first roomness read in the method.
            if (FindOperation(instList, OpCodes.Ldfld, AccessTools.Field(typeof(BlockEntityBeehive), "roomness"), out index, reverse: false) == false)
                throw new InvalidDataContractException(ToString() + ": Could not find start index to patch. Aborting");

            index--; // remove label ref

            List<CodeInstruction> newInstList = new();
            // Builds local1 = local1 + GetTempBonus(this.roomness); with the default config, a
            // roomness of -1 lowers local 1 by 8 and a roomness of 1 raises it by 8.
            TryAddOp_Basic(newInstList, OpCodes.Ldloc_1);
            TryAddOp_Basic(newInstList, OpCodes.Ldarg_0);
            TryAddOp_Field(newInstList, OpCodes.Ldfld, typeof(BlockEntityBeehive), "roomness");
            TryAddOp_Method(newInstList, OpCodes.Call, typeof(Beehive_Patches), nameof(GetTempBonus));
            TryAddOp_Basic(newInstList, OpCodes.Add);
            TryAddOp_Basic(newInstList, OpCodes.Stloc_1);

            // Move label from 'Ldarg_0' instruction to new list
            newInstList[0].MoveLabelsFrom(instList[index]);

            // Remove old instructions, splice in new ones
            instList.RemoveRange(index, 8);
            instList.InsertRange(index, newInstList);

            return instList;
        }

        /// <summary>
        /// Truncates roomness to int before the lookup, so only its sign after truncation matters:
        /// 0.5 becomes 0 and gives no bonus.
        /// </summary>
        private static float GetTempBonus(float roomness)
        {
            return RoomExtended.getTemperatureBonus((int)roomness);
        }


        [HarmonyPatch("OnScanForEmptySkep")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler_OnScanForEmptySkep(IEnumerable<CodeInstruction> instructions, ILGenerator ilg)
        {
            List<CodeInstruction> instList = new(instructions);
            Beehive_Patches patch = new Beehive_Patches();
            return patch.Patch_BlockEntityBeehive_OnScanForEmptySkep(instList, ilg);
        }


        private List<CodeInstruction> Patch_BlockEntityBeehive_OnScanForEmptySkep(List<CodeInstruction> instList, ILGenerator ilg)
        {
            if (FindOperation(instList, OpCodes.Call, AccessTools.Method(typeof(Beehive_Patches), nameof(CalcRoomness)), out int index, reverse: false) == true)
                return instList; // Already patched

            // The first store to roomness ends the block being replaced.
            if (FindOperation(instList, OpCodes.Stfld, AccessTools.Field(typeof(BlockEntityBeehive), "roomness"), out int endIndex, reverse: false) == false)
                throw new InvalidDataContractException(ToString() + ": Could not find start index to patch. Aborting");

            // The replaced block is the 15 instructions before that store plus the store itself,
            // 16 in all; e.g. a store at index 40 removes 25 through 40.
            index = endIndex - 15;

            List<CodeInstruction> newInstList = new();
            // The replacement sets this.roomness = CalcRoomness(local 0), so local 0 must hold the
            // Room looked up for the hive.
            TryAddOp_Basic(newInstList, OpCodes.Ldarg_0);
            TryAddOp_Basic(newInstList, OpCodes.Ldloc_0);
            TryAddOp_Method(newInstList, OpCodes.Call, typeof(Beehive_Patches), nameof(CalcRoomness));
            TryAddOp_Field(newInstList, OpCodes.Stfld, typeof(BlockEntityBeehive), "roomness");

            // Remove old instructions, splice in new ones
            instList.RemoveRange(index, (endIndex - index) + 1);
            instList.InsertRange(index, newInstList);

            return instList;
        }



        /// <summary>
        /// RoomExtended rooms give -1, 0 or 1 from GetRoomness. Other rooms get 1 only when closed
        /// and with more skylight than non-skylight blocks, else 0, and a null room gives 0.
        /// </summary>
        static float CalcRoomness(Room room)
        {
            if (room is RoomExtended roomExt)
                return roomExt.GetRoomness();
            return (room != null && room.SkylightCount > room.NonSkylightCount && room.ExitCount == 0 ? 1 : 0);
        }
    }

}
