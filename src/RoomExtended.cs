/*
 * Room subclass that carries a count of shading roof blocks and derives a roomness from it: -1 for
 * a shadehouse, 1 for a greenhouse, 0 otherwise. The static helpers map a roomness to the
 * configured temperature bonus and to localized text. The patches call these helpers with values
 * that may also come from ordinary rooms.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace Shadehouse
{
    public class RoomExtended : Room
    {
        public int shadeRoofCount;

        public int GetRoomness()
        {
            if (ExitCount == 0)
            {
                // Shading is checked first and wins: with 6 skylight, 3 non-skylight and 4 shade
                // roofs, 4 > 9 / 3 = 3 gives -1. The integer division rounds down.
                if (shadeRoofCount > (NonSkylightCount + SkylightCount) / 3)
                    return -1;
                // Shade roofs count against the skylights: 10 skylight, 2 non-skylight and 3 shade
                // roofs fails the shade test (3 > 4 is false) but passes here because 10 > 5.
                if (SkylightCount > NonSkylightCount + shadeRoofCount)
                    return 1;
            }
            // Any room with an exit counts as neither.
            return 0;
        }

        /// <summary>
        /// Get temperature bonus based on whether the soil is in a shadehouse (negative number)
        /// or greenhouse (positive number)
        /// </summary>
        /// <returns>Temperature bonus in Celcius</returns>
        public int getTemperatureBonus()
        {
            int roomness = GetRoomness();
            if (roomness > 0) // Is greenhouse? 
                return ShadehouseModSystem.ShadehouseConfig.greenhouseBonus;
            if (roomness < 0) // Is shadehouse?
                return ShadehouseModSystem.ShadehouseConfig.shadehouseBonus;
            return 0;
        }

        /// <summary>
        /// Uses only the sign of roomness, so any positive value gives the greenhouse bonus.
        /// </summary>
        public static int getTemperatureBonus(int roomness)
        {
            if (roomness > 0) // Is greenhouse? 
                return ShadehouseModSystem.ShadehouseConfig.greenhouseBonus;
            if (roomness < 0) // Is shadehouse?
                return ShadehouseModSystem.ShadehouseConfig.shadehouseBonus;
            return 0;
        }

        public static string GetTempBonusString(int roomness)
        {
            int tempBonus = getTemperatureBonus(roomness);
            // The format always shows a sign, so -8 becomes "-8" and 8 becomes "+8". A zero bonus
            // returns null, which also happens when the config sets a bonus to 0.
            if (tempBonus < 0)
                return Lang.Get("shadehouse:shadehousetempbonus", tempBonus.ToString("+#;-#;0"));
            if (tempBonus > 0)
                return Lang.Get("shadehouse:greenhousetempbonus", tempBonus.ToString("+#;-#;0"));
            return null;
        }

        public static void GetTempBonusString(int roomness, StringBuilder sb)
        {
            string s = GetTempBonusString(roomness);
            // Null means no bonus, so nothing is appended.
            if (s != null)
                sb.AppendLine(s);
        }
    }
}
