/*
 * Replaces the roomness calculation of three FromGoldenCombs hive block entities with the value
 * from the extended room. The target methods are resolved by reflection from that modification's
 * assembly at patch time. Patching throws when the assembly cannot be found.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Resources;
using Shadehouse.Code.Patches;
using System.Reflection;
using Vintagestory.GameContent;

namespace Shadehouse.Code.Compatibility.FromGoldenCombs;

[HarmonyPatchCategory("Shadehouse-FGC")]
[HarmonyPatch]
public static class CalculateRoomness_Patch
{
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        Assembly fgcAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == "FromGoldenCombs");
        if (fgcAssembly is null) throw new MissingSatelliteAssemblyException(
            "BECeramicBroodPot_Patches - FGC mod is loaded but could not find FromGoldenCombs Assembly"
        );

        yield return AccessTools.Method(fgcAssembly.GetType("FromGoldenCombs.BlockEntities.BECeramicBroodPot"), "CalculateRoomness");
        yield return AccessTools.Method(fgcAssembly.GetType("FromGoldenCombs.BlockEntities.BEFGCBeehive"), "CalculateRoomness");
        yield return AccessTools.Method(fgcAssembly.GetType("FromGoldenCombs.BlockEntities.BELangstrothStack"), "CalculateRoomness");
    }

    /// <summary>
    /// Rooms that are not RoomExtended fall through to the original method. Extended rooms take
    /// their roomness from GetRoomness and skip it.
    /// </summary>
    [HarmonyPatch]
    static bool Prefix(Room room, ref int __result)
    {
        // not necessary, but safe
        if (room is not RoomExtended ext) return true;
        __result = ext.GetRoomness();
        return false;
    }
}
