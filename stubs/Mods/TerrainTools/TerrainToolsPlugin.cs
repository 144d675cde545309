// Stand-in for TerrainTools (Searica.Valheim.TerrainTools): its plug-in class.
using BepInEx;

namespace TerrainTools
{
    [BepInPlugin("Searica.Valheim.TerrainTools", "TerrainTools", "1.2.1")]
    public partial class TerrainToolsPlugin : BaseUnityPlugin { }
}
