using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace CrossModCompat
{
    /// <summary>
    /// NoSmokeStayLit's fireplace mode toggle writes the fire's state whether or not this peer
    /// owns it. The peer now claims ownership of the fire before the toggle runs.
    /// </summary>
    internal static class FireplaceControlsPatch
    {
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> netView
            = AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");

        internal static void Prepare(Assembly assembly)
        {
            if (Group.Installed || Group.Absent(assembly, "NoSmokeStayLit")) return;
            if (Group.OnServer()) return;
            Guard.Build(assembly, ExpectedBuilds.NoSmokeStayLit);
            Guard.Build(typeof(Fireplace).Assembly, ExpectedBuilds.ValheimClient);
            var utils = Guard.Type(assembly, "NoSmokeStayLit.TastyUtils");
            // Runs as a prefix, so the claim lands before the toggle's write.
            Group.Prefix(Guard.Method(utils, "ToggleFireplaceMode", typeof(void), typeof(Fireplace)), Claim);
        }

        internal static void Verify() => Group.Confirm(
            "fireplace mode controls claim ownership before NoSmokeStayLit writes.");

        /// <summary>Takes ownership just before the mod's own write.</summary>
        private static void Claim(Fireplace __0)
        {
            // __0 binds the mod method's first argument by position, whatever its parameter is
            // named.
            var view = netView(__0);
            // A fireplace with no view, or an invalid one, is left alone, and the mod's write
            // still runs unclaimed.
            if (view != null && view.IsValid()) view.ClaimOwnership();
        }

        internal static readonly PatchGroup Group = new PatchGroup(
            "NoSmokeStayLit.Controls");
    }
}
