/*
 * Rewrites the GetBlockInfo methods of three FromGoldenCombs hive block entities so that their
 * roomness output is produced by this modification's temperature bonus text. Each transpiler only
 * names its target type and hands the instruction list to a shared instance method. That method
 * uses the HarmonyPatcher helpers to find the old roomness output, cut it out and insert a call to
 * CheckTempBonus with the _roomness field and the description builder. A method that already calls
 * CheckTempBonus is returned unchanged. A missing start or end instruction aborts patching with an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using HarmonyPatcher;
using Shadehouse.Code.Patches;
using System.Runtime.Serialization;
using System.Reflection;

namespace Shadehouse.Code.Compatibility.FromGoldenCombs;

[HarmonyPatchCategory("Shadehouse-FGC")]
[HarmonyPatch]
internal class GetBlockInfo_Patch : HarmonyPatcher.HarmonyPatcher
{
    [HarmonyPatch("FromGoldenCombs.BlockEntities.BECeramicBroodPot", "GetBlockInfo", MethodType.Normal)]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler_BECeramicBroodPot(IEnumerable<CodeInstruction> instructions, ILGenerator ilg)
    {
        var instList = new List<CodeInstruction>(instructions);
        // An instance is created because the shared rewrite method is not static.
        var patchClass = new GetBlockInfo_Patch();
        var calledType = AccessTools.TypeByName("FromGoldenCombs.BlockEntities.BECeramicBroodPot");
        return patchClass.GetBlockInfo_Patch_GetBlockInfo(instList, ilg, calledType);
    }
    [HarmonyPatch("FromGoldenCombs.BlockEntities.BEFGCBeehive", "GetBlockInfo", MethodType.Normal)]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler_BEFGCBeehive(IEnumerable<CodeInstruction> instructions, ILGenerator ilg)
    {
        var instList = new List<CodeInstruction>(instructions);
        var patchClass = new GetBlockInfo_Patch();
        var calledType = AccessTools.TypeByName("FromGoldenCombs.BlockEntities.BEFGCBeehive");
        return patchClass.GetBlockInfo_Patch_GetBlockInfo(instList, ilg, calledType);
    }
    [HarmonyPatch("FromGoldenCombs.BlockEntities.BELangstrothStack", "GetBlockInfo", MethodType.Normal)]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler_BELangstrothStack(IEnumerable<CodeInstruction> instructions, ILGenerator ilg)
    {
        var instList = new List<CodeInstruction>(instructions);
        var patchClass = new GetBlockInfo_Patch();
        var calledType = AccessTools.TypeByName("FromGoldenCombs.BlockEntities.BELangstrothStack");
        return patchClass.GetBlockInfo_Patch_GetBlockInfo(instList, ilg, calledType);
    }


    /// <summary>
    /// Finds the span from the ldarg_0 before the _roomness load to the first AppendLine(string)
    /// call after it, and swaps that span for four new instructions.
    /// </summary>
    List<CodeInstruction> GetBlockInfo_Patch_GetBlockInfo(List<CodeInstruction> instList, ILGenerator ilg, Type calledType)
    {
        FindOperation(instList, OpCodes.Call, AccessTools.Method(
            typeof(GetBlockInfo_Patch),
            nameof(CheckTempBonus)
        ), out int idx_start, true);
        // An existing call means the method was already rewritten, so a second pass leaves it as
        // it is.
        if (idx_start != -1)
        {
            return instList;
        }
        // Find the start and end indices of: dsc.Append(fieldInfo.GetValue(this)).AppendLine("(Roomness: "); ... AddRoomnessInfo(dsc);
        FindOperation(instList, OpCodes.Ldfld, AccessTools.Field(
            calledType,
            "_roomness"
        ), out idx_start, true);
        if (idx_start == -1)
        {
            throw new InvalidDataContractException($"{this}: Could not find start index to patch. Aborting");
        }

        // -1 to include next ldarg_0 opcode
        idx_start--;

        // The search starts at idx_start, so the AppendLine found is the first one after the
        // roomness load.
        FindOperation(instList, OpCodes.Callvirt, AccessTools.Method(
            typeof(StringBuilder),
            nameof(StringBuilder.AppendLine),
            [typeof(string)]
        ), out int idx_end, false, idx_start);
        if (idx_end == -1)
        {
            throw new InvalidDataContractException($"{this}: Could not find end index to patch. Aborting");
        }

        // build our own instructions
        var instructionsToAdd = new List<CodeInstruction>();

        // Build instructions for: CheckTempBonus((int)((FieldInfo)currentOp.Operand).GetValue(this), dsc);
        TryAddOp_Basic(instructionsToAdd, OpCodes.Ldarg_0);
        TryAddOp_Field(instructionsToAdd, OpCodes.Ldfld, calledType, "_roomness");
        // Argument 2 is the StringBuilder, which comes after this and the player argument of
        // GetBlockInfo.
        TryAddOp_Basic(instructionsToAdd, OpCodes.Ldarg_2);
        TryAddOp_Method(instructionsToAdd, OpCodes.Call, typeof(GetBlockInfo_Patch), nameof(CheckTempBonus));

        // move labels so that the instructions do not get jumbled in if/else branches
        instructionsToAdd[0].MoveLabelsFrom(instList[idx_start]);

        // prepare instList for insertion
        instList.RemoveRange(idx_start, idx_end - idx_start + 2);

        // insert our instructions where the removed ones began
        instList.InsertRange(idx_start, instructionsToAdd);

        // The removed span runs from idx_start to one instruction past the AppendLine call. With
        // idx_start 10 and idx_end 15, the seven instructions at 10 to 16 give way to the four new
        // ones.
        return instList;
    }

    /// <summary>
    /// Helper method for adding Temperature bonus string to dsc
    /// </summary>
    /// <param name="roomness">the field calue of _roomness instance field</param>
    static void CheckTempBonus(int roomness, StringBuilder dsc)
    {
        // Forwards to RoomExtended.GetTempBonusString. The rewritten IL pushes roomness and then
        // dsc, matching this parameter order.
        RoomExtended.GetTempBonusString(roomness, dsc);
    }
}
