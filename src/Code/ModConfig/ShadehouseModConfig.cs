/*
 * Settings read from ShadehouseConfig.json; by default leaf shading is off and the bonuses are -8
 * and +8.
 */
namespace Shadehouse.Code.ModConfig
{
    /// <summary>
    /// Contains our JSON Mod Config params which this mod depends on to function.
    /// </summary>

    public class ShadehouseModConfig
    {
        public bool LeavesGiveShade = false;
        public int shadehouseBonus = -8;
        public int greenhouseBonus = 8;
    }
}
