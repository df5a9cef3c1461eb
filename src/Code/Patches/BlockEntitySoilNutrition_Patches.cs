/*
 * Rewrites the soil nutrition block entity's block info so it prints the shadehouse or greenhouse
 * bonus through RoomExtended instead of the code that read the roomness field. The transpiler
 * returns the list unchanged if CheckTempBonus is already called, and throws if the anchor is
 * missing. It replaces ten instructions starting at the this load before the last roomness read.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using Vintagestory.GameContent;
using HarmonyPatcher;
using System.Runtime.Serialization;

namespace Shadehouse.Code.Patches
{
    [HarmonyPatchCategory("ShadehouseBase")]
    [HarmonyPatch(typeof(BlockEntitySoilNutrition))]
    public class BlockEntitySoilNutrition_Patches : HarmonyPatcher.HarmonyPatcher
    {
        [HarmonyPatch("GetBlockInfo")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler_GetBlockInfo(IEnumerable<CodeInstruction> instructions, ILGenerator ilg)
        {
            List<CodeInstruction> instList = new(instructions);
            BlockEntitySoilNutrition_Patches patch = new BlockEntitySoilNutrition_Patches();
            return patch.Patch_BlockEntitySoilNutrition_GetBlockInfo(instList, ilg);
        }

        private List<CodeInstruction> Patch_BlockEntitySoilNutrition_GetBlockInfo(List<CodeInstruction> instList, ILGenerator ilg)
        {
            if (FindOperation(instList, OpCodes.Call,
                AccessTools.Method(typeof(BlockEntitySoilNutrition_Patches), nameof(CheckTempBonus)), out int index, reverse: true) == true)
                return instList; // Already patched

            // BlockEntityFastforwardGrowth is deliberate as BlockEntitySoilNutrition does not have the roomness
            // field but is inherits that same code in BlockEntityBeehive. "ffgrowth" lines are good to patch.
            if (FindOperation(instList, OpCodes.Ldfld, AccessTools.Field(typeof(BlockEntityFastForwardGrowth), "roomness"), out index, reverse: true) == false)
                throw new InvalidDataContractException(ToString() + ": Could not find start index to patch. Aborting");

            // Moves to the this load before the field read, which holds the branch label that is
            // moved below.
            index--; // remove label ref

            List<CodeInstruction> newInstList = new();
            // The new sequence calls CheckTempBonus(this, dsc), passing the block entity itself
            // rather than a field value.
            TryAddOp_Basic(newInstList, OpCodes.Ldarg_0);
            TryAddOp_Basic(newInstList, OpCodes.Ldarg_2);
            TryAddOp_Method(newInstList, OpCodes.Call, typeof(BlockEntitySoilNutrition_Patches), nameof(CheckTempBonus));

            // Move label from 'Ldarg_0' instruction to new list
            newInstList[0].MoveLabelsFrom(instList[index]);

            // Remove old instructions, splice in new ones
            instList.RemoveRange(index, 10);
            instList.InsertRange(index, newInstList);

            return instList;
        }

        /// <summary>
        /// Reads the Roomness property, so the line follows whatever value the entity reports; e.g.
        /// -1 appends the shadehouse line and 0 appends nothing.
        /// </summary>
        public static void CheckTempBonus(BlockEntitySoilNutrition soil, StringBuilder dsc)
        {
            RoomExtended.GetTempBonusString(soil.Roomness, dsc);
        }
    }
}
