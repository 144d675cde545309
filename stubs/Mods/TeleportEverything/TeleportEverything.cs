// Stand-in for TeleportEverything (odinplus.TeleportEverything): its settings panel, which its
// hotkey opens and closes from the plug-in's per-frame update.
using BepInEx;
using UnityEngine;

namespace TeleportEverything
{
    [BepInPlugin("odinplus.TeleportEverything", "TeleportEverything", "1.0.0")]
    public class TeleportEverythingPlugin : BaseUnityPlugin
    {
        private void Update() => Panel.HandleKeys();
    }

    public static class Panel
    {
        public const KeyCode Toggle = KeyCode.F6;
        public static bool Visible;

        public static void HandleKeys()
        {
            if (Input.GetKeyDown(Toggle)) Visible = !Visible;
        }
    }
}
