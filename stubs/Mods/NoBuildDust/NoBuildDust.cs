// Stand-in for NoBuildDust (Azumatt.NoBuildDust): its plug-in class only, so that the loader
// lists it.
using BepInEx;

namespace NoBuildDust
{
    [BepInPlugin("Azumatt.NoBuildDust", "NoBuildDust", "1.0.0")]
    public class NoBuildDustPlugin : BaseUnityPlugin { }
}
