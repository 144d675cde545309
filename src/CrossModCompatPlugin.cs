/*
 * Hands CompatibilityInstaller a resolver that turns a plug-in GUID into the assembly of that
 * plug-in's loaded instance, looked up in Chainloader.PluginInfos. The resolver gives null when
 * the GUID is not listed or its entry has no instance, so the installer can look up the other mods
 * by GUID. The soft dependency attributes make the loader create each listed mod, when it is
 * installed, before this plug-in, so its entry is already present when Awake resolves it. None of
 * those mods is required for this plug-in to load. Awake binds the forge speed config before
 * Install runs.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace CrossModCompat;

/// <summary>
/// The plug-in the mod loader creates. Every mod the installer resolves is a soft dependency, so
/// those load first; Awake installs the groups, Start verifies them once every plug-in has loaded,
/// and Update drives the groups that need a frame.
/// </summary>
[BepInPlugin(Guid, "CrossModCompat", "1.0.0")]
[BepInDependency("Azumatt.AzuAntiArthriticCrafting", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.HearthBelow", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.NoBuildDust", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.NoCultivatorDust", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("DeepNorthCompat", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MidnightsFX.ImpactfulSkills", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("RustyMods.UsefulPaths", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Searica.Valheim.AdvancedHeightMap", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("TastyChickenLegs.NoSmokeStayLit", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ZenDragon.Zen.ModLib", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("advize.CartographySkill", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("advize.PlantEasily", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("advize.PlantEverything", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("akoozie.valheimtune", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("akuichi.ReforgedPotential", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("blacks7ar.MagicRevamp", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.maxsch.valheim.MultiUserChest", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("dev.ontrigger.vpo", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("digitalroot.mods.heightmapunlimitedjvl", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("hyleanlegend.RuneMagic", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("marlthon.AirAnimals", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("marlthon.OdinShip", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("marlthon.SeaAnimals", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("odinplus.TeleportEverything", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("org.bepinex.plugins.backpacks", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("org.bepinex.plugins.network", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ru.ivest.farlands", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ru.ivest.steadyframe", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ru.ivest.valheimvisuals", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("shudnal.MyLittleUI", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("xtav1m.BetterMap", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class CrossModCompatPlugin : BaseUnityPlugin
{
    // The same GUID names the plug-in to the loader and keys the ConditionalConfigSync made in
    // Awake, so changing it changes both.
    internal const string Guid = "CrossModCompat";

    private void Awake()
    {
        // ForgeSpeedPatch gets this plug-in's ConfigFile together with a ConditionalConfigSync
        // built for the plug-in's GUID. This runs before Install and unconditionally, whether or
        // not any patch group installs.
        ForgeSpeedPatch.BindConfig(Config, new ConditionalConfigSync.ConditionalConfigSync(Guid));
        // Resolve and the logger's LogInfo, LogWarning and LogError go in as delegates, so the
        // installer reports through this plug-in's log source at the matching level.
        CompatibilityInstaller.Install(Resolve, Logger.LogInfo, Logger.LogWarning, Logger.LogError);
    }

    // Unity calls Start once, after Awake and before this component's first Update, so
    // verification comes before the first Tick.
    private void Start() => CompatibilityInstaller.Verify();

    // Unity calls this every frame while the component is enabled. Both Ticks run each frame, in
    // this order, and nothing here checks whether their groups were installed.
    private void Update()
    {
        BetterMapPersistencePatch.Tick();
        FarLandsRenderingPatch.Tick();
    }

    /// <summary>The assembly of the loaded plug-in with this GUID, or null.</summary>
    private static Assembly Resolve(string guid) =>
        Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo? info) ? info.Instance?.GetType().Assembly! : null!;
}
