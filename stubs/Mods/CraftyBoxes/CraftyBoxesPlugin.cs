// Stand-in for Azu's Crafty Boxes (Azumatt.AzuCraftyBoxes): its plug-in class, which the loader lists.
using BepInEx;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.2")]
    public partial class AzuCraftyBoxesPlugin : BaseUnityPlugin { }
}
