/*
 * Mod entry point: on start it loads the config into a static field that every patch reads,
 * registers the leaf behaviour only when leaf shading is enabled, and applies the Harmony patch
 * categories. Config loading must come first, because both the behaviour registration and the
 * patch helpers depend on it. The extra category is applied only when the mod with id
 * fromgoldencombs is enabled.
 */
using Shadehouse.Code.ModConfig;
using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using System.Reflection.Emit;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using HarmonyPatcher;
using System.Runtime.CompilerServices;

namespace Shadehouse
{
    public class ShadehouseModSystem : ModSystem
    {
        /// <summary>
        /// Shared by all patch classes and RoomExtended; it stays null until Start has run
        /// LoadConfig.
        /// </summary>
        public static ShadehouseModConfig ShadehouseConfig;

        Harmony harmony;


        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            LoadConfig(api);
            if (ShadehouseConfig.LeavesGiveShade)
                api.RegisterBlockBehaviorClass("ShadeLeaves", typeof(Code.Patches.ShadeLeaves));
            harmony = new Harmony("shadehouse");
            // In single player both sides start in one process: patch once, or postfixes run twice.
            if (Harmony.HasAnyPatches("shadehouse"))
                return;
            harmony.PatchCategory("ShadehouseBase");
            if (api.ModLoader.IsModEnabled("fromgoldencombs"))
                harmony.PatchCategory("Shadehouse-FGC");
        }

        /// <summary>
        /// Loads the config on mod start, falling back to defaults if it is missing or unreadable
        /// </summary>
        private void LoadConfig(ICoreAPI api)
        {
            try
            {
                ShadehouseConfig = api.LoadModConfig<ShadehouseModConfig>("ShadehouseConfig.json");

                // A null result gets defaults, which are also saved to the file; a load that
                // throws is caught below and uses defaults without writing anything.
                if (ShadehouseConfig == null)
                {
                    ShadehouseConfig = new ShadehouseModConfig();
                    api.StoreModConfig(ShadehouseConfig, "ShadehouseConfig.json");
                }
            }
            catch (System.Exception)
            {
                api.Logger.Error("Failed to load ShadehouseConfig.json; using defaults.");
                ShadehouseConfig = new ShadehouseModConfig();
            }

            // Copies the setting into the world config under this key, whether it came from the
            // file or from defaults.
            api.World.Config.SetBool("Shadehouse_LeavesGiveShade", ShadehouseConfig.LeavesGiveShade);
        }

        /// <summary>
        /// Called on Mod Unload - unpatch all the patches and go away :3
        /// </summary>
        public override void Dispose()
        {
            // Null-conditional because Start may not have created the Harmony instance.
            harmony?.UnpatchAll(Mod.Info.ModID);
        }
    }
}
