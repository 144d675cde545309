using System.Reflection;
using UnityEngine;

namespace CrossModCompat;

/// <summary>
/// SeaAnimals and AirAnimals scatter a creature's drops over the creature's own size, which at sea
/// or under a flyer spreads them out of reach. Their drop range is held to the game's own.
/// </summary>
internal static class DropRangePatch
{
    /// <summary>The range the game itself scatters any creature's drops over.</summary>
    private const float GameRange = 0.5f;

    internal static readonly PatchGroup SeaAnimals = new("DropRange.SeaAnimals", "SeaAnimals' drop range retained");
    internal static readonly PatchGroup AirAnimals = new("DropRange.AirAnimals", "AirAnimals' drop range retained");

    private delegate void Range(ref float __result);

    internal static void PrepareSeaAnimals(Assembly? seaAnimals)
    {
        if (SeaAnimals.Installed || SeaAnimals.Absent(seaAnimals, "SeaAnimals")) return;
        Prepare(SeaAnimals, seaAnimals, ExpectedBuilds.SeaAnimals, "SeaAnimals.SeaCreature", CapSea);
    }

    internal static void PrepareAirAnimals(Assembly? airAnimals)
    {
        if (AirAnimals.Installed || AirAnimals.Absent(airAnimals, "AirAnimals")) return;
        Prepare(AirAnimals, airAnimals, ExpectedBuilds.AirAnimals, "AirAnimals.AirCreature", CapAir);
    }

    private static void Prepare(PatchGroup group, Assembly mod, string build, string creature, Range cap)
    {
        Guard.Build(mod, build);
        Guard.Build(typeof(CharacterDrop).Assembly, ExpectedBuilds.ValheimAllRoles);
        group.Postfix(Guard.Method(Guard.Type(mod, creature), "DropRange", typeof(float), typeof(CharacterDrop)), cap);
    }

    internal static void VerifySeaAnimals() => SeaAnimals.Confirm("sea creatures' drops land together.");

    internal static void VerifyAirAnimals() => AirAnimals.Confirm("flying creatures' drops land together.");

    private static void CapSea(ref float __result)
    {
        if (SeaAnimals.Enabled) __result = Mathf.Min(__result, GameRange);
    }

    private static void CapAir(ref float __result)
    {
        if (AirAnimals.Enabled) __result = Mathf.Min(__result, GameRange);
    }
}
