// Stand-in for RuneMagic (hyleanlegend.RuneMagic): its plug-in class.
using BepInEx;

namespace ValheimMod
{
    [BepInPlugin("hyleanlegend.RuneMagic", "RuneMagic", "2.1.0")]
    public partial class RuneMagicPlugin : BaseUnityPlugin { }
}
