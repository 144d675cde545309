// Stand-in for the Network mod (org.bepinex.plugins.network): its adaptive ZDO scheduler setting and
// the prefix on ZDOMan.SendZDOToPeers2 that, while the scheduler is on, serves every peer on an
// interval itself and skips the game's send loop.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Network
{
    [BepInPlugin("org.bepinex.plugins.network", "Network", "1.0.0")]
    public class Network : BaseUnityPlugin
    {
        public enum Toggle { Off, On }

        public static ConfigEntry<Toggle> adaptiveZdoScheduler;

        public static bool ImprovementEnabled(ConfigEntry<Toggle> toggle) => toggle.Value == Toggle.On;

        private void Awake()
        {
            adaptiveZdoScheduler = Config.Bind("1 - General", "Adaptive ZDO scheduler", Toggle.On, "Serves every peer on an interval.");
            new Harmony("org.bepinex.plugins.network").Patch(AccessTools.Method(typeof(ZDOMan), "SendZDOToPeers2"),
                prefix: new HarmonyMethod(typeof(Sending.PeerSendRate.ServeEveryPeerOnAnInterval), nameof(Sending.PeerSendRate.ServeEveryPeerOnAnInterval.Prefix)));
        }
    }
}

namespace Network.Sending
{
    public static class PeerSendRate
    {
        public static class ServeEveryPeerOnAnInterval
        {
            public const float Interval = 0.05f;
            public static int Served;
            private static float elapsed;

            public static bool Prefix(ZDOMan __instance, float dt)
            {
                if (!Network.ImprovementEnabled(Network.adaptiveZdoScheduler)) return true;
                elapsed += dt;
                if (elapsed >= Interval)
                {
                    elapsed = 0f;
                    Served++;
                }
                return false;
            }
        }
    }
}
