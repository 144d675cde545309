// Stand-in for Heightmap Unlimited JvL (digitalroot.mods.heightmapunlimitedjvl): its configured
// height limits, and its rewrite of the game's TerrainComp.ApplyToHeightmap window, whose two
// literal 8s become calls to MinAbs (below the base) and Max (above it).
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Digitalroot.HeightmapUnlimitedJvL
{
    [BepInPlugin("digitalroot.mods.heightmapunlimitedjvl", "Heightmap Unlimited JvL", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        private static ConfigEntry<float> depth;
        private static ConfigEntry<float> height;

        private void Awake()
        {
            depth = Config.Bind("Limits", "Max depth", 64f, "How far terrain may be lowered below its base height.");
            height = Config.Bind("Limits", "Max height", 64f, "How far terrain may be raised above its base height.");
            new Harmony("digitalroot.mods.heightmapunlimitedjvl").Patch(AccessTools.Method(typeof(TerrainComp), "ApplyToHeightmap"),
                transpiler: new HarmonyMethod(typeof(Main), nameof(Window)));
        }

        public static float Min() => -MinAbs();
        public static float MinAbs() => depth.Value;
        public static float Max() => height.Value;

        /// <summary>Replaces each literal 8 followed by sub or add with the configured limit.</summary>
        private static IEnumerable<CodeInstruction> Window(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new(instructions);
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldc_R4 || !(code[i].operand is float value) || value != 8f) continue;
                if (code[i + 1].opcode == OpCodes.Sub) code[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Main), nameof(MinAbs))).MoveLabelsFrom(code[i]);
                else if (code[i + 1].opcode == OpCodes.Add) code[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Main), nameof(Max))).MoveLabelsFrom(code[i]);
            }
            return code;
        }
    }
}
