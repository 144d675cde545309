// Stand-in for DeepNorthCompat, an older compatibility plug-in whose patches overlap this one's:
// only its plug-in class, so that the loader lists it.
using BepInEx;

namespace DeepNorthCompat
{
    [BepInPlugin("DeepNorthCompat", "DeepNorthCompat", "1.0.0")]
    public class DeepNorthCompatPlugin : BaseUnityPlugin { }
}
