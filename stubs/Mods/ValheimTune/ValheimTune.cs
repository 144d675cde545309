// Stand-in for ValheimTune (akoozie.valheimtune): a postfix on the game's per-frame update that
// tunes the objects of the loaded scene. It reads the scene every frame, whatever the game is doing.
using BepInEx;
using HarmonyLib;

namespace ValheimTune
{
    [BepInPlugin("akoozie.valheimtune", "ValheimTune", "1.0.0")]
    public class ValheimTunePlugin : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony("akoozie.valheimtune").Patch(AccessTools.Method(typeof(Game), "Update"),
                postfix: new HarmonyMethod(typeof(Patches.GameTuning), nameof(Patches.GameTuning.Game_Update_Postfix)));
    }
}

namespace ValheimTune.Patches
{
    public static class GameTuning
    {
        /// <summary>How many prefabs the last pass tuned.</summary>
        public static int Tuned;

        public static void Game_Update_Postfix(Game __instance) => Tuned = ZNetScene.instance.m_prefabs.Count;
    }
}
