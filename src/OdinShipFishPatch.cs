using System;
using System.Reflection;
using UnityEngine;

namespace CrossModCompat;

/// <summary>
/// The game reels in a fishing line whose owner is attached, so nobody fishes from a seat of
/// OdinShip's ships. A player seated on one of them keeps fishing.
/// </summary>
internal static class OdinShipFishPatch
{
    internal static readonly PatchGroup<Type> Group = new("OdinShip.Fish", "fishing from OdinShip seats stays off");

    internal static void Prepare(Assembly? odinShip)
    {
        if (Group.Installed || Group.Absent(odinShip, "OdinShip") || Group.OnServer()) return;
        OdinShipCorePatch.CheckBuild(odinShip);
        Group.State = Guard.Type(odinShip, "OdinShip.ShipSeat");
        Group.Postfix(Guard.Method(typeof(FishingFloat), "OwnerCanFish", typeof(bool)), Seated);
    }

    internal static void Verify() => Group.Confirm("players fish from OdinShip's seats.");

    private static void Seated(FishingFloat __instance, ref bool __result)
    {
        if (__result || !Group.Active(out Type? seat)) return;
        Character owner = __instance.m_owner;
        __result = owner != null && owner.IsAttached() && owner.m_attachPoint != null && owner.m_attachPoint.GetComponentInParent(seat) != null;
    }
}
