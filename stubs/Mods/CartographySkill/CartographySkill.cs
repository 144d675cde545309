// Stand-in for the Cartography Skill mod (advize.CartographySkill): its settings and the explore
// radius it gives the map from the player's cartography skill.
using BepInEx;
using BepInEx.Configuration;

namespace Advize_CartographySkill
{
    [BepInPlugin("advize.CartographySkill", "CartographySkill", "2.3.1")]
    public sealed class CartographySkill : BaseUnityPlugin
    {
        public const int SkillId = 1337;
        public static ModConfig config;

        private void Awake() => config = new ModConfig(Config);

        /// <summary>Sets the map's explore radius: the base radius plus the increase per skill level.</summary>
        public static void UpdateExploreRadius()
        {
            if (Minimap.instance == null || Player.m_localPlayer == null) return;
            float level = Player.m_localPlayer.GetSkillFactor((Skills.SkillType)SkillId) * 100f;
            Minimap.instance.m_exploreRadius = config.BaseExploreRadius + config.ExploreRadiusIncrease * level;
        }
    }

    public sealed class ModConfig
    {
        public readonly ConfigEntry<bool> enableSkill;
        public readonly ConfigEntry<float> baseExploreRadius, exploreRadiusIncrease;

        public ModConfig(ConfigFile file)
        {
            enableSkill = file.Bind("General", "EnableSkill", true, "Explore radius grows with the cartography skill.");
            baseExploreRadius = file.Bind("Skill", "BaseExploreRadius", 100f, "Explore radius at level 0.");
            exploreRadiusIncrease = file.Bind("Skill", "ExploreRadiusIncrease", 2f, "Explore radius added per level.");
        }

        public bool EnableSkill => enableSkill.Value;
        public float BaseExploreRadius => baseExploreRadius.Value;
        public float ExploreRadiusIncrease => exploreRadiusIncrease.Value;
    }
}
