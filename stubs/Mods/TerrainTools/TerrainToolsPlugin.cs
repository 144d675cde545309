// Stand-in for TerrainTools (Searica.Valheim.TerrainTools): its plug-in class.
using BepInEx;

namespace TerrainTools
{
    [BepInPlugin("Searica.Valheim.TerrainTools", "TerrainTools", "1.0.0")]
    public class TerrainToolsPlugin : BaseUnityPlugin {}
}
