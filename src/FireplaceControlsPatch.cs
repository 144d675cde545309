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
            Guard.Build(assembly, "59F3F524CCF88D36FC35A634DDDCB2E895301DFFD37E0FFBFA7AA2D560895AD2");
            Guard.Build(typeof(Fireplace).Assembly, "9D03AE0E9A4C3C891EAB1A2981B8892D43A8C5654F272864276EBBB12D8CC25C");
            var utils = Guard.Type(assembly, "NoSmokeStayLit.TastyUtils");
            // Runs as a prefix, so the claim lands before the toggle's write.
            Group.Prefix(Guard.Method(utils, "ToggleFireplaceMode", typeof(void), typeof(Fireplace)), (Action<Fireplace>)Claim, 400);
        }

        internal static void Verify() => Group.Confirm(
            "fireplace mode controls claim ownership before NoSmokeStayLit writes.", null);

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
            "NoSmokeStayLit.Controls", "original behavior retained");
    }
}
