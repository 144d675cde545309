using System.Reflection;
using HarmonyLib;

namespace CrossModCompat;

/// <summary>
/// VPO's support throttle sits out while SteadyFrame spreads `WearNTear.UpdateSupport` over frames.
/// </summary>
internal static class StructureSupportPatch
{
    internal sealed class Members
    {
        internal required MethodInfo Target { get; init; }
        internal required MethodInfo SteadyPrefix { get; init; }
        internal required MethodInfo VpoPrefix { get; init; }
    }

    internal static readonly PatchGroup<Members> Group = new("Rendering.StructureSupport", "both support throttles retained");

    internal static void Prepare(Assembly? steadyframe, Assembly? vpo)
    {
        if (Group.Installed || Group.Absent(steadyframe, "SteadyFrame") || Group.Absent(vpo, "ValheimPerformanceOptimizations") || Group.OnServer()) return;
        Guard.Build(steadyframe, ExpectedBuilds.SteadyFrame);
        Guard.Build(vpo, ExpectedBuilds.Vpo);
        Guard.Build(typeof(WearNTear).Assembly, ExpectedBuilds.ValheimClient);
        Group.State = new Members
        {
            Target = Guard.Method(typeof(WearNTear), "UpdateSupport", typeof(void)),
            SteadyPrefix = Guard.Method(Guard.Type(steadyframe, "SteadyFrame.SupportBudget"), "UpdateSupport", typeof(bool), typeof(WearNTear)),
            VpoPrefix = Guard.Method(Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.WearNTearSupportPatch"),
                "UpdateSupportPrefix", typeof(bool), typeof(WearNTear)),
        };
        // This prefix patches VPO's own prefix method, not UpdateSupport, so skipping it skips
        // only VPO's throttle.
        Group.Prefix(Group.State.VpoPrefix, SkipVpo);
    }

    internal static void Verify() => Group.Confirm("VPO's support throttle sits out while SteadyFrame spreads support updates.", () =>
    {
        var members = Group.State;
        // Each mod's prefix must be present on UpdateSupport under its own Harmony id.
        Guard.Sole(members.Target, members.SteadyPrefix, "ru.ivest.steadyframe", HarmonyPatchType.Prefix);
        Guard.Sole(members.Target, members.VpoPrefix, "dev.ontrigger.vpo", HarmonyPatchType.Prefix);
        Group.Rebuild(members.Target, "VPO");
    });

    /// <summary>
    /// VPO's prefix is skipped with a true answer, so the game's update runs unless SteadyFrame
    /// defers it; while the group is not enabled VPO's throttle runs as before.
    /// </summary>
    private static bool SkipVpo(ref bool __result)
    {
        if (!Group.Enabled) return true;
        __result = true;
        return false;
    }
}
