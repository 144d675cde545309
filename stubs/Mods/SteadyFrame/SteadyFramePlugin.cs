// Stand-in for SteadyFrame (ru.ivest.steadyframe): its plug-in class.
using BepInEx;

namespace SteadyFrame
{
    [BepInPlugin("ru.ivest.steadyframe", "SteadyFrame", "1.0.0")]
    public class SteadyFramePlugin : BaseUnityPlugin { }
}
