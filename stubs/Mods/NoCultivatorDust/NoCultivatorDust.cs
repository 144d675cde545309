// Stand-in for NoCultivatorDust (Azumatt.NoCultivatorDust): its plug-in class only, so that the
// loader lists it.
using BepInEx;

namespace NoCultivatorDust
{
    [BepInPlugin("Azumatt.NoCultivatorDust", "NoCultivatorDust", "1.0.0")]
    public class NoCultivatorDustPlugin : BaseUnityPlugin { }
}
