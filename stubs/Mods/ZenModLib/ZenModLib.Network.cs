// Stand-in for Zen.ModLib's optimized ZDO send loop, a prefix on ZDOMan.SendZDOToPeers2 that sends
// in its own loop ahead of the game's. Its by-ref flag is Harmony's per-call __state here, because
// Lib.Harmony, which the stand-ins patch with, cannot pass __runOriginal by reference.
namespace Zen.FixVanilla.Optimizations
{
    public static class OptimizeNetworkZDOManSendToPeers2
    {
        public static int Sent;

        public static void ZDOMan_SendZDOToPeers2(ZDOMan __instance, float dt, ref bool __state)
        {
            Sent++;
            __state = true;
        }
    }
}
