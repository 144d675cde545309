// Stand-in for Valheim Visuals (ru.ivest.valheimvisuals): scales the normal strength of materials
// whose shader is normal-mapped, from each material's recorded original strength.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimVisuals
{
    [BepInPlugin("ru.ivest.valheimvisuals", "ValheimVisuals", "1.4.0")]
    public class ValheimVisualsPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> NormalStrength;

        private void Awake()
        {
            NormalStrength = Config.Bind("Materials", "Normal strength", 1.5f, "Scales the normal maps of lit materials.");
            GameShaders.NormalMapped = new ShaderSet("Custom/Piece", "Custom/StaticRock", "Custom/Vegetation", "Custom/Creature", "Standard");
        }

        private void Update() => Materials.ApplyFresh(NormalStrength.Value);
    }

    public static class GameShaders
    {
        public static ShaderSet NormalMapped;
    }

    /// <summary>Shader names, with each shader's answer cached by instance id.</summary>
    public class ShaderSet
    {
        private readonly HashSet<string> _names;
        private readonly Dictionary<int, bool> _known = new();

        public ShaderSet(params string[] names) => _names = new HashSet<string>(names);

        public bool Contains(Shader shader)
        {
            if (shader == null) return false;
            int id = shader.GetInstanceID();
            if (!_known.TryGetValue(id, out bool known)) _known[id] = known = _names.Contains(shader.name);
            return known;
        }
    }

    public static class Materials
    {
        public const string Bump = "_BumpScale";
        /// <summary>Each seen material's normal strength before scaling.</summary>
        public static readonly Dictionary<Material, float> Original = new();
        /// <summary>Materials seen since the last frame, not yet scaled.</summary>
        public static readonly List<Material> Fresh = new();

        public static void Track(Material material)
        {
            if (material == null || Original.ContainsKey(material)) return;
            Original[material] = material.GetFloat(Bump);
            Fresh.Add(material);
        }

        public static void ApplyFresh(float strength)
        {
            foreach (Material material in Fresh)
                if (material && GameShaders.NormalMapped.Contains(material.shader) && Original.TryGetValue(material, out float original))
                    material.SetFloat(Bump, original * strength);
            Fresh.Clear();
        }
    }
}
