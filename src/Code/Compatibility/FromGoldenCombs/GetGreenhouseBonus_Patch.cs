/*
 * Replaces the greenhouse bonus of three FromGoldenCombs hive block entities with
 * RoomExtended.getTemperatureBonus applied to each hive's stored roomness. The target methods are
 * found by reflection in that modification's assembly, and patching throws when the assembly is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Shadehouse.Code.Patches;
using HarmonyLib;
using System.Reflection;

namespace Shadehouse.Code.Compatibility.FromGoldenCombs;

[HarmonyPatchCategory("Shadehouse-FGC")]
[HarmonyPatch]
public static class GetGreenhouseBonus_Patch
{
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        Assembly fgcAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == "FromGoldenCombs");
        if (fgcAssembly is null) throw new MissingSatelliteAssemblyException(
            "BECeramicBroodPot_Patches - FGC mod is loaded but could not find FromGoldenCombs Assembly"
        );

        yield return AccessTools.Method(fgcAssembly.GetType("FromGoldenCombs.BlockEntities.BECeramicBroodPot"), "GetGreenhouseBonus");
        yield return AccessTools.Method(fgcAssembly.GetType("FromGoldenCombs.BlockEntities.BEFGCBeehive"), "GetGreenhouseBonus");
        yield return AccessTools.Method(fgcAssembly.GetType("FromGoldenCombs.BlockEntities.BELangstrothStack"), "GetGreenhouseBonus");
    }

    /// <summary>
    /// The four-underscore parameter is Harmony's injection of the private _roomness field.
    /// Returning false always skips the original method.
    /// </summary>
    [HarmonyPatch]
    static bool Prefix(int ____roomness, ref float __result)
    {
        __result = RoomExtended.getTemperatureBonus(____roomness);
        return false;
    }
}
