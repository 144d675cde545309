// Stand-in for HearthBelow (Azumatt.HearthBelow): its plug-in class.
using BepInEx;

namespace HearthBelow
{
    [BepInPlugin("Azumatt.HearthBelow", "HearthBelow", "1.0.0")]
    public class HearthBelowPlugin : BaseUnityPlugin { }
}
