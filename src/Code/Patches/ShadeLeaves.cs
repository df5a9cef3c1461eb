/*
 * Block behaviour registered only when leaf shading is enabled; it reports a retention of -1 for
 * every face and retention type.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Client;

namespace Shadehouse.Code.Patches
{
    public class ShadeLeaves : BlockBehavior
    {
        public ShadeLeaves(Block block) : base(block)
        {
        }

        public override int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type, ref EnumHandling handled)
        {
            // PreventDefault stops the block's own retention value from being used.
            handled = EnumHandling.PreventDefault;
            return -1;
        }
    }
}
