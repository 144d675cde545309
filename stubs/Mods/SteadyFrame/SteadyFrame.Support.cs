// Stand-in for SteadyFrame (ru.ivest.steadyframe), structural support: spreads the game's support
// updates over frames, a fixed number each frame, the rest waiting for a later frame.
using UnityEngine;

namespace SteadyFrame
{
    public static class SupportBudget
    {
        public const int PerFrame = 64;
        private static int frame = -1, used;

        public static bool UpdateSupport(WearNTear __instance)
        {
            if (frame != Time.frameCount) (frame, used) = (Time.frameCount, 0);
            return used++ < PerFrame;
        }
    }
}
