// Stand-in for AdvancedHeightMap (Searica.Valheim.AdvancedHeightMap): its plug-in class only.
using BepInEx;

namespace AdvancedHeightMap
{
    [BepInPlugin("Searica.Valheim.AdvancedHeightMap", "AdvancedHeightMap", "1.0.0")]
    public class AdvancedHeightMapPlugin : BaseUnityPlugin { }
}
