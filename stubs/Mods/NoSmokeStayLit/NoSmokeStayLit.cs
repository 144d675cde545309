// Stand-in for NoSmokeStayLit (TastyChickenLegs.NoSmokeStayLit): its fireplace mode toggle, which
// writes the fire's mode into the fire's ZDO whether or not this peer owns it.
using BepInEx;
using UnityEngine;

namespace NoSmokeStayLit
{
    [BepInPlugin("TastyChickenLegs.NoSmokeStayLit", "NoSmokeStayLit", "2.3.0")]
    public class NoSmokeStayLitPlugin : BaseUnityPlugin { }

    public static class TastyUtils
    {
        public const string Mode = "TastyFireplaceMode";

        /// <summary>Switches the fire between its normal and always-lit modes.</summary>
        public static void ToggleFireplaceMode(Fireplace fireplace)
        {
            ZDO zdo = fireplace.GetComponent<ZNetView>().GetZDO();
            byte[] mode = zdo.GetByteArray(Mode, new byte[] { 0 });
            zdo.Set(Mode, new[] { (byte)(1 - mode[0]) });
        }
    }
}
