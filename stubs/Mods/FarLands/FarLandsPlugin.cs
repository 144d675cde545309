// Stand-in for FarLands (ru.ivest.farlands): its plug-in class.
using BepInEx;

namespace FarLands
{
    [BepInPlugin("ru.ivest.farlands", "FarLands", "1.0.0")]
    public class FarLandsPlugin : BaseUnityPlugin {}
}
