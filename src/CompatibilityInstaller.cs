/*
 * Sets up every compatibility patch group and the logging used while doing so. Install first
 * stores the caller's log sinks and clears any earlier results, then stops early if a conflicting
 * assembly is loaded. Otherwise it passes each group to Add, in a fixed order, with an owner
 * accessor, a preparation and a verification. Add touches the owner, records its verification and
 * runs its preparation. Verify later runs the recorded verifications in the same order. Outcome
 * and Outcomes keep a per-group applied or failed record that CompatEvents.PatchOutcomes reads,
 * and Install ends by publishing settings and idle-sync readers into CompatEvents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CrossModCompat;

/// <summary>
/// Installs every patch group: resolves the assemblies each group needs,
/// triggers its owning class, runs its preparation and records its
/// verification. A group whose owner fails type initialization is reported
/// as not applied; a failing preparation or verification is handed to the
/// group's own failure handler.
/// </summary>
public static class CompatibilityInstaller
{
    // Log-level callbacks, injected by Install; no-ops until then.
    internal static Action<string> Info = _ => { };
    internal static Action<string> Warning = _ => { };
    internal static Action<string> Error = _ => { };

    /// <summary>Each group's verification paired with its failure handler.</summary>
    private static readonly List<(Action Verify, Action<Exception> Fail)> verifications = new();

    /// <summary>
    /// Runs the verifications recorded by the latest Install, in the order their groups were added.
    /// A throwing check is passed to that group's Fail and the loop moves on, so one failure never
    /// skips later groups. Before any Install the list is empty and nothing runs.
    /// </summary>
    public static void Verify()
    {
        foreach (var check in verifications)
        {
            try { check.Verify(); }
            catch (Exception exception) { check.Fail(exception); }
        }
    }

    /// <summary>
    /// Guards both collections below; every read and write of reported and failed happens under
    /// this lock.
    /// </summary>
    private static readonly object outcomeGate = new();
    /// <summary>
    /// Group names in first-report order, without duplicates, because Outcome only appends when
    /// failed has no entry yet.
    /// </summary>
    private static readonly List<string> reported = new();
    /// <summary>
    /// Maps each reported group to true when its latest outcome was a failure; it is also the
    /// membership test for reported.
    /// </summary>
    private static readonly Dictionary<string, bool> failed = new(StringComparer.Ordinal);

    internal static void Outcome(string group, bool applied)
    {
        lock (outcomeGate)
        {
            // A group keeps its first position; a later outcome replaces its state.
            if (!failed.ContainsKey(group))
                reported.Add(group);
            // Stored inverted, so true means failed; a later call for the same group overwrites
            // the earlier state.
            failed[group] = !applied;
        }
    }

    internal static string Outcomes()
    {
        // Example: Outcome("A", true), Outcome("B", false), Outcome("A", false) leave reported as
        // [A, B] with both marked failed, giving "FAILED A, FAILED B". With nothing reported the
        // result is an empty string.
        lock (outcomeGate)
            return string.Join(", ", reported.Select(group => failed[group] ? "FAILED " + group : group));
    }

    /// <summary>
    /// Logged by Install when the DeepNorthCompat assembly resolves, just before it returns without
    /// adding any group.
    /// </summary>
    internal const string DeepNorthCompatConflict = "CrossModCompat: DeepNorthCompat is also installed; skipping all patches so they don't run twice. Remove DeepNorthCompat and restart.";

    /// <summary><c>resolve(name)</c> returns the loaded assembly with that
    /// name, or null.</summary>
    public static void Install(
        Func<string, System.Reflection.Assembly> resolve,
        Action<string> info,
        Action<string> warning,
        Action<string> error)
    {
        // The sinks are replaced before anything else so the conflict error and every NOT APPLIED
        // message from Add reach the caller's logger rather than the no-op defaults.
        Info = info;
        Warning = warning;
        Error = error;
        // Clearing here means a repeated Install verifies only the groups it adds itself. The
        // outcome collections are cleared under their lock because Outcome and Outcomes also use
        // that lock.
        verifications.Clear();
        lock (outcomeGate)
        {
            reported.Clear();
            failed.Clear();
        }

        // On conflict no group is added, so Verify has nothing to run, Outcomes reports nothing,
        // and the CompatEvents readers assigned at the end of Install are not set by this call.
        if (resolve("DeepNorthCompat") != null)
        {
            Error(DeepNorthCompatConflict);
            return;
        }

        // Resolved once and handed to several groups; impact also feeds the cart group, and crafty
        // feeds the quality and chest groups. Either may be null when that assembly is absent, and
        // the preparations receive that null.
        var impact = resolve("MidnightsFX.ImpactfulSkills");
        var crafty = resolve("Azumatt.AzuCraftyBoxes");

        // Both arguments are lambdas, so reading the owner's Group member happens inside Add's try
        // block. The resolve call inside the preparation runs only after that read succeeds.
        Add(() => DropRangePatch.SeaAnimals,
            () => DropRangePatch.PrepareSeaAnimals(resolve("marlthon.SeaAnimals")),
            DropRangePatch.VerifySeaAnimals);
        // SeaAnimals and AirAnimals are independent mods and separate groups.
        Add(() => DropRangePatch.AirAnimals,
            () => DropRangePatch.PrepareAirAnimals(resolve("marlthon.AirAnimals")),
            DropRangePatch.VerifyAirAnimals);

        Add(() => QualityPatch.Group,
            () => QualityPatch.Install(
                impact,
                crafty,
                resolve("Azumatt.AzuAntiArthriticCrafting")),
            QualityPatch.Verify);

        Add(() => ForgeSpeedPatch.Group,
            () => ForgeSpeedPatch.Prepare(resolve("Azumatt.AzuAntiArthriticCrafting")),
            ForgeSpeedPatch.Verify);

        Add(() => RecipeRowsPatch.Group,
            () => RecipeRowsPatch.Prepare(resolve("Azumatt.AzuAntiArthriticCrafting")),
            RecipeRowsPatch.Verify);
        
        Add(() => CraftWaitPatch.Group,
            () => CraftWaitPatch.Prepare(resolve("akuichi.ReforgedPotential")),
            CraftWaitPatch.Verify);

        Add(() => CharacterPreviewPatch.Group,
            () => CharacterPreviewPatch.Prepare(resolve("Azumatt.AzuExtendedPlayerInventory")),
            CharacterPreviewPatch.Verify);

        Add(() => VpoTerrainGrassPatch.Group,
            () => VpoTerrainGrassPatch.Prepare(resolve("dev.ontrigger.vpo")),
            VpoTerrainGrassPatch.Verify);

        Add(() => VpoMaterialsPatch.Group,
            () =>
            {
                VpoMaterialsPatch.Prepare(
                    resolve("dev.ontrigger.vpo"),
                    resolve("ru.ivest.valheimvisuals"));
            },
            VpoMaterialsPatch.Verify);

        Add(() => FarLandsRenderingPatch.Group,
            () =>
            {
                FarLandsRenderingPatch.Prepare(
                    resolve("ru.ivest.farlands"),
                    resolve("dev.ontrigger.vpo"));
            },
            FarLandsRenderingPatch.Verify);

        Add(() => StructureSupportPatch.Group,
            () =>
            {
                StructureSupportPatch.Prepare(
                    resolve("ru.ivest.steadyframe"),
                    resolve("dev.ontrigger.vpo"));
            },
            StructureSupportPatch.Verify);

        Add(() => VpoAnimationPatch.Group,
            () =>
            {
                VpoAnimationPatch.Prepare(
                    resolve("dev.ontrigger.vpo"),
                    resolve("ZenDragon.Zen.ModLib"));
            },
            VpoAnimationPatch.Verify);

        Add(() => SendLoopPatch.Group,
            () =>
            {
                SendLoopPatch.Prepare(
                    resolve("org.bepinex.plugins.network"),
                    resolve("ZenDragon.Zen.ModLib"));
            },
            SendLoopPatch.Verify);
        // Method-group form, used because this preparation takes no resolved assembly.
        Add(() => IdleSyncPatch.Group, IdleSyncPatch.Prepare, IdleSyncPatch.Verify);

        Add(() => RuneIcePatch.Group,
            () => RuneIcePatch.Prepare(resolve("hyleanlegend.RuneMagic")),
            RuneIcePatch.Verify);

        Add(() => RuneSpritePatch.Group,
            () => RuneSpritePatch.Prepare(resolve("hyleanlegend.RuneMagic")),
            RuneSpritePatch.Verify);

        Add(() => RuneRequirementPatch.Group,
            () => RuneRequirementPatch.Prepare(resolve("hyleanlegend.RuneMagic")),
            RuneRequirementPatch.Verify);

        Add(() => VisibleLocalizationPatch.Group,
            VisibleLocalizationPatch.Prepare,
            VisibleLocalizationPatch.Verify);
        Add(() => TabAudioPatch.Group, TabAudioPatch.Prepare, TabAudioPatch.Verify);

        Add(() => PanelInputPatch.Group,
            () => PanelInputPatch.Prepare(resolve("odinplus.TeleportEverything")),
            PanelInputPatch.Verify);
        Add(() => AmmoCountPatch.Group,
            () => AmmoCountPatch.Prepare(resolve("shudnal.MyLittleUI")),
            AmmoCountPatch.Verify);

        // Resolved once and shared by the seven MagicRevamp groups below, which each receive the
        // same assembly or null.
        var magic = resolve("blacks7ar.MagicRevamp");
        var backpacks = resolve("org.bepinex.plugins.backpacks");

        Add(() => MagicRevampInventoryPatch.Group,
            () => MagicRevampInventoryPatch.Prepare(magic, backpacks),
            MagicRevampInventoryPatch.Verify);

        Add(() => MagicRevampCraftingPatch.Group,
            () => MagicRevampCraftingPatch.Prepare(magic, backpacks),
            MagicRevampCraftingPatch.Verify);

        Add(() => MagicRevampEitrPatch.Group,
            () => MagicRevampEitrPatch.Prepare(magic),
            MagicRevampEitrPatch.Verify);

        Add(() => MagicRevampHudPatch.Group,
            () => MagicRevampHudPatch.Prepare(magic),
            MagicRevampHudPatch.Verify);

        Add(() => MagicRevampCyclePatch.Group,
            () => MagicRevampCyclePatch.Prepare(magic, backpacks),
            MagicRevampCyclePatch.Verify);
        Add(() => MagicRevampPortalPatch.Group,
            () => MagicRevampPortalPatch.Prepare(magic),
            MagicRevampPortalPatch.Verify);

        Add(() => MagicRevampAmmoDisplayPatch.Group,
            () =>
            {
                MagicRevampAmmoDisplayPatch.Prepare(
                    magic,
                    backpacks,
                    resolve("shudnal.MyLittleUI"));
            },
            MagicRevampAmmoDisplayPatch.Verify);
        
        Add(() => GridCostPatch.Group,
            () => GridCostPatch.Prepare(resolve("advize.PlantEasily")),
            GridCostPatch.Verify);

        Add(() => FireplaceControlsPatch.Group,
            () => FireplaceControlsPatch.Prepare(resolve("TastyChickenLegs.NoSmokeStayLit")),
            FireplaceControlsPatch.Verify);

        Add(() => PlacementDustPatch.Group,
            () =>
            {
                PlacementDustPatch.Prepare(
                    resolve("advize.PlantEverything"),
                    resolve("Azumatt.NoCultivatorDust"),
                    resolve("Azumatt.NoBuildDust"));
            },
            PlacementDustPatch.Verify);

        Add(() => ClientShutdownPatch.Group,
            () => ClientShutdownPatch.Prepare(resolve("akoozie.valheimtune")),
            ClientShutdownPatch.Verify);

        // Shared by the GPU grass, replay, terrain and precision groups below.
        var hearth = resolve("Azumatt.HearthBelow");
        Add(() => GpuGrassTerrainPatch.Group,
            () =>
            {
                GpuGrassTerrainPatch.Prepare(
                    hearth,
                    resolve("ru.ivest.steadyframe"),
                    resolve("ru.ivest.farlands"));
            },
            GpuGrassTerrainPatch.Verify);
        Add(() => HearthReplayPatch.Group,
            () => HearthReplayPatch.Prepare(hearth),
            HearthReplayPatch.Verify);
        Add(() => HearthTerrainPatch.Group,
            () => HearthTerrainPatch.Prepare(
                hearth,
                resolve("hyleanlegend.RuneMagic")),
            HearthTerrainPatch.Verify);
        Add(() => PrecisionLimitsPatch.Group,
            () => PrecisionLimitsPatch.Prepare(
                resolve("Searica.Valheim.TerrainTools"),
                resolve("digitalroot.mods.heightmapunlimitedjvl"),
                resolve("Searica.Valheim.AdvancedHeightMap")),
            PrecisionLimitsPatch.Verify);
        // This group comes from the Hearth member and not Group, and its verification is
        // PrecisionTerrainPatch.Verify.
        Add(() => PrecisionTerrainPatch.Hearth,
            () => PrecisionTerrainPatch.PrepareHearth(
                resolve("Searica.Valheim.TerrainTools"),
                hearth),
            PrecisionTerrainPatch.Verify);
        Add(() => FarLandsTerrainPatch.Group,
            () => FarLandsTerrainPatch.Prepare(
                resolve("ru.ivest.farlands"),
                resolve("digitalroot.mods.heightmapunlimitedjvl")),
            FarLandsTerrainPatch.Verify);

        // One class provides two separate groups, Effects and Cart, each with its own preparation
        // and verification. A failure in one therefore goes to that group's Fail only.
        Add(() => PathEffectsAndCartPatch.Effects,
            () => PathEffectsAndCartPatch.PrepareEffects(
                resolve("RustyMods.UsefulPaths")),
            PathEffectsAndCartPatch.VerifyEffects);
        Add(() => PathEffectsAndCartPatch.Cart,
            () => PathEffectsAndCartPatch.PrepareCart(
                resolve("RustyMods.UsefulPaths"),
                impact),
            PathEffectsAndCartPatch.VerifyCart);

        // Resolved once for the four OdinShip groups that follow.
        var odin = resolve("marlthon.OdinShip");
        Add(() => OdinShipCorePatch.Group,
            () => OdinShipCorePatch.Prepare(odin),
            OdinShipCorePatch.Verify);
        Add(() => OdinShipInputPatch.Group,
            () => OdinShipInputPatch.Prepare(odin),
            OdinShipInputPatch.Verify);
        Add(() => OdinShipFishPatch.Group,
            () => OdinShipFishPatch.Prepare(odin),
            OdinShipFishPatch.Verify);
        Add(() => OdinShipConstructionPatch.Group,
            () => OdinShipConstructionPatch.Prepare(odin),
            OdinShipConstructionPatch.Verify);

        // Resolved once for the six BetterMap groups; only the cartography group also gets a
        // second assembly.
        var betterMap = resolve("xtav1m.BetterMap");
        Add(() => BetterMapCartographyPatch.Group,
            () => BetterMapCartographyPatch.Prepare(
                betterMap,
                resolve("advize.CartographySkill")),
            BetterMapCartographyPatch.Verify);
        Add(() => BetterMapSessionPatch.Group,
            () => BetterMapSessionPatch.Prepare(betterMap),
            BetterMapSessionPatch.Verify);
        Add(() => BetterMapTradersPatch.Group,
            () => BetterMapTradersPatch.Prepare(betterMap),
            BetterMapTradersPatch.Verify);
        Add(() => BetterMapPersistencePatch.Group,
            () => BetterMapPersistencePatch.Prepare(betterMap),
            BetterMapPersistencePatch.Verify);
        Add(() => BetterMapPortalPatch.Group,
            () => BetterMapPortalPatch.Prepare(betterMap),
            BetterMapPortalPatch.Verify);
        Add(() => BetterMapVehiclePatch.Group,
            () => BetterMapVehiclePatch.Prepare(betterMap),
            BetterMapVehiclePatch.Verify);

        Add(() => ChestRegistry.Group,
            () => ChestRegistry.Install(crafty),
            ChestRegistry.Verify);
        Add(() => ChestCraftPatch.Group,
            () => ChestCraftPatch.Install(crafty),
            ChestCraftPatch.Verify);
        Add(() => ChestSyncPatch.Group,
            () => ChestSyncPatch.Install(
                resolve("com.maxsch.valheim.MultiUserChest"),
                resolve("goldenrevolver.quick_stack_store")),
            ChestSyncPatch.Verify);

        // A lambda, so every call reads the current Range, LeavingOne, Enabled and range values
        // instead of values captured at install time. InvariantCulture keeps the decimal point
        // fixed, so a range of 2.5 prints as "2.5" in any locale. LeavingOne is joined through
        // string concatenation, which prints a bool as "True" or "False".
        CompatEvents.ChestSettingsSummary = () =>
            "Crafty range " + CraftyAccess.Range.ToString(CultureInfo.InvariantCulture) +
            " m, leave one " + CraftyAccess.LeavingOne +
            "; crafting handoff " + (ChestCraftPatch.Group.Enabled ? "active" : "inactive") +
            "; Quick Stack range " + ChestSyncPatch.StackRange.ToString(CultureInfo.InvariantCulture) +
            " m, restock range " + ChestSyncPatch.RestockRange.ToString(CultureInfo.InvariantCulture) +
            " m";
        // Method-group conversion, so callers of CompatEvents.IsIdleSettled call
        // IdleSyncPatch.IsSettled directly.
        CompatEvents.IsIdleSettled = IdleSyncPatch.IsSettled;
        // Reads the four IdleSyncPatch values each time it is called and returns them as one
        // tuple.
        CompatEvents.IdleSyncStats = () => (IdleSyncPatch.Active, IdleSyncPatch.Settled, IdleSyncPatch.Skipped, IdleSyncPatch.Checked);
    }

    /// <summary>
    /// The owner is passed as a Func so that the static initializer of the owning type runs inside
    /// the try block below. When that initializer throws, the access surfaces as a
    /// TypeInitializationException. Exceptions of other types from owner are not caught here and
    /// leave both Add and Install.
    /// </summary>
    private static void Add(
        Func<PatchGroup> owner,
        Action prepare,
        Action verify)
    {
        PatchGroup group;
        try
        {
            group = owner();
        }
        catch (TypeInitializationException exception)
        {
            // Keeps the text after the last dot. For example, "CrossModCompat.RuneIcePatch"
            // becomes "RuneIcePatch". With no dot, LastIndexOf returns -1, the slice starts at 0
            // and the whole name is kept.
            var name = exception.TypeName[(exception.TypeName.LastIndexOf('.') + 1)..];
            Error(name + ": NOT APPLIED; its game members did not resolve; nothing was patched. " + exception);
            // Failed groups are recorded under the short type name. Such a group gets no
            // verification and no preparation call, because Add returns here.
            Outcome(name, false);
            return;
        }

        // The verification is recorded before the preparation runs. A group whose preparation
        // throws is therefore still checked by Verify, and its Fail can receive both that
        // exception and a later verification exception.
        verifications.Add((verify, group.Fail));
        // A preparation fault goes only to the group's own Fail. Add records no outcome for it,
        // and installation moves on to the next group.
        try { prepare(); }
        catch (Exception exception) { group.Fail(exception); }
    }
}
