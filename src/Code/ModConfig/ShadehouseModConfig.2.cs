/*
 * Settings for leaf shade and the greenhouse and shadehouse temperature bonuses.
 */
namespace Shadehouse.Code.ModConfig;

public class ShadehouseModConfig
{
    public bool LeavesGiveShade = true;
    public int greenhouseBonus = 5;
    public int shadehouseBonus = -5;
}
