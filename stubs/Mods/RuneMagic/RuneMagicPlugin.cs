// Stand-in for RuneMagic (hyleanlegend.RuneMagic): its plug-in class.
using BepInEx;

namespace ValheimMod
{
    [BepInPlugin("hyleanlegend.RuneMagic", "RuneMagic", "1.0.0")]
    public class RuneMagicPlugin : BaseUnityPlugin {}
}
