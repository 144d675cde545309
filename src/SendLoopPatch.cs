/*
 * Lets Zen.ModLib's SendZDOToPeers2 prefix run only while Network's adaptive ZDO scheduler setting
 * is off, by placing a prefix on Zen's prefix method itself. Prepare runs only on a known server
 * build with both mods present. It reads the setting through reflection into a delegate and stores
 * it with both prefix methods in Group.State. Verify then checks that each mod's prefix is the
 * only one its owner has on the target.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace CrossModCompat
{
    /// <summary>
    /// Network's adaptive scheduler and Zen.ModLib's send loop both prefix
    /// `ZDOMan.SendZDOToPeers2`. Zen.ModLib's prefix is skipped while Network's scheduler
    /// setting is on.
    /// </summary>
    internal static class SendLoopPatch
    {
        internal sealed class Members
        {
            internal required MethodInfo NetworkSend { get; init; }
            internal required MethodInfo ZenSend { get; init; }
            internal required Func<bool> NetworkSending { get; init; }
        }

        internal static void Prepare(Assembly network, Assembly zen)
        {
            if (Group.Installed || Group.Absent(network, "Network") || Group.Absent(zen, "Zen.ModLib")) return;
            if (!Guard.KnownServerBuild()) { Group.Inactive("client build"); return; }
            Guard.Build(network, ExpectedBuilds.Network);
            Guard.Build(zen, ExpectedBuilds.ZenModLib);
            var networkType = Guard.Type(network, "Network.Network");
            var toggle = typeof(ConfigEntry<>).MakeGenericType(Guard.Type(network, "Network.Network+Toggle"));
            // The ConfigEntry<Toggle> is read as object through a static field ref, and Network's
            // own ImprovementEnabled decides whether it counts as on.
            var scheduler = AccessTools.StaticFieldRefAccess<object>(Guard.Field(networkType, "adaptiveZdoScheduler", toggle, true));
            var enabled = ModAccess.Call<Func<object, bool>>(Guard.Method(networkType, "ImprovementEnabled", typeof(bool), toggle));
            // NetworkSending reads the field and calls ImprovementEnabled on every call, so a
            // setting changed at runtime applies from the next send.
            Group.State = new Members
            {
                NetworkSend = Guard.Method(Guard.Type(network, "Network.Sending.PeerSendRate+ServeEveryPeerOnAnInterval"), "Prefix",
                    typeof(bool), typeof(ZDOMan), typeof(float)),
                ZenSend = Guard.Method(Guard.Type(zen, "Zen.FixVanilla.Optimizations.OptimizeNetworkZDOManSendToPeers2"),
                    "ZDOMan_SendZDOToPeers2", typeof(void), typeof(ZDOMan), typeof(float), typeof(bool).MakeByRefType()),
                NetworkSending = () => enabled(scheduler())
            };
            Group.Prefix(Group.State.ZenSend, SkipZen);
        }

        internal static void Verify()
        {
            Group.Confirm("Zen.ModLib's send loop sits out while Network's scheduler is on.", () =>
            {
                var members = Group.State;
                var target = Guard.Method(typeof(ZDOMan), "SendZDOToPeers2", typeof(void), typeof(float));
                Guard.Sole(target, members.NetworkSend, "org.bepinex.plugins.network", HarmonyPatchType.Prefix);
                Guard.Sole(target, members.ZenSend, "ZenDragon.Zen.ModLib", HarmonyPatchType.Prefix);
                Group.Rebuild(target, "Zen.ModLib");
            });
        }

        /// <summary>
        /// Returning false skips Zen's prefix body. It runs as before whenever the group is not
        /// active or the scheduler is off.
        /// </summary>
        private static bool SkipZen()
            => !Group.Active(out var members) || !members.NetworkSending();

        internal static readonly PatchGroup<Members> Group = new PatchGroup<Members>(
            "Network.SendLoop", "both send loops retained");
    }
}
